/*
 * Predicates and tiny helpers that filter workspace data. They cover step tuples, command names,
 * environment entries by the "transport" field of their target, combo items and label rows by
 * substrings, tab buttons by visibility, and JSON error replies by their nested code. Most are
 * single expressions with no shared state, so each can be passed directly to LINQ or to callbacks.
 */
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace
{
    private sealed partial class Filters
    {
        internal StepState StateOf(System.ValueTuple<StepState, string> step) => step.Item1;
        internal StepState StateOfStep(System.ValueTuple<StepState, string> step) => step.Item1;
        /// <summary>
        /// Matches only these two exact, case-sensitive names; any other string, including null,
        /// yields false.
        /// </summary>
        internal bool IsReadOnlyCommand(string c) => c is "ObserveServices" or "Diagnose";
        internal bool IsDiagnosticCommand(string c) => c is "ObserveServices" or "Diagnose";
        internal Task<bool> Decline() => Task.FromResult(false);
        internal Task<bool> Accept() => Task.FromResult(true);
        /// <summary>
        /// Reads the entry target's "transport" text through MaintenancePresentation.Text and
        /// matches it exactly against "ssh".
        /// </summary>
        internal bool IsSshEntry(EnvironmentEntry e)
            => MaintenancePresentation.Text(e.Target, "transport") == "ssh";
        internal Task<bool> DeclineAction(string a) => Task.FromResult(false);
        internal bool IsNonPreviewBackupItem(Microsoft.UI.Xaml.Controls.ComboBoxItem item)
        {
            // Content that is not a string becomes null and the item is excluded, just like text
            // containing "preview-backup".
            var display = ((ContentControl)item).Content as string;
            return display != null && !display.Contains("preview-backup");
        }
        internal bool HasVersionSevenLabel(Microsoft.UI.Xaml.Controls.Grid row) => row.Children.OfType<TextBlock>().Any(label => label.Text.Contains(" 7."));
        internal bool IsSshTarget(EnvironmentEntry e) => MaintenancePresentation.Text(e.Target, "transport") == "ssh";
        internal bool IsWslTarget(EnvironmentEntry e) => MaintenancePresentation.Text(e.Target, "transport") == "wsl";
        /// <summary>
        /// The text must contain the " · " separator and none of the three markers, so "dev ·
        /// stopped" passes and "dev · running" does not.
        /// </summary>
        internal bool IsIdleEnvironmentItem(string item) => !item.Contains("preview-runtime") && !item.Contains("running") && !item.Contains("needs-recovery") && item.Contains(" · ");
        internal bool IsNotBackupOrBaseline(string item) => !item.Contains("runtime-backup-") && !item.Contains("T0");
        internal bool IsIntegrityFact(string fact) => fact.Contains("SHA") || fact.Contains("preview-env");

        internal bool IsCollapsedTab(System.ValueTuple<Button, string> tab) => tab.Item1.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed;

        internal bool IsClaimRuntimeUnavailable(JsonElement e)
		{
			// A missing "data" or "code" makes GetProperty throw rather than return false.
			var data = e.GetProperty("data");
			data = data.GetProperty("code");
			return data.GetString() == "CLAIM_RUNTIME_UNAVAILABLE";
		}

        internal bool IsClaimRuntimeUnavailableError(JsonElement e)
		{
			var data = e.GetProperty("data");
			data = data.GetProperty("code");
			return data.GetString() == "CLAIM_RUNTIME_UNAVAILABLE";
		}
    }
}

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DallaRen.Installer;

public sealed record ReviewFact(string TitleKey, string TextKey);

/// <summary>
/// Wording and presentation-only decisions for the deployment flow. Every answer
/// is derived from the values <c>labctl</c>'s result carries. Windows-free so the
/// contract can be checked on any OS.
/// </summary>
public static class DeploymentFlowPresentation
{
    /// <summary>
    /// Actions that prepare and verify resources before the confirmation screen
    /// applies them.
    /// </summary>
    public static bool PreparesResources(string action) => action is "install" or "upgrade" or "rollback" or "repair";

    /// <summary>
    /// What the primary button invites. Before the plan is ready the button asks for
    /// the review; afterwards it names the action the reviewed plan applies.
    /// </summary>
    public static string PrimaryLabelKey(string action, bool planReady)
    {
        if (!planReady)
        {
            // Preparing actions first ask to prepare resources for review. Other actions go
            // straight to reviewing changes.
            return PreparesResources(action) ? "installerSelectionPrepareReview" : "installerWorkflowReviewChanges";
        }

        foreach (var (apply, key) in ApplyKeys)
        {
            if (apply == action)
            {
                return key;
            }
        }

        // An action missing from ApplyKeys, including an empty or unknown one, gets the generic
        // apply label.
        return "installerHomeApplyChanges";
    }

    /// <summary>
    /// Must stay above PrimaryLabelKeys. Static initializers run in text order, and that list
    /// spreads this array while it is built.
    /// </summary>
    static readonly (string Action, string Key)[] ApplyKeys =
    [
        ("install", "installerWorkflowApplyInstall"),
        ("upgrade", "installerWorkflowApplyUpgrade"),
        ("repair", "installerWorkflowApplyRepair"),
        ("remove", "installerWorkflowApplyRemove"),
        ("rollback", "installerWorkflowApplyRollback"),
        ("restore", "installerWorkflowApplyRestore"),
    ];

    /// <summary>
    /// Every key <see cref="PrimaryLabelKey"/> can choose, for the guard that keeps
    /// the widest of them wide enough rather than trusting one constant to cover the
    /// rest.
    /// </summary>
    public static IReadOnlyList<string> PrimaryLabelKeys { get; } =
        [
            "installerSelectionPrepareReview",
            "installerWorkflowReviewChanges",
            .. ApplyKeys.Select(pair => pair.Key),
        ];

    /// <summary>
    /// The list's status line. "Ready" follows the plan flag alone; otherwise the
    /// selection decides between pending review and nothing to change.
    /// </summary>
    public static string ModuleStatusKey(bool planReady, int selected, bool changeable)
    {
        if (planReady)
        {
            return "installerModulePlanReady";
        }

        // A zero or negative count both mean nothing is selected. Changeable then only picks which
        // empty wording is shown.
        if (selected <= 0)
        {
            return changeable ? "installerModuleNoChanges" : "installerModuleNothingToChange";
        }

        return "installerModuleReviewPending";
    }

    /// <summary>
    /// The editor's row for the selection as such: a managed installation names the
    /// adding action once, while before anything is managed choosing the modules is
    /// one step of creating it.
    /// </summary>
    public static string SelectionHintKey(bool managed, string action) =>
        managed ? action == "install" ? "installerEditorAddHint" : "installerWorkflowModulePurpose" : "installerEditorFirstInstallHint";

    /// <summary>
    /// Whether the inspection describes a first deployment: not an external backend,
    /// not a maintenance inspection, no recorded environment, and nothing the
    /// inspection can manage.
    /// </summary>
    public static bool IsFirstDeployment(JsonElement inspection)
    {
        // A default, null, array or scalar element is never a first deployment.
        if (inspection.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Only a JSON true marks an external backend. A missing property, false, or a string
        // "true" does not.
        if (inspection.TryGetProperty("externalBackend", out var external) &&
            external.ValueKind == JsonValueKind.True)
        {
            return false;
        }

        if (RuntimeMaintenancePresentation.IsMaintenanceInspection(inspection))
        {
            return false;
        }

        // An empty environment object counts as nothing recorded. A non-object value is ignored.
        if (inspection.TryGetProperty("environment", out var environment) &&
            environment.ValueKind == JsonValueKind.Object &&
            environment.EnumerateObject().Any())
        {
            return false;
        }

        return MaintenancePresentation.CanManageInspection(inspection) is false;
    }

    /// <summary>
    /// Which half a composite outcome says it stopped at. Only a structural code is
    /// repeated, not a free-form answer.
    /// </summary>
    public static string? PartialDetail(CompositeDeliveryOutcome? half)
    {
        // The code is a capital letter followed by 2 to 63 capitals, digits or underscores, so 3
        // to 64 characters in all. For example, MODE_HELPER_EXITED passes, while "Ab" or a
        // sentence is dropped to null.
        if (half?.Code is { Length: > 0 } code && Regex.IsMatch(half.Code, "^[A-Z][A-Z0-9_]{2,63}$"))
        {
            return half.Code;
        }
        return null;
    }

    /// <summary>
    /// Which keys the button's words are set into. The primary label lands inside
    /// them rather than replacing the sentence.
    /// </summary>
    public static bool QuotesButton(string key) => key is
        "installerModulePlanReady" or
        "installerModuleReviewPending" or
        "installerWorkflowExitTimeout" or
        "installerWorkflowModulePurpose" or
        "installerWorkflowClientRunningHelp" or
        "installerWorkflowClientRunningExitHelp" or
        "installerWorkflowClientExited";

    /// <summary>The template with its single button placeholder filled in.</summary>
    public static string WithLabel(string template, string label) =>
        string.Format(CultureInfo.CurrentCulture, template, label);

    /// <summary>
    /// The sentence for <paramref name="key"/>, with the button's words inserted where
    /// the key quotes the button.
    /// </summary>
    public static string Say(string key, Func<string, string> text, string primaryLabel) =>
        QuotesButton(key) ? WithLabel(text(key), primaryLabel) : text(key);

    /// <summary>
    /// The risk keys the review and the installation list's notice share, in the one
    /// order both print them. A running AI count replaces the interruption line.
    /// </summary>
    public static IReadOnlyList<string> RiskKeys(bool requiresBackup, bool serviceInterruption, bool windowsHalf, int? aiRuns = null)
    {
        var keys = new List<string>();
        if (requiresBackup)
        {
            keys.Add("installerWorkflowBackupRequired");
        }
        if (serviceInterruption)
        {
            // The running-count line can only replace the interruption line. Without a service
            // interruption, aiRuns adds nothing.
            keys.Add(AiRunsNotice.Classify(aiRuns, serviceInterruption) == AiRunsNoticeKind.Running
                ? AiRunsNotice.RunningKey(aiRuns!.Value)
                : "installerWorkflowInterruption");
        }
        if (windowsHalf)
        {
            // The no-rollback notice always comes last, after backup and interruption.
            keys.Add("installerCompositeNoRollback");
        }
        return keys;
    }

    /// <summary>The risk keys resolved through <paramref name="text"/>, in their order.</summary>
    public static IReadOnlyList<string> RiskLines(bool requiresBackup, bool serviceInterruption, bool windowsHalf, int? aiRuns, Func<string, string> text) =>
        RiskKeys(requiresBackup, serviceInterruption, windowsHalf, aiRuns)
            .Select(key => key is "installerWorkflowAiRuns" or "installerWorkflowAiRunsOne"
                // labctl's count fills the sentence's one placeholder.
                ? string.Format(CultureInfo.CurrentCulture, text(key), aiRuns!.Value)
                : text(key))
            .ToArray();

    /// <summary>
    /// The review's preamble as named items. Every item is a branch on data the
    /// result carries: the transport, the permission, and what the review knows
    /// about backups, service interruption and running AI work.
    /// </summary>
    public static IReadOnlyList<ReviewFact> BeforeYouStart(
        string transport,
        bool windowsDelivery,
        bool firstDeployment,
        string permission,
        bool requiresBackup,
        bool serviceInterruption,
        int? aiRuns = null)
    {
        var facts = new List<ReviewFact>();
        // Exact, case-sensitive match on "wsl".
        var alreadyWindows = transport == "wsl";
        if (windowsDelivery || (alreadyWindows && firstDeployment))
        {
            facts.Add(new("installerReviewAdminTitle", "installerReviewAdminText"));
        }
        // The restart fact appears only for a first deployment over wsl. The admin fact above also
        // covers any Windows delivery.
        if (alreadyWindows && firstDeployment)
        {
            facts.Add(new("installerReviewRestartTitle", "installerReviewRestartText"));
        }
        // The permission fact is always present. Any value other than "target-root" gets the owner
        // wording.
        facts.Add(new(
            "installerReviewPermissionTitle",
            permission == "target-root" ? "installerWorkflowSudo" : "installerWorkflowOwner"));
        // Backup and interruption appear here only as reassurances. When they apply, RiskKeys
        // carries the warning instead, so neither shows twice.
        if (!requiresBackup)
        {
            facts.Add(new("installerReviewBackupTitle", "installerWorkflowBackupNotRequired"));
        }
        if (!serviceInterruption)
        {
            facts.Add(new("installerReviewServicesTitle", "installerWorkflowNoInterruption"));
        }
        // Unknown AI work is stated here because RiskKeys has no line for it.
        if (AiRunsNotice.Classify(aiRuns, serviceInterruption) == AiRunsNoticeKind.Unknown)
        {
            facts.Add(new("installerReviewAiRunsTitle", "installerWorkflowAiRunsUnknown"));
        }
        return facts;
    }

    /// <summary>
    /// Recorded sizes a resource download measured, followed by the installation's
    /// own footprint; the wording is the chart's key for each.
    /// </summary>
    public static IReadOnlyList<(string LabelKey, long Bytes)> MeasuredSizes(JsonElement? download, bool offline, long installedBytes)
    {
        var lines = new List<(string, long)>();
        // A null or non-object download adds none of the three measured lines. The installed
        // footprint is still added after them.
        if (download is { ValueKind: JsonValueKind.Object } sizes)
        {
            // The local-file wording names the bytes beyond what the machine holds;
            // the plain remaining wording is the remote download's.
            Add(offline ? "installerSelectionLocalBytes" : "installerResourceRemaining", "downloadBytes");
            Add("installerResourceCached", "cachedBytes");
            Add("installerResourceExpanded", "expandedBytes");
        }
        // A zero or negative footprint adds no line.
        if (installedBytes > 0)
        {
            lines.Add(("installerWorkflowResources", installedBytes));
        }
        return lines;

        void Add(string label, string name)
        {
            // A missing field, a non-number, or a number that is no Int64 (such as 1.5 or one
            // beyond Int64 range) is skipped and doesn't fail the rest.
            if (sizes.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var bytes))
            {
                lines.Add((label, bytes));
            }
        }
    }
}

/*
 * Runs a self-check of the installer's diagnostics export button inside an isolated preview,
 * covering its layout, localized text, flyout items and behaviour. It also confirms that preview
 * exports reach no secrets, coordinator work or machine side effects. Baseline counters are
 * captured before the try so later checks can compare against them. Each Assert either records its
 * description in checks or throws, so the first failure ends the run. Both outcomes write a JSON
 * report to AuditPath plus ".flow.json", and the finally block restores the real dialog presenter.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace DallaRen.Installer;

static class PreviewDiagnosticsAudit
{
    /// <summary>
    /// controllerActions must be supplied because it is invoked unconditionally below; requestClose
    /// is optional, and when it is null the close-guard section is skipped.
    /// </summary>
    public static async Task Run(FrameworkElement root, DiagnosticsExportUi diagnostics,
        FrameworkElement neighbour, Func<IReadOnlyList<RectInt32>> passthrough,
        PreviewContext preview, string automationId,
        Func<int>? controllerActions, Func<Task<ContentDialog>>? requestClose)
    {
        // Throws before any report is written, since the report path itself comes from AuditPath.
        var path = preview.AuditPath ?? throw new InvalidOperationException(
            "The diagnostics audit requires an isolated preview");
        var checks = new List<string>();
        // Null when the journal sink is not the in-memory one; the journal check near the end is
        // then skipped rather than failed.
        var memory = DiagnosticJournal.Sink as MemoryDiagnosticSink;
        // Work count, apply count and controller action count are snapshotted here so the
        // no-side-effect checks can require them to be unchanged.
        var calls = preview.Coordinator.WorkCount;
        var applies = preview.Coordinator.ApplyCount;
        var actions = controllerActions!();
        var machine = diagnostics.Machine as PreviewDiagnosticsMachine;
        try
        {
            // Forces a layout pass so ActualWidth, ActualHeight and the visual transforms used
            // below reflect the current arrangement.
            root.UpdateLayout();
            var button = diagnostics.Button;
            Assert(AutomationProperties.GetAutomationId(button) == automationId,
                "the diagnostics button carries its automation id", checks);
            var panel = VisualTreeHelper.GetParent(button) as Panel;
            // Adjacency is checked by index in the shared parent panel, for example button at
            // index 2 and neighbour at index 3.
            Assert(panel is not null
                   && ReferenceEquals(panel, VisualTreeHelper.GetParent(neighbour))
                   && panel.Children.IndexOf(button) + 1 == panel.Children.IndexOf(neighbour),
                "the diagnostics button is the sibling directly before its neighbour", checks);
            var bounds = button.TransformToVisual(root).TransformBounds(new(
                0, 0, button.ActualWidth, button.ActualHeight));
            var neighbourBounds = neighbour.TransformToVisual(root).TransformBounds(new(
                0, 0, neighbour.ActualWidth, neighbour.ActualHeight));
            // The 0.5 slack absorbs sub-pixel rounding: a right edge at 100.4 against a neighbour
            // starting at 100 still passes.
            Assert(bounds.Width > 0 && bounds.X < neighbourBounds.X
                   && bounds.X + bounds.Width <= neighbourBounds.X + 0.5,
                "the diagnostics button sits left of its neighbour without overlap", checks);
            Assert(Math.Abs(bounds.Y - neighbourBounds.Y) < 1
                   && Math.Abs(bounds.Height - neighbourBounds.Height) < 1,
                "the diagnostics button shares its neighbour's row and height", checks);
            var scale = root.XamlRoot.RasterizationScale;
            // Bounds are in view pixels while passthrough rectangles are physical pixels, so edges
            // are scaled and floored with one pixel of slack; at scale 1.5 a left edge of 20
            // becomes 30, and a rectangle starting at 31 or less covers it.
            Assert(passthrough().Any(rect => rect.X <= Math.Floor(bounds.X * scale) + 1
                   && rect.Y <= Math.Floor(bounds.Y * scale) + 1
                   && rect.X + rect.Width >= Math.Floor((bounds.X + bounds.Width) * scale) - 1
                   && rect.Y + rect.Height >= Math.Floor((bounds.Y + bounds.Height) * scale) - 1),
                "the diagnostics button lies inside the caption passthrough region", checks);
            var resources = new Microsoft.Windows.ApplicationModel.Resources.ResourceManager();
            // Each lookup builds a fresh context with an explicit Language qualifier, so results
            // do not depend on the app's current language.
            string Resource(string key, string language)
            {
                var context = resources.CreateResourceContext();
                context.QualifierValues["Language"] = language;
                return resources.MainResourceMap.GetSubtree("Resources").GetValue(key, context).ValueAsString;
            }
            Assert(AutomationProperties.GetName(button) == Resource(
                       "installerDiagnosticsExport", preview.Language)
                   && ToolTipService.GetToolTip(button) as string == Resource(
                       "installerDiagnosticsExport", preview.Language),
                "the button's name and tooltip say what it does", checks);
            Assert(Resource("installerDiagnosticsExport", "zh-CN") is { Length: > 0 } chinese
                   && Resource("installerDiagnosticsExport", "en-US") is { Length: > 0 } english
                   && chinese != english, "the button is named in both languages", checks);
            Assert(diagnostics.Items.Count == 3
                   && diagnostics.Items.All(item => item.Text.Length > 0
                       && AutomationProperties.GetName(item) == item.Text),
                "the flyout offers three named actions", checks);
            Assert(button.IsEnabled && button.IsTabStop,
                "the button is enabled and reachable by keyboard", checks);
            var shown = new List<ContentDialog>();
            // Replaces the dialog presenter with a stub that records each dialog and completes at
            // once with None, so the exports below never wait on a user.
            diagnostics.ShowDialog = dialog =>
            {
                shown.Add(dialog);
                return Task.FromResult(ContentDialogResult.None);
            };
            // Each of the three actions is expected to show one dialog; only the two export calls
            // should reach the exporter, hence Requests == 2.
            await diagnostics.ExportToDownloadsAsync();
            await diagnostics.ExportToChosenAsync();
            await diagnostics.OpenLogFolderAsync();
            var exporter = diagnostics.Exporter as PreviewDiagnosticsExporter;
            Assert(exporter is not null && exporter.Requests == 2
                   && exporter.ReceivedSecrets == 0 && exporter.LastRequest is not null
                   && exporter.LastRequest.SessionSecrets is { Count: 0 }
                   && exporter.LastRequest.Probe is null && exporter.LastRequest.Coordinator is null
                   && exporter.LastRequest.ReadNative is null && diagnostics.SecretReads == 0,
                "the preview exporter was given no secret value, probe or coordinator", checks);
            Assert(machine is { Calls: 0 },
                "the flyout's preview branch touched no folder, file, process or clipboard", checks);
            Assert(preview.Coordinator.WorkCount == calls && preview.Coordinator.ApplyCount == applies
                   && controllerActions() == actions,
                "a preview export makes no coordinator call and starts nothing", checks);
            // Every recorded dialog must carry the preview title and exactly one body text, the
            // preview body string.
            Assert(shown.Count == 3 && shown.All(dialog => dialog.Title as string == Resource(
                       "installerDiagnosticsPreviewTitle", preview.Language)
                   && InstallerDialog.Texts(dialog).SequenceEqual(new[]
                       { Resource("installerDiagnosticsPreviewBody", preview.Language) })),
                "every result dialog uses the preview wording and claims no bundle", checks);
            Assert(button.IsEnabled && !diagnostics.Busy,
                "the button is usable again after the export", checks);
            if (requestClose is not null)
            {
                // The closing guard is exercised while an export is in flight: hold the
                // exporter so the export is still running, close the window, and dismiss
                // the question the guard asks.
                var hold = new TaskCompletionSource();
                // The exporter waits on this task, keeping the export in flight until hold is
                // completed.
                exporter!.Hold = hold.Task;
                // Cleared so the later count of one covers only the held export.
                shown.Clear();
                // Deliberately not awaited; the loop below polls Busy for up to about two seconds
                // (200 × 10 ms).
                var exporting = diagnostics.ExportToDownloadsAsync();
                for (var wait = 0; wait < 200 && !diagnostics.Busy; ++wait)
                    await Task.Delay(10);
                Assert(diagnostics.Busy && !button.IsEnabled, "an export is running", checks);
                // requestClose is expected to return the guard's question dialog rather than
                // closing immediately.
                var question = await requestClose();
                Assert(question is not null, "closing the window while an export runs asks first", checks);
                Assert(InstallerDialog.Texts(question!).Contains(Resource(
                           "installerDiagnosticsCloseExporting", preview.Language)),
                    "the question says the export would be discarded", checks);
                Assert(question.PrimaryButtonText == Resource("installerDiagnosticsCloseDiscard", preview.Language)
                       && question.CloseButtonText == Resource("installerDiagnosticsCloseWait", preview.Language),
                    "the question offers to discard and close, or to wait for the export", checks);
                // Hides the question without choosing its primary discard button, then polls up to
                // about two seconds for DialogGate to report no open dialog.
                question!.Hide();
                // Once the question is gone, the export must still be running.
                for (var wait = 0; wait < 200 && DialogGate.IsBusy(root.XamlRoot); ++wait)
                    await Task.Delay(10);
                Assert(diagnostics.Busy && !exporting.IsCompleted,
                    "staying keeps the export running", checks);
                hold.SetResult();
                // If the export has not finished within 30 seconds, WaitAsync throws and the
                // failure report is written by the catch block.
                await exporting.WaitAsync(TimeSpan.FromSeconds(30));
                Assert(!diagnostics.Busy && button.IsEnabled && shown.Count == 1,
                    "the export that was kept still reports its result once", checks);
                exporter!.Hold = null;
            }
            // Requires at least one journaled ui.action event whose data.action is
            // "diagnostics-export".
            if (memory is not null)
                Assert(memory.OfKind("ui.action").Any(e => e.GetProperty("data")
                           .GetProperty("action").GetString() == "diagnostics-export"),
                    "the export click is journaled in memory", checks);
            // Coordinator is reported as the change in WorkCount since the start, so a passing run
            // records 0.
            await File.WriteAllTextAsync(path + ".flow.json", JsonSerializer.Serialize(new
            {
                Passed = true, Checks = checks, Applies = preview.Coordinator.ApplyCount,
                ControllerActions = controllerActions(), FolderCalls = machine!.Calls,
                SecretReads = diagnostics.SecretReads, ReceivedSecrets = exporter!.ReceivedSecrets,
                Coordinator = preview.Coordinator.WorkCount - calls,
            }));
        }
        catch (Exception exception)
        {
            // checks holds only the assertions that passed before the failure; FolderCalls is null
            // when the machine is not the preview one.
            await File.WriteAllTextAsync(path + ".flow.json", JsonSerializer.Serialize(new
            {
                Passed = false, Checks = checks, Exception = exception.ToString(),
                Applies = preview.Coordinator.ApplyCount, ControllerActions = controllerActions(),
                FolderCalls = machine?.Calls,
            }));
            // Rethrows after the report is written so the caller still sees the original
            // exception.
            throw;
        }
        finally { diagnostics.ShowDialog = DialogGate.ShowAsync; }
    }

    /// <summary>
    /// Records the description only on success; on failure the description becomes the exception
    /// message.
    /// </summary>
    static void Assert(bool passed, string description, List<string> checks)
    {
        if (!passed) throw new InvalidOperationException(description);
        checks.Add(description);
    }
}

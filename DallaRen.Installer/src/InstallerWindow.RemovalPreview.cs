/*
 * Runs a scripted audit of the removal flow against an isolated preview and fails fast on the
 * first broken expectation. It opens the uninstall review and checks the footer roles, card
 * placement and page notices, then submits once. It then changes the presented plan to force a
 * second destructive confirmation, which it cancels, and checks a modify that unchecks the client
 * and a completed removal's focus fallback. Each passing stage appends a tag to observed, and a
 * JSON record of success or the exception text is written beside the audit path before any
 * exception is rethrown.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    private async Task RunRemovalPreview(string scenario)
    {
        // A missing preview throws here, before any handler is attached, so nothing needs
        // unsubscribing on this path.
        var audit = preview?.AuditPath ?? throw new InvalidOperationException("The removal audit requires an isolated preview");
        var checks = 0;
        var observed = new List<string>();
        // Baseline for the final check that the whole audit applied no deployment.
        var applies = preview.Coordinator.ApplyCount;
        var presented = new List<ContentDialog>();
        void Presented(ContentDialog dialog) => presented.Add(dialog);
        DialogGate.Presenting += Presented;             // this window's own list of what opened, not a guess from empty card state
        try
        {
            void Check(bool value, string what)
            {
                // The counter rises before the throw, so a failure record counts the check that
                // failed.
                checks++;
                if (!value) throw new InvalidOperationException(what);
            }
        ShowHome();
        await OpenNativeReview("uninstall-all");
        await RemovalCacheLoaded;
        Render(controller.Snapshot);
        // Layout is forced before and after a short delay so that ActualWidth and transformed
        // positions read below are measured values, not zero.
        root.UpdateLayout();
        await Task.Delay(150);
        root.UpdateLayout();
        Check(controller.Snapshot.Phase == InstallPhase.Ready && requested == InstallOperation.Remove && nativePlan.RemovesMaintenance, "The removal review did not open");
        var footer = nativeLayout.FooterButtons.ToList();
        var danger = footer.SingleOrDefault(entry => entry.Role == FooterRole.Danger);
        var cancel = footer.SingleOrDefault(entry => entry.Role == FooterRole.Secondary);
        Check(danger.Button != null && danger.Role == FooterRole.Danger && danger.Button.IsEnabled, "The removal is not the Danger button of the footer");
        // Cancel must be the first footer entry and the removal the last, with no Primary button
        // at all.
        Check(cancel.Button != null && cancel.Role == FooterRole.Secondary && footer.All(entry => entry.Role != FooterRole.Primary) && footer.IndexOf(cancel) == 0 && footer.IndexOf(danger) == footer.Count - 1, "Cancel is not the plain leave button before the removal");
        observed.Add("danger-primary");
        var card = nativeRemoval.Children.OfType<Border>().FirstOrDefault() ?? throw new InvalidOperationException("The removal review has no card");
        var origin = card.TransformToVisual(root).TransformPoint(new(0, 0));
        // The one-DIP tolerance on both sides absorbs rounding, so a width of up to 761 passes the
        // 760 limit.
        Check(Math.Abs(origin.X - 40) <= 1 && card.ActualWidth > 0 && card.ActualWidth <= 761, $"The removal card is at x={origin.X:0} and {card.ActualWidth:0} wide, not on the 40 DIP line at most 760 wide"); // transformed, not from Margin
        Check(nativeRemovedList.Children.Count == nativePlan.Removed.Count && nativeRemovedList.Children.Count > 0 && nativeKeptList.Children.Count > 0, "The card does not list what is removed and what is kept");
        Check(nativeTabs.All(tab => tab.Tab.Visibility == Visibility.Collapsed), "A removal shows a lone tab");
        Check(nativeTree.Visibility == Visibility.Collapsed, "The right pane repeats the list the card shows");
        observed.Add("card-in-main-pane");
        Check(HasText(nativeCloseNote, Text("installerNativeSelfRemovalHint")), "The page does not say that this window closes when the tool is removed");
        Check(HasText(nativeRuntimeNote, Text("installerNativeRemoveAllLocalRuntimeNotice")), "The page does not say that the local server environment is kept and where it is deleted");
        // The path match is ordinal; IsChecked != true also accepts an indeterminate null state as
        // unchecked.
        Check(nativeCacheNote.Visibility == Visibility.Visible && nativeCacheNote.Text.Contains(@"C:\Users\Preview\AppData\Local\DallaRen\Maintenance\distribution", StringComparison.Ordinal) && nativePurgeBox.Visibility == Visibility.Visible && nativePurgeBox.IsChecked != true, "The page does not offer the download cache with its location and an unchecked option");
        observed.Add("notices-on-page");
        await SubmitNativeReview(InstallOperation.Remove);
        // An unchanged list submits straight through: no dialog is recorded and exactly one start
        // is counted.
        Check(presented.Count == 0 && preview.Controller.StartCount == 1, $"The removal asked again for a list that did not change ({presented.Count} dialog(s), {preview.Controller.StartCount} submission(s))");
        observed.Add("no-second-dialog");
        // Edit the list after it was shown: reload the same review with a different unselected set. The
        // stamp covers the removed component tokens, so this changes it and forces the second confirmation.
        nativeDraftAction = null;
        // Resetting to a cancelled removal and clearing the draft action lets the same review open
        // again from home.
        preview.Controller.SetSnapshot(new InstallSnapshot(InstallPhase.Cancelled, "installerCancelled", null, InstallOperation.Remove, null, 0, true, false, false, null, null, null, default, 0, null, default));
        ShowHome();
        await OpenNativeReview("uninstall-all");
        await RemovalCacheLoaded;
        Check(controller.Snapshot.Phase == InstallPhase.Ready && requested == InstallOperation.Remove, "The second removal review did not open");
        // Start count before the changed submission, so a cancelled confirmation can be shown to
        // add none.
        var duringSubmit = preview.Controller.StartCount;
        // Dropping the client item alters the plan after it was shown, which is what should
        // trigger the confirmation.
        nativePlan = new NativePresentedPlan(nativePlan.Items.Where(item => item.Id != "client").ToList());
        presented.Clear();
        // The latch completes on the first dialog shown.
        var opened = new TaskCompletionSource<ContentDialog>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores any later dialogs instead of throwing on a completed source.
        void FirstPresented(ContentDialog dialog) => opened.TrySetResult(dialog);
        DialogGate.Presenting += FirstPresented;
        Task changedList;
        try
        {
            // Not awaited here: the submission stays pending while the dialog is open, so the
            // dialog is inspected and hidden first and the task awaited afterwards.
            changedList = SubmitNativeReview(InstallOperation.Remove);
            // The 30-second limit turns a dialog that never opens into a TimeoutException instead
            // of a hang.
            var open = await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // Polls for at most 40 × 50 ms = 2 s; the focus check below accepts either this flag
            // or the focused element.
            for (var tick = 0; tick < 40 && InstallerDialog.CloseFocusGranted != true; tick++) await Task.Delay(50);
            open.UpdateLayout();
            Check(presented.Count == 1, $"A changed list opened {presented.Count} dialogs");
            var dialogPlan = PartsPolicy.Dialog(DialogKind.Destructive);
            // The primary button's style must be the resource named by the destructive dialog
            // policy, and no button may be the default.
            Check(InstallerLayout.FindPart(open, "PrimaryButton") is Button primary && primary.Style == (Style)Microsoft.UI.Xaml.Application.Current.Resources[dialogPlan.PrimaryStyle] && open.DefaultButton == ContentDialogButton.None, "The second confirmation's primary is not Danger without a default button");
            Check(open.CloseButtonText == Text("installerCancel") && (InstallerDialog.CloseFocusGranted == true || FocusManager.GetFocusedElement(root.XamlRoot) == InstallerLayout.FindPart(open, "CloseButton")), "The focus is not on Cancel");
            Check(InstallerDialog.Texts(open).Contains(Text("installerNativeRemovalListChanged")), "The second confirmation does not say that the list changed");
            // Hiding closes the dialog without confirming, which lets the pending submission
            // finish.
            open.Hide();
        }
        finally
        {
            // Detached even on failure, so later dialogs do not reach this latch.
            DialogGate.Presenting -= FirstPresented;
        }
        await changedList;
        // The submission returned, but the start count must not have moved.
        Check(preview.Controller.StartCount == duringSubmit, "A cancelled second confirmation still submitted the removal");
        observed.Add("one-danger-dialog-when-list-differs");
        // Same reset as before, this time for a modify request, before unchecking the client
        // module.
        preview.Controller.SetSnapshot(new InstallSnapshot(InstallPhase.Cancelled, "installerCancelled", null, InstallOperation.Modify, null, 0, true, false, false, null, null, null, default, 0, null, default));
        nativeDraftAction = null;
        ShowHome();
        await OpenNativeReview("modify");
        nativeTab = "installerEditorModules";
        clientModule.IsChecked = false;
        Render(controller.Snapshot);
        root.UpdateLayout();
        await Task.Delay(150);
        root.UpdateLayout();
        Check(controller.Snapshot.Phase == InstallPhase.Ready && requested == InstallOperation.Modify && nativePlan.Removed.Count > 0, "The modify review with the client unchecked has no removal");
        var modifyFooter = nativeLayout.FooterButtons.ToList();
        var modifyDanger = modifyFooter.SingleOrDefault(entry => entry.Role == FooterRole.Danger);
        // Unlike the uninstall footer, a modify that removes has only the Danger button, with
        // neither Primary nor Secondary.
        Check(modifyDanger.Button != null && modifyDanger.Role == FooterRole.Danger && modifyFooter.All(entry => entry.Role != FooterRole.Primary) && !modifyFooter.Any(entry => entry.Role == FooterRole.Secondary), "A modify that removes the client is a plain apply button, not the Danger removal");
        Check(nativeRemoval.Visibility == Visibility.Visible && nativeRemovedList.Children.Count == nativePlan.Removed.Count && nativeModuleGrid.Visibility == Visibility.Visible, "A modify that removes shows no removal card, or hides the tile that undoes it");
        // The single remaining tile must match the grid width within one DIP.
        Check(nativeModuleGrid.Children.Count == 1 && Math.Abs(((FrameworkElement)nativeModuleGrid.Children[0]).ActualWidth - nativeModuleGrid.ActualWidth) <= 1 && nativeModuleGrid.ActualWidth > 0, "A lone module tile does not span the pane");
        observed.Add("modify-with-removals-is-a-removal");
        // Kept so the finally block can restore the real component state.
        var phase = preview.NativeSnapshot;
        var lockedTile = nativeButtons.GetValueOrDefault("native:installerNativeRemoveClient");
        // Counts as focused only if Focus succeeds and the focus tracker reports that id;
        // otherwise the fallback cannot be judged.
        var tileFocused = lockedTile != null && lockedTile.Focus(FocusState.Programmatic) && nativeFocus.CurrentId() == "native:installerNativeRemoveClient";
        try
        {
            // Reporting the client and device service as not installed removes the tile that held
            // focus.
            preview.ShowNativeSnapshot(phase with { Client = new NativeComponent("client", false, "", "", "", "unknown", "", "", "", "", false, "", ""), DeviceService = new NativeComponent("device-service", false, "", "", "", "unknown", "", "", "", "", false, "", "") });
            preview.Controller.SetSnapshot(new InstallSnapshot(InstallPhase.Completed, "installerCompleted", 100, InstallOperation.Remove, null, 0, false, false, false, null, null, null, default, 0, null, default));
            nativeDraftAction = null;
            ShowNativeOperation();
            Render(controller.Snapshot);
            root.UpdateLayout();
            await Task.Delay(150);
            root.UpdateLayout();
            Check(controller.Snapshot.Phase == InstallPhase.Completed && requested == InstallOperation.Remove, "The completed removal did not show");
            Check(nativeRemoval.Visibility == Visibility.Collapsed && nativeOperationNote.Visibility == Visibility.Collapsed, "A completed removal still shows the card and the future-tense note of the review");
            observed.Add("completed-removal-has-no-review-card");
            var turn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Waiting for one low-priority dispatcher turn lets focus changes queued at higher
            // priority run first.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, delegate { turn.SetResult(); });
            await turn.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The fallback is asserted only when the starting focus was confirmed; otherwise the
            // outcome is recorded as not reportable.
            if (tileFocused)
            {
                Check(nativeFocus.CurrentId() != null, "The focus was lost when the removal button went away");
                observed.Add("native-focus-falls-back");
            }
            else observed.Add("native-focus-not-reportable");
        }
        finally
        {
            // Restores the saved component state even when a check above throws.
            preview.ShowNativeSnapshot(phase);
        }
        // Every earlier stage must have left the coordinator's apply count at its starting value.
        Check(preview.Coordinator.ApplyCount == applies, "The removal audit applied a deployment");
        // Success record, holding the number of checks passed, the stage tags, starts and applies.
        File.WriteAllText(audit + ".flow.json", JsonSerializer.Serialize(new { ok = true, checks, observed, starts = preview.Controller.StartCount, applies = preview.Coordinator.ApplyCount }));
        }
        catch (Exception ex)
        {
            // Failure record keeps the full exception text and the progress reached, then the
            // exception is rethrown to the caller.
            File.WriteAllText(audit + ".flow.json", JsonSerializer.Serialize(new { ok = false, error = ex.ToString(), checks, observed, starts = preview.Controller.StartCount, applies = preview.Coordinator.ApplyCount }));
            throw;
        }
        finally
        {
            // Detaches the dialog recorder on every exit path.
            DialogGate.Presenting -= Presented;
        }
    }
}

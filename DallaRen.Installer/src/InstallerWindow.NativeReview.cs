/*
 * Drives the installer window's native review flow. It picks a view for a home action, seeds an
 * editor draft from a fresh observation of installed components, submits the reviewed plan, and
 * decides how a close request is handled. Both review methods capture navigationRevision before
 * awaiting and drop their work if it changed or the engine began closing, so a later navigation
 * wins. The draft is keyed by action plus an identity string of the observed installation.
 * Submission re-observes the machine, confirms a changed removal list, rechecks that nothing
 * moved, optionally purges the cache, then hands the saved workflow stamp to the controller.
 */
using System.Linq;
using System.Threading;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// The about action only shows a dialog. "view", a pending native operation or unviewed results
    /// jump to the running operation. Every other action builds or reopens a draft.
    /// </summary>
    private async Task OpenNativeReview(string action)
    {
        if (action == "about-maintenance")
        {
            _ = await InstallerDialog.Show(root.XamlRoot, Text("installerNativeToolAbout"),
                DialogKind.Info, AboutParts(), null, Text("installerClose")).ConfigureAwait(true);
        }
        else if (action == "view" || NativePending || nativeResults.Unviewed(controller.Snapshot))
        {
            ShowNativeOperation();
        }
        else
        {
            // Each call bumps the revision and compares its own copy after every await, so an
            // older call that is still waiting abandons its work.
            int revision = ++navigationRevision;
            nativeInputError = null;
            nativeLaunchLine = null;
            if (action == "uninstall-all" && controller is MaintenanceController)
            {
                // Under the maintenance controller, whole-tool removal can be blocked. The block
                // key becomes the input error, the native workspace opens, and no review begins.
                string? blocked = workspace.ToolRemovalBlockKey;
                if (blocked != null)
                {
                    nativeInputError = blocked;
                    workspace.OpenNative();
                    Render(controller.Snapshot);
                    return;
                }
            }

            if (action == "launch")
            {
                homeNote = null;
                await OpenClientFromHome().ConfigureAwait(true);
                return;
            }
            // The draft action is cleared here so the next review open rebuilds it. The launch
            // branch above leaves the draft untouched.
            if (action == "start-device")
            {
                nativeDraftAction = null;
                workspace.OpenNative();
                await StartDeviceService().ConfigureAwait(true);
                return;
            }

            // The reading note is cleared in finally only if it is still this same string, so a
            // note set by other code during the await survives.
            string hold = Text("installerHomeReadingComponents");
            SayOnHome(hold);
            NativeInstallationSnapshot current;
            try { current = await RefreshNativeObservation(false).ConfigureAwait(true); }
            finally { if (homeNote == hold) homeNote = null; }
            if (revision != navigationRevision || engineClosing) return;
            // If the refresh found a pending operation, that operation is shown instead of a
            // review.
            if (NativePending)
            {
                ShowNativeOperation();
                return;
            }
            string draftIdentity = NativeIdentity(current);
            // The same action on an unchanged installation while the phase is Ready reopens the
            // existing draft, keeping the user's edits.
            if (nativeDraftAction == action && nativeDraftIdentity == draftIdentity && controller.Snapshot.Phase == InstallPhase.Ready)
            {
                workspace.OpenNative();
                Render(controller.Snapshot);
                return;
            }
            // settingNativeDraft stays raised while the controls are written below. The finally
            // lowers it even if a write throws.
            settingNativeDraft = true;
            try
            {
                nativeDraftAction = action;
                nativeDraftIdentity = draftIdentity;
                folder.Text = controller.Options.InstallFolder;
                desktop.IsChecked = controller.Options.DesktopShortcut;
                // Service mode (index 0) is chosen only when the device service is installed with
                // a runtime mode other than "session". No service, or a session service, selects
                // index 1.
                deviceMode.SelectedIndex = current.DeviceService.Installed && current.DeviceService.RuntimeMode != "session" ? 0 : 1;
                sessionMode.IsChecked = deviceMode.SelectedIndex == 1;
                serviceMode.IsChecked = deviceMode.SelectedIndex == 0;
                clientModule.IsChecked = current.Client.Installed;
                if (action is "install-client" or "install-settings") clientModule.IsChecked = true;
                // && binds before ||, so the settings tab opens for install-settings or for modify
                // with the client installed. Every other action opens the modules tab.
                nativeTab = action == "install-settings" || action == "modify" && current.Client.Installed
                    ? "installerEditorSettings" : "installerEditorModules";
                if (action == "install-device") clientModule.IsChecked = true;
                nativePurgeBox.IsChecked = false;
                nativeCacheInfo = null;
                if (action is "remove-client" or "remove-device") clientModule.IsChecked = true;
                // The operation comes from the action prefix and is then overridden. remove-client
                // and remove-device become RemoveModules, and install-client or install-settings
                // become Install when the client is absent. For example, repair-device gives
                // Repair, with the client checked if either component is installed.
                requested = action == "uninstall-all" ? InstallOperation.Uninstall
                    : action.StartsWith("repair-") ? InstallOperation.Repair
                    : action.StartsWith("update-") ? InstallOperation.Update
                    : InstallOperation.Modify;
                if (action is "remove-client" or "remove-device") requested = InstallOperation.RemoveModules;
                if (requested == InstallOperation.Uninstall) clientModule.IsChecked = false;
                if (requested == InstallOperation.Repair) clientModule.IsChecked = current.Client.Installed || current.DeviceService.Installed;
                // The device module copies the final client checkbox. Both are cleared for
                // Uninstall and set for install, remove and device actions.
                deviceModule.IsChecked = clientModule.IsChecked;
                if (action == "install-client" && !current.Client.Installed) requested = InstallOperation.Install;
                if (action == "install-settings" && !current.Client.Installed) requested = InstallOperation.Install;
            }
            finally { settingNativeDraft = false; }
            workspace.OpenNative();
            // The request carries the operation, options, draft identity and a "channel|offline
            // directory" key. A refusal reports a state change and clears the draft action so the
            // next open rebuilds.
            if (controller.BeginReview(new NativeReviewRequest(
                requested, NativeOptions(), draftIdentity,
                setupOptions.Channel + "|" + setupOptions.OfflineDirectory)) != NativeCommandResult.Accepted)
            {
                nativeInputError = "installerNativeStateChanged";
                nativeDraftAction = null;
            }
            Render(controller.Snapshot);
            // Removal cache details are loaded only for a full uninstall under maintenance
            // delivery, tagged with this revision.
            if (requested == InstallOperation.Uninstall && MaintenanceDelivery)
                RemovalCacheLoaded = LoadRemovalCache(revision);
        }
    }

    private async Task DecideCloseAsync()
    {
        // Nothing happens while the engine is closing, a close dialog is already open, or the
        // dialog gate reports busy.
        if (engineClosing || closeDialog) return;
        if (DialogGate.IsBusy(root.XamlRoot)) return;
        // A failure counts as a target change unless its error code is a device-service preflight
        // code.
        bool changingTarget = controller.Snapshot.Phase == InstallPhase.Failed
            && !DeviceServicePreflight.IsCode(controller.Snapshot.ErrorCode);
        CloseDecision? decision = InstallerClosePolicy.Decide(
            InstallerPolicy.IsBusy(controller.Snapshot.Phase), controller.CanCancel,
            changingTarget, workspace.CompositeNativeRunning,
            purgingCache ? "installerNativeClosePurging" : workspace.WindowCloseNoticeKey, diagnostics.Busy);
        // A null decision means the close proceeds, so it is logged as Completed. Any decision is
        // logged as Rejected because a dialog intervenes.
        DiagnosticJournal.Write(new UiActionEvent("close", page,
            decision == null ? UiActionResult.Completed : UiActionResult.Rejected), default);
        if (decision == null) { controller.Quit(); return; }
        closeDialog = true;
        try
        {
            var result = await DialogGate.ShowAsync(CloseDialog(decision));
            // With a cancel offer, primary cancels and secondary minimizes. Without one, primary
            // minimizes or quits according to MinimizeOnly. Any other result leaves the window as
            // it is.
            if (decision.OfferCancel)
            {
                if (result == ContentDialogResult.Primary) controller.Cancel();
                else if (result == ContentDialogResult.Secondary)
                    (AppWindow.Presenter as OverlappedPresenter)?.Minimize();
            }
            else if (result == ContentDialogResult.Primary)
            {
                if (decision.MinimizeOnly) (AppWindow.Presenter as OverlappedPresenter)?.Minimize();
                else controller.Quit();
            }
        }
        finally { closeDialog = false; }
    }

    private async Task SubmitNativeReview(InstallOperation operation)
    {
        // Repeat submits are ignored while one is in progress.
        if (submittingNative) return;
        // The removals the user reviewed are saved before the plan is recomputed, so the two lists
        // can be compared later.
        IReadOnlyList<NativePlanItem> reviewedRemovals = nativePlan.Removed;
        try
        {
            NativeCommandResult updated = controller.UpdateReview(NativeOptions());
            // Accepted and NoChanges both continue. Any other result, or an ArgumentException
            // whose message becomes the input error, stops before the busy flag is raised.
            if (updated is not (NativeCommandResult.Accepted or NativeCommandResult.NoChanges))
            {
                nativeInputError = "installerNativeStateChanged";
                Render(controller.Snapshot);
                return;
            }
        }
        catch (ArgumentException ex)
        {
            nativeInputError = ex.Message;
            Render(controller.Snapshot);
            return;
        }
        submittingNative = true;
        nativeInputError = null;
        Render(controller.Snapshot);
        int revision = navigationRevision;
        // This stamp is handed to SubmitReview so the controller can tell whether the review
        // advanced while the dialogs and rechecks ran.
        NativeWorkflowStamp workflow = controller.Snapshot.Workflow;
        try
        {
            NativeInstallationSnapshot observed = await RefreshNativeObservation(true);
            if (revision != navigationRevision || engineClosing) return;
            NativePresentedPlan plan = NativePlanPresentation.Create(operation,
                clientModule.IsChecked.GetValueOrDefault(), SelectedDeviceMode, observed,
                controller.ComponentVersion, controller.DeliveryType, controller.UpdateIsCurrent);
            // A detection error aborts with an error. A plan without changes returns silently, and
            // the finally still clears the flag and renders.
            if (observed.ErrorCode.Length > 0)
            {
                nativeInputError = "installerDetectionFailed";
                return;
            }
            if (!plan.HasChanges) return;
            bool purge = false;
            if (plan.Removed.Count > 0)
            {
                // A destructive confirmation appears only when the recomputed removals differ from
                // the reviewed ones. It lists each component with its version, and any answer but
                // primary aborts.
                if (NativePlanPresentation.RemovalListDiffers(reviewedRemovals, plan.Removed))
                {
                    var parts = new List<DialogPart>
                    {
                        InstallerDialog.Paragraph(Text("installerNativeRemovalListChanged")),
                        InstallerDialog.Fact(Text("installerHomeLocalTarget"), preview != null ? "LAB-PC" : Environment.MachineName)
                    };
                    parts.AddRange(plan.Removed.Select(item => InstallerDialog.Paragraph(
                        Text(NativePlanPresentation.ComponentKey(item.Id)) + " " + ReleaseVersion.Display(item.Version))));
                    parts.Add(InstallerDialog.Secondary(Text(NativePlanPresentation.RemovalDescriptionKey(plan))));
                    if (await InstallerDialog.Show(root.XamlRoot, Text(NativePlanPresentation.RemovalTitleKey(plan)),
                        DialogKind.Destructive, parts, Text(NativePlanPresentation.RemovalTitleKey(plan)),
                        Text("installerCancel")) != ContentDialogResult.Primary)
                        return;
                    if (revision != navigationRevision || engineClosing) return;
                }
                // A purge needs all four conditions: the plan removes maintenance, delivery is
                // maintenance, the cache info's second item is true, and the purge box is checked.
                purge = plan.RemovesMaintenance && MaintenanceDelivery
                    && nativeCacheInfo?.Item2 == true && nativePurgeBox.IsChecked == true;
            }
            // Outside preview, the machine is observed again. A detection error or a changed
            // identity between the two observations aborts the submit.
            if (preview == null)
            {
                NativeInstallationSnapshot recheck = await RefreshNativeObservation(true);
                if (recheck.ErrorCode.Length > 0 || NativeIdentity(recheck) != NativeIdentity(observed))
                {
                    nativeInputError = "installerNativeStateChanged";
                    return;
                }
            }
            if (revision != navigationRevision || engineClosing) return;
            // The full barrier keeps the read of CompositeNativeRunning from moving ahead of the
            // earlier memory accesses.
            Interlocked.MemoryBarrier();
            if (workspace.CompositeNativeRunning)
            {
                nativeInputError = "installerNativeCompositeRunning";
                return;
            }
            // The removal block is checked again because it may have appeared during the awaits.
            if (operation == InstallOperation.Uninstall && controller is MaintenanceController)
            {
                string? blocked = workspace.ToolRemovalBlockKey;
                if (blocked != null)
                {
                    nativeInputError = blocked;
                    return;
                }
            }
            if (purge)
            {
                // While this flag is set, a close request shows the purging notice instead of the
                // workspace notice.
                purgingCache = true;
                string? purgeError;
                try { purgeError = await workspace.PurgeDistributionCache(); }
                finally { purgingCache = false; }
                if (revision != navigationRevision || engineClosing) return;
                if (purgeError != null)
                {
                    nativeInputError = purgeError;
                    return;
                }
            }
            try
            {
                // Accepted clears the draft action, so the next open builds a fresh draft.
                NativeCommandResult submitted = controller.SubmitReview(workflow);
                // StaleReview (the review moved on while this submit was confirmed) is neither an
                // error nor a success; the draft is kept.
                if (submitted == NativeCommandResult.Accepted) nativeDraftAction = null;
                else if (submitted != NativeCommandResult.StaleReview) nativeInputError = "installerNativeStateChanged";
            }
            catch (ArgumentException ex) { nativeInputError = ex.Message; }
        }
        finally
        {
            // The finally runs on every exit after the busy flag was raised, so the flag is always
            // cleared and the current error or result rendered.
            submittingNative = false;
            Render(controller.Snapshot);
        }
    }
}

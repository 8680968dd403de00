/*
 * Routes the installer window's user actions and renders the native install workflow. Home-list
 * row actions go to in-place row work, confirmation dialogs or workspace pages. Render rebuilds
 * the native page's buttons from a controller snapshot, and DispatchNativeAction runs the command
 * behind the clicked button. Close requests either go through a close decision and its dialog or,
 * once the engine asks to close, shut the application down. The flags refreshing, updateWork,
 * waitingRequest, nativeInputError and engineClosing are shared between handlers, so most handlers
 * set one and then call Render to show its effect.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.System;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Dispatches one home-page destination for an optional row. Busy destinations are journaled as
    /// Deferred and answered with a busy message instead of running. A few destinations stay inline
    /// with the row. The rest open workspace pages, and unknown names fall through to the targets
    /// list.
    /// </summary>
    private async Task NavigateEnvironmentAsync(string destination, EnvironmentEntry entry)
    {
        ++navigationRevision;
        // A null entry yields empty transport and id strings, so the journal records empty values
        // and every WSL-only branch below is skipped.
        string transport = entry is null ? "" : MaintenancePresentation.Text(entry.Target, "transport");
        string targetId = entry is null ? "" : MaintenancePresentation.Text(entry.Target, "id");
        // The && binds tighter than ||, so refreshing only blocks the listed row operations, while
        // workspace.IsBusy or updateWork block everything except rename. For example, "deploy"
        // during a refresh with an idle workspace is not busy, but "check" is. Rename is never
        // busy. Forget gets a busy value but ignores it and runs its own checks in RemoveFromList.
        bool busy = destination == "refresh" ? refreshing || updateWork
            : destination != "rename" && (workspace.IsBusy || updateWork || refreshing &&
            destination is "check" or "activate" or "service-start" or "autostart-off" or "service-stop" or "autostart-on"
                or "service-restart" or "runtime-shutdown")
            || (destination == "check-updates" && UpdateCheckForbidden);
        // The event is written before the action runs, so Succeeded here only means the action was
        // dispatched, not that it finished.
        DiagnosticJournal.Write(new UiActionEvent(
            (DiagnosticWord)destination, (DiagnosticWord)page,
            busy ? UiActionResult.Deferred : UiActionResult.Succeeded,
            (DiagnosticCode)"", (DiagnosticWord)transport, (DiagnosticId)targetId));
        if (destination == "rename")
        {
            if (entry is not null) await Rename(entry);
        }
        else if (destination == "forget")
        {
            if (entry is not null) await RemoveFromList(entry);
        }
        else if (destination == "check-updates")
        {
            // Update checks report busy through their own message rather than the home busy
            // notice.
            if (busy) ShowUpdateCheckBusy();
            else await CheckForUpdatesAsync();
        }
        else if (destination == "refresh")
        {
            // Passes whether the server tab is showing so the refresh keeps the current tab.
            if (busy) ShowHomeBusy();
            else await RefreshHome(overview.ServerTabShown);
        }
        else if (busy)
            ShowHomeBusy();
        else if (destination == "check" && entry is not null && transport == "wsl")
            await CheckRowInPlace(entry);
        else if (destination == "activate" && entry is not null)
            await ActivateEnvironment(entry);
        else if (destination is "service-start" or "service-stop" or "service-restart" && entry is not null)
        {
            // Strips the prefix, e.g. "service-restart" becomes "restart", which is the operation
            // name passed on.
            string operation = destination["service-".Length..];
            // WSL rows change their services in place; other transports open the diagnostics page
            // for the selected environment with that operation.
            if (transport == "wsl") await ChangeRowServicesInPlace(entry, operation);
            else
            {
                workspace.SetEnvironment(entry);
                workspace.OpenDiagnostics(operation);
            }
        }
        else if (destination is "autostart-on" or "autostart-off" && entry is not null)
            await SetLoginStartInPlace(entry, destination == "autostart-on");
        else if (destination == "runtime-shutdown" && entry is not null && transport == "wsl")
            await ShutDownRowRuntimeInPlace(entry);
        else if (await OfferMaintenanceStartup(destination, entry))
        { }
        else
        {
            // The launch callback is offered only when the client is installed. It starts the
            // launch without waiting and hands back a completed task.
            workspace.LaunchClient = NativeObserved.Client.Installed
                ? () => { _ = LaunchRegisteredClient(); return Task.CompletedTask; }
                : null;
            // With a null entry the workspace keeps whatever environment it had before.
            if (entry is not null) workspace.SetEnvironment(entry);
            switch (destination)
            {
                case "claim": await workspace.OpenClaim(); break;
                case "connect":
                    workspace.LaunchClient = NativeObserved.Client.Installed
                        ? () => { _ = LaunchRegisteredClient(); return Task.CompletedTask; }
                        : null;
                    workspace.OpenConnection(entry?.ConnectionUrl);
                    break;
                case "deploy": await workspace.OpenDeployment(); break;
                case "manage": await workspace.OpenDeployment(entry?.Target); break;
                case "repair":
                // Repair and remove share the deployment page and pass the destination name as its
                // mode.
                case "remove": await workspace.OpenDeployment(entry?.Target, destination); break;
                case "upgrade": await workspace.OpenDeployment(entry?.Target, "upgrade"); break;
                case "check": workspace.OpenCheck(); break;
                case "operation":
                    // Without a pending task on the row this destination does nothing.
                    if (entry is not null && OverviewPage.PendingTask(entry) is { } pending)
                        await workspace.OpenTask(pending.Target, pending.OperationId);
                    break;
                case "cancel-preparation":
                    if (entry is not null && OverviewPage.PendingTask(entry) is { } preparing)
                    {
                        // The task page is opened first so the cancel request applies to that
                        // pending preparation.
                        await workspace.OpenTask(preparing.Target, preparing.OperationId);
                        await workspace.RequestCancelPreparation();
                    }
                    break;
                case "diagnose": workspace.OpenDiagnostics(); break;
                case "backup": workspace.OpenBackups(); break;
                case "uninstall-runtime":
                    if (entry is not null)
                        await workspace.OpenRuntimeUninstall(
                            entry.Target, entry.EnvironmentId, EnvironmentPresentation.RowTitle(entry, Text), false);
                    break;
                case "runtime-maintenance":
                    workspace.OpenRuntimeBackups();
                    break;
                // Also reached by "check" for non-WSL rows or a null entry? No: "check" has its
                // own case; this covers any destination not named above.
                default: workspace.OpenTargets(); break;
            }
        }
    }

    /// <summary>
    /// Asks for a new display name, prefilled with the row title and capped at 100 characters. It
    /// returns on any dialog result other than Primary and on a blank name. The trimmed name is
    /// saved to the catalog and then the workspace.
    /// </summary>
    private async Task Rename(EnvironmentEntry entry)
    {
        var field = new TextBox { Text = EnvironmentPresentation.RowTitle(entry, Text), MaxLength = 100 };
        if (await InstallerDialog.Show(root.XamlRoot, Text("installerHomeRename"),
            DialogKind.Confirm, new DialogPart[]
        {
            InstallerDialog.Secondary(EnvironmentPresentation.TargetLabel(entry.Target, Text)),
            InstallerDialog.Field(Text("installerHomeDisplayName"), field)
        }, Text("installerHomeSave"), Text("installerCancel")) != ContentDialogResult.Primary
                || string.IsNullOrWhiteSpace(field.Text))
            return;
        // The catalog is written first, so if that write fails with an IO or access error the
        // workspace rename is skipped and feedback is shown. Other exceptions propagate.
        try
        {
            catalog.SaveTarget(entry.Target, field.Text.Trim(), entry.ConnectionUrl);
            workspace.RenameEnvironment(entry.Target, field.Text.Trim());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowHomeFeedback("installerWorkflowIndexWriteFailed",
                "installerWorkflowIndexWriteHint", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Removes a row from the home list after confirmation. Workspace busy is checked before the
    /// dialog. Refresh and update work are checked after it, because they can start while the
    /// dialog is open.
    /// </summary>
    private async Task RemoveFromList(EnvironmentEntry entry)
    {
        if (workspace.IsBusy)
        {
            workspace.ShowBusy();
            return;
        }
        if (await InstallerDialog.Show(root.XamlRoot, Text("installerHomeRemoveFromListTitle"),
            DialogKind.Destructive, new DialogPart[]
            {
                InstallerDialog.Secondary(EnvironmentPresentation.RowTitle(entry, Text)
                    + " · " + EnvironmentPresentation.TargetLabel(entry.Target, Text)),
                InstallerDialog.Paragraph(Text("installerHomeRemoveFromListBody"))
            }, Text("installerHomeRemoveFromList"), Text("installerCancel")) != ContentDialogResult.Primary)
        {
            // Dismissing the dialog is journaled as Cancelled and nothing else changes.
            DiagnosticJournal.Write(new UiActionEvent(
                (DiagnosticWord)"forget", (DiagnosticWord)"home", UiActionResult.Cancelled));
            return;
        }
        if (refreshing || updateWork)
        {
            ShowHomeBusy();
            return;
        }
        // Holding refreshing blocks other refreshes and row operations during removal. Clearing
        // rowChecks leaves only this row showing its checking state.
        refreshing = true;
        homeNote = null;
        rowChecks.Clear();
        rowChecks[entry.Key] = HomeStatusPresentation.Checking(true);
        overview.Refresh();
        UiActionResult result = UiActionResult.Confirmed;
        string code = "";
        ListRemovalPresentation.Outcome outcome;
        try
        {
            // WSL rows go through the async local removal, which is given a predicate so it can
            // re-check that the workspace is still idle. Other rows are forgotten synchronously,
            // and only if the workspace is idle. A false result is journaled as Blocked.
            bool removed = MaintenancePresentation.Text(entry.Target, "transport") == "wsl"
                ? await catalog.ForgetUndeployedLocalAsync(entry, () => !workspace.IsBusy)
                : !workspace.IsBusy && catalog.ForgetConnection(entry);
            outcome = ListRemovalPresentation.Describe(removed);
            if (!removed)
                result = UiActionResult.Blocked;
        }
        catch (Exception exception)
        {
            outcome = ListRemovalPresentation.Describe(exception);
            result = UiActionResult.Failed;
            // Maps the exception to a journal code: ownership and coordinator errors carry their
            // own codes, file-system errors become TARGET_INDEX_WRITE_FAILED, and anything else
            // becomes CLIENT_EXCEPTION.
            code = exception switch
            {
                OwnershipEvidenceUnavailableException ownership => ownership.Code,
                CoordinatorException coordinator => coordinator.Code,
                IOException or UnauthorizedAccessException => "TARGET_INDEX_WRITE_FAILED",
                _ => "CLIENT_EXCEPTION"
            };
        }
        finally
        {
            // Runs on success and on caught exceptions alike, so the row's checking state and the
            // refreshing flag are always restored before the overview redraws.
            rowChecks.Remove(entry.Key);
            refreshing = false;
        }
        DiagnosticJournal.Write(new UiActionEvent(
            (DiagnosticWord)"forget", (DiagnosticWord)"home", result,
            (DiagnosticCode)code, (DiagnosticWord)MaintenancePresentation.Text(entry.Target, "transport"),
            (DiagnosticId)MaintenancePresentation.Text(entry.Target, "id")));
        overview.Refresh();
        // Detail, when present, is appended on its own line. Only the index-write hint is shown as
        // an error; every other outcome is a warning.
        if (outcome is not null)
            workspace.ShowHomeFeedback(overview.Frame, outcome.TitleKey,
                Text(outcome.MessageKey) + (outcome.Detail.Length > 0 ? "\n" + outcome.Detail : ""),
                outcome.MessageKey == "installerWorkflowIndexWriteHint"
                    ? InfoBarSeverity.Error : InfoBarSeverity.Warning,
                outcome.MessageKey);
    }
    /// <summary>
    /// Starts the client launch with results shown on the current page rather than home, and
    /// returns at once without waiting for the launch.
    /// </summary>
    private Task LaunchRegisteredClient()
    {
        OpenClientAsync((line, exit, blocked) => ShowClientLaunchOnPage(line, exit, blocked), onHome: false);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Asks the coordinator for release capabilities within 10 seconds and publishes the resulting
    /// tier to the layout. Any failure, including the timeout's cancellation, is swallowed and
    /// nothing is published.
    /// </summary>
    private async Task PublishReleaseTier(ICoordinatorClient coordinator)
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            InstallerLayout.PublishTier(ReleaseTierPolicy.FromCapabilities(
                await coordinator.CallAsync("GetReleaseCapabilities", new { }, timeout.Token)), Text);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Redraws the native workflow page from a snapshot. It does nothing before initialization or
    /// while settingNativeDraft is set.
    /// </summary>
    private void Render(InstallSnapshot snapshot)
    {
        if (!initialized || settingNativeDraft) return;
        // The device module checkbox always mirrors the client module checkbox.
        deviceModule.IsChecked = clientModule.IsChecked;
        requested = snapshot.Operation;
        var observed = NativeObserved;
        workspace.LaunchClient = observed.Client.Installed
            ? () => { _ = LaunchRegisteredClient(); return Task.CompletedTask; }
            : null;
        nativePlan = NativePlanPresentation.Create(
            requested, clientModule.IsChecked == true, SelectedDeviceMode, observed,
            controller.ComponentVersion, controller.DeliveryType, controller.UpdateIsCurrent);
        bool eligible = LocalBundle.UiRolloutCommandsEligible(DiskIdentityKind.Local, controller.DeliveryType);
        var viewState = NativeWorkflowViewState.Create(
            snapshot, nativePlan, observed, controller.DeliveryType, controller.CanCancel,
            submittingNative, waitingRequest, nativeInputError);
        RenderNativeEditor(observed, viewState);
        selection.Text = Text(viewState.FooterKey ?? UsabilityPresentation.NativeSelectionHint(
            nativePlan, observed, requested));
        nativeLayout.Target.Text = nativeLaunchLine ?? selection.Text;
        // An input error is journaled only when it differs from the last one journaled, so
        // repeated renders add no duplicate events. Going back to null updates the tracker without
        // writing an event.
        if (nativeInputError != journaledInputError)
        {
            journaledInputError = nativeInputError;
            if (nativeInputError is not null)
                DiagnosticJournal.Write(new UiFeedbackEvent(new DiagnosticWord("error"),
                    new DiagnosticKey(nativeInputError), new DiagnosticKey(""), new DiagnosticCode(snapshot.ErrorCode ?? ""),
                    new DiagnosticWord(page), page == "installerModules"));
        }
        // The client module can be toggled only when idle in the Ready phase, outside uninstall or
        // rollback cancellation, and when the bundle allows rollout commands.
        clientModule.IsEnabled = !viewState.Busy && snapshot.Phase == InstallPhase.Ready &&
            requested is not InstallOperation.Uninstall and not InstallOperation.CancelRollback && eligible;
        // The device module is never editable directly here; it follows the client module.
        deviceModule.IsEnabled = false;
        detail.Text = snapshot.Detail ?? "";
        progress.Update($"native-{snapshot.Operation}", snapshot.MessageKey,
            InstallerPolicy.IsBusy(snapshot.Phase), snapshot.Progress, snapshot.Telemetry);
        // The diagnostic area shows when there is detail text or a log file; the log link depends
        // only on the log file.
        diagnostic.Visibility = detail.Text.Length > 0 || controller.LogPath != null
            ? Visibility.Visible : Visibility.Collapsed;
        log.Visibility = controller.LogPath is null ? Visibility.Collapsed : Visibility.Visible;
        // Key for the current button set. If it is unchanged, the buttons are kept and only the
        // audit runs. Including displayLanguage makes a language switch rebuild the labels.
        string layout = viewState.ToString() + ":" + displayLanguage + ":" + string.Join("|", viewState.Actions.Select(action => action.ToString()));
        if (actionLayout == layout)
        {
            Audit();
            return;
        }
        actionLayout = layout;
        // Focus is captured by automation id before the buttons are cleared. On restore it falls
        // back to the last enabled, visible button if the old id is gone.
        var restore = nativeFocus.Remember();
        nativeButtons.Clear();

        var buttons = new List<Button>();
        foreach (var action in viewState.Actions)
        {
            var button = InstallerTheme.Button(Text(action.LabelKey), () => DispatchNativeAction(action.Command), action.Primary);
            if (action.Danger) InstallerTheme.Danger(button);
            AutomationProperties.SetAutomationId(button, "native:" + action.LabelKey);
            nativeButtons["native:" + action.LabelKey] = button;
            button.IsEnabled = action.Enabled;
            buttons.Add(button);
        }
        // The last action takes the primary slot if it is primary and not dangerous, or the danger
        // slot if it is dangerous, and is then removed from the middle list.
        var final = viewState.Actions.Count > 0 ? viewState.Actions[^1] : null;
        Button primary = final is { Primary: true, Danger: false } ? buttons[^1] : null;
        Button danger = final is { Danger: true } ? buttons[^1] : null;
        if (primary is not null || danger is not null) buttons.RemoveAt(buttons.Count - 1);
        // The first action becomes the secondary button only for discard, cancel or home, and only
        // if a button is left. For example, [Cancel, Submit(primary)] gives Cancel as secondary,
        // Submit as primary and no middle buttons.
        Button secondary = viewState.Actions.Count > 0 &&
            viewState.Actions[0].Command is NativeViewCommand.DiscardReview or NativeViewCommand.Cancel or NativeViewCommand.Home && buttons.Count > 0
                ? buttons[0] : null;
        if (secondary is not null) buttons.RemoveAt(0);
        nativeLayout.SetActions(secondary, buttons, danger, primary);
        nativeFocus.Restore(restore, id => nativeButtons.GetValueOrDefault(id),
            () => nativeButtons.Values.LastOrDefault(button => button.IsEnabled && button.Visibility == Visibility.Visible));
        Audit();
    }

    /// <summary>
    /// Journals the command as Succeeded when clicked, then runs it. Several branches start async
    /// work without awaiting it.
    /// </summary>
    private void DispatchNativeAction(NativeViewCommand command)
    {
        DiagnosticJournal.Write(new UiActionEvent(DiagnosticWord.FromIdentifier(command.ToString()),
            (DiagnosticWord)page, UiActionResult.Succeeded));
        switch (command)
        {
            case NativeViewCommand.Submit: StartNative(controller.Snapshot.Operation); break;
            case NativeViewCommand.DiscardReview: CancelNativeDraft(); break;
            case NativeViewCommand.ExitAndContinue: ExitAndContinue(); break;
            case NativeViewCommand.RetryAfterExit: controller.RetryAfterExit(); break;
            case NativeViewCommand.Cancel: controller.Cancel(); break;
            // The input error is cleared before retrying, so the next render does not show the
            // stale message.
            case NativeViewCommand.RetryReview: nativeInputError = null; controller.RetryReview(); break;
            case NativeViewCommand.Home: ShowHome(); break;
            case NativeViewCommand.Close: RequestClose(); break;
            case NativeViewCommand.Launch:
                // The launch line is cleared, and the callback fills it and re-renders, so the
                // target line shows the launch result instead of the selection text.
                nativeLaunchLine = null;
                OpenClientAsync((line, exit, blocked) =>
                {
                    nativeLaunchLine = line.Format(Text, DateTimeOffset.Now, exit, blocked);
                    Render(controller.Snapshot);
                }, onHome: false);
                break;
            case NativeViewCommand.ConfigureMode: _ = SwitchDeviceMode(false); break;
            case NativeViewCommand.RecoverMode: _ = SwitchDeviceMode(true); break;
            case NativeViewCommand.StartService:
                _ = StartDeviceService();
                break;
        }
    }

    /// <summary>
    /// Starts the device service unless this is a preview, the snapshot phase is busy (silent
    /// return) or a composite native run is active (shown as an input error). The start result is
    /// mapped to an error key, which may clear the error.
    /// </summary>
    private async Task StartDeviceService()
    {
        if (preview is not null)
        {
            modeNotice.Text = Text("installerPreviewActionSuppressed");
            return;
        }
        if (InstallerPolicy.IsBusy(controller.Snapshot.Phase))
            return;
        if (workspace.CompositeNativeRunning)
        {
            nativeInputError = "installerNativeCompositeRunning";
            Render(controller.Snapshot);
            return;
        }
        nativeInputError = NativeServiceStartWorkflow.InputErrorKey(
            await controller.StartDeviceService());
        Render(controller.Snapshot);
    }

    private InstallOptions NativeOptions()
    {
        return new InstallOptions(folder.Text, desktop.IsChecked == true, displayLanguage,
            clientModule.IsChecked == true, clientModule.IsChecked == true, SelectedDeviceMode);
    }

    /// <summary>
    /// Reviews edits to the options only in the Ready phase. An ArgumentException's message becomes
    /// the shown input error, and a successful review clears it.
    /// </summary>
    private void NativeDraftChanged()
    {
        if (!initialized || settingNativeDraft || controller.Snapshot.Phase != InstallPhase.Ready) return;
        try
        {
            controller.UpdateReview(NativeOptions());
            nativeInputError = null;
        }
        catch (ArgumentException exception) { nativeInputError = exception.Message; }
        Render(controller.Snapshot);
    }

    private async void StartNative(InstallOperation operation) => await SubmitNativeReview(operation);

    /// <summary>
    /// waitingRequest stays true while the exit request is pending so the render can reflect it.
    /// The finally resets it even if the request throws.
    /// </summary>
    private async void ExitAndContinue()
    {
        waitingRequest = true;
        Render(controller.Snapshot);
        try { await controller.RequestExitAndContinue(); }
        finally
        {
            waitingRequest = false;
            Render(controller.Snapshot);
        }
    }

    /// <summary>
    /// Uses the same preview, busy and composite guards as StartDeviceService. When confirm is
    /// false the dialog is skipped and the mode is configured directly.
    /// </summary>
    private async Task SwitchDeviceMode(bool recover, bool confirm = true)
    {
        if (preview is not null)
        {
            modeNotice.Text = Text("installerPreviewActionSuppressed");
            return;
        }
        if (InstallerPolicy.IsBusy(controller.Snapshot.Phase))
            return;
        if (workspace.CompositeNativeRunning)
        {
            nativeInputError = "installerNativeCompositeRunning";
            Render(controller.Snapshot);
            return;
        }
        var dialog = InstallerDialog.Create(root.XamlRoot, Text("installerSwitchMode"), DialogKind.ConfirmSafe,
            new[]
            {
                InstallerDialog.Paragraph(Text("installerModeSelectionNote")),
                InstallerDialog.Fact(Text("installerSelectedConfig"), deviceConfig.Text),
                InstallerDialog.Fact(Text("installerSelectedState"), deviceState.Text)
            }, Text("installerSwitchMode"), Text("installerCancel"));
        // The dialog is built even when confirm is false but is shown only when confirmation is
        // wanted.
        if (confirm && await DialogGate.ShowAsync(dialog) != ContentDialogResult.Primary) return;
        // Any result other than Accepted means the state moved underneath the request.
        if (await controller.ConfigureDeviceMode(recover, deviceConfig.Text, deviceState.Text) != NativeCommandResult.Accepted)
            nativeInputError = "installerNativeStateChanged";
        Render(controller.Snapshot);
    }

    /// <summary>
    /// Window close is cancelled and routed through the close decision, unless the engine is
    /// already closing, which lets it through.
    /// </summary>
    private void Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (engineClosing) return;
        args.Cancel = true;
        RequestClose();
    }

    /// <summary>
    /// The task is stored in LastClose before awaiting, so PreviewCloseRequest can race it against
    /// a dialog opening.
    /// </summary>
    private async void RequestClose()
    {
        Task close = DecideCloseAsync();
        LastClose = close;
        await close;
    }

    internal Task LastClose { get; private set; }

    /// <summary>
    /// Returns the dialog the close request presents, or null if the close decision finishes first.
    /// The handler is attached before RequestClose so a dialog presented synchronously is still
    /// captured.
    /// </summary>
    internal async Task<ContentDialog?> PreviewCloseRequest()
    {
        // Asynchronous continuations keep the awaiting code from running inline inside the
        // Presenting event.
        var opened = new TaskCompletionSource<ContentDialog>(TaskCreationOptions.RunContinuationsAsynchronously);
        void capture(ContentDialog dialog) => opened.TrySetResult(dialog);
        DialogGate.Presenting += capture;
        try
        {
            RequestClose();
            return await Task.WhenAny(opened.Task, LastClose) == opened.Task
                ? opened.Task.Result : null;
        }
        finally { DialogGate.Presenting -= capture; }
    }

    /// <summary>
    /// Builds the close dialog. Minimize-only decisions use a minimize label, export-discarding
    /// decisions a discard label, and all others plain close. The secondary button is "wait" when
    /// an export would be discarded, otherwise "stay".
    /// </summary>
    private ContentDialog CloseDialog(CloseDecision decision)
    {
        string primary = Text(decision.MinimizeOnly
            ? "installerHomeMinimize"
            : decision.DiscardsExport ? "installerDiagnosticsCloseDiscard" : "installerClose");
        var parts = new List<DialogPart> { InstallerDialog.Paragraph(Text(decision.NoticeKey)) };
        // The exporting paragraph is added unless the notice already is that text, so it never
        // appears twice.
        if (decision.DiscardsExport && decision.NoticeKey != "installerDiagnosticsCloseExporting")
            parts.Add(InstallerDialog.Paragraph(Text("installerDiagnosticsCloseExporting")));
        string secondary = Text(decision.DiscardsExport ? "installerDiagnosticsCloseWait" : "installerHomeStay");
        // When cancelling is offered, the dialog becomes destructive with cancel-install as its
        // primary button, and the computed label moves to the third button.
        if (!decision.OfferCancel)
            return InstallerDialog.Create(root.XamlRoot,
                Text("installerHomeCloseTitle"), DialogKind.ConfirmSafe, parts, primary, secondary);
        return InstallerDialog.Create(root.XamlRoot,
            Text("installerHomeCloseTitle"), DialogKind.Destructive, parts,
            Text("installerHomeCancelInstall"), secondary, primary);
    }

    /// <summary>
    /// Theme changes are marshalled onto the UI thread and ignored once engine closing has begun.
    /// </summary>
    private void SystemThemeChanged(ThemeSettings sender, object args)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (engineClosing) return;
            InstallerTheme.SystemHighContrast = sender.HighContrast;
            InstallerTheme.RefreshSystemTheme(root);
        });
    }

    /// <summary>
    /// Queued on the UI thread. If onboarding refuses to exit, nothing closes. engineClosing is set
    /// before Close so the Closing handler does not cancel it, and the theme handler is detached
    /// first.
    /// </summary>
    private void CloseForEngine()
    {
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (engineClosing) return;
            if (!await workspace.PrepareOnboardingExitAsync()) return;
            engineClosing = true;
            systemTheme.Changed -= SystemThemeChanged;
            Close();
            Application.Current.Exit();
        });
    }

    /// <summary>
    /// Completes after one dispatcher turn. If queuing fails, it completes immediately so callers
    /// never wait forever.
    /// </summary>
    private Task PreviewTurn()
    {
        var turn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(() => turn.TrySetResult()))
            turn.TrySetResult();
        return turn.Task;
    }

    /// <summary>
    /// Runs only when the preview requests GC stress. The second collection reclaims objects
    /// released by finalizers that ran during the wait.
    /// </summary>
    private void PreviewCollect()
    {
        if (preview?.GcStress != true) return;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }
}

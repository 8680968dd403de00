/*
 * Runs the workspace's commands through one wrapper, Run, which marks the workspace busy, routes
 * progress samples to the request bar, turns each failure code into a status title and feedback
 * bar, journals the outcome and repaints the editors once the command settles. Run and its
 * callbacks share mutable state: commandActive, requestProgressId, targetErrorCode, clientRunning
 * and the last-error fields. A callback sets these, and Run reads them after the await to choose
 * what to show. Around it sit the host-key confirmation that lets Run retry once, the wait for a
 * running client to exit, the file and folder pickers, and the release and target inspections.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Runs one command callback and presents its outcome. An exclusive run refuses to start while
    /// another exclusive command is active. A non-exclusive run skips the busy bookkeeping and the
    /// progress bar but still shares the status line, the feedback bar and the final repaint. The
    /// order is fixed: mark busy, clear old feedback, await the callback, map any failure to a
    /// page, then in finally release the busy state, repaint, show feedback, journal and raise the
    /// end events.
    /// </summary>
    private async Task Run(
        Func<Task> callback,
        bool exclusive = true,
        string? action = null,
        bool afterHostKeyTrust = false,
        string busyKey = "installerProgressWorking",
        bool userRead = false)
    {
        // Without an explicit action, the journal word comes from the callback's method name, so a
        // method group such as Inspect names itself.
        string actionWord = action
            ?? DiagnosticWord.FromIdentifier(callback.Method.Name).Value;
        // A second exclusive command is only journaled as Busy and dropped. No busy state, status
        // text or feedback changes here; the visible busy notice comes from ShowBusy.
        if (exclusive && commandActive)
        {
            DiagnosticJournal.Write(new UiActionEvent(
                actionWord,
                CurrentPage,
                UiActionResult.Busy,
                default,
                default,
                default,
                default));
            return;
        }
        // Counts each exclusive run that gets past the busy check.
        if (exclusive) servicesObservation++;
        using var diagnosticScope = DiagnosticScope.Begin(actionWord, CurrentPage);
        var clock = Stopwatch.StartNew();
        var result = UiActionResult.Completed;
        string resultCode = "";
        string? statusKey = busyKey;
        if (exclusive)
        {
            // clientRunning is cleared so that a NATIVE_CLIENT_RUNNING failure below only acts on
            // a client found by this run's callback.
            clientRunning = null;
            commandActive = true;
            commandTask = "";
            taskBusyKey = busyKey;
            // Each exclusive run gets a fresh id. Samples queued by an earlier command carry the
            // old id and fail the guard in the progress callback.
            requestProgressId = Guid.NewGuid().ToString("N");
            RenderInputLock();
            RenderResourcePresentation();
        }
        // The id is captured now. A non-exclusive run captures whatever id is current, but the
        // guard's exclusive test keeps its samples off the bar anyway.
        string? progressRequest = requestProgressId;
        using var progressScope = CoordinatorProgressScope.Begin(
            sample => window.DispatcherQueue.TryEnqueue(() =>
            {
                // Samples arrive through the dispatcher queue, possibly after the command ended.
                // The guard drops them once closed or after a newer command; only an exclusive
                // command's request bar shows them.
                if (!closed
                    && progressRequest == requestProgressId
                    && exclusive)
                {
                    requestProgress.Report(sample);
                }
            }));
        if (CurrentPage == "installerOperations") { RenderOperationControls(); RenderTaskEditor(); }
        // Snapshot of the target revision. After the await, a differing revision means the
        // operator changed the target meanwhile, and a target-page failure is then not pinned on
        // the new target.
        int requestTargetRevision = targetRevision;
        long requestSelection = operationSelectionRevision;
        bool taskRequest = CurrentPage == "installerOperations";
        // The status line starts on the busy text. The finally block compares against this text
        // and the ready text to tell whether a failure title replaced it.
        status.Text = text(statusKey);
        // Feedback and error details from the previous command are cleared before this one can set
        // its own.
        feedback.IsOpen = false;
        busyNotice = false;
        lastErrorCode = "";
        lastErrorDetail = "";
        if (exclusive)
            requestProgress.Update(
                requestProgressId,
                statusKey,
                commandActive,
                null,
                null,
                RequestBarVisible);
        RenderTargetEditor();
        RenderUtilityContext();
        string? feedbackHint = null;
        string? feedbackHintText = null;
        InfoBarSeverity feedbackSeverity = InfoBarSeverity.Error;
        (string Label, Action Execute)? feedbackAction = null;
        bool retryAfterTrust = false;
        bool reportAlways = false;
        // On success an open workspace returns the status to the ready text, which later
        // suppresses the failure feedback.
        try { await callback(); if (ShowsModification) ShowPage("installerReady"); }
        catch (ShownRefusal refusal)
        {
            // A ShownRefusal means the callback already showed its own reason, so only the result
            // and code are recorded. A closed workspace counts it as abandoned.
            result = ShowsModification
                ? UiActionResult.Failed : UiActionResult.Abandoned;
            resultCode = refusal.Code;
            if (ShowsModification) ShowPage("installerReady");
        }
        catch (CoordinatorException error)
        {
            // This code is the one failure still presented after the workspace closed. For
            // example, NO_CHANGES while closed gives Abandoned and stops at the early return;
            // while open it gives NoChanges and carries on to its branch.
            reportAlways =
                error.Code == "COMPOSITE_BACKEND_NOT_SUBMITTED";
            result = !ShowsModification && !reportAlways
                ? UiActionResult.Abandoned
                : error.Code == "NO_CHANGES"
                ? UiActionResult.NoChanges
                : error.Code == "AUTHORIZATION_CANCELLED"
                ? UiActionResult.Cancelled : UiActionResult.Failed;
            resultCode = error.Code;
            // Returning from the catch still runs the finally block, so the busy state is released
            // and the Abandoned result is journaled.
            if (!ShowsModification && !reportAlways) return;
            if (error.Code == "AUTHORIZATION_CANCELLED")
            {
                // The administrator changed their mind, nothing failed:
                // no error is shown.
                ShowPage("installerReady");
                return;
            }
            // afterHostKeyTrust is passed so HostKeyConfirmation can tell a retry, made after
            // trusting a key, from a first attempt.
            if (HostKeyConfirmation.Asks(error.Code, error.SafeMessage, afterHostKeyTrust))
            {
                // A key not yet trusted: the remedy is trusting it.
                bool trusted = await ConfirmHostKeyAsync(error);
                // The status is reset to ready and the error fields are emptied, so the finally
                // block shows no failure feedback for the untrusted key itself. A trusted key sets
                // retryAfterTrust, and the finally block reruns the callback once the page has
                // settled.
                result = UiActionResult.Abandoned;
                ShowPage("installerReady");
                lastErrorCode = "";
                lastErrorDetail = "";
                diagnosticOutput.Text = "";
                if (trusted) { retryAfterTrust = ShowsModification; return; }
                if (!ShowsModification) return;
                ShowFeedbackKeys("installerHostKeyNotTrusted",
                    "installerHostKeyNotTrustedHint",
                    InfoBarSeverity.Informational);
                return;
            }
            // For operator-initiated reads on the operations page, a failure that leaves the task
            // disconnected is remembered with its code and local time.
            if (userRead && CurrentPage == "installerOperations"
                && TaskNavigationPolicy.LeavesDisconnected(operationConnected,
                    error.Code))
                reconnectFailure = (error.Code, DateTime.Now);
            // The detail text goes both to the diagnostics box and to lastErrorDetail, so the two
            // show the same thing.
            diagnosticOutput.Text = CoordinatorFailurePresentation.DetailText(
                error.Code,
                error.SafeMessage);
            lastErrorCode = error.Code;
            lastErrorDetail = diagnosticOutput.Text;
            // When the runtime itself is unavailable, the feedback is informational and offers a
            // way home. Taking it drops the page's cleanup action first, then ShowPage raises
            // BackRequested.
            if (UsabilityPresentation.RuntimeUnavailable(error.Code))
            {
                feedbackSeverity = InfoBarSeverity.Informational;
                feedbackAction = ("installerHomeBack", () =>
                {
                    CleanupAction = null;
                    ShowPage("installerHome");
                });
            }
            // A target-page failure is recorded only if the target has not changed since the
            // command began. The host-key code is excluded because it is handled by confirmation,
            // not as a target failure.
            if (CurrentPage == "installerTargets" && requestTargetRevision == targetRevision
                && error.Code != "HOST_KEY_CONFIRMATION_REQUIRED")
            {
                targetErrorCode = error.Code;
                ShowPage(UsabilityPresentation.FailureTitle(error.Code));
            }
            else if (CurrentPage == "installerOperations" && !completionChecking
                && (error.Code.StartsWith("SSH_", StringComparison.Ordinal)
                    || error.Code is "OPERATION_CONNECTION_CHANGED"
                        or "OPERATION_IDENTITY_CHANGED"))
            {
                ShowConnectionFailure(error.Code);
                ShowPage("installerEditorUnreachable");
            }
            else if (error.Code == "NO_CHANGES")
            {
                // NO_CHANGES discards the current plan and selection and records a NoChanges
                // outcome before the ready page and its informational notice are shown.
                NoChangesFound();
                ShowPage("installerReady");
                ShowFeedbackKeys("installerWorkflowNoChanges",
                    "installerWorkflowNoChangesHint",
                    InfoBarSeverity.Informational);
            }
            else if (UpdateChannelPolicy.Notice(
                    error.Code, Selected(releaseChannel, "")) is (var noticeKey, var noticeHint))
            {
                ShowPage("installerReady");
                if (error.SafeMessage is { Length: > 0 } noticeDetail)
                    lastErrorDetail = error.Code + "\n" + noticeDetail;
                // The outcome is recorded under the current catalog, action and module key, so
                // ActiveOutcome only reports it while that same selection stays in place.
                lastOutcome = ReleaseOutcome.Of(CurrentOutcomeKey(), error.Code);
                (string, Action)? noticeAction = null;
                if (UpdateChannelPolicy.NoticeAction(error.Code, Selected(releaseChannel, ""))
                    is { } noticeChoice)
                    noticeAction = (noticeChoice.KeyOrLiteral,
                        () => SwitchReleaseChannel(noticeChoice.Channel));
                ShowFeedbackKeys(noticeKey, noticeHint, InfoBarSeverity.Informational, noticeAction);
            }
            else if (error.Code == "TARGET_INDEX_WRITE_FAILED")
            {
                ShowPage("installerReady");
                ShowFeedbackKeys("installerWorkflowIndexWriteFailed",
                    "installerWorkflowIndexWriteHint",
                    InfoBarSeverity.Error);
            }
            else if (error.Code == "CLIPBOARD_WRITE_FAILED")
            {
                ShowPage("installerReady");
                ShowFeedbackKeys("installerWorkflowCopyFailed",
                    "installerWorkflowCopyHint",
                    InfoBarSeverity.Error);
            }
                else if (error.Code == "CLIENT_LAUNCH_FAILED")
                {
                    ShowPage("installerReady");
                    ShowFeedbackKeys("installerWorkflowClientLaunchFailed",
                        "installerWorkflowConnectClientHint",
                        InfoBarSeverity.Error);
                }
                else if (error.Code == "PREVIEW_ACTIVATION_CODE_INVALID"
                    && coordinator is PreviewCoordinatorClient)
                {
                    // Only the preview coordinator gets this hint page for an invalid activation
                    // code. With any other coordinator, the code falls through to the general
                    // mapping below.
                    ShowPage("installerPreviewActivationErrorHint");
                }
            else
            {
                // The two selections that follow only move to a page. Both codes then go on
                // through the title chain below, so they still receive a status title and
                // feedback.
                if (error.Code == "RUNTIME_MAINTENANCE_ACTIVE")
                {
                    // Maintenance belongs to the Runtime backups page,
                    // which owns the maintenance operation.
                    SelectPage("installerRuntimeBackups");
                    runtimeBackups.Discover();
                }
                if (error.Code == "INCREMENTAL_BASE_REQUIRED")
                {
                    // No previous deployment is on record for this
                    // service; the base is given on the resources page.
                    SelectPage("installerResources");
                    if (deploymentAdvanced is not null)
                        deploymentAdvanced.IsExpanded = true;
                }
                if (error.Code == "DISTRIBUTION_PLAN_REQUIRED")
                {
                    ShowPage("installerReleasePlanRequired");
                }
                else if (CurrentPage == "installerWorkflowConnectTitle")
                {
                    // On the connection check page, the failure title and hint come from the
                    // connection-check table. An unmapped code falls back to the not-confirmed
                    // title.
                    var connectionFailure = ConnectionCheckPresentation.Failure(error.Code);
                    ShowPage(connectionFailure?.Title
                        ?? "installerWorkflowConnectionNotConfirmed");
                    feedbackHint = connectionFailure?.Hint;
                }
                else if (CoordinatorFailurePresentation.Keys(
                    error.Code,
                    error.SafeMessage) is { } recovery)
                {
                    ShowPage(recovery.Title);
                    feedbackHint = recovery.Help;
                    feedbackSeverity = Severity(
                        CoordinatorFailurePresentation.Severity(error.Code));
                    // Specific help text wins. Otherwise, when the help key quotes a button, the
                    // primary button's current label is put into it; otherwise the hint key alone
                    // is used.
                    feedbackHintText =
                        CoordinatorFailurePresentation.HelpText(
                            error.Code, error.SafeMessage, text)
                        ?? (DeploymentFlowPresentation.QuotesButton(recovery.Help)
                            ? DeploymentFlowPresentation.WithLabel(
                                text(recovery.Help), PrimaryLabel())
                            : null);
                    // The exit-and-continue action is offered only when the callback recorded a
                    // running client whose blocker allows an exit request. Either early return
                    // keeps the recovery title and hint already set.
                    if (error.Code == "NATIVE_CLIENT_RUNNING"){
                        var running = clientRunning;
                        if (running is null) return;
                        var blocker = running.Blocker;
                        if (blocker is not { CanRequestExit: true }) return;
                        feedbackHintText = DeploymentFlowPresentation.WithLabel(
                            text("installerWorkflowClientRunningExitHelp"), PrimaryLabel())
                            + (string.IsNullOrEmpty(error.SafeMessage) ? "" : "\n" + error.SafeMessage);
                        feedbackAction = ("installerExitAndContinue",
                            new Action(() => _ = ExitClientAndContinue(running.Folder)));
                    }
                }
                else
                {
                    if (CoordinatorFailurePresentation.IsInputRefusal(error.Code))
                        feedbackHint = "installerWorkflowInputHint";
                    // Codes without a recovery entry are mapped here. Any other code goes to
                    // DeploymentBackendBoundary.FailureTitle, which takes the error by reference.
                    var page = error.Code switch
                    {
                        "BACKEND_AUTHORIZATION_UPGRADE_REQUIRED" =>
                            "installerAuthorizationUpgradeRequired",
                        "BACKEND_AUTHORIZATION_UNAVAILABLE"
                            or "UNKNOWN_METHOD" =>
                            "installerAuthorizationUnavailable",
                        "SUPER_ADMIN_VERIFICATION_REQUIRED" =>
                            "installerAuthorizationRequired",
                        "INCREMENTAL_BASE_REQUIRED" =>
                            "installerIncrementalResourceHint",
                        "TRANSFER_PAUSED" =>
                            "installerTransferPaused",
                        "CANCELLED_OPERATION_REQUIRES_NEW_PLAN" =>
                            "installerNewPlanRequired",
                        "EMPTY_SELECTION" =>
                            "installerSelectModules",
                        "VERIFIED_BACKUP_REQUIRED" =>
                            "installerChooseVerifiedBackup",
                        "RESTORE_CONFIRMATION_REQUIRED" =>
                            "installerConfirmRestore",
                        "RESOURCE_REQUIRED" =>
                            "installerResourceRequired",
                        "TARGET_INPUT_REQUIRED" =>
                            "installerEditorTargetRequired",
                        "OPERATION_IN_PROGRESS" =>
                            "installerEditorLocked",
                        "LICENSE_ACTIVATION_REQUIRED" =>
                            "installerEditorLicensePending",
                        "ACTIVATION_CODE_REQUIRED" =>
                            "installerEditorActivationRequired",
                        "PREPARATION_RUNTIME_REGISTRATION_PRESENT" or
                        "RUNTIME_IMPORT_RECOVERY_REQUIRED" or
                        "PREPARATION_TARGET_STATE_PRESENT" or
                        "PREPARATION_NOT_PAUSED" =>
                            "installerTaskCancelPreparationRefused",
                        "ROLLBACK_NOT_AVAILABLE" =>
                            "installerRollbackAvailability",
                        _ => DeploymentBackendBoundary.FailureTitle(ref error),
                    };
                    ShowPage(page);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as informational, not as a failure, and the release hint
            // says the resource step was cancelled.
            result = UiActionResult.Cancelled;
            if (ShowsModification)
            {
                ShowPage("installerReady");
                releaseHint.Text = text("installerResourceCancelled");
                ShowFeedbackKeys("installerResourceCancelledTitle",
                    "installerResourceCancelledHint",
                    InfoBarSeverity.Informational);
            }
        }
        catch (JsonException)
        {
            // An unreadable response is logged as INVALID_RESPONSE. The page shown depends on
            // whether Inspect had already marked the target inspection invalid.
            result = UiActionResult.Failed;
            resultCode = "INVALID_RESPONSE";
            if (ShowsModification)
                ShowPage(targetErrorCode == "INSPECTION_INVALID"
                    ? "installerUxInspectionError"
                    : "installerInvalidConfiguration");
        }
        catch (Exception exception)
        {
            result = UiActionResult.Failed;
            // I/O exceptions are treated as a lost connection and all others as client faults.
            // Both are also written to the journal as unhandled errors.
            resultCode = exception is IOException
                ? "CONNECTION_UNAVAILABLE" : "CLIENT_EXCEPTION";
            DiagnosticJournal.Write(UnhandledErrorEvent.From(
                "workspace-command", exception));
            if (ShowsModification)
            {
                ShowPage(CurrentPage == "installerTargets"
                    ? UsabilityPresentation.FailureTitle(targetErrorCode)
                    : "installerCoordinatorDisconnected");
                if (CurrentPage == "installerOperations")
                {
                    if (userRead)
                        reconnectFailure = (resultCode, DateTime.Now);
                    ShowConnectionFailure("");
                }
            }
        }
        finally
        {
            // The busy flag is released before repainting, so RenderInputLock and the editors see
            // the workspace as idle.
            if (exclusive)
            {
                commandActive = false;
                commandTask = "";
                taskBusyKey = "";
            }
            if (!closed)
            {
                // The request bar is told the command is no longer active. The last argument is
                // commandActive, now false.
                if (exclusive)
                    requestProgress.Update(
                        requestProgressId,
                        statusKey,
                        false,
                        null,
                        null,
                        commandActive);
                // A busy notice shown by ShowBusy during this exclusive command is closed once the
                // command ends.
                if (exclusive && busyNotice)
                {
                    busyNotice = false;
                    feedback.IsOpen = false;
                }
                RenderInputLock();
                RenderDeploymentEditor();
                RenderTargetEditor();
                RenderOperationControls();
                RenderTaskEditor();
                RenderUtilityContext();
                RenderDiagnosticsDetails();
                RenderBackup();
                // Feedback appears only when the status holds something other than the ready or
                // busy text, meaning a failure title was set. On the operations page it also needs
                // a live connection. For example, a success leaves installerReady, so nothing
                // opens.
                if ((ShowsModification || reportAlways)
                    && status.Text != text("installerReady")
                    && status.Text != text(statusKey)
                    && (CurrentPage != "installerOperations" || operationConnected))
                {
                    // The hint defaults to the generic retry hint, or on the targets page to the
                    // hint for the recorded target error code.
                    var hintKey = feedbackHint
                        ?? (CurrentPage == "installerTargets"
                            ? UsabilityPresentation.FailureHint(targetErrorCode)
                            : "installerWorkflowRetryHint");
                    ShowFeedback(status.Text,
                        feedbackHintText ?? text(hintKey),
                        feedbackSeverity, statusKey, hintKey, feedbackAction);
                }
            }
            // Each run that gets past the busy check is journaled once here, including runs whose
            // workspace closed meanwhile, with its elapsed milliseconds.
            DiagnosticJournal.Write(new UiActionEvent(
                actionWord,
                CurrentPage,
                result,
                resultCode,
                Transport,
                targetId.Text.Trim(),
                clock.ElapsedMilliseconds));
            // The end events fire only for exclusive runs of an open workspace. CommandEnded fires
            // before CommandSettled.
            if (exclusive && !closed)
            {
                CommandEnded?.Invoke(result, clock.Elapsed);
                CommandSettled?.Invoke();
            }
            // Only after everything the callback shows has been shown,
            // so the retry runs from a settled page.
            if (retryAfterTrust && !closed)
                await Run(callback, exclusive, action,
                    afterHostKeyTrust: true, busyKey);
        }
    }

    /// <summary>
    /// A command's outcome is shown only while the workspace is open; once closed, nothing is
    /// left to show it and the run counts as abandoned.
    /// </summary>
    private bool ShowsModification => !closed;

    /// <summary>The cleanup the page offered for the stopped runtime; leaving for home drops it.</summary>
    private Action? CleanupAction { get; set; }

    /// <summary>
    /// Shows a command's outcome by its text key. Home belongs to the window, so that key leaves
    /// for it as every page's Back does; any other key is said in the status line, which Run
    /// compares with the busy and ready texts to tell whether a failure was shown.
    /// </summary>
    private void ShowPage(string key)
    {
        // The status-text branch also feeds Run's finally block, which treats any status other
        // than ready or busy as a shown failure.
        if (key == "installerHome") BackRequested?.Invoke();
        else status.Text = text(key);
    }

    /// <summary>
    /// A channel notice's remedy chooses the channel as the operator would, so the choice is
    /// remembered and that channel's catalog loads.
    /// </summary>
    private void SwitchReleaseChannel(string channel)
    {
        // If no item carries a matching tag, the current selection stays as it is.
        if (releaseChannel.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == channel) is { } choice)
            releaseChannel.SelectedItem = choice;
    }

    /// <summary>
    /// Outcomes are keyed by catalog, action and selected modules, so a recorded outcome belongs to
    /// exactly that combination.
    /// </summary>
    private string CurrentOutcomeKey() =>
        ReleaseOutcome.KeyOf(ReleaseCatalogKey, Action, SelectedModules());

    /// <summary>
    /// ReleaseOutcome.Applying receives both the last recorded outcome and the current key.
    /// </summary>
    private ReleaseOutcome ActiveOutcome =>
        ReleaseOutcome.Applying(lastOutcome, CurrentOutcomeKey());

    private void NoChangesFound()
    {
        // The plan is invalidated for the NoChanges reason before the distribution selection is
        // cleared and the outcome is recorded under the now-current key.
        Invalidate(InvalidationReason.NoChanges, false);
        ClearDistributionSelection();
        releaseHint.Text = text("installerWorkflowNoChangesHint");
        lastOutcome = ReleaseOutcome.Of(CurrentOutcomeKey(), "NO_CHANGES");
    }

    private async Task<bool> ConfirmHostKeyAsync(CoordinatorException error)
    {
        // The fingerprint is read from the coordinator's message; without one there is nothing to
        // confirm and the key stays untrusted.
        var fingerprint = HostKeyConfirmation.Fingerprint(error.SafeMessage);
        if (fingerprint is null) return false;
        int revision = targetRevision;
        // The preview coordinator may answer through the PreviewHostKeyAnswer delegate; otherwise
        // the operator decides in a dialog, and only its primary button counts as acceptance.
        bool accepted = coordinator is PreviewCoordinatorClient
            && PreviewHostKeyAnswer is { } preview
            ? await preview(fingerprint)
            : await DialogGate.ShowAsync(
                DeploymentDialogs.HostKey(
                    navigation.XamlRoot,
                    text,
                    host.Text,
                    fingerprint))
                == ContentDialogResult.Primary;
        // An answer that arrives after the workspace closed or the target changed is ignored, so a
        // fingerprint is never applied to a different target.
        if (!accepted || closed || revision != targetRevision) return false;
        // The fingerprint is written through Programmatic, so this change is applied as the
        // program's own and not as operator input.
        Programmatic(() => hostKey.Text = fingerprint);
        return true;
    }

    private async Task ExitClientAndContinue(string installFolder)
    {
        // The exit request runs on a pool thread, and a false result means the client could not be
        // asked to exit.
        if (!await Task.Run(() => ProcessRequestExit.Invoke(installFolder)))
        {
            ShowFeedbackKeys("installerNativeClientRunningTitle",
                "installerExitUnavailable",
                InfoBarSeverity.Warning);
            return;
        }
        ShowFeedback(text("installerWaitingForExit"), "",
            InfoBarSeverity.Informational, "installerWaitingForExit",
            "installerWaitingForExit");
        // Polls every 250 ms for up to 60 seconds, at most about 240 waits. The token only cancels
        // the delay, so a running ProcessFind call is allowed to finish.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            while (await Task.Run(() => ProcessFind.Invoke(installFolder)) is not null)
                await Task.Delay(250, limit.Token);
        }
        catch (OperationCanceledException)
        {
            // Timing out only warns; the operator can still close the client by hand and run the
            // command again.
            if (!closed) ShowFeedbackKeys("installerNativeClientRunningTitle",
                "installerWorkflowExitTimeout",
                InfoBarSeverity.Warning);
            return;
        }
        // On exit, the notice names the primary button's current label so the operator knows which
        // button continues.
        if (!closed) ShowFeedback(
            DeploymentFlowPresentation.WithLabel(
                text("installerWorkflowClientExited"), PrimaryLabel()),
            "", InfoBarSeverity.Informational,
            "installerWorkflowClientExited", "installerWorkflowClientExited");
    }

    // One place that decides how a refusal presents itself.
    internal static InfoBarSeverity Severity(FailureSeverity severity) =>
        severity switch
        {
            FailureSeverity.Neutral => InfoBarSeverity.Informational,
            FailureSeverity.Warning => InfoBarSeverity.Warning,
            _ => InfoBarSeverity.Error,
        };

    // ===== presentation / input contracts =====

    public bool IsBusy => commandActive;
    /// <summary>
    /// Raised after CommandEnded when an exclusive command finishes in an open workspace.
    /// </summary>
    public event Action? CommandSettled;
    /// <summary>
    /// Carries the command's result and its elapsed time.
    /// </summary>
    public event Action<UiActionResult, TimeSpan>? CommandEnded;

    /// <summary>
    /// Reselects the current page, clears error details and shows the busy notice. busyNotice is
    /// set last so Run's finally block knows to close it.
    /// </summary>
    public void ShowBusy()
    {
        SelectPage(CurrentPage);
        lastErrorCode = "";
        lastErrorDetail = "";
        ShowFeedbackKeys("installerWorkflowRequestBusy",
            "installerWorkflowRequestBusyHint", InfoBarSeverity.Informational);
        busyNotice = true;
    }

    /// <summary>
    /// Closes the feedback bar and forgets the busy notice and the last error, so later diagnostics
    /// no longer report them.
    /// </summary>
    public void DismissFeedback()
    {
        feedback.IsOpen = false;
        busyNotice = false;
        lastErrorCode = "";
        lastErrorDetail = "";
    }

    /// <summary>
    /// The picker is tied to the window's handle, as a WinUI desktop window requires. A cancelled
    /// pick returns null.
    /// </summary>
    private async Task<string?> PickFolderAsync()
    {
        var picker = new FolderPicker();
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    /// <summary>
    /// Same as the folder picker; the wildcard filter shows every file type.
    /// </summary>
    private async Task<string?> PickFileAsync()
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        return (await picker.PickSingleFileAsync())?.Path;
    }

    /// <summary>
    /// Picking is refused while a command runs or after close. The button is disabled during the
    /// dialog and afterwards re-enabled only if no command has started meanwhile.
    /// </summary>
    private async Task Pick(Button button, Func<Task<string?>> choose,
        Action<string> chosen)
    {
        if (commandActive || closed)
            return;
        button.IsEnabled = false;
        try
        {
            var value = await choose();
            // A cancelled pick or a workspace closed during the dialog leaves the field untouched.
            if (value is not null && !closed)
                chosen(value);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DiagnosticJournal.Write(UnhandledErrorEvent.From("workspace-picker", exception));
            if (!closed)
                ShowFeedbackKeys(CoordinatorFailurePresentation.FallbackTitle(false),
                    "installerPickerFailed",
                    InfoBarSeverity.Error);
        }
        finally
        {
            button.IsEnabled = !commandActive;
        }
    }
    // ===== validation and inspection =====

    private Task InspectRelease() =>
        InspectRelease("", "");

    /// <summary>
    /// A prepared digest, when non-empty, replaces both the stored plan digest and its offline
    /// directory, so the two always come from the same source.
    /// </summary>
    private async Task InspectRelease(
        string preparedDigest,
        string preparedOffline,
        CancellationToken cancellationToken = default)
    {
        string selected = releaseDirectory.Text.Trim();
        if (selected.Length == 0)
            throw new CoordinatorException("RESOURCE_REQUIRED");
        string baseDirectory = baseReleaseDirectory.Text.Trim();
        // The draft and target revisions and both directories are captured before the call. Any
        // change while it runs makes the result stale, and it is thrown away.
        int revision = draft.Revision;
        int target = targetRevision;
        JsonElement result = await coordinator.CallAsync("InspectRelease", new
        {
            releaseDirectory = selected,
            baseReleaseDirectory = baseDirectory,
            distributionPlanDigest = preparedDigest.Length > 0
                ? preparedDigest : distributionPlanDigest,
            distributionOfflineDirectory = preparedDigest.Length > 0
                ? preparedOffline : distributionOfflineDirectory,
        }, cancellationToken);
        // StaleInput.Of receives each change flag with its kind, so the stale exception lists
        // every kind that changed, not only the first.
        if (closed || target != targetRevision || revision != draft.Revision
            || selected != releaseDirectory.Text.Trim()
            || baseDirectory != baseReleaseDirectory.Text.Trim())
            throw StaleInput.Changed(StaleInputSite.InspectRelease,
                StaleInput.Of((closed, StaleInputChange.Closed),
                    (target != targetRevision, StaleInputChange.Target),
                    (revision != draft.Revision, StaleInputChange.Draft),
                    (selected != releaseDirectory.Text.Trim()
                        || baseDirectory != baseReleaseDirectory.Text.Trim(),
                        StaleInputChange.Directory)));
        string normalized = Value(result, "releaseDirectory");
        // The coordinator's normalized path is written back only when it differs, which avoids a
        // needless text change.
        if (normalized.Length > 0 && normalized != releaseDirectory.Text)
            releaseDirectory.Text = normalized;
        // Clone keeps the stored element usable independently of the response document it came
        // from.
        resource = result.Clone();
        RenderResource();
        RenderModuleAvailability();
    }

    private async Task Inspect()
    {
        // The inspection is marked stale and the backup list switches to loading before the call,
        // so the page never shows the previous target's state during it.
        targetInspectionFresh = false;
        targetErrorCode = "";
        int revision = targetRevision;
        JsonElement target = CurrentTarget;
        backupList = BackupListState.Loading;
        backupFailureCode = "";
        RenderBackup();
        // TargetConfigured is raised only outside check-only mode, and only for WSL or when both
        // host and user are filled in.
        if (!checkOnly
            && (Transport == "wsl" || (host.Text.Trim().Length > 0 && user.Text.Trim().Length > 0)))
            TargetConfigured?.Invoke((JsonElement)target.Clone());
        try
        {
            JsonElement result = await coordinator.CallAsync("Inspect", new { target, credentials = Credentials() });
            if (closed || revision != targetRevision)
                throw StaleInput.Changed(StaleInputSite.Inspect,
                    StaleInput.Of((closed, StaleInputChange.Closed),
                        (revision != targetRevision, StaleInputChange.Target)));
            SetInspection(result);
        }
        catch (CoordinatorException exception) when (exception.Code == "HOST_KEY_CONFIRMATION_REQUIRED")
        {
            // A host-key request is not a read failure. The backup list leaves the loading state,
            // and the exception propagates so Run can offer confirmation.
            if (!closed && revision == targetRevision && backupList == BackupListState.Loading)
            {
                backupList = BackupListState.NotRead;
                RenderBackup();
            }
            throw;
        }
        catch (CoordinatorException exception)
        {
            // When ShowBackupReadFailure reports that it showed the failure, a ShownRefusal is
            // thrown so Run does not show it again.
            bool refused = false;
            if (!closed && revision == targetRevision)
            {
                targetErrorCode = exception.Code;
                TargetUnreachable?.Invoke(target, exception.Code);
                refused = ShowBackupReadFailure(exception.Code, exception.SafeMessage);
            }
            if (refused) throw new ShownRefusal(exception.Code);
            throw;
        }
        catch (Exception exception)
        {
            bool refused = false;
            if (!closed && revision == targetRevision)
            {
                // The local code tells invalid JSON, lost connections and other faults apart. Run
                // later reads INSPECTION_INVALID to pick the inspection error page.
                targetErrorCode = exception is JsonException
                    ? "INSPECTION_INVALID"
                    : exception is IOException
                    ? "CONNECTION_UNAVAILABLE" : "INSPECTION_FAILED";
                TargetUnreachable?.Invoke(target, targetErrorCode);
                refused = ShowBackupReadFailure(targetErrorCode, "");
            }
            if (refused) throw new ShownRefusal(targetErrorCode);
            throw;
        }
    }
}

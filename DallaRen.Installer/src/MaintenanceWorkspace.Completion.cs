/*
 * Checks a finished maintenance operation against the coordinator, announces task summaries to
 * assistive technology, and drives preview scenarios whose screens it then audits.
 * VerifyCompletion runs a fixed chain: the Diagnose readback, then onboarding, then a connection
 * check when a server module exists, then a client-launch refresh, and last a session inspection
 * for the composite change. After each await it calls StillObserving with the operation id and
 * target revision captured at the start, so replies for a task or target the user has left never
 * reach the screen. The preview methods require a PreviewCoordinatorClient and swap the apply,
 * host-key and process hooks. AuditDeploymentStatePage then reports each expected state through
 * its expect callback, and RemovePreviewHooks puts the native process guard back.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DallaRen.Installer;
using DallaRen.Installer.Protocol;
using StateHeaderPart = DallaRen.Installer.InstallerParts.StateHeaderPart;
using SectionPart = DallaRen.Installer.InstallerParts.SectionPart;
using FactRowPart = DallaRen.Installer.InstallerParts.FactRowPart;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Speaks the operation summary at most once per distinct text for each operation id. The
    /// urgency flag passed to Announce is true only for the states failed, needs-recovery,
    /// completed and cancelled.
    /// </summary>
    private void AnnounceTaskSummary(string state)
    {
        // A bar explicitly left open is a place of its own, and reading it here
        // would speak a large operation id over it: the task page's words come
        // only when the task still holds the visible layout.
        if (CurrentPage != "installerOperations" || !FeedbackVisible) return;
        // A new operation id clears the change tracking, so a summary text that an earlier task
        // already announced is still spoken once for this task.
        if (announcedTask != operationId.Text)
        {
            announcedTask = operationId.Text;
            taskAnnouncements.Reset();
        }
        // Changed returns false when the "summary" key already holds this exact text, so
        // re-renders with an unchanged summary stay silent.
        if (!taskAnnouncements.Changed("summary", operationSummary.Text)) return;
        InstallerTheme.Announce(taskHeader.TitleBlock, operationSummary.Text,
            state is "failed" or "needs-recovery" or "completed" or "cancelled", "task-summary");
    }
    private async Task VerifyCompletion()
    {
        // Guards against re-entry: a call made while a check is running returns at once. Without a
        // current operation record there is nothing to compare the readback against.
        if (completionChecking || currentOperation is not { } record) return;
        completionChecking = true;
        completionVerified = false;
        completionReadbackVerified = false;
        // These captures are the identity StillObserving checks after every await. A return inside
        // the try still runs the finally block, but that block re-renders only if the task and
        // target are unchanged.
        var observedOperationId = operationId.Text;
        var observedRevision = targetRevision;
        // Each run takes a new observation number, and the finally block clears completionChecking
        // only when no later run has taken a newer one.
        var observation = ++completionObservationRevision;
        // Renders before the first await so the editor shows the check in progress with both
        // verified flags cleared.
        RenderTaskEditor();
        try
        {
            var observed = await coordinator.CallAsync("Diagnose",
                new { target = BoundTarget(), credentials = Credentials(), operationId = observedOperationId }, CancellationToken.None);
            if (!StillObserving(observedOperationId, observedRevision)) return;
            // Authoritative readback before any maintenance fact: the coordinator's
            // own digest when present, else the decisions the change actually
            // applied (their digests live only in its records), and either way the
            // same operation id and what the operator chose, e.g. that certificates
            // stay distributed.
            if (!InstallerOperationPolicy.CompletionMatches(record, observed))
                throw new CoordinatorException(
                    "COMPLETION_READBACK_MISMATCH", null, false);
            // A completed installation is already readable; a repair raced by
            // another administrator may not be. The last diagnosis is kept
            // then — the field may never turn into a blank that says nothing —
            // and the completed record is what verification insists on.
            SetInspection(observed);
            // This flag is set before the onboarding and connection steps, so the catch blocks can
            // tell the two kinds of failure apart. When it is true, a later failure is reported as
            // "completed, connection pending" instead of as a failed readback.
            completionReadbackVerified = true;
            await EnsureOnboarding(record, observed);
            if (!StillObserving(observedOperationId, observedRevision)) return;
            // The console product needs its URL verified through the coordinator.
            // Readbacks without a server module carry no such URL; the field
            // stays untouched then.
            var env = observed.GetProperty("environment");
            if (env.GetProperty("modules").TryGetProperty("server", out _))
            {
                // An empty URL field is filled with the default built from transport, host and
                // port offset. A URL the user already typed is verified as it stands.
                if (connectionUrl.Text.Trim().Length == 0)
                    connectionUrl.Text = MaintenancePresentation.DefaultConnectionUrl(
                        Transport, host.Text.Trim(), ServicePortOffset);
                var address = connectionUrl.Text.Trim();
                var result = await coordinator.CallAsync("VerifyConnection", new
                {
                    endpointUrl = address,
                    environmentId = Value(env, "id"),
                    candidateVersion = Value(env.GetProperty("modules").GetProperty("server"), "version")
                }, CancellationToken.None);
                // A URL edited during the call makes this reply belong to an old address, so it is
                // dropped. completionVerified then stays false until the next run.
                if (!StillObserving(observedOperationId, observedRevision) || connectionUrl.Text.Trim() != address)
                    return;
                // The reply must match the environment id and server version read back above. A
                // mismatch is thrown here so that the catch reports a pending connection, because
                // the readback has already succeeded.
                if (!MaintenancePresentation.ConnectionVerified(result, Value(env, "id"),
                    Value(env.GetProperty("modules").GetProperty("server"), "version")))
                    throw new CoordinatorException(
                        "COMPLETION_CONNECTION_MISMATCH", null, false);
                connectionStatus.Text = text("installerConnectionVerified");
                // Subscribers receive the bound target as a JSON element only after the connection
                // matched.
                ConnectionConfirmed?.Invoke(JsonSerializer.SerializeToElement(BoundTarget()));
            }
            // A failed refresh is not a failed completion — the target stays
            // verified — and the next call corrects.
            var refreshClientLaunch = RefreshClientLaunch;
            if (refreshClientLaunch is not null)
            {
                try { await refreshClientLaunch(); }
                catch (Exception) { /* derived status */ }
                if (!StillObserving(observedOperationId, observedRevision)) return;
            }
            // Reached only when the readback matched and, where a server module exists, the
            // connection matched, all for the same task and target.
            completionVerified = true;
            readbackFacts.Text = text("installerEditorReadbackConfirmed");
            // The page follows the session the completed change produced.
            if (composite is not { } change || change.Stamp.BackendOperationId != observedOperationId) return;
            try
            {
                // Asks the coordinator whether the stamped session digest has been superseded. The
                // answer is applied only while still observing. A coordinator failure here leaves
                // completionVerified true.
                var superseded = await coordinator.CallAsync("InspectInstallSession",
                    new
                    {
                        expectedSessionDigest = change.Stamp.SessionDigest,
                        offlineDirectory = distributionOfflineDirectory,
                        installation = new
                        {
                            target = BoundTarget(),
                            credentials = Credentials(),
                            baseUrl = connectionUrl.Text.Trim()
                        }
                    },
                    CancellationToken.None);
                if (StillObserving(observedOperationId, observedRevision))
                    change.ObserveInspection(change.Stamp.SessionDigest, superseded);
            }
            catch (CoordinatorException) { /* visible carriers stay at their prior state */ }
        }
        catch (CoordinatorException ex)
        {
            // Example: a readback mismatch leaves completionReadbackVerified false, which gives
            // "installerEditorReadbackFailed" and an empty connection status. A connection
            // mismatch after the readback gives the pending text and the connection error. Either
            // way, the error code is kept and the detail is cleared.
            if (StillObserving(observedOperationId, observedRevision))
            {
                // Completed on the coordinator, but the console stays
                // unreachable: the change is persisted, the connection is
                // reported as pending.
                readbackFacts.Text = text(completionReadbackVerified
                    ? "installerUxCompletedConnectionPending"
                    : "installerEditorReadbackFailed");
                connectionStatus.Text = completionReadbackVerified
                    ? text("installerUxConnectionError") : "";
                lastErrorCode = ex.Code;
                lastErrorDetail = "";
            }
        }
        catch
        {
            // Any other exception picks the same readback text, but leaves connectionStatus and
            // the last error code as they were.
            if (StillObserving(observedOperationId, observedRevision))
                readbackFacts.Text = text(completionReadbackVerified
                    ? "installerUxCompletedConnectionPending" : "installerEditorReadbackFailed");
        }
        finally
        {
            if (observation == completionObservationRevision)
                completionChecking = false;
            // Re-rendering only for the observed task keeps a stale run from redrawing the editor
            // of a task the user switched to.
            if (StillObserving(observedOperationId, observedRevision)) RenderTaskEditor();
        }
    }
    /// <summary>A reply still belongs on screen only for the task and target it was asked about.</summary>
    private bool StillObserving(string observedOperationId, int observedRevision) =>
        !closed && operationId.Text == observedOperationId && targetRevision == observedRevision;

    /// <summary>
    /// Installs a process lookup that reports one blocker until ProcessRequestExit sets
    /// previewClientExited. The apply step then refuses with NATIVE_CLIENT_RUNNING and names the
    /// blocker's PID and session. Once exit has been requested, Find returns null and the step
    /// completes. The session is taken from the current process.
    /// </summary>
    private void InstallPreviewProcessGuard()
    {
        previewClientExited = false;
        var blocker = new ProcessBlocker(1, 4242u, (uint)Process.GetCurrentProcess().SessionId);
        ProcessFind = _ => previewClientExited ? null : blocker;
        ProcessRequestExit = _ =>
        {
            previewClientExited = true;
            return true;
        };
        PreviewApplyStep = () =>
        {
            var found = ProcessFind(@"C:\Program Files\DallaRen");
            if (found is not null)
            {
                clientRunning = new ClientRunningRefusal(found, @"C:\Program Files\DallaRen");
                throw new CoordinatorException("NATIVE_CLIENT_RUNNING", $"PID {found.Pid}, session {found.Session}", false);
            }
            return Task.CompletedTask;
        };
    }
    /// <summary>
    /// Clears both preview hooks and the recorded refusal, and routes process lookup and exit
    /// requests back to NativeProcessGuard. Exit requests go through the named local shutdown
    /// event.
    /// </summary>
    private void RemovePreviewHooks()
    {
        PreviewApplyStep = null;
        PreviewHostKeyAnswer = null;
        ProcessFind = NativeProcessGuard.Find;
        ProcessRequestExit = folder =>
            NativeProcessGuard.RequestExit(folder, "Local\\DallaRenClientShutdownEvent");
        clientRunning = null;
    }
    /// <summary>
    /// Each expect call passes a condition, a stable code and a message that usually includes the
    /// text it saw. A scenario not listed here reaches only the final placeholder check.
    /// </summary>
    private void AuditDeploymentStatePage(PreviewContext preview, Action<bool, string, string> expect)
    {
        // Compares only the code of the active outcome. A null outcome never matches.
        bool OnlyOutcome(string code) => ActiveOutcome?.Code == code;
        _ = preview.Language;
        switch (preview.Scenario)
        {
            case "channel-stable-unpublished":
                expect(OnlyOutcome("STABLE_CHANNEL_UNPUBLISHED") && deploymentLayout.Target.Text == text("installerChannelStableUnpublishedTitle")
                       && !apply.IsEnabled,
                    "DEPLOY_REFUSAL_FOOTER", "an unpublished stable channel is not the footer's line or still offers the review: " + deploymentLayout.Target.Text);
                expect(feedback.IsOpen && feedback.Severity == InfoBarSeverity.Informational
                       && feedbackActionLabel == text("installerChannelUseBeta"),
                    "DEPLOY_REFUSAL_ACTION", "the notice does not offer to use Beta");
                break;
            case "channel-newer-installed":
                expect(OnlyOutcome("NEWER_BUILD_INSTALLED") && deploymentLayout.Target.Text == text("installerChannelNewerInstalledTitle")
                       && !apply.IsEnabled,
                    "DEPLOY_REFUSAL_FOOTER", "a newer installed build is not the footer's line or still offers the review: " + deploymentLayout.Target.Text);
                expect(feedback.IsOpen && feedback.Severity == InfoBarSeverity.Informational
                       && feedbackActionLabel == text("installerChannelBackToBeta"),
                    "DEPLOY_REFUSAL_ACTION", "the notice does not offer the way back to Beta");
                // The server card must say the installed build is newer than the channel and must
                // not show the upgrade arrow. The message repeats the card text, or empty text
                // when there is no card.
                expect(moduleStates.TryGetValue("server", out var newerCard)
                       && newerCard.Text.Contains(text("installerEditorNewerThanChannel"))
                       && !newerCard.Text.Contains("→"),
                    "DEPLOY_NEWER_CARD", "the module card still says upgrade where the installed build is newer: "
                       + (moduleStates.TryGetValue("server", out var oldCard) ? oldCard.Text : ""));
                break;
            case "resources-plan-discarded":
                expect(draft.Plan is null
                       && deploymentLayout.Notice.Text == DeploymentFlowPresentation.WithLabel(text("installerWorkflowPlanDiscarded"), PrimaryLabel())
                       && deploymentLayout.NoticeKind == StatusKind.Info,
                    "DEPLOY_DISCARD_NOTICE", "the notice band does not say the plan was discarded: " + deploymentLayout.Notice.Text);
                expect(FooterPrimaryText() == text("installerSelectionPrepareReview")
                       && !feedback.IsOpen,
                    "DEPLOY_DISCARD_PRIMARY", "the primary did not revert to asking for the review, or a bar opened: " + FooterPrimaryText());
                break;
            case "resources-applying":
                expect(commandActive && applying && deploymentLayout.Target.Text == text("installerApplyChecking"),
                    "DEPLOY_APPLYING_FOOTER", "the footer does not say the change is being applied: " + deploymentLayout.Target.Text);
                expect(deploymentCancel is not null && !deploymentCancel.IsEnabled
                       && ToolTipService.GetToolTip(deploymentCancel) is string held
                       && held == text("installerApplyCancelHeld"),
                    "DEPLOY_APPLYING_CANCEL", "the held cancel does not say why");
                break;
            case "resources-host-key":
                expect(feedback.IsOpen && feedback.Severity == InfoBarSeverity.Informational
                       && feedback.Title == text("installerHostKeyNotTrusted")
                       && feedback.Message == text("installerHostKeyNotTrustedHint"),
                    "DEPLOY_HOST_KEY_DECLINED", "a declined host key does not say the server was not contacted");
                expect(targetErrorCode.Length == 0 && !targetInspectionFresh
                       && hostKey.Text.Length == 0,
                    "DEPLOY_HOST_KEY_STATE", "a declined host key marked the target as failed, or kept a key");
                break;
            case "resources-ai-runs":
                var runs = PlanSummary();
                // Requires exactly 3 runs with an interruption flagged, and the formatted count in
                // a caution-kind notice of at most three lines.
                expect(runs is { AiRuns: 3, ServiceInterruption: true }
                       && deploymentLayout.Notice.Text.Contains(string.Format(text("installerWorkflowAiRuns"), 3))
                       && deploymentLayout.NoticeKind == StatusKind.Caution
                       && deploymentLayout.Notice.Text.Split('\n').Length <= 3,
                    "AI_RUNS_NOTICE", "the band does not say that 3 AI tasks are running and will be interrupted: " + deploymentLayout.Notice.Text);
                // The count may appear only once: the notice must not also carry the general
                // interruption text, and no fact row in the before section may carry the AI runs
                // label.
                expect(!deploymentLayout.Notice.Text.Contains(text("installerWorkflowInterruption"))
                       && !((Panel)beforeSection.Content).Children.OfType<FactRowPart>().Any(
                           row => row.Label.Text == text("installerReviewAiRunsTitle")),
                    "AI_RUNS_ONE_LINE", "the count is said twice, or as a fact as well as a warning");
                // The notice is advisory: the plan stays, Apply and Cancel stay enabled, no
                // command is active and the preview coordinator has applied nothing.
                expect(draft.Plan is not null && apply.IsEnabled
                       && deploymentCancel is { } ownerChoice0 && ownerChoice0.IsEnabled && !commandActive
                       && ((PreviewCoordinatorClient)coordinator).ApplyCount == 0,
                    "AI_RUNS_CHOICE", "the notice blocked the change or applied it: the administrator must be able to continue or cancel");
                break;
            case "resources-ai-runs-unknown":
                var unknownRuns = PlanSummary();
                // An unknown count is -1 and is shown as a fact row holding the unknown text. The
                // next check keeps it out of the notice band.
                var unknownFact = ((Panel)beforeSection.Content).Children.OfType<FactRowPart>()
                    .FirstOrDefault(fact => fact.Label.Text == text("installerReviewAiRunsTitle"));
                expect(unknownRuns is { AiRuns: -1 } && unknownFact is not null
                       && unknownFact.Value.Text == text("installerWorkflowAiRunsUnknown"),
                    "AI_RUNS_UNKNOWN", "a read that failed is not said as a weak fact");
                expect(!deploymentLayout.Notice.Text.Contains("AI"),
                    "AI_RUNS_UNKNOWN_QUIET", "an unknown count was put in the caution band or taken for a number");
                expect(draft.Plan is not null && apply.IsEnabled
                       && deploymentCancel is { } cancelButton && cancelButton.IsEnabled
                       && ((PreviewCoordinatorClient)coordinator).ApplyCount == 0,
                    "AI_RUNS_UNKNOWN_CHOICE", "an unknown count blocked the change");
                break;
            case "resources-client-running":
                expect(feedback.IsOpen && feedbackActionLabel == text("installerExitAndContinue")
                       && feedback.Title == text("installerNativeClientRunningTitle")
                       && feedback.Message.Contains("PID 4242"),
                    "DEPLOY_CLIENT_RUNNING", "the refusal does not offer to exit and continue, or does not name the process");
                // After the refusal the review must survive with Apply enabled, no command active
                // and zero applies recorded.
                expect(draft.Plan is not null && apply.IsEnabled && !commandActive
                       && ((PreviewCoordinatorClient)coordinator).ApplyCount == 0,
                    "DEPLOY_CLIENT_RUNNING_KEPT", "the refusal lost the review, left Apply disabled, or applied");
                break;
        }
        // Runs for every scenario: any "{0}" left in the footer target text means a format
        // argument was never supplied.
        expect(!deploymentLayout.Target.Text.Contains("{0}"), "DEPLOY_FOOTER_PLACEHOLDER", deploymentLayout.Target.Text);
    }
    internal async Task PreviewPlanDiscarded()
    {
        if (coordinator is not PreviewCoordinatorClient)
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        // Prepares an upgrade review first. Unchecking and rechecking the server module then
        // changes the selection, which the plan-discarded audit expects to leave draft.Plan null.
        await PreviewUpdateReview("upgrade");
        if (modules.TryGetValue("server", out var server))
        {
            server.IsChecked = false;
            server.IsChecked = true;
        }
    }
    internal async Task PreviewApplying()
    {
        if (coordinator is not PreviewCoordinatorClient)
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        await PreviewUpdateReview("upgrade");
        // The apply step returns a task that never completes, so the apply stays in progress.
        // RunPrimary is not awaited, so this method returns while the footer shows the applying
        // state and the held cancel.
        PreviewApplyStep = () => new TaskCompletionSource().Task;
        RunPrimary();
    }
    internal async Task PreviewClientRunning()
    {
        if (coordinator is not PreviewCoordinatorClient)
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        await PreviewUpdateReview("upgrade");
        // The guard is installed after the review exists, so the primary action reaches the apply
        // step and the running client refuses it.
        InstallPreviewProcessGuard();
        await RunPrimary();
    }
    internal async Task PreviewHostKeyDeclined()
    {
        // The preview coordinator offers a host key to trust, and the answer hook declines it. The
        // resources-host-key audit then expects an informational bar, no target error code, no
        // fresh inspection and an empty host key field.
        if (coordinator is not PreviewCoordinatorClient preview)
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        preview.HostKeyToTrust = "SHA256:PREVIEWHOSTKEY0123456789abcdefghijklmnopqrs";
        PreviewHostKeyAnswer = _ => Task.FromResult(false);
        var target = JsonSerializer.SerializeToElement(new
        {
            distribution = "preview-lab-linux", architecture = "linux/amd64",
            connection = "ssh", host = "192.168.10.42", sshPort = 22,
            user = "labadmin", password = ""
        });
        await OpenDeployment(target, "install");
    }
}

/*
 * Runs a preview mode that turns a named page or audit scenario into workspace calls, screenshot
 * captures and audit checks. It also runs the in-place actions on home-page rows: checking an
 * environment, switching login start, and starting, stopping or shutting down a local runtime. The
 * row actions share a `refreshing` flag that lets only one action run at a time, a `rowChecks` map
 * that holds the status of the one row being worked on, and `homeNote`. Each action clears these,
 * calls the coordinator, writes a journal event, reads the local runtime record again and then
 * refreshes the overview unless the engine is closing. `ReadLocalRuntime` hands out an increasing
 * ticket so that only the latest read updates `localRuntime`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// The audit pages checked first run on their own and return before any target or environment
    /// is bound. Every other page first points the workspace at the coordinator's remote target and
    /// the chosen ssh entry, and then opens the page.
    /// </summary>
    private async Task NavigatePreview()
    {
        // Outside preview mode there is nothing to route.
        if (preview == null) { return; }
        if (preview.Page == "startup-test")
        {
            await AuditStartupRouting();
            return;
        }
        if (preview.Page == "recovery-test")
        {
            await AuditRecoveryFlow();
            return;
        }
        if (preview.Page == "menu-test")
        {
            await AuditMenuText();
            return;
        }
        if (preview.Page == "build-identity-test")
        {
            await AuditBuildIdentityAsync();
            return;
        }
        if (preview.Page == "task-nav-test")
        {
            await AuditTaskNavigation();
            return;
        }
        if (preview.Page == "managed-pc-test")
        {
            await AuditManagedPc();
            return;
        }
        if (preview.Page == "utility-test")
        {
            await workspace.AuditUtilityPages(preview, root);
            return;
        }
        if (preview.Page == "dialog-test")
        {
            await PreviewDialogAudit.Run(root, preview, Text);
            return;
        }
        // The remote target and ssh entry are bound before the layout audit and the page opening,
        // so both see a remote environment selected. LastOrDefault means the last of several ssh
        // entries wins, and with none the current environment stays.
        workspace.SetTarget(preview.Coordinator.RemoteTarget); var remote = preview.EnvironmentCatalog.Entries.LastOrDefault(e => MaintenancePresentation.Text(e.Target, "transport") == "ssh"); if (remote != null) { workspace.SetEnvironment(remote); }
        if (preview.Page == "layout-consistency-test") { await AuditLayoutConsistency(); return; }
        await OpenPreviewPage(preview.Page);
        // Waits for the logo to be ready but for no more than 1.5 seconds, so the deployment audit
        // that follows is not blocked if the logo never signals.
        await Task.WhenAny(logoReady.Task, Task.Delay(1500));
        // Only these four deployment-related pages get the deployment page audit, and only after
        // the page has opened and the logo wait has ended.
        if (preview.Page == "targets" || preview.Page == "resources" || preview.Page == "review" || preview.Page == "composite-review") { await workspace.AuditDeploymentPage(preview); }
    }

    /// <summary>
    /// Takes the first catalog entry that the catalog treats as the same as the coordinator's local
    /// target and formats its row title. With no match the name is an empty string.
    /// </summary>
    private string PreviewLocalName() => preview.EnvironmentCatalog.Entries.Where(entry => EnvironmentCatalog.SameEntry(entry.Target, preview.Coordinator.LocalTarget)).Select(entry => EnvironmentPresentation.RowTitle(entry, Text)).FirstOrDefault() ?? "";

    private void PreviewBindLocal()
    {
        // Binds the first entry with wsl transport, whereas NavigatePreview picks the last ssh
        // entry. Without a wsl entry the workspace environment is left unchanged.
        var local = preview.EnvironmentCatalog.Entries.FirstOrDefault(entry => MaintenancePresentation.Text(entry.Target, "transport") == "wsl");
        if (local != null) { workspace.SetEnvironment(local); }
    }

    /// <summary>
    /// Puts the workspace into the state a preview page name asks for. Names not listed, and home,
    /// leave the current content as it is.
    /// </summary>
    private async Task OpenPreviewPage(string page)
    {
        if (preview == null) { return; }
        PreviewCollect();
        switch (page)
        {
            case "ai-selection-test":
                // Flow audits write next to the audit path with a .flow.json suffix, so without an
                // audit path the test throws rather than skipping quietly.
                if (preview.AuditPath == null) { throw new InvalidOperationException("AI selection test requires an audit output path"); }
                await workspace.AuditServiceRecommendations(preview.AuditPath + ".flow.json", async name =>
                {
                    if (preview.CapturePath == null) { return; }
                    // Each named step is captured beside the capture file. For a capture path of
                    // out/shot.png and a step named pick, the file is out/shot-pick.png.
                    var capture = Path.Combine(Path.GetDirectoryName(preview.CapturePath)!, Path.GetFileNameWithoutExtension(preview.CapturePath) + "-" + name + ".png");
                    // A context parsed from made-up command-line arguments carries the capture
                    // file into PreviewCapture.
                    PreviewContext.TryParse(["--preview=empty", "--preview-capture=" + capture], out var context);
                    await PreviewCapture.Capture(this, context, null);
                });
                break;
            case "onboarding-test":
                if (preview.AuditPath == null) { throw new InvalidOperationException("Onboarding test requires audit output"); }
                // Step captures reuse the current scenario, language and theme so each image
                // matches the run. The second callback captures a dialog under the fixed suffix
                // exit-unknown and passes the dialog to the capture as well.
                await workspace.AuditOnboarding(preview.AuditPath + ".flow.json", async name => { if (preview.CapturePath == null) { return; } var capture = Path.Combine(Path.GetDirectoryName(preview.CapturePath)!, Path.GetFileNameWithoutExtension(preview.CapturePath) + "-" + name + ".png"); PreviewContext.TryParse(["--preview=" + preview.Scenario, "--preview-language=" + preview.Language, "--preview-theme=" + preview.Theme, "--preview-page=onboarding-test", "--preview-capture=" + capture], out var cx); await PreviewCapture.Capture(this, cx, null); }, async dialog => { if (preview.CapturePath == null) { return; } var capture = Path.Combine(Path.GetDirectoryName(preview.CapturePath)!, Path.GetFileNameWithoutExtension(preview.CapturePath) + "-exit-unknown.png"); PreviewContext.TryParse(["--preview=" + preview.Scenario, "--preview-language=" + preview.Language, "--preview-theme=" + preview.Theme, "--preview-page=onboarding-test", "--preview-capture=" + capture], out var ctx); await PreviewCapture.Capture(this, ctx, dialog); });
                break;
            case "product-versions-test":
                if (preview.AuditPath == null) { throw new InvalidOperationException("Product test requires an audit output path"); }
                await workspace.AuditProductVersions(preview.AuditPath + ".flow.json");
                break;
            case "flow-test":
                if (preview.AuditPath == null) { throw new InvalidOperationException("Flow test requires an audit output path"); }
                await workspace.AuditSelectionFlow(preview.AuditPath + ".flow.json");
                break;
            case "native-review-test": await AuditNativeReview(); break;
            case "native-pending-test":
                await AuditNativePending();
                break;
            case "native-removal-test":
                await RunRemovalPreview(preview.Scenario);
                break;
            case "home-test":
                await RunHomeAuditAsync();
                break;
            case "diagnostics-export-test":
                // The caption is audited first. The drag regions are refreshed each time the
                // diagnostics audit asks for the passthrough value, so that value is read after
                // the regions have been recalculated.
                await auditCaption!(); await PreviewDiagnosticsAudit.Run(root, diagnostics, themeMoon, () => { refreshDragRegions!(); return passthrough; }, preview, "TitleBarDiagnostics", () => preview.Controller.StartCount, PreviewCloseRequest);
                break;
            case "progress":
                // Progress and parts galleries are shown inside the standard installer layout with
                // no action buttons.
                content.Content = ProgressPreviewFrame(ProgressPreviewPage.Create(preview, Text));
                break;
            case "parts":
                content.Content = ProgressPreviewFrame(PartsGalleryPage.Create(preview, Text).Root);
                break;
            case "parts-test":
                await AuditParts();
                break;
            case "progress-test":
                {
                    // The fixtures object that is shown is the same one passed to the audit, so
                    // the audit inspects the elements actually on screen.
                    var fixtures = ProgressPreviewPage.Create(preview, Text); content.Content = ProgressPreviewFrame(fixtures); await AuditProgress(fixtures); break;
                }
            case "native-settings":
                NativeAction("install-settings");
                break;
            case "native-update":
                NativeAction("update-client");
                break;
            case "home-actions-test":
                await AuditHomeActionsAsync();
                break;
            case "native":
                // The two removal scenarios set the requested operation to uninstall, open the
                // native page and render the controller's current snapshot, instead of starting
                // the install-client action.
                if (preview.Scenario is "native-tool-removing" or "native-tool-removed") { requested = InstallOperation.Uninstall; workspace.OpenNative(); Render(controller.Snapshot); }
                else { NativeAction("install-client"); }
                break;
            case "targets":
                workspace.OpenTargets();
                break;
            case "remote-targets":
                workspace.SetTarget(preview.Coordinator.RemoteTarget);
                workspace.OpenTargets();
                break;
            case "resources":
                // The host-key scenario stops at the declined prompt and never opens the
                // deployment.
                if (preview.Scenario == "resources-host-key")
                {
                    await workspace.PreviewHostKeyDeclined();
                    break;
                }
                await workspace.OpenDeployment(preview.Coordinator.RemoteTarget, "install");
                // After the remote deployment opens for install, at most one follow-up runs,
                // chosen by scenario. The listed upgrade scenarios, and any scenario starting with
                // preflight-, show the update review for upgrade.
                if (preview.Scenario == "resources-plan-discarded") { await workspace.PreviewPlanDiscarded(); }
                else if (preview.Scenario == "resources-applying") { await workspace.PreviewApplying(); }
                else if (preview.Scenario == "resources-client-running") { await workspace.PreviewClientRunning(); }
                else if (preview.Scenario is "channel-newer-installed" or "tool-update-unavailable" or "resources-no-compatible" or "tool-update-offer" or "resources-ai-runs" or "tool-update-required" or "tasks-network-unreachable" or "resources-ai-runs-unknown" || preview.Scenario.StartsWith("preflight-", StringComparison.Ordinal)) { await workspace.PreviewUpdateReview("upgrade"); }
                else if (preview.Scenario == "repair-requires-update") { await workspace.PreviewUpdateReview("repair"); }
                else if (preview.Scenario is "tool-update-failed" or "tool-update-resume-stopped" or "tool-update-resume-busy") { workspace.ShowToolUpdateStopped(preview.Scenario switch { "tool-update-failed" => "TOOL_UPDATE_START_FAILED", "tool-update-resume-busy" => "TOOL_UPDATE_RESUME_BUSY", _ => "TOOL_UPDATE_RESUME_INVALID" }); }
                if (preview.Scenario == "tasks-network-unreachable")
                {
                    // A failed preparation must come back as a failure, not a working hint that never changes
                    if (workspace.PreviewReleaseHint != Text("installerSelectionPrepareFailed")) { preview.RecordAuditIssue(("STALE_WORKING_HINT", "TextBlock", workspace.PreviewReleaseHint, "the channel card still describes a preparation that failed")); }
                }
                break;
            case "tasks":
                // In the completion-checking scenario the task open is not awaited. The page waits
                // on the coordinator's DiagnoseHeld task instead, so the flow goes on while the
                // open is still pending.
                if (preview.Scenario == "tasks-completion-checking")
                {
                    workspace.OpenTask(preview.Coordinator.RemoteTarget, "preview-operation-001");
                    await preview.Coordinator.DiagnoseHeld;
                }
                else
                {
                    await workspace.OpenTask(preview.Coordinator.RemoteTarget, "preview-operation-001");
                }
                if (preview.Scenario is "tasks-completion-checking" or "tasks-failed-update" or "tasks-paused-restart" or "tasks-backup-step") { workspace.PreviewOpenedFromFlow(); }
                // The reconnect-failed scenario runs the reconnect and then, on the next line, a
                // reconnect started by the user as well.
                if (preview.Scenario is "disconnected" or "activation-disconnected" or "tasks-reconnect-failed") { await workspace.PreviewReconnect(); }
                if (preview.Scenario == "tasks-reconnect-failed") { await workspace.PreviewUserReconnect(); }
                if (preview.Scenario == "tasks-restart-required")
                {
                    var texts = workspace.PreviewTaskTexts;
                    // Both the summary and the next-step text must match the restart-paused
                    // strings. A mismatch is recorded as an audit issue rather than thrown, so the
                    // task page audit below still runs.
                    if (texts.Summary != Text("installerTaskRestartPausedTitle") || texts.Next != Text("installerTaskRestartPausedHelp")) { preview.RecordAuditIssue(("RESTART_PAUSE_NOT_SHOWN", "TextBlock", texts.Summary, "the task page does not say to restart Windows and then continue: " + texts.Next)); }
                }
                await workspace.AuditTaskPage(preview, Text);
                break;
            case "backups":
                // backups, backups-failed and backups-empty call the same read with different
                // arguments, while backups-loading only shows the loading state.
                await workspace.PreviewBackupsRead(2, null);
                break;
            case "backups-loading":
                workspace.PreviewBackupsLoading();
                break;
            case "backups-failed":
                await workspace.PreviewBackupsRead(1, "SSH_CREDENTIALS_REQUIRED");
                break;
            case "backups-empty":
                await workspace.PreviewBackupsRead(0, null);
                break;
            case "backups-ssh-credentials":
                {
                    // The prompt counter is read before the backups read, so exactly one new
                    // credentials prompt must follow. A count of none or more than one is recorded
                    // as an issue.
                    var prompts = workspace.PreviewCredentialPrompts; await workspace.PreviewBackupsRead(1, null);
                    if (workspace.PreviewCredentialPrompts != prompts + 1) { preview.RecordAuditIssue(("CREDENTIALS_NOT_ASKED", "MaintenanceWorkspace", "installerBackups", "a remote server's backups were read without asking for its credentials")); }
                    break;
                }
            case "runtime":
                workspace.OpenRuntimeBackups();
                break;
            case "runtime-create":
                // Each runtime page first binds the local wsl entry so the runtime action applies
                // to it.
                PreviewBindLocal();
                await workspace.PreviewRuntime("installerRuntimeCreate");
                break;
            case "runtime-rebuild":
                PreviewBindLocal();
                await workspace.PreviewRuntime("installerRuntimeRebuild");
                break;
            case "runtime-jobs":
                PreviewBindLocal();
                await workspace.PreviewRuntime("installerRuntimeJobs");
                break;
            case "runtime-uninstall-refused":
                // The refusal code is set before the page opens, so it is already in place for
                // whatever the page asks of the coordinator.
                preview.Coordinator.PlanRefusal = "RUNTIME_SETUP_BUSY";
                await workspace.OpenRuntimeUninstall(preview.Coordinator.LocalTarget, "preview-env-DallaRenRuntime", PreviewLocalName(), false);
                break;
            case "runtime-uninstall-running":
                // The held source is not completed here, so StartRuntimeUninstall stays pending and the
                // page remains in its running state.
                await workspace.OpenRuntimeUninstall(preview.Coordinator.LocalTarget, "preview-env-DallaRenRuntime", PreviewLocalName(), false); var held = new TaskCompletionSource(); preview.Coordinator.ResponseGate = command => command == "StartRuntimeUninstall" ? (Task)held.Task : Task.CompletedTask; workspace.PreviewRuntimeUninstall!.PreviewStart();
                break;
            case "claim":
                workspace.SetTarget(preview.Coordinator.LocalTarget); await workspace.OpenClaim();
                break;
            case "runtime-uninstall":
                await workspace.OpenRuntimeUninstall(preview.Coordinator.LocalTarget, "preview-env-DallaRenRuntime", PreviewLocalName(), false);
                if (preview.Scenario is "resources-ai-runs" or "resources-ai-runs-unknown")
                {
                    // For resources-ai-runs the expected notice is the run-count text formatted
                    // with 3. The unknown scenario expects the plain unknown-count text.
                    var kind = preview.Scenario == "resources-ai-runs"
                        ? string.Format(Text("installerWorkflowAiRuns"), 3)
                        : Text("installerWorkflowAiRunsUnknown");
                    // Throws unless the notice matches, the consent control is visible and the
                    // coordinator has applied nothing, meaning the uninstall stopped at review.
                    if (workspace.PreviewRuntimeUninstall!.PreviewAiNotice != kind || !workspace.PreviewRuntimeUninstall.PreviewConsentVisible || preview.Coordinator.ApplyCount != 0) { throw new InvalidOperationException("AI_RUNS_UNINSTALL_REVIEW"); }
                }
                break;
            case "diagnostics":
                workspace.OpenDiagnostics();
                break;
            case "diagnostics-idle":
                workspace.PreviewDiagnosticsIdle();
                break;
            case "diagnostics-result":
                await workspace.PreviewDiagnosticsRun();
                break;
            case "review":
                await workspace.PrepareReview("preview-resource-source", ["alchemist"], "install");
                break;
            case "composite-review":
                await workspace.OpenDeployment(preview.Coordinator.LocalTarget, "install");
                // The review action is read from the workspace after the local deployment opens,
                // so it belongs to that deployment.
                await workspace.PreviewUpdateReview(workspace.PreviewReviewAction);
                break;
            case "connection":
                // The unreachable scenario inspects the existing connection at the fixed address.
                // Other scenarios only open the connection page for that address.
                if (preview.Scenario == "unreachable") { await workspace.InspectExistingConnection("http://192.0.2.42:8280"); }
                else { workspace.OpenConnection("http://192.0.2.42:8280"); }
                break;
            case "connection-checked":
                await workspace.InspectExistingConnection("http://192.0.2.42:8280");
                break;
            case "home":
                break;
        }
    }
    /// <summary>
    /// Wraps a fixture column in a new InstallerLayout as its body, with no primary action and an
    /// empty action list, and returns the layout's view.
    /// </summary>
    private static FrameworkElement ProgressPreviewFrame(StackPanel fixtures) { var layout = new InstallerLayout(); layout.SetBody(BodyKind.Column, fixtures); layout.SetActions(null, []); return layout.View; }
    /// <summary>
    /// Does nothing unless an audit output path is set. The write is queued at low priority rather
    /// than run at once.
    /// </summary>
    private void Audit()
    {
        if (preview?.AuditPath != null)
        {
            // The outer frame arrives later, and a layout read before it reports a real offender as a zero-size clip
            base.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => PreviewLayoutAudit.Write(this, preview));
        }
    }

    /// <summary>
    /// Builds the signals the overview page reads. Each one is a delegate, so the page gets the
    /// current field values whenever it renders, not values taken here. RowCheck gives the default
    /// value for a row with no status entry, and ClientLaunching is true for any non-zero count.
    /// </summary>
    private OverviewPage.Signals HomeSignals() => new()
    {
        RowCheck = entry => rowChecks.GetValueOrDefault(entry.Key),
        Sweeping = () => sweeping,
        Note = () => homeNote,
        ClientLaunching = () => clientLaunching != 0,
        ClientProcess = () => clientProcess,
        Upgrade = entry => UpdateHintPolicy.Upgrade(updateFacts, entry),
        UpdateWork = () => updateWork,
        LocalRuntime = () => localRuntime
    };

    /// <summary>
    /// Collects the values to treat as secrets for this session: the workspace's own list plus the
    /// activation secret and the activation password box text. Null or empty values and values
    /// already listed are skipped.
    /// </summary>
    private IReadOnlyList<string> SessionSecrets()
    {
        var secrets = workspace.SessionSecrets().ToList();
        foreach (var value in new[] { activationSecret, activationBox?.Password })
        {
            if (!string.IsNullOrEmpty(value) && !secrets.Contains(value)) { secrets.Add(value); }
        }
        return secrets;
    }

    /// <summary>
    /// The note is stored even when home is not showing, so the next refresh picks it up. An
    /// immediate refresh happens only on the home page while the engine is not closing.
    /// </summary>
    private void SayOnHome(string text)
    {
        homeNote = text;
        if (!engineClosing && page == "home") { overview.Refresh(); }
    }

    /// <summary>
    /// Checks one environment row. With held true the caller already owns the refreshing flag, so
    /// the busy test is skipped, but the flag is still cleared in finally.
    /// </summary>
    private async Task CheckRowInPlace(EnvironmentEntry entry, bool held = false)
    {
        if (!held)
        {
            if (refreshing) { ShowHomeBusy(); return; }
            refreshing = true;
        }
        homeNote = null;
        // Clearing every check first means only this row shows a status, and statuses left from
        // earlier checks on other rows disappear.
        rowChecks.Clear();
        rowChecks[entry.Key] = HomeStatusPresentation.Checking(true);
        if (!engineClosing) { overview.Refresh(); }
        var result = UiActionResult.Succeeded;
        var code = "";
        try
        {
            // Waits until the workspace reports its services idle before the environment is
            // touched.
            await workspace.WaitServicesIdle();
            // A local wsl runtime that is shut down is not refreshed through the catalog; its row
            // status is simply cleared.
            if (await ShutDownLocally(entry))
            {
                rowChecks.Remove(entry.Key);
            }
            else
            {
                // The refresh is bounded by rowDeadline. Running out throws
                // OperationCanceledException, which is caught below and reported as CHECK_TIMEOUT.
                using var deadline = new CancellationTokenSource(rowDeadline);
                var refreshed = await catalog.RefreshAsync(entry, new { }, deadline.Token);
                var current = catalog.Entries.FirstOrDefault(e => e.Key == entry.Key);
                // A null refresh while the entry is still in the catalog is a failure carrying the
                // entry's last error code. If the entry is gone from the catalog, the row status
                // is just cleared.
                if (refreshed == null && current != null)
                {
                    result = UiActionResult.Failed;
                    code = current.LastErrorCode;
                    rowChecks[entry.Key] = HomeStatusPresentation.Failed(current.LastErrorCode);
                }
                else
                {
                    rowChecks.Remove(entry.Key);
                }
            }
        }
        catch (OperationCanceledException)
        {
            result = UiActionResult.Failed;
            code = "CHECK_TIMEOUT";
            rowChecks[entry.Key] = HomeStatusPresentation.TimedOut();
        }
        catch (Exception error) when (error is CoordinatorException or IOException or JsonException)
        {
            result = UiActionResult.Failed;
            // Coordinator errors keep their own code, and IO or JSON errors become CHECK_FAILED.
            // Any other exception propagates after finally resets refreshing, and no journal entry
            // is written for it.
            code = error is CoordinatorException failure ? failure.Code : "CHECK_FAILED";
            rowChecks[entry.Key] = HomeStatusPresentation.Failed(code);
        }
        finally
        {
            refreshing = false;
        }
        // Written for every caught outcome, tagged with the entry's transport and id.
        DiagnosticJournal.Write(new UiActionEvent("check-environment", "home", result, code, MaintenancePresentation.Text(entry.Target, "transport"), MaintenancePresentation.Text(entry.Target, "id")));
        // The runtime record is read again after every check, so the row reflects the current
        // runtime state.
        await ReadLocalRuntime();
        if (!engineClosing) { overview.Refresh(); }
    }

    /// <summary>
    /// Only wsl entries can count as shut down locally. With a runtime record, its status decides.
    /// Without one, the shut-down state from the last successful read is used, so a failed read
    /// does not flip a known shut-down row back.
    /// </summary>
    private bool LocalShutDown(EnvironmentEntry entry)
    {
        if (MaintenancePresentation.Text(entry.Target, "transport") != "wsl") { return false; }
        return localRuntime is { } runtime
            ? HomeStatusPresentation.LocalRuntimeStatus(runtime) == "installerHomeRuntimeShutDown"
            : localShutDownSeen;
    }

    private async Task<bool> ShutDownLocally(EnvironmentEntry entry)
    {
        // Non-wsl entries return false without a read. For wsl entries the record is read again
        // first, so the decision uses current state.
        if (MaintenancePresentation.Text(entry.Target, "transport") != "wsl") { return false; }
        await ReadLocalRuntime();
        return LocalShutDown(entry);
    }

    /// <summary>
    /// Picks which busy message to show: the workspace's own, the update-check one, or a general
    /// home message whose hint depends on whether a native action is pending.
    /// </summary>
    private void ShowHomeBusy()
    {
        if (workspace.IsBusy) { workspace.ShowBusy(); return; }
        if (updateWork) { ShowUpdateCheckBusy(); return; }
        ShowHomeFeedback("installerWorkflowRequestBusy", NativePending ? "installerWorkflowRequestBusyHint" : "installerHomeBusyHint", InfoBarSeverity.Informational);
    }

    private async Task ReadLocalRuntime()
    {
        // Each call takes a new ticket. After the await, a result or a failure is kept only if no
        // later read has started, so a slow older read cannot overwrite a newer one.
        var ticket = ++localRuntimeRead;
        // With no managed wsl entry there is no local runtime to read, and the record is cleared
        // at once.
        if (!catalog.Entries.Any(e => e.Managed && MaintenancePresentation.Text(e.Target, "transport") == "wsl"))
        {
            localRuntime = null;
            return;
        }
        using var deadline = new CancellationTokenSource(rowDeadline);
        try
        {
            // Cloned so the stored JsonElement stays usable after the document it came from is
            // released.
            var startup = (await homeCoordinator.CallAsync("GetRuntimeStartup", new { }, deadline.Token)).Clone();
            if (ticket != localRuntimeRead) { return; }
            localRuntime = startup;
            localShutDownSeen = HomeStatusPresentation.LocalRuntimeStatus(startup) == "installerHomeRuntimeShutDown";
        }
        catch (Exception error) when (error is CoordinatorException or IOException or JsonException or OperationCanceledException or InvalidOperationException)
        {
            if (ticket != localRuntimeRead) { return; }
            localRuntime = null;
            // Failures are journalled with the coordinator's code or RUNTIME_STARTUP_UNREADABLE,
            // and callers see localRuntime as null.
            EnvironmentCatalog.JournalFailure("read-runtime-startup", error is CoordinatorException failure ? failure.Code : "RUNTIME_STARTUP_UNREADABLE");
        }
    }

    /// <summary>
    /// Reads the record again and tells the user either that it changed or, when no record came
    /// back, that reading it failed.
    /// </summary>
    private async Task LocalRecordChanged()
    {
        await ReadLocalRuntime();
        if (engineClosing) { return; }
        overview.Refresh();
        if (localRuntime == null)
        {
            ShowHomeFeedback("installerRuntimeStartupFailedTitle", "installerRuntimeStartupFailedHelp", InfoBarSeverity.Warning);
        }
        else
        {
            ShowHomeFeedback("installerHomeLocalRecordChangedTitle", "installerHomeLocalRecordChangedHelp", InfoBarSeverity.Informational);
        }
    }

    private async Task SetLoginStartInPlace(EnvironmentEntry entry, bool enabled)
    {
        if (refreshing) { ShowHomeBusy(); return; }
        // Needs a registered runtime record with a revision that reads as an unsigned 64-bit
        // number. Otherwise the record is read again and no change is sent.
        if (localRuntime is not { } runtime || !RuntimeStartupPresentation.Registered(runtime) || !runtime.TryGetProperty("revision", out var revisionValue) || !revisionValue.TryGetUInt64(out var revision))
        {
            await LocalRecordChanged();
            return;
        }
        refreshing = true;
        homeNote = null;
        rowChecks.Clear();
        rowChecks[entry.Key] = HomeStatusPresentation.SavingLoginStart();
        if (!engineClosing) { overview.Refresh(); }
        var result = UiActionResult.Succeeded;
        var code = "";
        try
        {
            // The revision read from the record is sent along with the change. No cancellation
            // token is given, so this call is not bounded by rowDeadline.
            await homeCoordinator.CallAsync("SetRuntimeStartup", new { environmentId = MaintenancePresentation.Text(runtime, "environmentId"), loginEnabled = enabled, revision }, CancellationToken.None);
        }
        catch (Exception error) when (error is CoordinatorException or IOException or JsonException or InvalidOperationException or OperationCanceledException or TimeoutException or Win32Exception)
        {
            result = UiActionResult.Failed;
            code = error is CoordinatorException failure ? failure.Code : "RUNTIME_STARTUP_FAILED";
            workspace.ShowHomeFailure(overview.Frame, code, "installerRuntimeStartupFailedTitle", "installerRuntimeStartupFailedHelp");
        }
        finally
        {
            // Row status and the refreshing flag are cleared in finally, so even an uncaught
            // exception releases the home rows.
            rowChecks.Remove(entry.Key);
            refreshing = false;
        }
        // Login-start journal entries always use the wsl transport and carry no id.
        DiagnosticJournal.Write(new UiActionEvent(enabled ? "autostart-on" : "autostart-off", "home", result, code, "wsl", default));
        await ReadLocalRuntime();
        if (!engineClosing) { overview.Refresh(); }
    }

    /// <summary>
    /// Starts, stops or restarts a local runtime's services from its home row, reviewed by the
    /// coordinator first. True only when the change was applied, so callers may continue.
    /// </summary>
    private Task<bool> ChangeRowServicesInPlace(EnvironmentEntry entry, string operation) =>
        RowLifecycleInPlace(entry, operation, async () => await ServiceLifecycleCommand.Apply(homeCoordinator, entry.Target, new { },
            await ServiceLifecycleCommand.Review(homeCoordinator, entry.Target, new { }, operation)));

    private async Task ShutDownRowRuntimeInPlace(EnvironmentEntry entry)
    {
        // Shutting down needs the runtime's current record; without one the user is told it changed.
        if (localRuntime is not { } runtime) { await LocalRecordChanged(); return; }
        // No separate review call is made here. The runtime record captured above is passed to
        // ShutDown, and shutdown still asks for confirmation because it is not start.
        await RowLifecycleInPlace(entry, "shutdown",
            () => ServiceLifecycleCommand.ShutDown(homeCoordinator, entry.Target, new { }, runtime));
    }

    /// <summary>
    /// Anything that stops services asks first, as on the diagnostics page; the row shows the
    /// change while it runs and the runtime record is read again afterwards, whatever the result.
    /// </summary>
    private async Task<bool> RowLifecycleInPlace(EnvironmentEntry entry, string action, Func<Task> apply)
    {
        if (refreshing) { ShowHomeBusy(); return false; }
        // Every action except start needs confirmation, and a preview hook answers in place of the
        // dialog when it is set. A declined confirmation returns false before any row state
        // changes.
        if (action != "start" && !await (PreviewHomeServiceConfirmation?.Invoke()
                ?? ServiceLifecycleCommand.Confirm(root.XamlRoot, Text, action)))
            return false;
        refreshing = true;
        homeNote = null;
        rowChecks.Clear();
        rowChecks[entry.Key] = HomeStatusPresentation.Changing(action);
        if (!engineClosing) { overview.Refresh(); }
        var result = UiActionResult.Succeeded;
        var code = "";
        try
        {
            // Waits until the workspace reports its services idle, and only then applies the
            // change.
            await workspace.WaitServicesIdle();
            await apply();
        }
        catch (Exception error) when (error is CoordinatorException or IOException or JsonException or InvalidOperationException or OperationCanceledException)
        {
            result = UiActionResult.Failed;
            // Coordinator errors keep their code; every other caught error becomes
            // SERVICE_LIFECYCLE_FAILED and is shown on the home frame.
            code = error is CoordinatorException failure ? failure.Code : "SERVICE_LIFECYCLE_FAILED";
            workspace.ShowHomeFailure(overview.Frame, code, "installerHomeServicesFailedTitle", "installerHomeServicesFailedHelp");
        }
        finally
        {
            rowChecks.Remove(entry.Key);
            refreshing = false;
        }
        // shutdown is journalled as runtime-shutdown, and other actions as service- plus the
        // action, for example service-stop.
        DiagnosticJournal.Write(new UiActionEvent(action == "shutdown" ? "runtime-shutdown" : "service-" + action, "home", result, code, "wsl", MaintenancePresentation.Text(entry.Target, "id")));
        await ReadLocalRuntime();
        if (!engineClosing) { overview.Refresh(); }
        // The result is returned only after the record has been read again and the overview
        // refreshed, so a caller that continues sees the updated state.
        return result == UiActionResult.Succeeded;
    }
}

/*
 * Handles the Home page's maintenance work. It refreshes environment rows, mirrors install
 * progress on the taskbar, finds and launches the client, activates an environment with a typed
 * code, offers to start a sleeping local runtime before maintenance navigation, and resumes a
 * stored tool update. The methods share window state. The refreshing flag is held by both refresh
 * and activation. rowChecks holds per-row transient marks that overview.Refresh draws, and
 * homeNote carries the page's status line. engineClosing ends loops early and suppresses redraws
 * once the window is closing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using System.Diagnostics;
using System.Text.Json;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow
{
    /// <summary>
    /// With server false, only the native observation and the client process are re-read. With
    /// server true, ownership is reconciled, services are awaited until idle, and each sweep row is
    /// checked in order under its own deadline. Rows that answer lose their mark; rows that fail or
    /// time out keep a Failed or TimedOut mark for the page to show.
    /// </summary>
    private async Task RefreshHome(bool server)
    {
        // A second call while refreshing is set returns at once and is not queued; activation sets
        // the same flag, so a refresh also yields to an activation in progress.
        if (refreshing) return;
        refreshing = true;
        sweeping = server;
        homeNote = null;
        // Marks from the previous pass are cleared before the first redraw so they never show
        // against the new pass.
        rowChecks.Clear();
        overview.Refresh();
        try
        {
            if (!server)
            {
                await RefreshNativeObservation(true);
                await ObserveClientProcess();
                homeNote = HomeStatusPresentation.Refreshed(Text, DateTimeOffset.Now);
                return;
            }
            // A reconciliation failure is journaled but does not stop the sweep; anything other
            // than a CoordinatorException is journaled as RECONCILE_FAILED.
            try { await catalog.ReconcileOwnershipAsync(checkContents: false); }
            catch (Exception reconciliation)
            {
                var failureCode = reconciliation is CoordinatorException fail ? fail.Code : "RECONCILE_FAILED";
                EnvironmentCatalog.JournalFailure("refresh-ownership", failureCode);
            }
            await workspace.WaitServicesIdle();
            await ReadLocalRuntime();
            // Rows whose local runtime is shut down are dropped before counting, so the progress
            // counter and the final total only cover rows actually probed.
            var local = HomeStatusPresentation.SweepRows(catalog.Entries)
                .Where(row => !LocalShutDown(row)).ToList();
            var answered = 0;
            // engineClosing is tested between rows, so a row already being checked finishes before
            // the loop stops.
            for (var i = 0; i < local.Count && !engineClosing; i++)
            {
                var row = local[i];
                // With three rows the note reads 1 of 3, then 2 of 3, then 3 of 3, since i is
                // zero-based.
                homeNote = HomeStatusPresentation.Checking(Text, i + 1, local.Count);
                rowChecks[row.Key] = HomeStatusPresentation.Checking(false);
                overview.Refresh();
                try
                {
                    // Each row gets its own rowDeadline token, disposed at the end of the
                    // iteration, so one slow row is cancelled and marked without shortening the
                    // time given to the next.
                    using var deadline = new CancellationTokenSource(rowDeadline);
                    // A null result means the row did not refresh, and the catalog entry's
                    // LastErrorCode names why. If the entry has left the catalog, control falls
                    // through and the row counts as answered.
                    if (await catalog.RefreshAsync(row, cancellationToken: deadline.Token) is null)
                    {
                        var current = catalog.Entries.FirstOrDefault(e => e.Key == row.Key);
                        if (current is not null)
                        {
                            rowChecks[row.Key] = HomeStatusPresentation.Failed(current.LastErrorCode);
                            EnvironmentCatalog.JournalFailure("refresh-environment", current.LastErrorCode);
                            continue;
                        }
                    }
                    // Reached for a non-null result and for a vanished entry; only these increment
                    // answered.
                    rowChecks.Remove(row.Key);
                    answered++;
                }
                catch (OperationCanceledException)
                {
                    // Any OperationCanceledException, not only the deadline's, is recorded as
                    // CHECK_TIMEOUT.
                    rowChecks[row.Key] = HomeStatusPresentation.TimedOut();
                    EnvironmentCatalog.JournalFailure("refresh-environment", "CHECK_TIMEOUT");
                }
                catch (Exception exc)
                {
                    var code = exc is CoordinatorException fail ? fail.Code : "REFRESH_FAILED";
                    rowChecks[row.Key] = HomeStatusPresentation.Failed(code);
                    EnvironmentCatalog.JournalFailure("refresh-environment", code);
                }
            }
            // The total and the answered count both go into the closing note, e.g. four rows with
            // one timeout give 4 and 3.
            homeNote = HomeStatusPresentation.SweepEnded(Text, DateTimeOffset.Now, local.Count, answered);
            // Read again so the page reflects the runtime as it stands after the sweep, not as it
            // was before the rows were checked.
            await ReadLocalRuntime();
        }
        finally
        {
            // Both flags are reset on every exit path, including exceptions; the redraw is skipped
            // once the window is closing.
            refreshing = false;
            sweeping = false;
            if (!engineClosing) overview.Refresh();
        }
    }

    /// <summary>What the bezel has been asked to show about the install.</summary>
    internal TaskbarProgressState TaskbarShown => previewTaskbar.Last;

    /// <summary>Attention asks made while preview mode was on.</summary>
    internal int TaskbarFlashes => previewTaskbar.Flashes;

    /// <summary>
    /// While the install page shows, that display claims taskbarSource and drives the bar with its
    /// known flag and percent. When it stops showing, only the display that last claimed the bar
    /// may release it. A failed task then leaves Paused if the workspace task is paused and Error
    /// otherwise.
    /// </summary>
    private void OnProgressChanged(ProgressDisplay display)
    {
        if (engineClosing) return;
        var (showing, known, percent, failed) = display.TaskbarFacts;
        if (showing)
        {
            // The install page is showing, so the in-page ring is on screen
            // and the bezel never runs at the same time (US-013).
            taskbarSource = display;
            taskbar.Set(TaskbarProgressMap.Map(true, known, percent, false, false));
            return;
        }
        // A display that never claimed the bar, or has been replaced, must not clear what the
        // current source set.
        if (!ReferenceEquals(taskbarSource, display)) return;
        taskbarSource = null;
        taskbar.Set(TaskbarProgressMap.Map(false, false, percent,
            failed && !workspace.TaskPaused, failed && workspace.TaskPaused));
    }

    /// <summary>
    /// Clears a leftover Error or Paused state only when no display currently owns the bar; a live
    /// source keeps its own state.
    /// </summary>
    private void TaskbarSeen()
    {
        // A result toast about a backgrounded task is the last word,
        // unless the task named itself meanwhile (US-013).
        if (taskbarSource is null && taskbar.Wanted.Mode is
            TaskbarProgressMode.Error or TaskbarProgressMode.Paused)
            taskbar.Set(TaskbarProgressMap.Map(false, false, null, false, false));
    }

    /// <summary>
    /// Passed with each sighting to ClientLaunchPresentation.Observe.
    /// </summary>
    private static uint CurrentSession => (uint)Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// Uses the directory of the recorded client path, falling back to the configured install
    /// folder when the path is empty or has no directory part. For example, a bare "client.exe"
    /// yields an empty directory and a root path yields null, and both use the fallback.
    /// </summary>
    private string ClientFolder()
    {
        var p = NativeObserved.Client.Path;
        var folder = p.Length > 0 ? Path.GetDirectoryName(p) : null;
        return folder is { Length: > 0 } ? folder! : controller.Options.InstallFolder;
    }

    /// <summary>
    /// In preview the scripted sighting is returned. Otherwise a native loader failure becomes an
    /// Unknown sighting with pid and session 0, kept apart from null, which means nothing was
    /// found. Other exceptions pass to the caller.
    /// </summary>
    private ProcessSighting? ProbeClient(string folder)
    {
        if (preview is not null) return preview.ClientSighting;
        // Discovery never throws. A loader failure is its own reading,
        // not an empty folder and not a failed check.
        try
        {
            var b = NativeProcessGuard.Find(folder);
            return b is null ? null : new ProcessSighting(b.Kind, b.Pid, b.Session);
        }
        catch (Exception exc) when (exc is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return new ProcessSighting((int)ClientProcess.Unknown, 0, 0);
        }
    }

    private async Task ObserveClientProcess()
    {
        // The VM already named the client (tests).
        if (preview is not null && !preview.ObservesClient) return;
        // A client that is not installed has no process state, so clientProcess is cleared instead
        // of probed.
        if (!NativeObserved.Client.Installed) { clientProcess = null; return; }
        var folder = ClientFolder();
        // The probe runs on the thread pool so the native lookup does not block the UI thread.
        var seen = ClientLaunchPresentation.Observe(
            await Task.Run(() => ProbeClient(folder)), CurrentSession);
        clientProcess = ClientLaunchPresentation.Seen(seen);
    }

    /// <summary>
    /// Returns null while the process still runs and also when it cannot be found or queried.
    /// Callers therefore read null as no exit seen yet and keep polling.
    /// </summary>
    private static int? ExitCodeOf(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.HasExited ? p.ExitCode : null;
        }
        catch (Exception exc) when (exc is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>
    /// The interlocked flag allows one launch at a time, and a second request only repeats the
    /// Opening line. The client is probed first, and no launch happens when a sighting rules it
    /// out. After the controller launches, the probe repeats every PollInterval until Settle
    /// returns a step other than Opening. The outcome is always journaled in the finally block.
    /// </summary>
    private async Task OpenClientAsync(Action<ClientLaunchLine, int?, string?> say, bool onHome)
    {
        // Exchange sets the flag and returns its old value; a nonzero value means another launch
        // owns it, and this early return sits outside the try so it does not reset the owner's
        // flag.
        if (Interlocked.Exchange(ref clientLaunching, 1) != 0)
        {
            say(ClientLaunchPresentation.Line(ClientLaunchStep.Opening, onHome), null, null);
            return;
        }
        // Defaults to Success with an empty code; every return below passes through the finally
        // that journals these values.
        var result = UiActionResult.Success;
        var code = "";
        try
        {
            if (!engineClosing && page == "home") overview.Refresh();

            var folder = ClientFolder();
            var seen = ClientLaunchPresentation.Observe(
                await Task.Run(() => ProbeClient(folder)), CurrentSession);
            // A conclusive sighting updates clientProcess even when no launch follows.
            if (ClientLaunchPresentation.Seen(seen) is { } ready) clientProcess = ready;

            if (!ClientLaunchPresentation.ShouldStart(seen))
            {
                var step = ClientLaunchPresentation.NotStartedStep(seen);
                // Of the not-started steps, only Undetermined is recorded as a failure.
                if (step == ClientLaunchStep.Undetermined)
                {
                    result = UiActionResult.Failed;
                    code = "CLIENT_STATE_UNKNOWN";
                }
                say(ClientLaunchPresentation.Line(step, onHome), null, null);
                return;
            }

            say(ClientLaunchPresentation.Line(ClientLaunchStep.Opening, onHome), null, null);
            await Task.Run(controller.LaunchApp);
            var startCode = controller.Snapshot.ErrorCode;
            // Only these two snapshot codes end the launch as failed; any other code falls through
            // to observation.
            if (startCode == "CLIENT_LAUNCH_FAILED" || startCode == "CLIENT_BLOCKED_BY_APP_CONTROL")
            {
                result = UiActionResult.Failed;
                code = startCode;
                var failed = ClientLaunchPresentation.ForStartError(startCode);
                // For a Blocked step a help key taken from the snapshot detail is passed as the
                // blocked argument; every other step passes null.
                say(ClientLaunchPresentation.Line(failed, onHome), null,
                    failed == ClientLaunchStep.Blocked
                        ? ApplicationControl.HelpKey(controller.Snapshot.Detail) : null);
                return;
            }

            // Only a different process the shell actually started may turn into
            // startup failure (US-010). While owned processes remain visible, the
            // launcher keeps observing; surfacing a false failure here would lead
            // to a second launch (US-012).
            var pid = controller.LaunchedProcessId;
            // The exit code is looked up only for a positive pid, outside preview, and only until
            // one is found; once known it is kept for every later Settle call.
            int? exit = null;
            var watch = Stopwatch.StartNew();
            // If the window starts closing, the loop ends without a final line and the journal
            // records the values set so far.
            while (!engineClosing)
            {
                var sighting = await Task.Run(() => ProbeClient(folder));
                var seenNow = ClientLaunchPresentation.Observe(sighting, CurrentSession);
                if (pid > 0 && exit is null && preview is null)
                    exit = await Task.Run(() => ExitCodeOf(pid));

                // The stopwatch started after the launch, so the deadline flag turns true once
                // ClientLaunchPresentation.Deadline has passed since then.
                var step = ClientLaunchPresentation.Settle(seenNow, exit,
                    watch.Elapsed >= ClientLaunchPresentation.Deadline);
                if (step != ClientLaunchStep.Opening)
                {
                    if (step == ClientLaunchStep.Opened) clientProcess = ClientProcess.Running;
                    if (step != ClientLaunchStep.Opened)
                    {
                        result = UiActionResult.Failed;
                        // ExitedEarly maps to CLIENT_EXITED; any other settled step except Opened
                        // maps to CLIENT_NOT_DETECTED.
                        code = step == ClientLaunchStep.ExitedEarly ? "CLIENT_EXITED" : "CLIENT_NOT_DETECTED";
                    }
                    say(ClientLaunchPresentation.Line(step, onHome), exit, null);
                    return;
                }
                await Task.Delay(ClientLaunchPresentation.PollInterval);
            }
        }
        finally
        {
            // Released in finally so an exception during launch or polling cannot block later
            // launches.
            Interlocked.Exchange(ref clientLaunching, 0);
            DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)"open-client",
                (DiagnosticWord)page, result, (DiagnosticCode)code));
            if (!engineClosing && page == "home") overview.Refresh();
        }
    }

    private Task OpenClientFromHome() => OpenClientAsync(SayLaunchOnHome, onHome: true);

    /// <summary>No client: a calm line and no bezel, because nothing is waiting.
    /// Something owning the folder: the line stays on Home, brief, until the
    /// next action (US-011).</summary>
    private void SayLaunchOnHome(ClientLaunchLine line, int? exit, string? blocked)
    {
        // A brief line dismisses any launch feedback this method showed earlier and goes through
        // SayOnHome. Any other line clears homeNote and, on Home, shows an InfoBar in Error
        // severity for failures. It also sets launchFeedbackShown so the next brief line takes
        // that bar down.
        var text = line.Format(Text, DateTimeOffset.Now, exit, blocked);
        if (line.Brief)
        {
            // Nothing came of it: the buttons never locked, and the
            // confirmation that was showing came down with the click.
            if (launchFeedbackShown) { workspace.DismissFeedback(); launchFeedbackShown = false; }
            SayOnHome(text);
            return;
        }
        // Cleared whether or not Home is the current page.
        homeNote = null;
        if (!engineClosing && page == "home")
        {
            workspace.ShowHomeLine(overview.Frame, text,
                line.Failure ? InfoBarSeverity.Error : InfoBarSeverity.Informational,
                line.Key);
            launchFeedbackShown = true;
            overview.Refresh();
        }
    }

    /// <summary>Installer pages keep their own shared place for it.</summary>
    private void ShowClientLaunchOnPage(ClientLaunchLine line, int? exit, string? blocked)
        => workspace.ShowLaunchLine(line.Format(Text, DateTimeOffset.Now, exit, blocked),
            line.Failure ? InfoBarSeverity.Error : InfoBarSeverity.Informational, line.Key);

    /// <summary>
    /// The code is typed into a PasswordBox, and the primary button is enabled only while
    /// HomeActivation.CanSubmit accepts it. The password is read once, then wiped with the dialog
    /// references. A cancel journals transport and target id only. On success the refreshing flag
    /// is not cleared here but handed to CheckRowInPlace with held set to true.
    /// </summary>
    private async Task ActivateEnvironment(EnvironmentEntry entry)
    {
        var box = new PasswordBox
        {
            PlaceholderText = Text("installerTaskActivationPlaceholder"),
            MinWidth = 144
        };
        AutomationProperties.SetName(box, Text("installerTaskActivationLabel"));
        activationBox = box;
        ContentDialog dialog;
        string typed;
        ContentDialogResult answer;
        try
        {
        dialog = InstallerDialog.Create(root.XamlRoot, Text("installerHomeActivateTitle"),
            DialogKind.Confirm,
            [
                InstallerDialog.Paragraph(Text("installerHomeActivateHelp")),
                InstallerDialog.Field(Text("installerTaskActivationLabel"), box)
            ],
            Text("installerHomeActivate"), Text("installerCancel"));
        // The box starts empty, so the primary button starts disabled until PasswordChanged
        // enables it.
        dialog.IsPrimaryButtonEnabled = false;
        box.PasswordChanged += (_, _) =>
            dialog.IsPrimaryButtonEnabled = HomeActivation.CanSubmit(box.Password);
        ActivationDialog = dialog;
        answer = await DialogGate.ShowAsync(dialog);
        typed = box.Password;
        }
        finally
        {
            ActivationDialog = null;
            // Runs even if creating or showing the dialog throws, so the box never keeps the code.
            box.Password = "";
            activationBox = null;
        }
        var transport = MaintenancePresentation.Text(entry.Target, "transport");
        var targetId = MaintenancePresentation.Text(entry.Target, "id");
        if (answer != ContentDialogResult.Primary)
        {
            DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)"activate",
                (DiagnosticWord)"home", UiActionResult.Cancelled,
                (DiagnosticCode)"", (DiagnosticWord)transport, (DiagnosticId)targetId));
            return;
        }
        // Checked again against the value read after the dialog closed.
        if (!HomeActivation.CanSubmit(typed))
        {
            ShowHomeFeedback("installerHomeActivate", "installerHomeActivationCodeRequired",
                InfoBarSeverity.Warning);
            return;
        }
        // refreshing is checked only after the dialog closes, so a refresh started meanwhile makes
        // this show busy and drop the typed code.
        if (refreshing) { ShowHomeBusy(); return; }
        refreshing = true;
        var result = UiActionResult.Success;
        var code = "";
        // Holds the code only for the coordinator call; the finally below clears it.
        activationSecret = typed;
        homeNote = null;
        rowChecks.Clear();
        // Every other row's mark was just cleared, so only this card shows the Activating state.
        rowChecks[entry.Key] = new RowCheckState("installerHomeActivating");
        overview.Refresh();
        try
        {
            // Keep the card's Activating state visible to the user's eyes, and
            // complete the outcome before the local runtime's check runs (US-007).
            await workspace.WaitServicesIdle();
            // CancellationToken.None means the call has no deadline, unlike the sweep's per-row
            // checks.
            await homeCoordinator!.CallAsync("Activate",
                HomeActivation.Request(entry, typed), CancellationToken.None);
        }
        catch (Exception exc) when (exc is CoordinatorException or IOException
            or JsonException or System.ComponentModel.Win32Exception
            or ObjectDisposedException or InvalidOperationException)
        {
            result = UiActionResult.Failed;
            code = exc is CoordinatorException ce ? ce.Code : "ACTIVATION_UNAVAILABLE";
            // A coordinator code with mapped keys gets its specific title and message. Unmapped
            // codes and the other caught exception types get the generic failure with a retry
            // hint.
            if (exc is CoordinatorException coordinatorException
                && CoordinatorFailurePresentation.Keys(coordinatorException.Code,
                    coordinatorException.SafeMessage) is { } mapped)
            {
                ShowHomeFeedback(mapped.Item1, mapped.Item2, InfoBarSeverity.Error);
            }
            else workspace.ShowHomeFailure(overview.Frame, code,
                CoordinatorFailurePresentation.FallbackTitle(false), "installerWorkflowRetryHint");
        }
        finally
        {
            typed = "";
            activationSecret = null;
            rowChecks.Remove(entry.Key);
        }
        // Journaled after the secret is cleared, and carries the failure code, transport and
        // target id but never the typed code.
        DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)"activate",
            (DiagnosticWord)"home", result,
            (DiagnosticCode)code, (DiagnosticWord)transport, (DiagnosticId)targetId));
        if (result == UiActionResult.Success) await CheckRowInPlace(entry, held: true);
        else
        {
            refreshing = false;
            if (!engineClosing) overview.Refresh();
        }
    }

    internal ContentDialog? ActivationDialog { get; private set; }

    /// <summary>Tests wait on this; production never reads it.</summary>
    internal Task? MaintenanceStartupContinuation { get; private set; }

    /// <summary>A preserved destination has a user-facing lead-in, or none
    /// to preserve. Maps the navigation key to that label's resource key.</summary>
    private static string? MaintenanceEntryLabel(string destination) => destination switch
    {
        "manage" => "installerHomeModifyModules",
        "repair" => "installerRepair",
        "upgrade" => "installerUpgrade",
        "backup" => "installerBackupsView",
        _ => null
    };

    /// <summary>
    /// Returns false when the caller should navigate as usual and true when this has handled the
    /// request. The runtime must be registered for the same environment id and report a non-null
    /// status reason. A sleeping or deliberately stopped runtime is offered a start; any other
    /// reason gets a blocked notice linking to diagnostics.
    /// </summary>
    private async Task<bool> OfferMaintenanceStartup(string destination, EnvironmentEntry entry)
    {
        if (page != "home" || entry is null || !entry.Managed
            || entry.EnvironmentId.Length == 0
            || MaintenancePresentation.Text(entry.Target, "transport") != "wsl"
            || MaintenanceEntryLabel(destination) is not { } labelKey)
            return false;
        // The navigation revision is captured before the await; if it has changed afterwards, true
        // is returned so the caller does not act on a stale request.
        var navigation = navigationRevision;
        await ReadLocalRuntime();
        if (engineClosing || navigation != navigationRevision) return true;
        if (localRuntime is not { } runtime
            || !RuntimeStartupPresentation.Registered(runtime)
            || MaintenancePresentation.Text(runtime, "environmentId") != entry.EnvironmentId)
            return false;
        var reason = HomeStatusPresentation.LocalRuntimeStatus(runtime);
        if (reason is null) return false;
        overview.Refresh();
        if (reason is "installerRuntimeStartupNotRunning" or "installerHomeRuntimeShutDown"
            or "installerServicesIntentionallyStopped")
        {
            // A runtime that is asleep or was stopped on purpose quietly
            // offers its own services a start first.
            var question = string.Format(Text("installerMaintenanceStartHelp"),
                EnvironmentPresentation.RowTitle(entry, Text), Text(labelKey));
            // The continuation's task is stored in MaintenanceStartupContinuation when the user
            // picks Continue.
            workspace.ShowHomeFeedback(overview.Frame, "installerMaintenanceStartTitle",
                question, InfoBarSeverity.Informational, "installerMaintenanceStartHelp",
                ("installerMaintenanceStartContinue", () =>
                    MaintenanceStartupContinuation = ContinueMaintenanceStartup(
                        destination, entry, navigation)));
        }
        else
        {
            workspace.ShowHomeFeedback(overview.Frame, reason,
                Text("installerMaintenanceRuntimeBlocked"), InfoBarSeverity.Informational,
                "installerMaintenanceRuntimeBlocked",
                ("installerDiagnostics", () => NavigateEnvironment("diagnose", entry)));
        }
        return true;
    }

    /// <summary>
    /// Runs after the user clicks Continue, so everything is validated again. The page, navigation
    /// revision and idle state must hold, the catalog entry must keep its key, id and raw target,
    /// and the runtime must still be registered for it. A runtime in transition is offered again.
    /// Otherwise services start in place and navigation goes ahead with the entry as re-read after
    /// the start.
    /// </summary>
    private async Task ContinueMaintenanceStartup(string destination,
        EnvironmentEntry original, int navigation)
    {
        try
        {
            if (engineClosing || page != "home" || navigation != navigationRevision) return;
            if (refreshing || workspace.IsBusy || updateWork) { ShowHomeBusy(); return; }
            // The same enrolled runtime, unchanged still, and still local.
            var current = catalog.Entries.FirstOrDefault(e => e.Key == original.Key);
            // Comparing raw JSON text means any textual change to the target, even reordering,
            // counts as a different target.
            if (current is null || current.EnvironmentId != original.EnvironmentId
                || current.Target.GetRawText() != original.Target.GetRawText()) return;
            await ReadLocalRuntime();
            if (engineClosing || navigation != navigationRevision) return;
            if (localRuntime is not { } runtime
                || !RuntimeStartupPresentation.Registered(runtime)
                || MaintenancePresentation.Text(runtime, "environmentId") != current.EnvironmentId)
            {
                // The runtime no longer matches this entry, so the change is handed to
                // LocalRecordChanged.
                await LocalRecordChanged();
                return;
            }
            var status = HomeStatusPresentation.LocalRuntimeStatus(runtime);
            if (status is "installerHomeServicesStarting" or "installerHomeServicesStopping"
                or "installerRuntimeStartupRecovery" or "installerRuntimeStartupHostFailed")
            {
                // A transition in flight does not get overlapped; it is
                // shown as the fresh reason the page now knows.
                await OfferMaintenanceStartup(destination, current);
                return;
            }
            // A false result, or any change to the page, revision or closing state while services
            // started, stops before navigating.
            if (!await ChangeRowServicesInPlace(current, "start")
                || engineClosing || navigation != navigationRevision || page != "home")
                return;
            var refreshed = catalog.Entries.FirstOrDefault(e => e.Key == current.Key);
            if (refreshed is null || refreshed.EnvironmentId != current.EnvironmentId) return;
            await NavigateEnvironmentAsync(destination, refreshed);
        }
        catch (Exception exc)
        {
            // Every exception is journaled; a CoordinatorException shows its own code and anything
            // else shows SERVICE_LIFECYCLE_FAILED.
            DiagnosticJournal.Write(UnhandledErrorEvent.From("maintenance-startup", exc));
            if (!engineClosing)
                workspace.ShowHomeFailure(overview.Frame,
                    exc is CoordinatorException ce ? ce.Code : "SERVICE_LIFECYCLE_FAILED",
                    "installerHomeServicesFailedTitle", "installerHomeServicesFailedHelp");
        }
    }

    /// <summary>
    /// Takes the stored record by id, checks the native catalog and the record's refusal, finds the
    /// entry with the same target id and transport, and requires an idle workspace. Then it opens
    /// the deployment and continues the update. Failures become a code: a coordinator code, an
    /// InvalidDataException message, or TOOL_UPDATE_RESUME_INVALID after journaling.
    /// </summary>
    private async Task ResumeToolUpdateAsync(string id)
    {
        var code = "";
        try
        {
            // One atomic exchange, fresh evidence and locks (US-009).
            var record = await Task.Run(() =>
                ToolUpdateResumeStore.Take(ToolUpdateResumeStore.DefaultDirectory, id,
                    DateTimeOffset.UtcNow));
            var native = await Task.Run(InstallationCatalog.Read);
            // A non-empty catalog error ends the resume before any entry is looked up.
            if (native.ErrorCode.Length > 0) throw new CoordinatorException(native.ErrorCode);
            var refusal = record.ContinuationRefusal(native.Maintenance);
            if (refusal is not null) throw new CoordinatorException(refusal);
            var entry = catalog.Entries.FirstOrDefault(e =>
                MaintenancePresentation.Text(e.Target, "id") == record.TargetId
                && MaintenancePresentation.Text(e.Target, "transport") == record.Transport)
                ?? throw new CoordinatorException("TOOL_UPDATE_RESUME_INVALID");
            if (workspace.IsBusy) throw new CoordinatorException("TOOL_UPDATE_RESUME_BUSY");
            // The same guarded boundary every other entry uses.
            workspace.SetEnvironment(entry);
            await workspace.OpenDeployment(entry.Target, record.Action);
            await workspace.ContinueToolUpdate(record);
        }
        catch (CoordinatorException exc) { code = exc.Code; }
        catch (InvalidDataException exc) { code = exc.Message; }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            DiagnosticJournal.Write(UnhandledErrorEvent.From("tool-update-resume", exc));
            code = "TOOL_UPDATE_RESUME_INVALID";
        }
        // An empty code means the resume went ahead. Only strings that DiagnosticCode.IsCode
        // accepts are shown, so an arbitrary exception message becomes TOOL_UPDATE_RESUME_INVALID.
        if (code.Length > 0)
            workspace.ShowToolUpdateStopped(DiagnosticCode.IsCode(code)
                ? code : "TOOL_UPDATE_RESUME_INVALID");
    }

    /// <summary>The most recent manual pass. The page reads this to keep one
    /// record per session even across navigation.</summary>
    internal UpdateCheckResult? LastUpdateCheck { get; private set; }

    /// <summary>What a manual check always refuses: the same floor a
    /// repair, migration, restore or deployment holds, whichever page
    /// the user came from.</summary>
    private bool UpdateCheckForbidden => workspace.IsBusy || refreshing || updateWork
        || NativePending || InstallerPolicy.IsBusy(controller.Snapshot.Phase) || engineClosing;

    /// <summary>One calm account when the user asks again too soon. The
    /// request never queues behind the operation it could not honour.</summary>
    private void ShowUpdateCheckBusy()
    {
        // A busy workspace shows its own busy notice in place of the Home feedback line.
        if (workspace.IsBusy) { workspace.ShowBusy(); return; }
        workspace.ShowHomeFeedback(overview.Frame, "installerWorkflowRequestBusy",
            Text("installerCheckUpdatesBusyHelp"), InfoBarSeverity.Informational,
            "installerCheckUpdatesBusyHelp");
    }
}

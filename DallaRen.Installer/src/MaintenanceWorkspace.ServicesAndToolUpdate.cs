/*
 * Drives the diagnostics page's service view, service lifecycle commands, runtime shutdown and the
 * tool self-update handoff. PollServices asks the coordinator to observe services on a backoff
 * schedule and stores the result in shared services fields, which RenderServiceControls and
 * RenderServiceProblems turn into controls. Every asynchronous step captures targetRevision and a
 * servicesObservation number before awaiting, and drops its result if either moved, so a target
 * switch, a close or a newer command makes earlier replies harmless. Lifecycle commands and
 * shutdown bump servicesObservation, wait for a running poll, then clear the cached observation
 * and re-read. The tool-update methods prepare an update through the coordinator, record how to
 * resume a pending native change, and hand off.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : global::System.IAsyncDisposable
{
    /// <summary>
    /// Runs at most one service observation at a time. Before any gating, it marks an old
    /// observation for the current target as stale once, so the page redraws in the stale state
    /// even while polling is suppressed.
    /// </summary>
    private async Task PollServices()
    {
        if (!closed && servicesObservedAt is not null && servicesObservedTarget == targetRevision
            && !ServiceObservationFresh && !servicesStaleDisplayed)
        {
            // The flag limits the stale redraw to a single render until
            // ServiceObservationSucceeded resets it.
            servicesStaleDisplayed = true;
            RenderDiagnostics();
        }
        // servicesNextPoll carries the failure backoff. Non-WSL transports poll only when the last
        // inspection reports the lifecycle as owned.
        if (closed || CurrentPage != "installerDiagnostics" || !ServicesPageShown() || servicesPolling || commandActive || pollActive
            || HomeCommandActive() || NativeWorkflowPending() || DateTimeOffset.UtcNow < servicesNextPoll
            || (Transport != "wsl" && (inspection is not { } readyState || !ServiceLifecyclePresentation.Owned(readyState))))
            return;
        // Over SSH, the timer only refreshes an observation already recorded for this target
        // revision, whether it succeeded or failed; it never makes the first one.
        if (Transport == "ssh" && servicesObservedTarget != targetRevision)
            return;
        servicesPolling = true;
        int revision = targetRevision;
        // Pre-increment gives this poll its own number. Any later increment by a command or by
        // CloseServiceMonitor invalidates it.
        long observation = ++servicesObservation;
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(servicesClosed.Token);
            deadline.CancelAfter(ServiceLifecyclePresentation.MonitorDeadline);
            if (Transport == "wsl")
            {
                // WSL reads the runtime startup record first; a false result ends the poll without
                // touching service state.
                if (!await ReadRuntimeStartup(deadline.Token)) return;
                if (closed || revision != targetRevision || observation != servicesObservation || commandActive) return;
                // When the runtime state cannot be observed, cached service data is cleared rather
                // than marked failed, so the page shows the runtime state instead of an error.
                if (runtimeStartup is { } runtimeState && !RuntimeStartupPresentation.CanObserve(runtimeState))
                {
                    servicesReadFailed = false;
                    servicesNetwork = servicesLifecycle = null;
                    RenderDiagnostics();
                    return;
                }
            }
            JsonElement result = await coordinator.CallAsync(
                "ObserveServices",
                new { target = Target(), credentials = Credentials() },
                deadline.Token);
            // Repeated after the await because the target, the observation number or an active
            // command may have changed while the call ran.
            if (closed || revision != targetRevision || observation != servicesObservation || commandActive) return;
            ServiceObservationSucceeded(result);
            SetInspection(result);
        }
        catch (Exception error)
        {
            // Failures are recorded only for the observation that is still current; a cancelled or
            // superseded poll leaves state untouched.
            if (!closed && revision == targetRevision && observation == servicesObservation)
            {
                servicesReadFailed = true;
                servicesObservedTarget = revision;
                servicesFailures = Math.Min(servicesFailures + 1, 3);
                // Failures cap at 3, giving delays of 20, 40, then 60 seconds: 10*2 = 20, 10*4 =
                // 40, and 10*8 = 80 clamped to 60.
                servicesNextPoll = DateTimeOffset.UtcNow.AddSeconds(Math.Min(60, 10 * (1 << servicesFailures)));
                servicesNetwork = servicesLifecycle = null;
                // Coordinator errors keep their code and anything else gets a generic code;
                // connection and authorization codes are also reported through TargetUnreachable.
                string failure = error is CoordinatorException remote ? remote.Code : "SERVICE_OBSERVATION_UNAVAILABLE";
                if (UsabilityPresentation.ConnectionFailure(failure) || UsabilityPresentation.AuthorizationFailure(failure))
                    TargetUnreachable?.Invoke(CurrentTarget, failure);
                RenderDiagnostics();
            }
        }
        finally
        {
            // Cleared in finally, so WaitServicesIdle and later polls are released after early
            // returns and failures too.
            servicesPolling = false;
        }
    }

    /// <summary>
    /// Checks every 100 ms until the running observation ends, and returns anyway after
    /// MonitorDeadline so a stuck poll cannot hold a command forever.
    /// </summary>
    internal async Task WaitServicesIdle()
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + ServiceLifecyclePresentation.MonitorDeadline;
        while (servicesPolling && DateTimeOffset.UtcNow < deadline) await Task.Delay(100);
    }

    /// <summary>
    /// Stops the timer, cancels in-flight calls and bumps the observation number so any reply that
    /// still arrives is discarded.
    /// </summary>
    private void CloseServiceMonitor()
    {
        servicesTimer?.Stop();
        servicesClosed.Cancel();
        servicesObservation++;
    }

    /// <summary>
    /// Resets the failure backoff and stale flag, allowing the next poll at once, and keeps the
    /// networkDiagnosis and serviceLifecycle sections only when they are JSON objects.
    /// </summary>
    private void ServiceObservationSucceeded(JsonElement result)
    {
        servicesReadFailed = false;
        servicesObservedAt = DateTimeOffset.UtcNow;
        servicesObservedTarget = targetRevision;
        servicesStaleDisplayed = false;
        servicesFailures = 0;
        servicesNextPoll = DateTimeOffset.MinValue;
        // Clone keeps the element valid after the result's underlying document is released.
        servicesNetwork = result.TryGetProperty("networkDiagnosis", out JsonElement network)
            && network.ValueKind == JsonValueKind.Object ? network.Clone() : null;
        servicesLifecycle = result.TryGetProperty("serviceLifecycle", out JsonElement lifecycle)
            && lifecycle.ValueKind == JsonValueKind.Object ? lifecycle.Clone() : null;
        RenderServiceControls();
    }

    /// <summary>
    /// Fresh only for the current target revision, and then only under the presentation's freshness
    /// rule, which also weighs whether the last read failed.
    /// </summary>
    private bool ServiceObservationFresh => servicesObservedTarget == targetRevision
        && ServiceLifecyclePresentation.Fresh(servicesObservedAt, DateTimeOffset.UtcNow, servicesReadFailed);

    private void RenderServiceControls()
    {
        RenderRuntimeStartup();
        // Controls show when a runtime startup record exists or the inspection says the lifecycle
        // is supported and owned; the summary also shows whenever any inspection exists.
        bool visible = HasRuntimeStartup
            || inspection is { } state && ServiceLifecyclePresentation.Supported(state)
                && ServiceLifecyclePresentation.Owned(state);
        JsonElement? runtime = HasRuntimeStartup ? runtimeStartup : null;
        // Stale means the last read for this very target failed; failures from an earlier target
        // do not count.
        bool stale = servicesReadFailed && servicesObservedTarget == targetRevision;
        if (servicesSummary is not null)
        {
            var model = ServiceLifecyclePresentation.Summarize(runtime, inspection, servicesLifecycle,
                ServiceObservationFresh, stale);
            // With no modules listed, the summary uses the model's text key; otherwise it names
            // the modules reported as not running.
            servicesSummary.Set(model.Kind, model.Modules.Count == 0 ? text(model.Key)
                : HomeStatusPresentation.ModulesNotRunning(text,
                    new List<string>(model.Modules.Select(ModuleName))), null);
            servicesSummary.Visibility = visible || inspection is not null ? Visibility.Visible : Visibility.Collapsed;
        }
        if (servicesActions is not null)
        {
            servicesActions.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            IReadOnlyList<string> actions = ServiceLifecyclePresentation.PageActions(runtime, inspection,
                ServiceObservationFresh);
            // Each button stays visible only if its key is among the actions allowed for the
            // current runtime, inspection and freshness.
            foreach (var pair in servicesButtons)
                pair.Value.Visibility = actions.Contains(pair.Key) ? Visibility.Visible : Visibility.Collapsed;
        }
        if (servicesMonitorNote is not null)
        {
            string key = ServiceLifecyclePresentation.MonitorKey(runtime, ServiceObservationFresh, stale);
            // The ! means this key must only be chosen when servicesObservedAt has a value; the
            // time is shown as local HH:mm:ss.
            servicesMonitorNote.Text = text(key) + (key == "installerServicesMonitorUpdated"
                ? " " + servicesObservedAt!.Value.ToLocalTime().ToString("HH:mm:ss") : "");
        }
    }

    private async Task ShutDownRuntime()
    {
        if (!HasRuntimeStartup || runtimeStartup is not { } record
            || !ServiceLifecyclePresentation.CanShutDown(record)) return;
        int revision = targetRevision;
        // Invalidates any in-flight poll before the confirmation dialog, so its result cannot land
        // during the shutdown.
        servicesObservation++;
        // Preview coordinators use the injected confirmation when one is set, instead of the XAML
        // dialog.
        bool confirmed = coordinator is PreviewCoordinatorClient && PreviewServiceConfirmation is not null
            ? await PreviewServiceConfirmation()
            : await ServiceLifecycleCommand.Confirm(navigation.XamlRoot, text, "shutdown");
        if (!confirmed) return;
        // A target change during the dialog aborts with TARGET_IDENTITY_CHANGED instead of acting
        // on a different target.
        if (closed || revision != targetRevision) throw new CoordinatorException("TARGET_IDENTITY_CHANGED");
        await WaitServicesIdle();
        try
        {
            await ServiceLifecycleCommand.ShutDown(coordinator, Target(), Credentials(), record);
        }
        finally
        {
            // The refresh runs in finally, so the page reflects the runtime even when shutdown
            // throws, but only while the same target is still open.
            if (!closed && revision == targetRevision)
            {
                await ReadRuntimeStartup();
                servicesNetwork = servicesLifecycle = null;
                servicesObservedAt = null;
                RenderDiagnostics();
            }
        }
    }

    /// <summary>
    /// Reviews the requested change with the coordinator, confirms if needed, and applies the
    /// reviewed plan. Afterwards WSL re-reads runtime startup and other transports rerun Diagnose.
    /// </summary>
    private async Task ChangeServiceLifecycle(string requested)
    {
        if (!await EnsureTaskCredentials()) return;
        await WaitServicesIdle();
        int revision = targetRevision;
        servicesObservation++;
        var review = await ServiceLifecycleCommand.Review(coordinator, Target(), Credentials(), requested);
        if (closed || revision != targetRevision) throw new CoordinatorException("TARGET_IDENTITY_CHANGED");
        // Only stop and restart ask for confirmation; other requests apply straight after review.
        if (requested is "stop" or "restart" && !await (coordinator is PreviewCoordinatorClient && PreviewServiceConfirmation is not null
            ? PreviewServiceConfirmation()
            : ServiceLifecycleCommand.Confirm(navigation.XamlRoot, text, requested)))
            return;
        if (closed || revision != targetRevision) throw new CoordinatorException("TARGET_IDENTITY_CHANGED");
        // Records whether Apply finished, so a refresh failure is only absorbed when Apply itself
        // already failed.
        bool completed = false;
        try
        {
            await ServiceLifecycleCommand.Apply(coordinator, Target(), Credentials(), review);
            completed = true;
        }
        finally
        {
            if (!closed && revision == targetRevision)
            {
                try
                {
                    if (Transport == "wsl")
                    {
                        await ReadRuntimeStartup();
                        servicesNetwork = servicesLifecycle = null;
                        servicesObservedAt = null;
                        RenderDiagnostics();
                    }
                    else
                    {
                        await Diagnose();
                    }
                }
                catch when (!completed)
                {
                    // Apply's own exception keeps propagating after this. If Apply succeeded but
                    // the refresh threw, the refresh error propagates instead.
                    servicesReadFailed = true;
                    RenderDiagnostics();
                }
            }
        }
    }

    private void RenderServiceProblems()
    {
        // The last error code is passed only while the feedback panel is open; with no problems
        // reported, no card is added.
        IReadOnlyList<ServiceLifecyclePresentation.Problem> problems = ServiceLifecyclePresentation.Problems(
            HasRuntimeStartup ? runtimeStartup : null, servicesLifecycle, servicesNetwork, ServiceObservationFresh,
            feedback.IsOpen ? lastErrorCode : "");
        if (problems.Count == 0) return;
        var lines = new List<UIElement>();
        foreach (var problem in problems)
        {
            // Coded problems take title and help keys from the failure presentation. Codeless ones
            // use their own title, with help falling back to Detail shown verbatim.
            var keys = problem.Code.Length == 0 ? (ValueTuple<string, string>?)null : CoordinatorFailurePresentation.Keys(problem.Code);
            var line = InstallerParts.StatusLine(StatusKind.Caution, text(keys?.Item1 ?? problem.Title));
            // The tooltip carries the raw code, plus the detail on a second line when there is
            // one.
            if (problem.Code.Length > 0) ToolTipService.SetToolTip(line, problem.Code + (problem.Detail.Length == 0 ? "" : "\n" + problem.Detail));
            lines.Add(line);
            string help = keys?.Item2 is { } key ? text(key) : problem.Help.Length > 0 ? text(problem.Help) : problem.Detail;
            if (help.Length > 0)
            {
                var secondary = SecondaryWrapped();
                secondary.Text = help;
                // Indented so the help reads as belonging to the status line above it.
                secondary.Margin = new Thickness(24, 0, 0, 0);
                lines.Add(secondary);
            }
        }
        diagnosticsCards.Children.Add(InstallerParts.Section(text("installerServicesProblems"), null, InstallerParts.Card(lines.ToArray())));
    }

    internal Action CloseForHandoff { get; set; } = () => { };

    // The plan the running Apply confirmed: Apply consumes the draft before the tool update reads it.
    JsonElement? appliedPlan;

    internal string? ToolUpdateDirectory { get; set; } = ToolUpdateResumeStore.DefaultDirectory;

    /// <summary>
    /// Custom settings exist when the configuration is anything but empty or {}, a recovery source
    /// is set, or a chosen module has a preference other than auto. For example, chosen [a] with
    /// a=auto does not count.
    /// </summary>
    private bool HasCustomSettings(string[] chosen)
        => configuration.Text.Trim() is not ("" or "{}") || recoveryOf.Text.Length > 0
            || preferences.Any(pair => chosen.Contains(pair.Key, StringComparer.Ordinal)
                && Selected(pair.Value) is { Length: > 0 } choice && choice != "auto");

    /// <summary>
    /// Runs before a native change. If the receipt requires a tool revision, it records how to
    /// resume, prepares the update against the reviewed digest, and hands off.
    /// </summary>
    private async Task UpdateToolBeforeNative(JsonElement receipt, NativeInstallationSnapshot current,
        string sessionDigest, string? offlineSource, Action<string, int?> show)
    {
        if (MaintenanceSelfUpdatePolicy.RequiredRevision(receipt) is not { } required
            || selectedDistribution is not { } distribution)
            return;
        MaintenanceUpdateStep step = MaintenanceSelfUpdatePolicy.Decide(current.Maintenance, required, toolUpdateOffer);
        if (step == MaintenanceUpdateStep.NotNeeded) return;
        // A SetupRequired decision cannot be handled here and surfaces as
        // INSTALLER_UPDATE_REQUIRED.
        if (step == MaintenanceUpdateStep.SetupRequired) throw new CoordinatorException("INSTALLER_UPDATE_REQUIRED");
        MaintenanceUpdateOffer offer = toolUpdateOffer!;
        // Without a confirmed plan carrying a target, the update stops with TOOL_UPDATE_FAILED.
        if (appliedPlan is not { } preview || !preview.TryGetProperty("target", out JsonElement target)) throw new CoordinatorException("TOOL_UPDATE_FAILED");
        string[] chosen = SelectedModules();
        // Automatic continuation depends on the transport, on whether any password, passphrase,
        // sudo password or secret value was typed, and on custom settings. None of the typed
        // secrets go into the record.
        bool automatic = ToolUpdateResume.ContinuesAutomatically(Value(target, "transport"),
            password.Password.Length > 0 || passphrase.Password.Length > 0 || sudoPassword.Password.Length > 0,
            secretValues.Password.Length > 0, HasCustomSettings(chosen));
        // Version 1 record with a fresh id, tying the update to the reviewed digest, stack,
        // action, modules and target.
        var record = new ToolUpdateResume(1, Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow, required, offer.OfferedRevision, offer.Channel, offlineSource,
            sessionDigest, Value(distribution.Plan, "stackId"), Action, chosen, Value(target, "id"),
            Value(target, "transport"), automatic);
        // Validated at once against its own id and the current time, so a malformed record fails
        // before anything is prepared.
        record.Validate(record.Id, DateTimeOffset.UtcNow);
        show("installerToolUpdatePreparing", null);
        JsonElement prepared = await coordinator.CallAsync("PrepareMaintenanceUpdate",
            new { reviewedDigest = sessionDigest, offlineSource }, CancellationToken.None);
        PreparedToolUpdate update = MaintenanceSelfUpdatePolicy.Prepared(prepared, offer);
        var handoff = new SetupLaunchOptions(setupOptions.SessionId, offer.Channel, offlineSource, null, true,
            record.Id);
        // Preview coordinators stop after showing the handoff message.
        if (coordinator is PreviewCoordinatorClient) { show("installerToolUpdateHandoff", null); return; }
        // The handoff runs on a thread-pool thread rather than the UI thread.
        await Task.Run(() => handOffToolUpdate(update, record.Id, handoff, record, show));
    }

    /// <summary>
    /// Updates only the tool, with nothing native to resume, so there is no resume record or
    /// session id and the handoff id is throwaway.
    /// </summary>
    public async Task UpdateToolOnly(MaintenanceUpdateOffer offer, Action<string, int?> show)
    {
        if (toolUpdateHandedOver) return;
        show("installerToolUpdatePreparing", null);
        JsonElement prepared = await coordinator.CallAsync("PrepareMaintenanceUpdate", new
            { channel = offer.Channel, offlineSource = "", activeRevision = offer.OfferedRevision },
            CancellationToken.None);
        PreparedToolUpdate update = MaintenanceSelfUpdatePolicy.Prepared(prepared, offer);
        var handoff = new SetupLaunchOptions(null, offer.Channel, "", null, true, null, offer.OfferedRevision);
        if (coordinator is PreviewCoordinatorClient) { show("installerToolUpdateHandoff", null); return; }
        await Task.Run(() => handOffToolUpdate(update, Guid.NewGuid().ToString("N"), handoff, null, show));
    }

    public async Task ContinueToolUpdate(ToolUpdateResume record)
    {
        if (closed || commandActive) return;
        // The stored action must still match one of the action combo box tags.
        if (!action.Items.OfType<ComboBoxItem>().Any(item => (string)item.Tag! == record.Action))
            throw new CoordinatorException("TOOL_UPDATE_RESUME_INVALID");
        resumeSession = record;
        toolUpdateResumeVerified = false;
        SetAction(record.Action);
        moduleRecommendations.RestoreExplicitSelection(
            ProductPlanPresentation.Catalog(AvailableRelease, inspection.GetValueOrDefault()), record.Modules);
        // Held true only while the check boxes are set, and cleared in finally even if a setter
        // throws.
        syncingChoices = true;
        try
        {
            foreach (var pair in modules) pair.Value.IsChecked = record.Modules.Contains(pair.Key, StringComparer.Ordinal);
        }
        finally { syncingChoices = false; }
        RenderActions();
        await Run(Plan);
        // The verified flag is read and reset right after planning, so it never leaks into a later
        // run.
        resumeSession = null;
        bool verified = toolUpdateResumeVerified;
        toolUpdateResumeVerified = false;
        // A closed workspace or a missing plan ends the resume without feedback.
        if (closed || draft.Plan is null) return;
        // Apply runs only when ResumedResolution verified the plan and the record allows automatic
        // continuation; otherwise the user is asked to review.
        if (!verified || !record.Automatic) ShowFeedbackKeys("installerToolUpdateResumeReviewTitle",
            "installerToolUpdateResumeReviewHelp");
        else await Run(Apply);
    }

    public void ShowToolUpdateStopped(string code)
    {
        // Unknown codes fall back to the generic stopped title and help. The code also fills both
        // the last error code and the detail.
        var keys = CoordinatorFailurePresentation.Keys(code)
            ?? ("installerToolUpdateResumeStoppedTitle", "installerToolUpdateResumeStoppedHelp");
        lastErrorCode = code; lastErrorDetail = code;
        ShowFeedbackKeys(keys.Item1, keys.Item2, Severity(CoordinatorFailurePresentation.Severity(code)));
    }

    /// <summary>
    /// Re-resolves the reviewed digest, marks the resume verified, and wraps the plan as a RESOLVED
    /// result keyed by the same digest.
    /// </summary>
    private async Task<JsonElement> ResumedResolution(ToolUpdateResume resumed, CancellationToken cancellation)
    {
        JsonElement fresh = await coordinator.CallAsync("ExplainResolution", new
        {
            reviewedDigest = resumed.ReviewedDigest,
            offlineSource = releaseOffline.Text.Trim()
        }, cancellation);
        // The id, plan shape, input channel, selected channel, stack, action and features must all
        // still match the record, so a changed release or selection never runs under the old
        // review. Null feature strings compare as empty.
        if (Value(fresh, "id") != resumed.ReviewedDigest || !fresh.TryGetProperty("plan", out JsonElement plan)
            || plan.ValueKind != JsonValueKind.Object || !plan.TryGetProperty("input", out JsonElement input)
            || input.ValueKind != JsonValueKind.Object || !input.TryGetProperty("features", out JsonElement features)
            || features.ValueKind != JsonValueKind.Array || Value(input, "channel") != resumed.Channel
            || Selected(releaseChannel) != resumed.Channel || !resumed.SameChange(Value(plan, "stackId"), Value(input, "action"),
                features.EnumerateArray().Select(feature => feature.GetString() ?? "")))
            throw new CoordinatorException("TOOL_UPDATE_RESUME_INVALID");
        toolUpdateResumeVerified = true;
        return JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["code"] = "RESOLVED", ["plan"] = plan, ["planDigest"] = resumed.ReviewedDigest
        });
    }

    /// <summary>
    /// Detaches the button from its recorded parent first, because a XAML element can have only one
    /// parent.
    /// </summary>
    private void MoveUtilityAction(InstallerLayout layout, Button? button, bool primary = false)
    {
        if (button is null) return;
        if (buttonParents.TryGetValue(button, out Panel? previous)) previous.Children.Remove(button);
        InstallerTheme.Emphasis(button, primary);
        layout.Actions.Children.Add(button);
    }

    private void RenderUtilityContext()
    {
        // Refreshes each utility layout's back state, header and target line from commandActive
        // and the current environment.
        foreach (var pair in utilityLayouts)
        {
            string title = pair.Key;
            InstallerLayout layout = pair.Value;
            layout.BackEnabled = !commandActive;
            if (utilityBacks.TryGetValue(title, out Button? back)) back.IsEnabled = !commandActive;
            // The connect layout only gets back-button state. Runtime backups also get the header
            // but keep their own target text.
            if (title is "installerWorkflowConnectTitle") continue;
            layout.HeaderMetadata.Text = DisplayEnvironment(false);
            if (title is "installerRuntimeBackups") continue;
            if (title == "installerBackups")
            {
                // Restore is offered only when the recovery source and module-data-restore support
                // allow it. The target line then steps through choosing modules, confirming and
                // ready.
                bool restorable = BackupListPresentation.Restorable(recoveryOf.Text, Supports("module-data-restore-v1"));
                layout.Title.Text = text(restorable ? "installerBackups" : "installerBackupsView");
                layout.Target.Text = !restorable ? text("installerBackupNoDirectRestore")
                    : selectedBackup is null ? "" : text(RestoreSelection().Length == 0 ? "installerUxChooseRestoreModules"
                    : confirmRestore.IsChecked != true ? "installerUxConfirmRestore" : "installerUxRestoreReady");
            }
            else
            {
                layout.Target.Text = commandActive ? text("installerCoordinatorWorking") : "";
            }
        }
        backupTargetLabel.Visibility = diagnosticTargetLabel.Visibility = Visibility.Collapsed;
    }

    private void ResetNewDeployment() => Programmatic(ClearNewDeployment);
}

using Microsoft.Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition.SystemBackdrops;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using Windows.Globalization.DateTimeFormatting;
using System.Text.Encodings.Web;
using Windows.Graphics;

namespace DallaRen.Installer;

/// <summary>
/// The home-screen management library. This shell turns the three concepts
/// from §2.6.8 into entry points the user can actually find.
/// </summary>
internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>A finished run requires a new choice; nothing a stale result
    /// enabled may survive the navigation back to the launch state.</summary>
    private void ClearNewDeployment()
    {
        moduleRecommendations.Reset();
        // The launch state is neutral: no residue of the run's result or diagnosis.
        timer.Stop();
        // Error code and detail are cleared with the notice, so no later feedback inherits them.
        feedback.IsOpen = false; lastErrorCode = ""; lastErrorDetail = "";
        // targetErrorCode belongs to this destination and nothing else survives reset.
        targetErrorCode = ""; claimRequested = false;
        operationId.Text = ""; operationTarget = null; currentOperation = null;
        operationConnected = false; completionVerified = completionReadbackVerified = false; cancellationSettled = false;
        // These are the defaults of a blank destination: user "ubuntu", port 22, and the first
        // choice of each list.
        environmentName.Text = ""; host.Text = ""; user.Text = "ubuntu"; port.Value = 22; servicePorts.SelectedIndex = 0; transport.SelectedIndex = 0; authentication.SelectedIndex = 0;
        // TargetChanged runs once the destination fields hold their blank values.
        privateKey.Text = ""; runtimeDirectory.Text = ""; TargetChanged(); releaseDirectory.Text = ""; baseReleaseDirectory.Text = "";
        resource = null; catalogModules = null; releaseCatalog = null; loadedCatalogKey = ""; resolvedDownload = null;
        rememberedCatalogModules = null; ClearDistributionSelection();
        configuration.Text = "{}"; secretValues.Password = ""; activation.Password = "";
        foreach (ComboBox control in preferences.Values) control.SelectedIndex = 0;
        SetAction("install"); editorTab = "installerEditorModules";
        // The invalidation runs after every field is reset, so nothing it triggers sees old
        // values.
        Invalidate(InvalidationReason.Reset, false);
        // The availability and editor renders come last and read the reset state.
        RenderModuleAvailability(); RenderTargetEditor();
    }

    /// <summary>The component that started this run (§1A): when set, the
    /// connection page offers to reopen the native client without making it
    /// the destination. An unnamed run leaves the control unavailable rather
    /// than opening the first client on this machine.</summary>
    public Func<Task>? LaunchClient { get; set; }

    /// <summary>The whole management flow, §1A: from the backend a program was
    /// built against to every native change. The user gives the address; the
    /// installer reads exactly one backend identity and shows what it is. A
    /// named backend supplies the address, but the user may still replace it.</summary>
    public void OpenConnection(string? url = null)
    {
        // A blank argument keeps whatever address is already in the field.
        if (!string.IsNullOrWhiteSpace(url)) existingAddress.Text = url;
        // Collapsed before anyone can reach a launch button: a client that
        // does not exist cannot be launched, whatever the coordinator says.
        if (launchExistingClient is not null)
            launchExistingClient.Visibility = LaunchClient is null ? Visibility.Collapsed : Visibility.Visible;
        SelectPage("installerWorkflowConnectTitle");
    }

    /// <summary>Accepts the address and immediately confirms the exact backend
    /// identity. No operation, readiness, client, or generic native count loads.</summary>
    public Task InspectExistingConnection(string url)
    {
        OpenConnection(url);
        return Run(CheckExistingConnection, true, null, false);
    }

    private StackPanel BuildConnection()
    {
        var panel = Panel();
        var intro = SecondaryWrapped();
        intro.Text = text("installerWorkflowConnectPurpose");
        textLabels.Add((intro, "installerWorkflowConnectPurpose"));
        panel.Children.Add(intro);
        existingAddress.PlaceholderText = text("installerWorkflowAddressExample");
        checkExistingAddress = LocalizedButton("installerWorkflowCheckConnection",
            async () => await Run(CheckExistingConnection, true, null, false));
        lockedInputs.Add(checkExistingAddress);
        panel.Children.Add(InstallerParts.FieldRow(LabelledField("installerWorkflowBackendAddress", existingAddress), checkExistingAddress));
        panel.Children.Add(existingLine);
        panel.Children.Add(existingFacts);
        var clientGuidance = SecondaryWrapped();
        clientGuidance.Text = text("installerWorkflowConnectClientHint");
        textLabels.Add((clientGuidance, "installerWorkflowConnectClientHint"));
        panel.Children.Add(clientGuidance);
        copyExistingAddress = AddButton(panel, "installerWorkflowCopyAddress", CopyExistingAddress);
        // Starts disabled and collapsed; RenderExistingConnection and OpenConnection decide
        // availability later.
        copyExistingAddress.IsEnabled = false;
        // LaunchClient is read at click time, and a null value makes the click do nothing.
        launchExistingClient = AddButton(panel, "installerLaunch", async () => { if (LaunchClient != null) await LaunchClient(); });
        launchExistingClient.Visibility = Visibility.Collapsed;
        var ownership = SecondaryWrapped();
        ownership.Text = text("installerWorkflowConnectOwnership");
        textLabels.Add((ownership, "installerWorkflowConnectOwnership"));
        panel.Children.Add(ownership);
        existingAddress.RegisterPropertyChangedCallback(TextBox.TextProperty, (_, _) =>
        {
            // Editing the address supersedes an answer read for the old
            // address and makes address-and-port the destination again.
            existingConnectionRevision++;
            existingConnection = null;
            existingChecking = existingFailed = existingNeedsAddress = false;
            RenderExistingConnection();
        });
        // The first render sets the initial state before any address is entered.
        RenderExistingConnection();
        return panel;
    }

    /// <summary>Reads the backend's public identity, and nothing else: no
    /// operation, no readiness, no client. Read-only and repeatable.
    /// Missing details stay omitted; acknowledgement is never fabricated.</summary>
    private async Task CheckExistingConnection()
    {
        var url = existingAddress.Text.Trim();
        // An empty or blank address makes no call: it shows the enter-address state and returns
        // focus to the field.
        if (url.Length == 0)
        {
            existingNeedsAddress = true;
            existingFailed = false;
            RenderExistingConnection();
            existingAddress.Focus(FocusState.Programmatic);
            return;
        }
        // Captured before the call; the property-changed callback increments the counter on every
        // edit.
        var revision = existingConnectionRevision;
        existingNeedsAddress = existingFailed = false;
        existingChecking = true;
        RenderExistingConnection();
        try
        {
            var reading = await coordinator.CallAsync("InspectConnection", new { url });
            // The revision was taken before the call, so an answer that arrives after the window
            // closed or after the address was edited is dropped; it describes an address no longer
            // on screen and must not fill the facts.
            if (closed || revision != existingConnectionRevision) return;
            // A failure becomes a removed reading. An incomplete success never
            // becomes one either, because the shared success boundary rejects it.
            if (!ConnectionCheckPresentation.Confirmed(reading))
                throw new CoordinatorException("BACKEND_IDENTITY_BODY_INVALID", null);
            existingChecking = false;
            // The reading is cloned so it outlives the document returned by the call.
            existingConnection = reading.Clone();
            RenderExistingConnection();
        }
        catch
        {
            // Only a failure for the still-current address changes the display; the exception is
            // rethrown either way, so the caller still sees the failure.
            if (!closed && revision == existingConnectionRevision)
            {
                existingChecking = false; existingFailed = true;
                RenderExistingConnection();
            }
            throw;
        }
    }

    /// <summary>Shows the retained reading: a successful check names what liked
    /// to back the address; a failed or a pending one is only a state. The
    /// client-launch control is never emphasized here.</summary>
    private void RenderExistingConnection()
    {
        var confirmed = existingConnection is { } e && ConnectionCheckPresentation.Confirmed(e);
        // The status line is hidden after a failure, and no result is announced for it.
        existingLine.Visibility = existingFailed ? Visibility.Collapsed : Visibility.Visible;
        var state = existingNeedsAddress ? "installerWorkflowEnterAddress"
            : ConnectionCheckPresentation.StateKey(existingChecking, confirmed);
        existingLine.Set(StatusKindMap.Connection(state), text(state));
        // The result is announced only when its text differs from the last announced one, so
        // repeated renders do not repeat it.
        if (!existingFailed && connectionAnnouncements.Changed("result", text(state)))
            InstallerTheme.Announce(existingLine, text(state), false, "connection-result");
        // The facts are rebuilt from scratch on each render; a pending or failed state leaves them
        // empty.
        existingFacts.Children.Clear();
        if (existingConnection is { } confirmation && confirmed)
        {
            existingFacts.Children.Add(InstallerParts.FactRow(text("installerWorkflowBackendAddress"), Value(confirmation, "baseUrl")));
            existingFacts.Children.Add(InstallerParts.FactRow(text("installerVersion"), Value(confirmation, "version")));
            // The environment row appears only when the reading carries a non-empty id; nothing is
            // filled in for it.
            if (Value(confirmation, "environmentId").Length > 0)
            {
                var environment = InstallerParts.FactRow(text("installerEnvironment"), Value(confirmation, "environmentId"));
                environment.Value.Style = (Style)Application.Current.Resources["LabCodeTextStyle"];
                existingFacts.Children.Add(environment);
            }
        }
        // Exactly one prominent action per state (D2025-12-31SD): copying is
        // available only once the identity challenge has finished.
        if (copyExistingAddress is not null)
        {
            // Copying is enabled and emphasised only for a confirmed reading, and checking is
            // emphasised otherwise, so exactly one of the two stands out.
            copyExistingAddress.IsEnabled = confirmed;
            InstallerTheme.Emphasis(copyExistingAddress, confirmed);
        }
        if (checkExistingAddress is not null) InstallerTheme.Emphasis(checkExistingAddress, !confirmed);
        if (launchExistingClient is not null) InstallerTheme.Emphasis(launchExistingClient, false);
        // Command availability changed, so the page's actions are arranged again.
        if (utilityLayouts.TryGetValue("installerWorkflowConnectTitle", out var connectionLayout)) connectionLayout.ArrangeActions();
    }

    private Task CopyExistingAddress()
    {
        // Only a confirmed, non-empty address is copyable; the layout also
        // keeps the command unavailable until that is the case.
        if (existingConnection is not { } confirmation || Value(confirmation, "baseUrl").Length == 0)
            return Task.CompletedTask;
        try
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(Value(confirmation, "baseUrl"));
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            ShowFeedbackKeys("installerWorkflowAddressCopied", "installerWorkflowConnectClientHint", InfoBarSeverity.Success);
        }
        // A missing or disconnected clipboard is an action problem, not a
        // silent no-op.
        catch { throw new CoordinatorException("CLIPBOARD_WRITE_FAILED", null); }
        // Reached only when the clipboard write succeeded; failures leave through the
        // CoordinatorException above.
        return Task.CompletedTask;
    }

    private List<(FrameworkElement Element, string Name)> accessibleFields => registry.Fields;

    /// <summary>Which composed page is active (a wizard surface key), for
    /// tests and for any host that needs to know.</summary>
    public string CurrentPage { get; private set; } = "";

    /// <summary>The destination as the operator entered and saved it. Secrets
    /// stay in their controls and never appear here.</summary>
    public JsonElement CurrentTarget => JsonSerializer.SerializeToElement(Target());
    /// <summary>The most recent read-only inspection, if one has completed.</summary>
    public JsonElement? LatestInspection => inspection?.Clone();

    /// <summary>What the Close button must say while work on the target is in
    /// flight — null means nothing would notice the window going away.</summary>
    public string? CloseNoticeKey => CompositeNativeRunning ? "installerWorkflowCloseCompositeNative" : runtimeBackups.CloseNoticeKey ?? (
        commandActive ? "installerWorkflowClosePreparing"
        : currentOperation is { } work && !OperationPresentation.IsTerminal(Value(work, "state"))
            && Value(work, "state") != "recovered"
        ? (Value(work, "state") is "transfer-paused" or "prepared" or "transferring" or "submission-unknown"
            ? "installerWorkflowClosePreparing" : "installerWorkflowCloseTargetTask") : null);

    /// <summary>Close-button text while maintenance or target work is running,
    /// including the retained runtime removal (§1D).</summary>
    public string? WindowCloseNoticeKey => runtimeUninstall.CloseNoticeKey ?? CloseNoticeKey;

    /// <summary>Why refusing tool removal right now would be true, or null when
    /// it would not (§1D). Derived in one place, so the per-page notice and
    /// the action gate cannot disagree about the same call.</summary>
    public string? ToolRemovalBlockKey => NativeRemovalPolicy.ToolRemovalBlockedBy(
        commandActive, runtimeUninstall.RemovalCallInFlight, CompositeNativeRunning);

    public event Action<string>? PageChanged;
    /// <summary>Summary's Back/welcome returns to the application's real
    /// starting destination (§1A), not to a wizard page.</summary>
    public event Action? BackRequested;
    public event Action<JsonElement, JsonElement, (string? Name, string Url)>? InspectionChanged;
    public event Action<JsonElement>? OperationChanged;
    /// <summary>The current target could not be inspected; the caller reports
    /// the unreachable state and fixes nothing (§2.6.6 P).</summary>
    public event Action<JsonElement, string>? TargetUnreachable;
    public event Action<JsonElement>? TargetConfigured;

    /// <summary>Claim management — the single entry through which a target that
    /// this coordinator does not currently manage becomes managed again (§1H,
    /// §2.6.6, D2025-12-31RF).</summary>
    public async Task OpenClaim()
    {
        // While a command is active, only the busy notice is shown and nothing else changes.
        if (commandActive) { ShowBusy(); return; }
        // A trusted SSH host key changes what claiming the target means: the
        // installed coordinator are rotated for the new identity, deliberately
        // (§2.6.6). Choosing the key is targeting; claiming is a separate act.
        if (Transport == "ssh")
        {
            // For SSH no review is started here; the flag records that a claim was asked for, and
            // the target page takes over.
            claimRequested = true;
            OpenTargets();
            return;
        }
        claimRequested = false;
        // The review number ties this preparation to one review, so a later review makes this
        // one's outcome not current.
        var review = ownership.BeginReview(TargetDisplay(CurrentTarget));
        feedback.IsOpen = false;
        SelectPage("installerClaimTitle");
        await Run(() => PrepareClaim(review), true, "prepare-claim", false);
    }

    /// <summary>
    /// With a null review the finally block in the overload never shows a refusal.
    /// </summary>
    private Task PrepareClaim() => PrepareClaim(null);

    private async Task PrepareClaim(int? review)
    {
        try { await ReviewClaim(review); }
        finally
        {
            // A normal preparation, a ClaimInspect refusal (stale, mismatched,
            // drifted identity or missing declaration) and an unexpected
            // failure all leave the apply controls unavailable (§2.6.6). The
            // refusal names the reason and the corrective action; application
            // remains available only when a current preparation exists.
            if (review is { } current && ownership.IsCurrent(current) && ownership.Checking)
                ownership.ShowRefusal("");
        }
    }

    /// <summary>Plans the claim of the current target and opens it for the
    /// administrator's confirmation (§2.6.6). A claim asked for from the target
    /// page starts its own review; an answer for a review or target that has
    /// moved on is stale, and a claim refusal is said on the claim page.</summary>
    private async Task ReviewClaim(int? review)
    {
        if (review is null)
        {
            claimRequested = false;
            review = ownership.BeginReview(TargetDisplay(CurrentTarget));
            SelectPage("installerClaimTitle");
        }
        var revision = targetRevision;
        var credentials = Credentials();
        JsonElement plan;
        try { plan = await coordinator.CallAsync("PlanClaim", new { target = Target(), credentials }); }
        catch (CoordinatorException error) when (ClaimRefused(error.Code) && IsCurrentTarget(review, revision))
        {
            ownership.ShowRefusal(error.Code, PendingTaskOpener());
            throw new ShownRefusal(error.Code);
        }
        if (!IsCurrentTarget(review, revision))
            throw StaleInput.Changed(StaleInputSite.ClaimPlan, StaleInput.Of((closed, StaleInputChange.Closed),
                (revision != targetRevision, StaleInputChange.Target)));
        await ownership.Open(plan, credentials);
    }

    /// <summary>Whether a global refresh was refused because the remembered
    /// target is under ownership management (§1H, drift indicator).</summary>
    private static bool ClaimRefused(string code) =>
        code.StartsWith("CLAIM_", StringComparison.Ordinal) || code == "TARGET_IDENTITY_CHANGED";

    /// <summary>Supplies the Summary's resumption row (§1H): the global refresh
    /// remembers the target it touched, and an outstanding operation there is
    /// reached through the ordinary read-back page (REFRESH-5).</summary>
    private Action? PendingTaskOpener()
    {
        var task = RememberedTask;
        // The remembered task is captured now, so the opener reaches this task even if
        // RememberedTask later changes.
        return task is null ? null : () => OpenTask(task.Target, task.OperationId);
    }

    public void OpenNative() => SelectPage("installerModules");
    /// <summary>The native page is the window's own editor; hosting it here gives it the workspace's
    /// feedback and page key.</summary>
    internal void HostNative(FrameworkElement page) => AddPage("installerModules", page, Symbol.Setting);

    public void OpenTargets()
    {
        deploymentFlow = true;
        SetCheckOnly(false);
        SelectPage("installerTargets");
    }

    public void OpenCheck()
    {
        // Check mode clears any requested action, so a later inspection cannot switch to an action
        // from an earlier deployment entry.
        deploymentFlow = false;
        requestedAction = null;
        SetCheckOnly(true);
        SelectPage("installerTargets");
    }

    /// <summary>The central gate for the check-only identity lock (§1E). The
    /// weaker pre-apply rule stays local to Inspect: check-applied carries no
    /// applied identity, and an edit after an apply refuses at the coordinator.</summary>
    private void LockCheckOnlyIdentity()
    {
        // Every listed input is disabled in check-only mode. Inputs in lockedInputs are also
        // disabled while a command is active; the rest ignore commandActive. Controls that are not
        // built yet are skipped.
        foreach (Control? input in new Control?[] { host, port, user, hostKey, localChoice, remoteChoice, environmentName, runtimeDirectory })
            if (input is not null) input.IsEnabled = !checkOnly && (!lockedInputs.Contains(input) || !commandActive);
    }

    /// <summary>Check-only is one fact; flipping it relocks the target inputs
    /// through the one gate that owns their enabled state.</summary>
    private void SetCheckOnly(bool on)
    {
        checkOnly = on;
        LockCheckOnlyIdentity();
    }

    public void OpenResources() => SelectPage("installerResources");

    /// <summary>Inspects the target before opening — backup acts on this exact
    /// coordinator, so its safe state gates whether a backup may be made at all
    /// (§2.6.7 B, RECORD-6/7).</summary>
    public void OpenBackups()
    {
        SelectPage("installerBackups");
        // The inspection is started without awaiting, so the page shows before it answers.
        _ = Run(InspectBackups);
    }

    /// <summary>The runtime-backup family (§2.6.8 J): its page reads what is
    /// actually recorded, and never on its own initiative (JOB-7).</summary>
    public void OpenRuntimeBackups()
    {
        SelectPage("installerRuntimeBackups");
        runtimeBackups.Discover();
    }

    /// <summary>Daily management (§1A): the home screen's diagnostics and
    /// lifecycle operation run in place, against the remembered target.</summary>
    public void OpenDiagnostics(string? serviceAction = null)
    {
        SelectPage("installerDiagnostics");
        if (serviceAction is null) { _ = Run(Diagnose); return; }
        // The lifecycle change runs only after Diagnose completes; if Diagnose throws, the change
        // is never issued.
        _ = Run(async () => { await Diagnose(); await ChangeServiceLifecycle(serviceAction); });
    }

    public void OpenTasks()
    {
        SelectPage("installerOperations");
    }

    /// <summary>The runtime-uninstall family (§2.6.8 L-R, §2.6.7 R): opens its
    /// page for the selected environment. The command itself is only ever
    /// issued from the runtime's decision records.</summary>
    public async Task OpenRuntimeUninstall(JsonElement target, string environmentId,
        string displayName = "", bool abandon = false)
    {
        SelectPage("installerRuntimeUninstall");
        await runtimeUninstall.Open(target, environmentId, displayName, abandon);
    }

    public FrameworkElement GetPage(string key) => pages[key];

    /// <summary>Begins a new-environment flow on exactly the target the operator
    /// selected. Nothing is guessed: without a selection this lands on the
    /// target choice, where the operator picks or names a destination.</summary>
    public async Task OpenDeployment(JsonElement? target = null, string action = "install")
    {
        editorTab = "installerEditorModules";
        purgeModuleData.IsChecked = false;
        // Module recommendations are reset only when a target is supplied; without one,
        // ResetNewDeployment below does the clearing.
        if (target is { }) moduleRecommendations.Reset();
        // The new-environment flow is on only when no target was given and the action is install.
        // An upgrade without a target still lands on the target choice, but it is not a deployment
        // flow.
        deploymentFlow = target is null && action == "install";
        requestedAction = action;
        lastOutcome = null;
        // A fresh selection makes the lock it caused a fresh fact too.
        planDiscardedNotice = false;
        SetCheckOnly(false);
        // An upgrade of a selected target opens with the incumbent preselected.
        tickInstalledForUpgrade = target is not null && action == "upgrade";
        if (target is { } selected)
        {
            // Same target, different situation (~managed -> unmanaged, app
            // server down, drift — §2.6.6 P): the screen still names it.
            SetTarget(selected);
        }
        RenderTargetSummary(true);
        if (target is null)
        {
            ResetNewDeployment();
            SelectPage("installerTargets");
            return;
        }
        // The revision is captured before inspection awaits, so the check after it can tell
        // whether FillTarget ran in the meantime.
        var revision = targetRevision;
        SelectPage("installerResources");
        // Inspection is offline and may say an environment is already installed;
        // only trust that for a current read (never infer control from a stale one).
        await Run(Inspect);
        // The operator may have chosen another destination while inspection was
        // answering. An answer about the destination shown before is never
        // actionable against the one that replaced it (§1A).
        if (closed || revision != targetRevision) return;
        // The declared action is applied only when it can be honoured.
        if (action == "install" || inspection is { } result && MaintenancePresentation.CanManageInspection(result))
        {
            // Any action other than install applies only when the fresh inspection says the target
            // can be managed. Otherwise requestedAction stays set and the action is not switched.
            SetAction(action);
            requestedAction = null;
        }
        // Discovery is authoritative only while this destination's inspection is
        // still the newest answer; an edit or a management operation inside the
        // inspection above made it false, and its own offline discovery runs.
        if (targetInspectionFresh) await Run(EnsureReleaseCatalog);
        // This runs after the catalog has been ensured, so the incumbent can be ticked against the
        // modules that are now known.
        TickInstalledForUpgrade();
    }

    /// <summary>Reads one recorded operation. Only the fixed, sanitized
    /// RecordReadback command is used; this never starts, resumes or cancels a
    /// native operation.</summary>
    public async Task OpenTask(JsonElement target, string id)
    {
        deploymentFlow = false; SetCheckOnly(false);
        SetTarget(target);
        // Completion flags are cleared before the new id is shown, so the previous task's verified
        // completion cannot appear beside it.
        completionVerified = completionReadbackVerified = false;
        // A fresh reading or target invalidates any completion read still in flight.
        completionObservationRevision++;
        operationConnected = taskMissing = false;
        operationId.Text = id;
        // The target is cloned so the retained copy stays usable after the caller's JSON document
        // is gone.
        operationTarget = target.Clone();
        // The event sequence restarts at 0 and the output is emptied, so events of the newly
        // opened task are never appended to the previous task's log.
        sequence = 0; eventOutput.Text = "";
        SelectPage("installerOperations");
        await ReadTask();
    }

    private Task ReadTask() => Run(async () =>
    {
        // Coordinator availability is not enough: a stopped app server would
        // otherwise be shown as a perpetual reconnecting task (§2.2.5).
        // Inspect first only to make that observed server state explicit.
        await Inspect();
        // The read-back runs only after Inspect has completed, so the task is read against a known
        // server state.
        await RefreshOperation();
    }, true, null, false, "installerBusyReadTask", true);

    /// <summary>Opens the same deployment review that a freshly inspected target
    /// offers, with an already chosen module package and target selections.
    /// The page still only plans; installation waits for its normal Apply.</summary>
    public Task PrepareReview(
        string directory,
        IEnumerable<string> selectedModules,
        string requestedAction = "install") =>
        Run(async () =>
        {
            // Edit and Replace must see the same target facts as a first choice;
            // those facts decide which local package they may offer.
            await Inspect();
            // The directory must be set before InspectRelease, which inspects whatever the field
            // holds.
            releaseDirectory.Text = directory;
            await InspectRelease();
            SetAction(requestedAction);
            // Module ids are matched ordinally. Modules not named are unchecked, and named ids
            // with no control are ignored.
            var wanted = selectedModules.ToHashSet(StringComparer.Ordinal);
            foreach (var (moduleId, control) in modules) control.IsChecked = wanted.Contains(moduleId);
            // Planning comes last, after the action and module choices are set, so the plan
            // reflects them.
            await Plan();
        });

    /// <summary>Maintenance is global (§1H): drilling into a remembered target
    /// fills the one shell this target drives, and everything back is the
    /// global Summary - never a back-stack of per-target screens.</summary>
    public void SetTarget(JsonElement target) => Programmatic(() => FillTarget(target));

    private void FillTarget(JsonElement target)
    {
        // A change here means a change in identity fields or ports. For example, a prior port
        // offset of "" and a new one of "0" count as equal, while a prior "10000" against a new
        // "0" is a change. A new port of "" or "0" counts as unchanged only when the current
        // transport is WSL, so an SSH target with port 0 always resets.
        var prior = CurrentTarget;
        // Reopening the unchanged target is not an event: only a real change
        // may cancel product selections, clear readings and reset pages. An
        // unset or zero port offset counts as the same, and an unset or zero
        // port is unchanged only for the WSL transport.
        if (Enumerable.All(new[] { "id", "transport", "host", "user", "hostKey", "platform" },
                key => Value(prior, key) == Value(target, key))
            && (Value(prior, "portOffset") is "" or "0"
                ? Value(target, "portOffset") is "" or "0"
                : Value(prior, "portOffset") == Value(target, "portOffset"))
            && (Value(target, "port") is "" or "0"
                ? Transport == "wsl"
                : Value(prior, "port") == Value(target, "port"))) return;
        // These selections belong to the destination being left, never to the
        // one being chosen, wherever the choice happens to come from (§2.2.6):
        // the destination's card, a management entry, the fleet, or a
        // conversation. A choice still being read is cancelled and supersedable.
        CancelProductSelection();
        // A destination invalidates the whole decision record, not selected files
        // alone. The plan, ownership answer, future owner and manager commitment
        // are facts about the old target and may never front the next one.
        ClearPlanDependencies();
        // The product and activation state is reset with the target, because version history and
        // activation were read for the old destination.
        claimRequested = false;
        upfrontActivationCode = "";
        pendingActivation = null;
        chosenProductVersion = "";
        productCurrentVersion = productHistoryKey = "";
        productHistorySupported = false;
        productHistoryState = ProductHistoryState.NotRead;
        productSelectionValid = false;
        // Bumping both revisions makes any inspection or completion read still running for the old
        // target fail its revision check when it returns.
        targetRevision++;
        completionObservationRevision++;
        completionChecking = false;
        // The timer is stopped before the operation is cleared, so no tick refreshes an operation
        // of the target being left.
        timer.Stop();
        operationId.Text = "";
        operationTarget = null; currentOperation = null;
        reconnectFailure = null;
        // A reading of one backend is not first-run wording for another: the
        // next answer writes its own summary, all the way down to the words.
        operationSummary.Text = ""; operationNext.Text = "";
        // An unknown or missing transport tag selects the first item rather than leaving the
        // selection empty; the platform choice below follows the same rule.
        transport.SelectedItem = transport.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string?)item.Tag == Value(target, "transport")) ?? transport.Items[0];
        host.Text = Value(target, "host");
        user.Text = Value(target, "user");
        // A missing, non-integer, zero or negative port falls back to 22, so the control never
        // shows 0.
        port.Value = target.TryGetProperty("port", out var value) && value.TryGetInt32(out var number) && number > 0 ? number : 22;
        // Only an offset of exactly "10000" selects the second service-port choice; every other
        // value, including empty, selects the first.
        servicePorts.SelectedIndex = Value(target, "portOffset") == "10000" ? 1 : 0;
        hostKey.Text = Value(target, "hostKey");
        platform.SelectedItem = platform.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string?)item.Tag == Value(target, "platform")) ?? platform.Items[0];
        targetId.Text = Value(target, "id");
        // Passwords are emptied because secrets entered for the previous target must not be sent
        // to the new one.
        password.Password = ""; passphrase.Password = ""; sudoPassword.Password = "";
        RenderTargetSummary();
    }

    private void RenderTargetSummary(bool renderEditor = true)
    {
        RenderUtilityContext(); RenderTargetEditor();
        if (renderEditor) RenderDeploymentEditor();
        deploymentTarget.Text = text("installerWorkflowTarget") + " · " + TargetDisplay(JsonSerializer.SerializeToElement(Target()));
        backupTargetLabel.Text = deploymentTarget.Text;
        diagnosticTargetLabel.Text = deploymentTarget.Text;
        // The operation label changes only while an operation target is set; otherwise it keeps
        // its previous text.
        if (operationTarget is { } work) operationTargetLabel.Text = text("installerWorkflowTarget") + " · " + TargetDisplay(work);
    }

    private string TargetDisplay(JsonElement target) => EnvironmentPresentation.Where(target, text);

    /// <summary>One notice for a refused attempt.</summary>
    internal void ShowRefusal(string code)
    {
        // A code with no presentation keys produces no notice.
        if (CoordinatorFailurePresentation.Keys(code) is var (title, hint))
            ShowFeedbackKeys(title, hint, Severity(CoordinatorFailurePresentation.Severity(code)));
    }

    private void ShowFeedbackKeys(string titleKey, string hintKey, InfoBarSeverity severity = InfoBarSeverity.Error, (string Label, Action Activate)? action = null)
    {
        ShowFeedback(text(titleKey), DeploymentFlowPresentation.Say(hintKey, text, PrimaryLabel()), severity, titleKey, hintKey, action);
    }

    /// <summary>Information or busy feedback that belongs to a launch-screen
    /// action, including after that action navigates into its destination.</summary>
    internal void ShowHomeFeedback(InstallerLayout home, string titleKey, string message,
        InfoBarSeverity severity, string hintKey, (string Label, Action Activate)? action = null)
    {
        // The feedback bar is released from its current layout before the home layout hosts it, so
        // it is attached to only one layout at a time.
        if (!ReferenceEquals(feedbackLayout, home))
        {
            feedbackLayout?.ReleaseFeedback(feedback);
            feedbackLayout = home;
            home.HostFeedback(feedback, text("installerClose"));
        }

        // Home feedback carries no error code, so nothing from an earlier failure stays with it.
        lastErrorCode = "";
        lastErrorDetail = "";
        ShowFeedback(text(titleKey), message, severity, titleKey, hintKey, action);
    }

    /// <summary>A structured busy/denied result from the home screen keeps the
    /// shared coordinator vocabulary while remaining attached to that screen.</summary>
    internal void ShowHomeFailure(InstallerLayout home, string code, string titleKey, string hintKey)
    {
        if (!ReferenceEquals(feedbackLayout, home))
        {
            feedbackLayout?.ReleaseFeedback(feedback);
            feedbackLayout = home;
            home.HostFeedback(feedback, text("installerClose"));
        }

        // A busy target uses its own keys and Informational severity instead of the shared
        // mapping. Codes without shared keys fall back to the caller's keys at Error severity.
        var shared = code == "TARGET_BUSY"
            ? ("installerWorkflowRequestBusy", "installerHomeTargetBusyHelp")
            : CoordinatorFailurePresentation.Keys(code);
        var titleName = shared?.Title ?? titleKey;
        var hintName = shared?.Help ?? hintKey;

        // The code is kept for this notice, and any detail from an earlier failure is cleared.
        lastErrorCode = code;
        lastErrorDetail = "";
        ShowFeedback(text(titleName), text(hintName),
            code == "TARGET_BUSY" ? InfoBarSeverity.Informational
            : shared is not null ? Severity(CoordinatorFailurePresentation.Severity(code)) : Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
            titleName, hintName);
    }

}

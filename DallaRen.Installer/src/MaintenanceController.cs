/*
 * Runs the installer's maintenance flows (review, install or update, repair, partial removal, full
 * uninstall, device mode) by reading the registry and installation catalog, resolving verified
 * native setup executables and launching them as child processes. A command first takes the
 * `active` gate, then hands work to a background task that publishes snapshots through the shared
 * NativeWorkflowSession and releases the gate when done. A review (BeginReview or RetryReview,
 * which run LoadReviewAsync) must come before SubmitReview, because it fills `selection`,
 * `observed` and the options that StartCore later checks and uses. StartCore re-checks the machine
 * state, then branches to repair, client install or update, a partial removal through the cached
 * bundle, or a chain of uninstallers. Every publish is tagged with the stamp of the flow that made
 * it.
 */
using System.Text.Json;
using Microsoft.Win32;
namespace DallaRen.Installer;

internal sealed partial class MaintenanceController : IInstallerController
{
    /// <summary>
    /// How long HandOffUninstall waits for the final uninstaller to report readiness or exit; if it
    /// is still running after this, this window closes and leaves it running.
    /// </summary>
    private static readonly TimeSpan HandOffWait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// DetectCore compares this case-insensitively against each Uninstall entry's BundleUpgradeCode
    /// values to find deliveries of this product.
    /// </summary>
    private static string BundleUpgradeCode => NativeRemovalSource.BundleFamily;
    /// <summary>
    /// Owns the snapshot, review and stamps; its Changed event is forwarded to this controller's
    /// Changed in the constructor.
    /// </summary>
    private readonly NativeWorkflowSession workflow = new();
    /// <summary>
    /// Flows with the async context, so a Publish on a worker task is tagged with the flow that
    /// started it rather than whatever stamp is current later.
    /// </summary>
    private readonly AsyncLocal<NativeWorkflowStamp?> publication = new();
    /// <summary>
    /// Called once per coordinator request, and each client is disposed with await using right
    /// after that request.
    /// </summary>
    private readonly Func<ICoordinatorClient> connect;
    /// <summary>
    /// Filled by LoadReviewAsync and cleared at the start of every review or retry;
    /// StartVerifiedClient and StartVerifiedRepair refuse to run without it, and it also feeds
    /// DeliveryType and ComponentVersion.
    /// </summary>
    private NativeServicingSelection? selection;
    /// <summary>
    /// Set to the log of the most recent native launch and reset on each new review or retry.
    /// </summary>
    private string? nativeLogPath;
    /// <summary>
    /// Last catalog reading, at first reporting nothing installed; DetectCore replaces it, and
    /// ExecuteNative's readback replaces it with Volatile.Write because that write happens on a
    /// worker task.
    /// </summary>
    private NativeInstallationSnapshot observed = new(default, new("client", false),
        new("device-service", false), new("maintenance", false));
    /// <summary>
    /// Source for the running background job, or null when idle; the job's finally block nulls and
    /// disposes it, and Cancel reads it to stop the job.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// active is a 0/1 gate taken by CompareExchange for each command and released by whichever
    /// path ends it; nativeExecuting is 1 while a native child runs and turns CanCancel off;
    /// launchedProcessId holds the id from LaunchApp.
    /// </summary>
    private int active, nativeExecuting, launchedProcessId;
    /// <summary>
    /// Set from registry registrations in DetectCore and from the catalog in StartCore; an
    /// installed client keeps its folder and shortcut over requested values.
    /// </summary>
    private bool installedClient, installedDevice;
    /// <summary>
    /// Every Uninstall entry with the bundle upgrade code, an existing cache file and a parsable
    /// version, whether or not it matches the required revision; StartVerifiedUninstall builds its
    /// chain from these.
    /// </summary>
    private List<RegisteredDelivery> registered = [];
    /// <summary>
    /// The highest-versioned registered delivery that also matches the required delivery and
    /// maintenance revision; all three are reset at the start of each DetectCore.
    /// </summary>
    private string? cachedBundle, cachedBundleCode, cachedRevision;
    /// <summary>
    /// Starts with the default folder, the language normalized from the UI culture and "session"
    /// runtime mode, until detection or a review replaces it.
    /// </summary>
    public InstallOptions Options { get; private set; } = new(InstallerPolicy.DefaultInstallFolder(), false,
        InstallerPolicy.NormalizeLanguage(System.Globalization.CultureInfo.CurrentUICulture.Name), false, false, "session");

    /// <summary>
    /// The coordinator is opened per request; tests pass a factory for the preview coordinator.
    /// </summary>
    public MaintenanceController(Func<ICoordinatorClient>? coordinator = null)
    {
        // Without a factory, each request opens a client for dallaren-deploy.exe in the
        // installer's own folder.
        connect = coordinator ?? (() => new CoordinatorClient(Path.Combine(AppContext.BaseDirectory, "dallaren-deploy.exe")));
        workflow.Changed += value => Changed?.Invoke(value);
    }
    public event Action<InstallSnapshot>? Changed;
    public event Action? CloseRequested;
    public NativeWorkflowSession NativeWorkflow => workflow;
    public InstallSnapshot Snapshot => workflow.Snapshot;
    public string Version => ReleaseVersion.Installer;
    /// <summary>
    /// Setup options are passed only when the channel is known; otherwise BuildIdentity.Read gets
    /// null.
    /// </summary>
    public BuildIdentity BuildIdentity => BuildIdentity.Read(Program.ChannelKnown ? Program.SetupOptions : null);
    public string PackageRevision => ReleaseVersion.Revision("bundle");
    /// <summary>
    /// "full-native" when a client or device service is registered, or when a selection exists and
    /// the operation is None, Update or DeviceMode; otherwise "maintenance-only". For example, with
    /// only maintenance installed, a Repair with a resolved selection is still "maintenance-only".
    /// </summary>
    public string DeliveryType => installedClient || installedDevice
        || (selection != null && Snapshot.Operation is InstallOperation.None or InstallOperation.Update or InstallOperation.DeviceMode)
        ? "full-native" : "maintenance-only";
    /// <summary>
    /// The selection's receipt is used only when the selection is full-native or the id is the
    /// maintenance component; the fallback reports this installer's own Version for maintenance and
    /// the observed catalog version for any other component.
    /// </summary>
    public string ComponentVersion(string id) =>
        ComponentIdentities.TargetVersion(
            selection is { } current
                && (current.DeliveryType == "full-native" || id == ComponentIdentities.Maintenance.NativeId)
                ? current.Receipt : null,
            id,
            observedId => observedId == ComponentIdentities.Maintenance.NativeId
                ? Version
                : ComponentIdentities.Select(
                    Volatile.Read(in observed),
                    ComponentIdentities.ByNative(observedId)).Version);
    public bool CanCheckClientUpdate => true;
    public bool CanCancel
    {
        get
        {
            // While a native child runs, cancelling is refused; the phase test then excludes final
            // phases and a cancel already in progress.
            if (Volatile.Read(in nativeExecuting) != 0) return false;
            var phase = Snapshot.Phase;
            return phase is not (InstallPhase.Success or InstallPhase.RestartRequired or InstallPhase.Unconfirmed
                or InstallPhase.Cancelling);
        }
    }
    public int LaunchedProcessId => Volatile.Read(in launchedProcessId);
    /// <summary>
    /// True only for an update-client selection on an Update operation whose receipt the policy
    /// judges Current against the observed catalog.
    /// </summary>
    public bool UpdateIsCurrent => selection is
    {
        Purpose: "update-client",
    } && Snapshot.Operation == InstallOperation.Update
        && NativeUpdatePolicy.Judge(selection.Receipt, Volatile.Read(in observed)) == NativeUpdateVerdict.Current;
    public string? LogPath => nativeLogPath;
    public void AttachWindow(IntPtr handle) { }
    public void Detect()
    {
        // If a review already exists it is retried, not replaced, so its request and stamp carry
        // over.
        if (workflow.Review != null) { RetryReview(); return; }
        DetectForReview();
    }
    public void DetectForReview()
    {
        // Starts a fresh review for the current operation and options; the discarded result can be
        // Busy if another command holds the gate.
        _ = BeginReview(new(
            Snapshot.Operation,
            Options,
            "",
            ""));
    }
    public NativeCommandResult BeginReview(NativeReviewRequest request)
    {
        // Only one command runs at a time; a second caller gets Busy without touching the
        // workflow.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0) return NativeCommandResult.Busy;
        var started = workflow.BeginReview(request);
        // If the workflow refuses, the gate must be released here, because no background task will
        // do it.
        if (started != NativeCommandResult.Accepted) { Volatile.Write(ref active, 0); return started; }
        // Clears the selection and log of any earlier review so nothing stale reaches a later
        // start.
        Options = request.Options; selection = null; nativeLogPath = null;
        cancellation = new CancellationTokenSource();
        // Not awaited; LoadReviewAsync publishes its own outcome and releases the gate in its
        // finally block.
        _ = LoadReviewAsync(workflow.Stamp, request, cancellation);
        return started;
    }
    public NativeCommandResult RetryReview()
    {
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0) return NativeCommandResult.Busy;
        // A refresh is requested only after an unconfirmed preparation failure, and only once the
        // coordinator reports preparation settled.
        var refresh = Snapshot.Phase == InstallPhase.Unconfirmed
            && Snapshot.ErrorCode == "PREPARATION_STATE_UNCONFIRMED"
            && CoordinatorClient.IsPreparationSettled(
                Path.Combine(AppContext.BaseDirectory, "dallaren-deploy.exe"));
        var retried = workflow.RetryReview(
                refresh);
        if (retried != NativeCommandResult.Accepted) { Volatile.Write(ref active, 0); return retried; }
        selection = null; nativeLogPath = null;
        cancellation = new CancellationTokenSource();
        // Retries always reload with refreshInstallation set, which skips the
        // installation-identity check in LoadReviewAsync.
        _ = LoadReviewAsync(
            workflow.Stamp,
            workflow.Review!.Request,
            cancellation,
            true);
        return retried;
    }
    private async Task LoadReviewAsync(
        NativeWorkflowStamp stamp,
        NativeReviewRequest request,
        CancellationTokenSource cancel,
        bool refreshInstallation = false)
    {
        // Tags every publish from this flow, including those made inside the Task.Run below, with
        // this review's stamp.
        publication.Value = stamp; InstallSnapshot? value = null;
        try
        {
            // Detection runs off the caller's thread and does not publish Welcome; on failure it
            // publishes Broken without throwing, which the next line checks.
            await Task.Run(() => DetectCore(false));
            if (Snapshot.Phase == InstallPhase.Broken) return;
            // With a client installed, its registered folder and shortcut setting override the
            // request; otherwise the request's options apply unchanged.
            Options = !installedClient ? request.Options : request.Options with
            {
                InstallFolder = Options.InstallFolder,
                DesktopShortcut = Options.DesktopShortcut,
            };
            // A reviewed identity that no longer matches the machine fails the review with
            // NATIVE_STATE_CHANGED, which Failure turns into a Broken snapshot.
            if (!refreshInstallation && request.InstallationIdentity.Length != 0
                && request.InstallationIdentity !=
                    NativeWorkflowSession.InstallationIdentity(observed))
            {
                throw new InvalidDataException("NATIVE_STATE_CHANGED");
            }
            var repair = request.Operation == InstallOperation.Repair;
            var update = request.Operation == InstallOperation.Update;
            // A delivery is resolved for repair, or for any non-removal, and only when the request
            // carries an installation identity. Repair asks with the current delivery type and no
            // purpose; Update asks for "update-client" and others for "install-client", both as
            // full-native.
            if ((repair || !NativeRemovalSource.IsRemoval(request.Operation, Options))
                && request.InstallationIdentity.Length != 0)
            {
                await using var coordinator = connect();
                var resolved = await NativeServicingSelection.Resolve(
                    coordinator,
                    Program.SetupOptions,
                    repair ? DeliveryType : "full-native",
                    repair ? "" : update ? "update-client" : "install-client",
                    ReleaseSelectionIdentity.Get(),
                    observed,
                    cancel.Token);
                // If a newer review replaced this one while resolving, the result is dropped with
                // nothing published; the finally block still frees the gate.
                if (!workflow.IsCurrent(stamp)) return;
                selection = resolved;
            }
            // Records the identity and the selection id (empty when none was resolved) that this
            // review was based on, for later submission checks.
            workflow.BindReviewEvidence(
                stamp,
                NativeWorkflowSession.InstallationIdentity(observed),
                selection?.SelectionId ?? "");
            // A cancel that arrives while the review is finishing becomes Cancelled instead of
            // Welcome.
            cancel.Token.ThrowIfCancellationRequested();
            value = new InstallSnapshot(InstallPhase.Welcome, "installerReady",
                null, request.Operation,
                null, 0, installedClient || installedDevice || observed.Maintenance.Installed);
        }
        catch (OperationCanceledException) { value = new InstallSnapshot(InstallPhase.Cancelled, "installerCancelled", null, InstallOperation.None, null, 0, false, false, false, null, null, null, default, 0L, "CANCELLED"); }
        catch (Exception error) { value = Failure(error); }
        finally { cancellation = null; cancel.Dispose(); Volatile.Write(ref active, 0); }
        // Publishing after the finally block means the gate is already free when listeners see the
        // snapshot, so they can issue the next command right away.
        if (value != null) Publish(value);
    }
    private InstallSnapshot Failure(Exception error)
    {
        // The code becomes both ErrorCode and Detail of the published snapshot.
        var code = SourceError(error);
        // PREPARATION_STATE_UNCONFIRMED gives the Unconfirmed phase that RetryReview looks for;
        // every other code gives Broken. For Update, the update policy's refusal key wins when it
        // has one, for example for NATIVE_ALREADY_CURRENT.
        var value = Snapshot with
        {
            Phase = code == "PREPARATION_STATE_UNCONFIRMED" ? InstallPhase.Unconfirmed : InstallPhase.Broken,
            MessageKey = code == "PREPARATION_STATE_UNCONFIRMED"
                ? "installerNativePreparationUnconfirmed"
                : Snapshot.Operation == InstallOperation.Update
                    ? NativeUpdatePolicy.RefusalKey(code) ?? "installerNativeClientSourceFailed"
                    : "installerNativeClientSourceFailed",
            ErrorCode = code,
            Detail = code,
            Progress = null,
        };
        return value;
    }
    /// <summary>
    /// Coordinator exceptions give their own code and InvalidDataException gives its message, which
    /// this class uses to carry codes; anything else becomes NATIVE_SOURCE_UNVERIFIED.
    /// </summary>
    private static string SourceError(Exception error) => error switch
    {
        CoordinatorException coordinator => coordinator.Code,
        InvalidDataException data => data.Message,
        _ => "NATIVE_SOURCE_UNVERIFIED",
    };
    private void DetectCore(bool publishReady = true)
    {
        // Reset first so a failed scan leaves no bundle from an earlier detection behind.
        cachedBundle = null; cachedBundleCode = null; cachedRevision = null;
        registered = [];
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var client = machine.OpenSubKey(@"Software\DallaRen\Installer");
            using var device = machine.OpenSubKey(@"Software\DallaRen\DeviceService");
            using var maintenance = machine.OpenSubKey(@"Software\DallaRen\Maintenance");
            var clientRegistration = InstallationCatalog.Registration(client);
            var deviceRegistration = InstallationCatalog.Registration(device);
            var maintenanceRegistration = InstallationCatalog.Registration(maintenance);
            // A product counts as installed when InstallationCatalog.Registration returns a
            // non-null registration for its key.
            installedClient = clientRegistration is not null; installedDevice = deviceRegistration is not null;
            // Options follow the registry: the registered folder or the current one, the runtime
            // mode "session" when no device service is registered or the stored mode (default
            // "service") when one is, and a shortcut flag set by any non-zero DesktopShortcut
            // value.
            Options = Options with
            {
                InstallFolder = clientRegistration?.GetValue("InstallFolder") as string ?? Options.InstallFolder,
                Client = clientRegistration is not null,
                DeviceService = deviceRegistration is not null,
                DeviceRuntimeMode = deviceRegistration is null
                    ? "session"
                    : deviceRegistration.GetValue("RuntimeMode") as string ?? "service",
                DesktopShortcut = Convert.ToInt32(clientRegistration?.GetValue("DesktopShortcut")
                    ?? 0, System.Globalization.CultureInfo.InvariantCulture) != 0,
            };
            using var uninstall = machine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            // A catalog error code is thrown, so the catch below publishes Broken even when
            // publishReady is false.
            observed = InstallationCatalog.Read();
            if (observed.ErrorCode.Length > 0) throw new InvalidDataException(observed.ErrorCode);
            var required = NativeDeliverySelection.RequiredDelivery(
                observed.Client,
                observed.DeviceService,
                observed.Maintenance);
            System.Version? notice = null; var retained = new List<RegisteredDelivery>();
            if (uninstall != null)
                foreach (var key in uninstall.GetSubKeyNames())
                {
                    // The upgrade codes are read as a string array, as a multi-string registry
                    // value; entries without the product's code are skipped.
                    using var product = uninstall.OpenSubKey(key); var upgrades = product?.GetValue("BundleUpgradeCode") as string[];
                    if (upgrades == null || !upgrades.Contains(BundleUpgradeCode, StringComparer.OrdinalIgnoreCase)) continue;
                    var cache = product?.GetValue("BundleCachePath") as string;
                    // Entries without an existing cache file or a DisplayVersion that
                    // System.Version can parse are ignored completely.
                    if (cache is null || !File.Exists(cache) || !System.Version.TryParse(product?.GetValue("DisplayVersion") as string, out var parsedVersion)) continue;
                    // Kept for the uninstall chain before the revision test, so deliveries that
                    // don't match the required revision can still be removed.
                    retained.Add(new RegisteredDelivery(key, parsedVersion.ToString(), cache));
                    if (!NativeDeliverySelection.Matches(
                        required,
                        parsedVersion.ToString(),
                        ReleaseVersion.MaintenanceRevision))
                        continue;
                    // Version comparison is numeric per part, so of 1.2.0 and 1.10.0 the bundle at
                    // 1.10.0 becomes the cached one.
                    if (notice == null || parsedVersion > notice)
                    {
                        cachedBundle = cache; cachedBundleCode = key;
                        cachedRevision = parsedVersion.ToString(); notice = parsedVersion;
                    }
                }
            registered = retained;
            // A cached bundle alone is enough to offer Repair instead of a fresh install.
            var installed = clientRegistration is not null || deviceRegistration is not null
                || maintenanceRegistration is not null || cachedBundle != null;
            if (publishReady)
                Publish(new(InstallPhase.Welcome, "installerReady", null,
                    installed ? InstallOperation.Repair : InstallOperation.None, null, 0, installed));
        }
        catch
        {
            // Any failure in detection, including registry access, ends here as Broken; callers
            // look at Snapshot.Phase to see it.
            Publish(new InstallSnapshot(
                InstallPhase.Broken,
                "installerDetectionFailed"));
        }
    }
    public void SetOptions(InstallOptions options) => UpdateReview(options);
    /// <summary>
    /// The language travels in Options, so the next native child starts in it.
    /// </summary>
    public Task<InstallSnapshot> SetDisplayLanguageAsync(string language)
    {
        // Only Options changes, so the language takes effect for the next native child; the
        // snapshot is returned as is.
        Options = Options with { Language = InstallerPolicy.NormalizeLanguage(language) };
        return Task.FromResult(Snapshot);
    }
    public NativeCommandResult UpdateReview(InstallOptions options)
    {
        // Options cannot change while a review or start runs.
        if (Volatile.Read(in active) != 0) return NativeCommandResult.Busy;
        options = NativeSelectionPolicy.Normalize(options);
        InstallerPolicy.Validate(options);
        // Same rule as in LoadReviewAsync: a registered client's folder and shortcut cannot be
        // changed through a review update.
        options = !installedClient ? options : options with
        {
            InstallFolder = Options.InstallFolder,
            DesktopShortcut = Options.DesktopShortcut,
        };
        var result = workflow.UpdateReview(options);
        // A StaleReview result still records the options, so the next review starts from what the
        // user chose.
        if (result is NativeCommandResult.Accepted or NativeCommandResult.StaleReview) Options = options;
        return result;
    }
    public void Start(InstallOperation operation)
    {
        // Submits only when the current review is for the requested operation; otherwise the call
        // does nothing.
        if (workflow.Review is { } review && review.Request.Operation == operation)
            _ = SubmitReview(workflow.Stamp);
    }
    public NativeCommandResult SubmitReview(NativeWorkflowStamp review)
    {
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0)
            return NativeCommandResult.Busy;
        // On success, attempt carries the reviewed request and the attempt's stamp.
        var result = workflow.BeginAttempt(review, out var attempt);
        if (result != NativeCommandResult.Accepted)
        {
            Volatile.Write(ref active, 0);
            return result;
        }
        // The run uses the options frozen in the reviewed request, not whatever Options holds now.
        Options = attempt.Request.Options;
        cancellation = new CancellationTokenSource();
        _ = StartAsync(attempt, cancellation);
        return NativeCommandResult.Accepted;
    }

    private async Task StartAsync(NativeReview attempt, CancellationTokenSource cancel)
    {
        // Tags publishes from this start, including those from the pooled thread, with the
        // attempt's stamp.
        publication.Value = attempt.Stamp;
        // Cancellation keeps the current snapshot fields and marks it Cancelled; other errors go
        // through Failure; the gate is released in every case.
        try { await Task.Run(() => StartCore(attempt.Request.Operation, cancel.Token)); }
        catch (OperationCanceledException) { Publish(Snapshot with { Phase = InstallPhase.Cancelled, MessageKey = "installerCancelled", Progress = null }); }
        catch (Exception error) { Publish(Failure(error)); }
        finally { cancellation = null; cancel.Dispose(); Volatile.Write(ref active, 0); }
    }

    private async Task StartCore(InstallOperation operation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The catalog is read again at launch time, because the machine may have changed since the
        // review.
        var state = InstallationCatalog.Read();
        if (state.ErrorCode.Length != 0) { Publish(Snapshot with { Phase = InstallPhase.Broken, MessageKey = "installerDetectionFailed" }); return; }
        var activeReview = workflow.Review;
        // A review made against another installation identity is refused here with
        // NATIVE_STATE_CHANGED instead of launching anything.
        if (activeReview != null && activeReview.Request.InstallationIdentity.Length != 0
            && activeReview.Request.InstallationIdentity !=
                NativeWorkflowSession.InstallationIdentity(state))
        {
            Publish(Snapshot with
            {
                Phase = InstallPhase.Broken,
                MessageKey = "installerNativeStateChanged",
                ErrorCode = "NATIVE_STATE_CHANGED",
            });
            return;
        }
        installedClient = state.Client.Installed; installedDevice = state.DeviceService.Installed;
        // A device-mode request that changes no components but changes the runtime mode of an
        // installed device service is completed by reconfiguring, with no native child.
        if (operation == InstallOperation.DeviceMode
            && !NativeSelectionPolicy.HasChanges(
                operation,
                Options,
                installedClient,
                installedDevice)
            && Options.DeviceService
            && state.DeviceService.Installed
            && state.DeviceService.RuntimeMode != Options.DeviceRuntimeMode)
        {
            await NativeWorkflowCompletion.Complete(operation, DeliveryType, Options,
                InstallationCatalog.Read,
                (actual, report) => NativeCompletionServices.Configure(Options, report),
                Publish,
                true);
            return;
        }
        // Finds a running process tied to the install folder; the Blocked snapshot says whether an
        // exit request is possible, which RequestExitAndContinue uses.
        var blocker = NativeProcessGuard.Find(Options.InstallFolder);
        token.ThrowIfCancellationRequested();
        if (blocker != null) { Publish(Snapshot with { Phase = InstallPhase.Blocked, MessageKey = "installerRunning", CanRequestExit = blocker.CanRequestExit, Detail = $"PID {blocker.Pid}, session {blocker.Session}" }); return; }
        // The device preflight runs only when the device service is selected and the operation is
        // not a removal.
        if (Options.DeviceService && !NativeRemovalSource.IsRemoval(operation, Options) &&
            NativeProcessGuard.DevicePreflight() is { Blocks: true } preflight)
        {
            Publish(Snapshot with
            {
                Phase = InstallPhase.Blocked,
                MessageKey = DeviceServicePreflight.TitleKey(preflight.Code),
                ErrorCode = preflight.Code,
                CanRequestExit = false,
                Detail = preflight.Code + "\n" + preflight.Detail
            });
            return;
        }
        token.ThrowIfCancellationRequested();
        // Repair and non-removal operations take the verified-source paths; only removals fall
        // through to the steps below.
        if (operation == InstallOperation.Repair) { await StartVerifiedRepair(token); return; }
        if (!NativeRemovalSource.IsRemoval(operation, Options)) { await StartVerifiedClient(operation, token); return; }
        // A removal that changes nothing returns to Welcome with a no-changes message.
        if (!NativeSelectionPolicy.HasChanges(operation, Options, installedClient, installedDevice))
        {
            Publish(Snapshot with { Phase = InstallPhase.Welcome, MessageKey = "installerHomeNoChanges", Operation = operation });
            return;
        }
        // Saved because DetectCore below overwrites Options from the registry.
        var requested = Options;
        DetectCore(publishReady: false);
        token.ThrowIfCancellationRequested();
        var remove = operation == InstallOperation.Remove;
        // && binds tighter than ||, so a missing cached bundle fails only partial removals and
        // full-native removals; a maintenance-only Remove needs just some registered delivery.
        if (Snapshot.Phase == InstallPhase.Broken || registered.Count == 0 ||
            (!remove || DeliveryType == "full-native") && (cachedBundle == null || !File.Exists(cachedBundle)))
        { Publish(Snapshot with { Phase = InstallPhase.Broken, MessageKey = "installerSourceMissing" }); return; }
        // Restores the requested components, normalized, while keeping the registered folder and
        // shortcut setting.
        Options = NativeSelectionPolicy.Normalize(requested) with
        {
            InstallFolder = Options.InstallFolder,
            DesktopShortcut = Options.DesktopShortcut,
        };
        if (remove)
        {
            await StartVerifiedUninstall(token);
            return;
        }
        try
        {
            // A partial removal runs the cached bundle, which must have both a bundle code and a
            // revision.
            if (cachedRevision == null || cachedBundleCode == null)
                throw new InvalidDataException("NATIVE_REMOVAL_SOURCE_UNVERIFIED");
            // The returned stream is held open until ExecuteNative starts the child, so the
            // verified file stays locked against writes.
            using var guard = VerifyDelivery(
                new RegisteredDelivery(
                    cachedBundleCode,
                    cachedRevision,
                    cachedBundle),
                DeliveryType);
            var start = new System.Diagnostics.ProcessStartInfo(cachedBundle) { UseShellExecute = true };
            foreach (var argument in NativeSelectionPolicy.BackgroundArguments(operation, Options)) start.ArgumentList.Add(argument);
            token.ThrowIfCancellationRequested();
            await ExecuteNative(start, operation, Options, token, guard);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            // InvalidDataException means the source failed a check; other errors report their
            // HResult as 8 hex digits, for example 0x80004005.
            string code = error is System.IO.InvalidDataException ? "NATIVE_REMOVAL_SOURCE_UNVERIFIED"
                : $"NATIVE_REMOVAL_LAUNCH_FAILED (0x{error.HResult:X8})";
            Publish(Snapshot with
            {
                Phase = InstallPhase.Broken,
                MessageKey = "installerNativeRemovalFailed",
                Detail = code,
            });
        }
    }
    /// <summary>
    /// Accepts only a fully qualified, non-UNC path whose extension is exactly ".exe"; the ordinal
    /// comparison rejects ".EXE". The file is opened with read sharing only, blocking writers while
    /// the stream is open, and signature and metadata are checked on it. With no receipt type the
    /// delivery is judged on its own revision and metadata; with one it must also match the current
    /// catalog. The caller owns the returned stream, and on any failure it is disposed before the
    /// exception is rethrown.
    /// </summary>
    internal static FileStream VerifyDelivery(
        RegisteredDelivery delivery,
        string? receiptType)
    {
        var path = delivery.CachePath;
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)
            || Path.GetExtension(path) != ".exe")
            throw new InvalidDataException("NATIVE_REMOVAL_SOURCE_UNVERIFIED");
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var metadata = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            var signed = NativeSignature.Verify(stream, path);
            bool trusted = receiptType == null
                ? NativeRemovalSource.IsTrustedDelivery(
                    delivery.Revision,
                    metadata.ProductVersion ?? "",
                    metadata.CompanyName ?? "",
                    metadata.ProductName ?? "",
                    signed)
                : NativeRemovalSource.Matches(
                    receiptType,
                    InstallationCatalog.Read(),
                    delivery.Revision,
                    metadata.ProductVersion ?? "",
                    metadata.CompanyName ?? "",
                    metadata.ProductName ?? "",
                    signed);
            if (!trusted)
                throw new InvalidDataException("NATIVE_REMOVAL_SOURCE_UNVERIFIED");
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// Turns the usual verification failures into false; other exception types still propagate.
    /// </summary>
    internal static bool IsTrusted(RegisteredDelivery delivery)
    {
        try { using var stream = VerifyDelivery(delivery, null); return true; }
        catch (Exception error) when (
            error is InvalidDataException or IOException or UnauthorizedAccessException) { return false; }
    }
    private async Task StartVerifiedUninstall(CancellationToken token)
    {
        // A full uninstall deselects both client and device service.
        var options = Options with { Client = false, DeviceService = false };
        bool handedOff = false;
        try
        {
            var state = InstallationCatalog.Read();
            // Each package identity in the catalog must be valid before any uninstaller runs.
            if (state.ErrorCode.Length > 0
                || !NativeRemovalSource.PackageIdentityValid(state.Client)
                || !NativeRemovalSource.PackageIdentityValid(state.DeviceService)
                || !NativeRemovalSource.PackageIdentityValid(state.Maintenance))
                throw new InvalidDataException("NATIVE_REMOVAL_SOURCE_UNVERIFIED");
            // Only a full-native installation names the cached bundle as the source delivery.
            string? source = DeliveryType == "full-native" ? cachedBundleCode : null;
            // The named source is kept without a check here, because it is verified against the
            // delivery type at launch; every other delivery must pass the receipt-free check.
            var trusted = registered.Where(d =>
                StringComparer.OrdinalIgnoreCase.Equals(d.BundleCode, source)
                || IsTrusted(d)).ToList();
            var chain = NativeRemovalChain.Order(
                trusted,
                source,
                state.Maintenance.NativeDeliveryRevision);
            if (chain.Count == 0)
                throw new InvalidDataException("NATIVE_REMOVAL_SOURCE_UNVERIFIED");
            // Set before the first launch so the user can't cancel in the middle of the chain.
            Volatile.Write(ref nativeExecuting, 1);
            for (var index = 0; index < chain.Count; ++index)
            {
                var delivery = chain[index];
                bool named = StringComparer.OrdinalIgnoreCase.Equals(
                    delivery.BundleCode,
                    source);
                bool final = index == chain.Count - 1;
                // When the last step is not the named source, the client and device service must
                // already be gone by then, or the chain stops with NATIVE_READBACK_MISMATCH.
                if (final && source != null && !named)
                {
                    var current = InstallationCatalog.Read();
                    if (current.ErrorCode.Length > 0
                        || current.Client.Installed
                        || current.DeviceService.Installed)
                        throw new InvalidDataException("NATIVE_READBACK_MISMATCH");
                }
                var start = new System.Diagnostics.ProcessStartInfo(
                        delivery.CachePath)
                {
                    UseShellExecute = true,
                };
                // The last step gets the foreground arguments and earlier steps the background
                // ones.
                foreach (var argument in final
                    ? NativeSelectionPolicy.Arguments(InstallOperation.Remove, options)
                    : NativeSelectionPolicy.BackgroundArguments(InstallOperation.Remove, options))
                    start.ArgumentList.Add(argument);
                // The named source is verified against the delivery type and the others only on
                // their own; the guard is handed to the launch method, which disposes it.
                var guard = VerifyDelivery(
                    delivery,
                    named ? DeliveryType : null);
                // The last step hands off and its result says whether the uninstaller was left
                // running; earlier steps must finish and unregister before the loop continues.
                if (final)
                    handedOff = await HandOffUninstall(
                        start,
                        guard,
                        index + 1,
                        token);
                else
                    await ReleaseDelivery(
                        delivery,
                        start,
                        guard,
                        index + 1,
                        token);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            var code = error is InvalidDataException data
                ? data.Message
                : $"NATIVE_REMOVAL_LAUNCH_FAILED (0x{error.HResult:X8})";
            Publish(Snapshot
                with
                {
                    Phase = InstallPhase.Broken,
                    MessageKey = "installerNativeRemovalFailed",
                    Detail = code,
                    Progress = null,
                });
        }
        finally
        {
            // After a hand-off the flag stays set, so cancel stays off while the window closes
            // with the uninstaller still running.
            if (!handedOff)
                Volatile.Write(ref nativeExecuting, 0);
        }
    }
    /// <summary>
    /// Step 1 gives "DallaRen-Native-" plus 32 hex digits plus ".log" in the temp folder; step 2
    /// adds "-2" before the extension, so each step of one attempt gets its own log.
    /// </summary>
    private static string NativeLog(NativeWorkflowStamp stamp, int step) =>
        Path.Combine(
            Path.GetTempPath(),
            "DallaRen-Native-" + stamp.AttemptId.ToString("N")
            + (step > 1 ? "-" + step.ToString() : "") + ".log");
    /// <summary>
    /// Removes one older delivery in the background: waits for the child to exit, then requires its
    /// Uninstall key to be gone, or throws with the revision and exit code.
    /// </summary>
    private async Task ReleaseDelivery(
        RegisteredDelivery delivery,
        System.Diagnostics.ProcessStartInfo start,
        FileStream sourceGuard,
        int step,
        CancellationToken token)
    {
        var stamp = workflow.Stamp;
        // A fresh token is passed to the child; the listener for it forwards progress messages to
        // the workflow under this stamp.
        string progressToken = Guid.NewGuid().ToString("N");
        start.ArgumentList.Add("--setup-ready=" + progressToken);
        // Each step gets its own log, so a two-step chain writes the base log name and one with
        // "-2".
        nativeLogPath = NativeLog(stamp, step);
        start.ArgumentList.Add("/log"); start.ArgumentList.Add(nativeLogPath);
        var progress = SetupProgressListener.TryCreate(
            progressToken,
            message => workflow.ReportNativeProgress(stamp, message));
        try
        {
            Publish(Snapshot with
            {
                Phase = InstallPhase.Running,
                MessageKey = "installerNativeUninstalling",
                Progress = null,
                NativeProgress = null,
            });
            // The using block disposes the guard if starting fails; the explicit Dispose after
            // Process.Start unlocks the file only once the child is running.
            using (sourceGuard)
            {
                token.ThrowIfCancellationRequested();
                // Journal entries are keyed per step, as ProgressId followed by "-1", "-2" and so
                // on.
                string attempt = stamp.ProgressId + "-" + step.ToString();
                DiagnosticJournal.Write(new NativeLaunchEvent(
                    attempt,
                    NativeLaunchKind.ReleaseDelivery,
                    start.FileName,
                    null,
                    true,
                    DiagnosticArgument.Of(start.ArgumentList),
                    nativeLogPath,
                    DiagnosticHash.Of(progressToken)), attempt);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                using var child = System.Diagnostics.Process.Start(start)
                    ?? throw new IOException("NATIVE_START_FAILED");
                sourceGuard.Dispose();
                await child.WaitForExitAsync();
                DiagnosticJournal.Write(NativeExitEvent.Of(
                    attempt,
                    NativeLaunchKind.ReleaseDelivery,
                    child.ExitCode,
                    clock.ElapsedMilliseconds,
                    nativeLogPath), attempt);
                // The exit code alone is not trusted; a delivery whose Uninstall key remains
                // counts as not released.
                if (DeliveryRegistered(delivery.BundleCode))
                    throw new InvalidDataException(
                        "NATIVE_DELIVERY_RELEASE_FAILED ("
                        + delivery.Revision + ", exit " + child.ExitCode.ToString() + ")");
            }
        }
        finally
        {
            if (progress != null) await progress.DisposeAsync();
        }
    }
    /// <summary>
    /// Looks for the bundle code as a subkey of the 64-bit machine Uninstall key, the same place
    /// DetectCore found it.
    /// </summary>
    internal static bool DeliveryRegistered(string bundleCode)
    {
        using var machine = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using var delivery = machine.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\"
            + bundleCode);
        return delivery != null;
    }
    /// <summary>
    /// Starts the last uninstaller and waits for whichever comes first: its readiness message, its
    /// exit, or HandOffWait. If it is still running, the journal is flushed for up to a second, a
    /// close is requested and true is returned. If it already exited, the exit is logged and
    /// completion runs with its exit code, returning false.
    /// </summary>
    private async Task<bool> HandOffUninstall(
        System.Diagnostics.ProcessStartInfo start,
        FileStream sourceGuard,
        int step,
        CancellationToken token)
    {
        var stamp = workflow.Stamp;
        string progressToken = Guid.NewGuid().ToString("N");
        start.ArgumentList.Add("--setup-ready=" + progressToken);
        nativeLogPath = NativeLog(stamp, step);
        start.ArgumentList.Add("/log"); start.ArgumentList.Add(nativeLogPath);
        // Continuations run asynchronously, so TrySetResult from the listener's callback does not
        // run this method's continuation inline.
        var reported = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var progress = SetupProgressListener.TryCreate(
            progressToken,
            _ => reported.TrySetResult());
        try
        {
            Publish(Snapshot with
            {
                Phase = InstallPhase.Running,
                MessageKey = "installerNativeOpeningUninstaller",
                Progress = null,
                NativeProgress = null,
            });
            using (sourceGuard)
            {
                token.ThrowIfCancellationRequested();
                string attempt = stamp.ProgressId + "-" + step.ToString();
                DiagnosticJournal.Write(new NativeLaunchEvent(
                    attempt,
                    NativeLaunchKind.HandoffUninstall,
                    start.FileName,
                    null,
                    true,
                    DiagnosticArgument.Of(start.ArgumentList),
                    nativeLogPath,
                    DiagnosticHash.Of(progressToken)), attempt);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                using var child = System.Diagnostics.Process.Start(start)
                    ?? throw new IOException("NATIVE_START_FAILED");
                sourceGuard.Dispose();
                await Task.WhenAny(
                    reported.Task,
                    child.WaitForExitAsync(),
                    Task.Delay(HandOffWait));
                // A child still running counts as a hand-off even when the wait timed out without
                // a readiness message.
                if (!child.HasExited)
                {
                    await DiagnosticJournal.FlushAsync(
                        TimeSpan.FromSeconds(1));
                    CloseRequested?.Invoke();
                    return true;
                }
                DiagnosticJournal.Write(NativeExitEvent.Of(
                    attempt,
                    NativeLaunchKind.HandoffUninstall,
                    child.ExitCode,
                    clock.ElapsedMilliseconds,
                    nativeLogPath), attempt);
                await NativeMaintenanceExecution.Run(
                    InstallOperation.Remove,
                    DeliveryType,
                    Options,
                    () => Task.FromResult(child.ExitCode),
                    InstallationCatalog.Read,
                    Publish,
                    token);
                return false;
            }
        }
        finally { if (progress != null) await progress.DisposeAsync(); }
    }
    private async Task StartVerifiedClient(InstallOperation operation, CancellationToken token)
    {
        try
        {
            // A start without a resolved selection, or without the client selected, fails before
            // the coordinator is contacted.
            var reviewed = selection ?? throw new InvalidDataException("NATIVE_SOURCE_UNVERIFIED");
            if (!Options.Client) throw new InvalidDataException("CLIENT_SELECTION_REQUIRED");
            NativeClientSource source;
            // During preparation, coordinator progress is reported as Telemetry, which
            // ReportNativePreparation publishes only in the Preparing phase.
            using (CoordinatorProgressScope.Begin(ReportNativePreparation))
            {
                await using var coordinator = connect();
                source = await NativeClientSource.Prepare(
                    coordinator,
                    Program.SetupOptions,
                    reviewed,
                    InstallationCatalog.Read(),
                    token);
            }
            Publish(Snapshot with
            {
                MessageKey = "installerProgressVerify",
                Telemetry = null,
            });
            // The file stays open with read sharing from the hash check until the launch, so the
            // hashed bytes are the ones executed.
            using var guard = new FileStream(
                source.Executable,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            // The SHA-256 is compared as lowercase hex with the source's value, and the signature
            // is checked on the same stream.
            if (Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(guard, token)).ToLowerInvariant() != source.SHA256
                || !NativeSignature.Verify(guard, source.Executable)) throw new InvalidDataException("NATIVE_SIGNATURE_INVALID");
            var state = InstallationCatalog.Read();
            // Updates are matched against the reviewed selection and fresh installs against the
            // prepared source.
            var stillMatches = reviewed.Purpose == "update-client"
                ? reviewed.MatchesInstallation(state)
                : source.MatchesInstallation(state);
            if (!stillMatches) throw new InvalidDataException("NATIVE_STATE_CHANGED");
            // The update must still be Newer at launch; if the catalog now reads as current
            // the run stops with NATIVE_ALREADY_CURRENT.
            if (reviewed.Purpose == "update-client"
                && NativeUpdatePolicy.Judge(reviewed.Receipt, state)
                    != NativeUpdateVerdict.Newer)
                throw new InvalidDataException("NATIVE_ALREADY_CURRENT");
            var start = new System.Diagnostics.ProcessStartInfo(source.Executable) { UseShellExecute = true };
            foreach (var argument in NativeSelectionPolicy.BackgroundArguments(operation, Options)) start.ArgumentList.Add(argument);
            token.ThrowIfCancellationRequested();
            await ExecuteNative(
                start,
                operation,
                Options,
                token,
                guard,
                source.Receipt,
                source.SHA256);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { Publish(Failure(error)); }
    }
    private async Task StartVerifiedRepair(CancellationToken token)
    {
        string type = DeliveryType;
        // Preparing is published before the coordinator call, so preparation telemetry can be
        // shown.
        Publish(Snapshot with
        {
            Phase = InstallPhase.Preparing,
            Operation = InstallOperation.Repair,
            MessageKey = "installerPreparing",
            Progress = null,
        });
        try
        {
            var reviewed = selection ?? throw new InvalidDataException("NATIVE_SOURCE_UNVERIFIED");
            NativeClientSource source;
            using (CoordinatorProgressScope.Begin(ReportNativePreparation))
            {
                await using var coordinator = connect();
                source = await NativeClientSource.Prepare(
                    coordinator,
                    Program.SetupOptions,
                    reviewed,
                    InstallationCatalog.Read(),
                    token);
            }
            Publish(Snapshot with
            {
                MessageKey = "installerProgressVerify",
                Telemetry = null,
            });
            string executable = source.Executable, digest = source.SHA256;
            var receipt = source.Receipt;
            // A schemaVersion 1 receipt counts as full-native; later schemas carry deliveryType.
            // Either way it must equal the delivery type current at repair time.
            string receiptType = receipt.GetProperty("schemaVersion").GetInt32()
                == 1 ? "full-native"
                : receipt.GetProperty("deliveryType").GetString() ?? "";
            using var early = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The receipt's bundle hash must equal the prepared digest, and its registration must
            // match the catalog, or the repair stops with NATIVE_REPAIR_IDENTITY_CHANGED.
            if (receiptType != type
                || receipt.GetProperty("bundle").GetProperty("sha256").GetString() != digest
                || !NativeReceipt.MatchesRepairRegistration(receipt, InstallationCatalog.Read()))
                throw new InvalidDataException("NATIVE_REPAIR_IDENTITY_CHANGED");
            using var guard = early ?? new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The bytes under the held stream must hash to the digest and carry a valid signature.
            if (Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(guard, token)).ToLowerInvariant() != digest
                || !NativeSignature.Verify(guard, executable)) throw new InvalidDataException("NATIVE_REPAIR_SOURCE_UNVERIFIED");
            var start = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = true };
            // A maintenance-only repair deselects client and device service so only maintenance is
            // repaired.
            var repair = type == "maintenance-only"
                ? Options with { Client = false, DeviceService = false }
                : Options;
            foreach (var argument in NativeSelectionPolicy.BackgroundArguments(InstallOperation.Repair, repair)) start.ArgumentList.Add(argument);
            token.ThrowIfCancellationRequested();
            await ExecuteNative(
                start,
                InstallOperation.Repair,
                repair,
                token,
                guard,
                receipt,
                digest);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { Publish(Failure(error)); }
    }

    /// <summary>
    /// Launches one verified native child under NativeMaintenanceExecution.Run, which gets a
    /// launcher, a readback, Publish, the token, a configure step, a failure classifier, a probe
    /// and the state before launch. Around that it holds the progress listener, the executing flag
    /// and a power hold, and afterwards always appends a diagnostics record. A repair receipt turns
    /// on receipt checks in the readback; sha256 is recorded in the journal.
    /// </summary>
    private async Task ExecuteNative(
        System.Diagnostics.ProcessStartInfo start,
        InstallOperation operation,
        InstallOptions options,
        CancellationToken token,
        FileStream sourceGuard,
        System.Text.Json.JsonElement repairReceipt = default,
        string? sha256 = null)
    {
        string deliveryType = DeliveryType;
        var stamp = workflow.Stamp;
        string progressToken = Guid.NewGuid().ToString("N");
        start.ArgumentList.Add("--setup-ready=" + progressToken);
        string diagnostics = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Maintenance", "diagnostics");
        // Same name as the first step's NativeLog name, without a step suffix.
        nativeLogPath = Path.Combine(Path.GetTempPath(), "DallaRen-Native-" + stamp.AttemptId.ToString("N") + ".log");
        start.ArgumentList.Add("/log");
        start.ArgumentList.Add(nativeLogPath);
        // Written by the launcher and listener callbacks and read in the finally block for
        // diagnostics.
        long messages = 0L, childElapsed = 0L, childFinished = 0L;
        int? childExit = null;
        string outcome = "failed";
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var startedAt = DateTimeOffset.Now;
        NativeFailureProbe.Finding? finding = null;
        var progress = SetupProgressListener.TryCreate(
            progressToken,
            message =>
            {
                // Only messages the workflow accepts for this stamp are counted.
                if (workflow.ReportNativeProgress(stamp, message)) Interlocked.Increment(ref messages);
            });
        try
        {
        // Set only once the listener exists; cleared in the inner finally below.
        Volatile.Write(ref nativeExecuting, 1);
        using var power = SystemPower.Hold("DallaRen is installing Windows components");
        try
        {
            // The state before launch is read on the pool and given to Run for comparison.
            var before = await Task.Run(InstallationCatalog.Read);
            await NativeMaintenanceExecution.Run(
                operation,
                deliveryType,
                options,
                async () =>
                {
                    token.ThrowIfCancellationRequested();
                    var childWatch = System.Diagnostics.Stopwatch.StartNew();
                    var launched = DateTimeOffset.Now;
                    DiagnosticJournal.Write(new NativeLaunchEvent(
                        stamp.ProgressId,
                        NativeLaunchKind.ExecuteNative,
                        start.FileName,
                        sha256,
                        true,
                        DiagnosticArgument.Of(start.ArgumentList),
                        nativeLogPath,
                        DiagnosticHash.Of(progressToken)), stamp.ProgressId);
                    using var child = System.Diagnostics.Process.Start(start) ?? throw new IOException("NATIVE_START_FAILED");
                    // The guard is released only after the child has started, as in the other
                    // launch paths.
                    sourceGuard.Dispose();
                    await child.WaitForExitAsync();
                    childElapsed = childWatch.ElapsedMilliseconds;
                    childFinished = watch.ElapsedMilliseconds;
                    childExit = child.ExitCode;
                    DiagnosticJournal.Write(NativeExitEvent.Of(
                        stamp.ProgressId,
                        NativeLaunchKind.ExecuteNative,
                        child.ExitCode,
                        childElapsed,
                        nativeLogPath), stamp.ProgressId);
                    // Exit codes other than 0, 1602, 1641 and 3010 start a failure probe over the
                    // time since this child launched; its finding may be added to Detail later.
                    if (child.ExitCode is not (0 or 1602 or 1641 or 3010))
                        finding = await NativeFailureProbe.RunAsync(
                            stamp.ProgressId, launched, DateTimeOffset.Now);
                    return child.ExitCode;
                },
                () => {
                    // Health is read only when retained maintenance is required or a repair
                    // receipt exists; otherwise it is false without reading.
                    var result = InstallationCatalog.Read();
                    bool healthy = (NativeCompletionPolicy.RequiresRetainedMaintenance(operation, options)
                        || repairReceipt.ValueKind == JsonValueKind.Object)
                        && MaintenanceHealthReader.Read().Healthy;
                    if (NativeCompletionPolicy.RequiresRetainedMaintenance(operation, options))
                        result = NativeCompletionPolicy.WithRetainedMaintenanceHealth(
                            operation, options, result, healthy);
                    // The readback becomes the controller's observed state, which UpdateIsCurrent
                    // and ComponentVersion then use.
                    Volatile.Write(ref observed, result);
                    bool? receiptMatches = repairReceipt.ValueKind == JsonValueKind.Object
                        ? NativeReceipt.Matches(repairReceipt, result, healthy)
                        : null;
                    DiagnosticJournal.Write(NativeReadbackEvent.Of(
                        result,
                        receiptMatches), stamp.ProgressId);
                    // A receipt that no longer matches the readback turns a repair result into
                    // NATIVE_REPAIR_READBACK_MISMATCH; with no receipt the result passes through.
                    return receiptMatches == false
                        ? result with { ErrorCode = "NATIVE_REPAIR_READBACK_MISMATCH" }
                        : result; },
                Publish,
                token,
                (actual, report) => NativeCompletionServices.Configure(options, report),
                code => NativeFailureClassifier.WithPreflight(
                    NativeFailureClassifier.Classify(nativeLogPath, code),
                    NativeProcessGuard.DevicePreflight),
                async () => (await NativeFailureProbe.RunAsync(
                    stamp.ProgressId,
                    startedAt,
                    DateTimeOffset.Now))?.Line,
                before);
            // The outcome is the final phase in lower case, for example "broken"; it stays
            // "failed" if Run throws.
            outcome = Snapshot.Phase.ToString().ToLowerInvariant();
            // A probe finding is added as a new line under any existing Detail, only when the run
            // ended Broken.
            if (finding is { } found && Snapshot.Phase == InstallPhase.Broken)
            {
                Publish(Snapshot with
                {
                    Detail = (Snapshot.Detail is { Length: > 0 } detail
                        ? detail + "\n" : "") + found.Line,
                });
            }
        }
        finally
        {
            watch.Stop();
            Volatile.Write(ref nativeExecuting, 0);
            var stages = new Dictionary<string, CoordinatorStageDiagnostic>();
            if (childExit.HasValue)
            {
                // Stage timings exist only if the child exited; completion time is the total minus
                // the moment the child finished, never below zero.
                stages["native-child.phase"] = new(1L, childElapsed);
                stages["native-completion.phase"] = new(
                    1L,
                    Math.Max(0L, watch.ElapsedMilliseconds - childFinished));
            }
            var counts = new Dictionary<string, long>
            {
                ["nativeProgressMessages"] = Interlocked.Read(ref messages),
                ["nativeChildExited"] = childExit.HasValue ? 1L : 0L,
            };
            // The exit code is stored as its unsigned bits, so -1 is recorded as 4294967295.
            if (childExit.HasValue) counts["nativeExitCode"] = unchecked((uint)childExit.Value);
            // Appends one record per run to native-{process id}.jsonl under
            // LocalApplicationData\DallaRen\Maintenance\diagnostics; the error code is kept only
            // if DiagnosticCode.IsCode accepts it.
            CoordinatorDiagnostics.Append(
                Path.Combine(diagnostics, "native-" + Environment.ProcessId + ".jsonl"),
                new(stamp.ProgressId, "ExecuteNative", outcome, watch.ElapsedMilliseconds, counts, stages)
                { At = DiagnosticTime(DateTimeOffset.Now), StartedAt = DiagnosticTime(startedAt), ErrorCode = DiagnosticCode.IsCode(Snapshot.ErrorCode) ? Snapshot.ErrorCode : null, LogPath = new DiagnosticPath(nativeLogPath).Value, Session = DiagnosticJournal.Enabled ? DiagnosticJournal.SessionId : null });
        }
        } finally { if (progress != null) await progress.DisposeAsync(); }
    }
    /// <summary>
    /// Invariant-culture timestamp with milliseconds and the UTC offset, so records don't depend on
    /// the user's locale.
    /// </summary>
    internal static string DiagnosticTime(DateTimeOffset value) =>
        value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Not null while an exit wait runs; it stops overlapping waits and lets Cancel and Quit end
    /// the wait.
    /// </summary>
    private CancellationTokenSource? exitWait;
    public async Task RequestExitAndContinue()
    {
        // Acts only from Blocked and only when no other wait runs.
        if (exitWait != null || Snapshot.Phase != InstallPhase.Blocked) return;
        var stamp = workflow.Stamp;
        publication.Value = stamp;
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        exitWait = wait;
        try {
            // Asks the blocking client to exit through the named event; if that can't be done,
            // exit requests are switched off and the method returns.
            if (!await Task.Run(() => NativeProcessGuard.RequestExit(Options.InstallFolder, "Local\\DallaRenClientShutdownEvent"))) {
                Publish(Snapshot with {
                    MessageKey = "installerExitUnavailable",
                    CanRequestExit = false,
                });
                return;
            }
            Publish(Snapshot with {
                MessageKey = "installerWaitingForExit",
                CanRequestExit = false,
            });
            // Polls every 250 ms until no blocking process remains; the 30-second source ends the
            // wait with a cancellation exception.
            while (await Task.Run(() => NativeProcessGuard.Find(Options.InstallFolder)) != null)
                await Task.Delay(250, wait.Token);
            wait.Token.ThrowIfCancellationRequested();
            // Retries only if no other flow has replaced this stamp in the meantime.
            if (workflow.IsCurrent(stamp)) RetryAfterExit();
        } catch (OperationCanceledException) {
            // After a timeout the blocker is looked up again to set CanRequestExit; after Cancel
            // the phase is already Cancelled, so nothing is published.
            if (Snapshot.Phase == InstallPhase.Blocked)
                Publish(Snapshot with {
                    MessageKey = "installerExitTimeout",
                    CanRequestExit = (await Task.Run(
                        () => NativeProcessGuard.Find(Options.InstallFolder)))?.CanRequestExit ?? false,
                });
        } finally { exitWait = null; }
    }
    public void RetryAfterExit()
    {
        // Takes the gate like any other command; the continued attempt comes from the workflow,
        // not from a new review.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0) return;
        if (workflow.ContinueAfterExit(out var attempt) != NativeCommandResult.Accepted)
        {
            Volatile.Write(ref active, 0);
            return;
        }
        cancellation = new CancellationTokenSource();
        _ = StartAsync(attempt, cancellation);
    }
    public async Task<NativeCommandResult> ConfigureDeviceMode(
        bool recover,
        string? configPath,
        string? stateDirectory)
    {
        // Unlike reviews and starts, the gate is held for the whole awaited run and released here.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0)
            return NativeCommandResult.Busy;
        try
        {
            // The configure step receives the recover flag and the optional config and state
            // paths.
            return await NativeModeWorkflow.Run(
                    workflow,
                    Options,
                    recover,
                    InstallationCatalog.Read,
                    (report) => NativeCompletionServices.Configure(
                        Options,
                        report,
                        recover,
                        configPath,
                        stateDirectory));
        }
        finally
        {
            Volatile.Write(ref active, 0);
        }
    }
    public async Task<NativeCommandResult> StartDeviceService()
    {
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0)
            return NativeCommandResult.Busy;
        try
        {
            // Same gate pattern as ConfigureDeviceMode: held for the whole run and released in
            // finally.
            return await NativeServiceStartWorkflow.Run(
                    workflow,
                    Options,
                    InstallationCatalog.Read,
                    NativeProcessGuard.DevicePreflight,
                    NativeCompletionServices.StartDeviceService,
                    NativeCompletionServices.ExplainServiceStart);
        }
        finally
        {
            Volatile.Write(ref active, 0);
        }
    }
    public void Cancel()
    {
        if (!CanCancel) return;
        // A Blocked screen has no job to cancel; any running exit wait is stopped and the phase
        // becomes Cancelled.
        if (Snapshot.Phase == InstallPhase.Blocked)
        {
            Publish(Snapshot with
            {
                Phase = InstallPhase.Cancelled,
                MessageKey = "installerCancelled",
                CanRequestExit = false,
            });
            exitWait?.Cancel();
            return;
        }
        var value = cancellation;
        if (value != null)
        {
            // Cancelling is published before the token fires, and the job publishes Cancelled once
            // it notices.
            Publish(Snapshot with
            {
                Phase = InstallPhase.Cancelling,
                MessageKey = "installerNativeCancelling",
                Progress = null,
                CanRequestExit = false,
                Telemetry = null,
            });
            // The job's finally block may have just disposed this source, so
            // ObjectDisposedException is ignored.
            try { value.Cancel(); } catch (ObjectDisposedException) { }
        }
        else if (Volatile.Read(in active) == 0) CloseRequested?.Invoke();
    }
    /// <summary>
    /// Quit does nothing while a command holds the gate.
    /// </summary>
    public void Quit() { if (Volatile.Read(in active) == 0) { exitWait?.Cancel(); CloseRequested?.Invoke(); } }
    public void LaunchApp()
    {
        try
        {
            // Starts dallaren_client.exe from the install folder and keeps its process id for
            // LaunchedProcessId.
            Volatile.Write(ref launchedProcessId, AppLauncher.Start(
                Path.Combine(Options.InstallFolder, "dallaren_client.exe")));
            Publish(Snapshot with { ErrorCode = null });
        }
        catch (Exception error)
        {
            // ApplicationControl.LaunchFailure maps the error to message, code and detail; with no
            // detail the current Detail stays.
            var (messageKey, errorCode, detail) = ApplicationControl.LaunchFailure(error);
            Publish(Snapshot with
            {
                MessageKey = messageKey,
                ErrorCode = errorCode,
                Detail = detail ?? Snapshot.Detail,
            });
        }
    }

    private void ReportNativePreparation(ProgressSample sample)
    {
        // Preparation telemetry is published only while Preparing, so late samples can't overwrite
        // a later phase.
        if (Snapshot.Phase == InstallPhase.Preparing)
            Publish(Snapshot with { Telemetry = sample });
    }

    private void Publish(InstallSnapshot value)
    {
        // Telemetry is cleared from every snapshot outside Preparing.
        if (value.Phase != InstallPhase.Preparing) value = value with { Telemetry = null };
        // The flow's async-local stamp is used when set, so a worker's publish carries the stamp
        // of the flow that started it; otherwise the workflow's current stamp is used.
        workflow.Publish(publication.Value ?? workflow.Stamp, value);
    }
}

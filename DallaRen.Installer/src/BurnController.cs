/*
 * Runs a WiX Burn bootstrapper session for the installer UI and for silent runs, in two modes: a
 * native install, modify, repair or uninstall of the client and device packages, and a preparation
 * that installs or repairs only the maintenance tool and then hands off to it. OnCreate builds
 * Options from the registry and command line and decides IsPreparation. Run then picks the online
 * bootstrap controller, the interactive UI or a hidden message window. Detect, the engine's plan
 * and apply events and Finish move the run through its phases, and every state change passes
 * through Publish.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using WixToolset.BootstrapperApplicationApi;
using Result = WixToolset.BootstrapperApplicationApi.Result;

namespace DallaRen.Installer;

/// <summary>
/// Engine event handlers, UI commands and Task.Run continuations all touch the fields below. The
/// snapshot field is only read or written under sync, while the started, cancel and
/// openingMaintenance flags keep attempts from overlapping.
/// </summary>
internal sealed class BurnController : BootstrapperApplication, IInstallerController, IPreparationController
{
    /// <summary>
    /// Hosts the interactive window. Run passes it either this controller or an
    /// OnlinePreparationController.
    /// </summary>
    private readonly Action<IInstallerController> runUi;
    private readonly object sync = new();
    /// <summary>
    /// Holds the review and attempt state and the stamps for native runs. Its Changed event,
    /// handled in the constructor, is the only way a snapshot published on the review path reaches
    /// the snapshot field.
    /// </summary>
    private readonly NativeWorkflowSession workflow = new();
    /// <summary>
    /// Stamp for the current async flow. StartAttempt, CompleteNativeWorkflow and
    /// RequestExitAndContinue set it, so later Publish calls in that flow are credited to that
    /// attempt without the stamp being passed along.
    /// </summary>
    private readonly AsyncLocal<NativeWorkflowStamp?> publication = new();
    /// <summary>
    /// Its Observe result decides whether a cache progress sample is published; a null result
    /// leaves the snapshot unchanged.
    /// </summary>
    private readonly ByteProgressSource byteProgress = new();
    private readonly MaintenanceHandoff handoff = new();
    /// <summary>
    /// Stamp of the latest detection pass; detection-time publishes and failures are tagged with
    /// it.
    /// </summary>
    private NativeWorkflowStamp detectionStamp;
    /// <summary>
    /// Stamp of the running attempt, set in StartAttempt. It is Publish's last fallback when
    /// neither an explicit stamp nor the flow's stamp is present.
    /// </summary>
    private NativeWorkflowStamp executionStamp;
    private DateTimeOffset attemptStarted;
    private IBootstrapperCommand? command;
    private nint window;
    private uint silentThread;
    /// <summary>
    /// Volatile because the background wait loops and StartCore poll it while UI calls to Cancel
    /// set it.
    /// </summary>
    private volatile bool cancel;
    private bool interactive;
    private bool started;
    private string? installedVersion;
    private string? startupError;
    private string? failureMessage;
    private bool removeModules;
    private bool modifyModules;
    private bool applySelection;
    private bool automaticSelectionApplied;
    private bool maintenanceRetained;
    private bool maintenanceRemovalPlanned;
    private bool installedClient;
    private bool installedDevice;
    private SetupProgressSender? setupProgress;
    private CancellationTokenSource? exitWait;
    private SetupInstanceGate? setupInstance;
    private NativeInstallationSnapshot? launchedFrom;
    private IDisposable? applyPower;
    private bool openingMaintenance;
    /// <summary>
    /// Becomes false when the engine begins a package with ShouldExecute false, which happens
    /// during rollback. Progress then reports rolling back, and cancellation is no longer
    /// requested.
    /// </summary>
    private bool executingForward = true;
    /// <summary>
    /// Set by the preparation PlannedPackage handler when a package other than the maintenance MSI
    /// is given any action; PlanComplete then fails the run.
    /// </summary>
    private bool preparationPlanViolation;
    private bool preparationExecutionStarted;
    /// <summary>
    /// One-shot request to apply straight after the next preparation detection. DetectPreparation
    /// clears it after using it.
    /// </summary>
    private bool preparationApplyRequested;
    /// <summary>
    /// Set when the preparation planned an Update intent. OpenMaintenance then passes the new
    /// revision as UpdatedTo.
    /// </summary>
    private bool preparationUpdated;
    private InstallSnapshot snapshot = new(InstallPhase.Detecting, "installerDetecting");
    private SetupLaunchOptions setupOptions = new(null, "stable", "");
    /// <summary>
    /// Ids of packages that detection found present. Ordinal comparison matches the exact package
    /// ids used below. Detect clears the set before each pass.
    /// </summary>
    private readonly HashSet<string> installedPackages = new(StringComparer.Ordinal);

    /// <summary>
    /// Win32 call. Passing -1 grants any process the right to take the foreground.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Wires every engine handler once. The handlers test IsPreparation when they fire, because
    /// OnCreate sets that flag after construction.
    /// </summary>
    public BurnController(Action<IInstallerController> runUi)
    {
        this.runUi = runUi;
        // The session raises this when it accepts a snapshot. The handler stores it under the
        // lock, forwards it to the setup progress sender and notifies the UI.
        workflow.Changed += value =>
        {
            lock (sync) snapshot = value;
            setupProgress?.Report(value);
            Changed?.Invoke(value);
        };
        // Registers the planning handlers that scope related bundles and the preparation package
        // graph.
        ConfigurePreparation();
        DetectPackageComplete += (_, e) =>
        {
            if (e.State == PackageState.Present) installedPackages.Add(e.PackageId);
        };
        // Keeps the highest related upgrade version seen. System.Version compares part by part, so
        // 1.10.0 replaces 1.9.0, which a plain string comparison would not do.
        DetectRelatedBundle += (_, e) =>
        {
            if (e.RelationType == RelationType.Upgrade &&
                (installedVersion is null || System.Version.Parse(e.Version) > System.Version.Parse(installedVersion)))
            {
                installedVersion = e.Version;
            }
        };
        DetectComplete += (_, e) =>
        {
            // A cancel during detection. The interactive native UI gets a Cancelled snapshot with
            // exit code 1602 and stays open, while preparation and silent runs quit with 1602 at
            // once.
            if (cancel)
            {
                if (!IsPreparation && interactive)
                    Publish(new InstallSnapshot(InstallPhase.Cancelled, "installerCancelled", ExitCode: 1602), detectionStamp);
                else
                    engine.Quit(1602);
                return;
            }
            if (e.Status < 0)
            {
                Fail(e.Status, "installerDetectionFailed", detectionStamp);
                return;
            }
            // The preparation path settles its own outcome, so none of the native review logic
            // below applies to it.
            if (IsPreparation)
            {
                DetectPreparation();
                return;
            }
            var installation = InstallationCatalog.Read();
            // A non-empty ErrorCode means the catalog read failed. Detection fails with a generic
            // status, and the catalog's own code is not carried into the snapshot.
            if (installation.ErrorCode.Length != 0)
            {
                Fail(unchecked((int)0x80004005), "installerDetectionFailed", detectionStamp);
                return;
            }
            // An operation forced by the command line beats the policy's choice, which is based on
            // the installed state and this bundle's client and device revisions.
            var detected = ExplicitStartupOperation ?? NativeStartupPolicy.DetectedOperation(
                installation,
                ReleaseVersion.Revision("client"),
                ReleaseVersion.Revision("device-service"));
            // An existing review, begun by Detect or BeginReview, keeps its operation, so
            // re-detection cannot change what the user is reviewing. Otherwise a new review starts
            // with the installation identity, and a rejection fails detection.
            if (workflow.Review is { } activeReview)
            {
                detected = activeReview.Request.Operation;
            }
            else if (workflow.BeginReview(new NativeReviewRequest(detected, Options, NativeWorkflowSession.InstallationIdentity(installation), "")) !=
                NativeCommandResult.Accepted)
            {
                Fail(unchecked((int)0x80004005), "installerDetectionFailed", detectionStamp);
                return;
            }
            else detectionStamp = workflow.Stamp;
            // Ties this detection's stamp and installation identity to the review. StartCore later
            // compares the review request's identity with a fresh catalog read.
            if (workflow.Review is not null) workflow.BindReviewEvidence(detectionStamp, NativeWorkflowSession.InstallationIdentity(installation), "");
            // A downgrade counts only when the client is selected and the operation keeps
            // packages. For example, an installed client that IsDowngrade reports as newer, with a
            // Modify operation, gives installerDowngrade, while the same state with Uninstall
            // gives installerReady.
            var downgrade = detected is not (InstallOperation.Uninstall or InstallOperation.RemoveModules) &&
                Options.Client &&
                (NativeServicingPolicy.IsDowngrade(installation.Client, ReleaseVersion.Revision("client")) ||
                 NativeServicingPolicy.IsDowngrade(installation.DeviceService, ReleaseVersion.Revision("device-service")));
            Publish(new InstallSnapshot(
                InstallPhase.Ready,
                downgrade ? "installerDowngrade" : "installerReady",
                Operation: detected,
                Installed: installation.Client.Installed || installation.DeviceService.Installed || installation.Maintenance.Installed,
                Downgrade: downgrade), detectionStamp);
            // Silent runs always go straight to Start. Interactive runs do so only when launched
            // with ApplySelection=1, and automaticSelectionApplied limits that to the first
            // detection, so a later re-detection does not start a second attempt.
            if (!interactive || (applySelection && !automaticSelectionApplied))
            {
                automaticSelectionApplied = true;
                if (downgrade)
                {
                    Fail(unchecked((int)0x80070666), "installerDowngrade", detectionStamp);
                }
                else
                {
                    // An Uninstall or Repair launch action overrides the detected operation for
                    // this automatic start.
                    var startup = command.Action switch
                    {
                        LaunchAction.Uninstall => InstallOperation.Uninstall,
                        LaunchAction.Repair => InstallOperation.Repair,
                        _ => detected
                    };
                    Start(startup);
                }
            }
        };
        // Native path only. It records whether the plan removes the maintenance MSI, so apply must
        // wait for the tool to exit. It also records whether an uninstall leaves the tool in place
        // while detection or the catalog shows it installed and registered.
        PlannedPackage += (_, e) =>
        {
            if (IsPreparation || e.PackageId != "DallaRenMaintenanceMsi") return;
            maintenanceRemovalPlanned = e.Execute == ActionState.Uninstall;
            maintenanceRetained = Snapshot.Operation == InstallOperation.Uninstall && e.Execute == ActionState.None &&
                (installedPackages.Contains(e.PackageId) ||
                 InstallationCatalog.Read().Maintenance is { Installed: true, PackageRegistered: true });
        };
        // Decides how apply starts. Native plans that remove the maintenance tool, and
        // preparations that can apply, go through the waiting helpers; every other plan applies at
        // once.
        PlanComplete += (sender, e) =>
        {
            if (e.Status < 0)
            {
                Fail(e.Status, "installerFailed");
                return;
            }
            if (IsPreparation && preparationPlanViolation)
            {
                Fail(unchecked((int)0x80070057), "installerSetupPlanUnsafe");
                return;
            }
            // A cancel that arrives during planning ends the run through Finish with the status
            // used for cancellation throughout this class, before anything is applied.
            if (cancel)
            {
                Finish(unchecked((int)0x80070642), restart: false);
                return;
            }
            Publish(Snapshot with
            {
                Phase = InstallPhase.Applying,
                MessageKey = IsPreparation
                    ? "installerSetupPreparing"
                    : Snapshot.Operation == InstallOperation.Uninstall
                        ? "installerNativeUninstalling"
                        : "installerInstalling",
                Progress = null
            });
            if (!IsPreparation && maintenanceRemovalPlanned)
            {
                // Not awaited; the helper catches its own exceptions and reports them through
                // Fail.
                _ = ApplyAfterMaintenanceExits();
            }
            else if (IsPreparation && PreparationPolicy.CanApply(PreparationIntent))
            {
                _ = ApplyAfterToolExits();
            }
            else
            {
                // The power hold is taken just before Apply. Fail and Finish release it, so an
                // Apply that throws does not leave the hold in place.
                HoldPower();
                try
                {
                    engine.Apply(window);
                }
                catch (Exception ex)
                {
                    engine.Log(LogLevel.Error, ex.ToString());
                    Fail(ex.HResult, "installerFailed");
                }
            }
        };
        // Every package learns of a pending cancel. A preparation requests what PreparationPolicy
        // asks for, caches everything else without installing it, and forces caching.
        PlanPackageBegin += (_, e) =>
        {
            e.Cancel = cancel;
            if (IsPreparation)
            {
                e.State = PreparationPolicy.PackageRequest(e.PackageId, PreparationIntent) switch
                {
                    NativePackageRequest.Install => RequestState.Present,
                    NativePackageRequest.Repair => RequestState.Repair,
                    _ => RequestState.Cache
                };
                e.CacheType = BOOTSTRAPPER_CACHE_TYPE.Force;
                return;
            }
            // An uninstall keeps the engine's default request for every package.
            if (Snapshot.Operation == InstallOperation.Uninstall) return;
            // If IsDowngrade reports the installed maintenance tool against this bundle's
            // maintenance revision, the package is given no request, so the installed tool is not
            // replaced.
            if (e.PackageId == "DallaRenMaintenanceMsi" &&
                NativeServicingPolicy.IsDowngrade(InstallationCatalog.Read().Maintenance,
                    ReleaseVersion.Revision("maintenance")))
            {
                e.State = RequestState.None;
                return;
            }
            // The client MSI and the device MSI both follow Options.Client here. Packages not
            // listed keep the engine's default request.
            var selected = e.PackageId switch
            {
                "DallaRenMsi" or "DallaRenDeviceMsi" => (bool?)Options.Client,
                _ => null
            };
            if (selected is { } present)
            {
                // Turns the policy's answer for the operation, the selection and whether detection
                // saw the package into a Burn request. Any answer other than install, remove or
                // repair requests nothing.
                e.State = NativeSelectionPolicy.PackageRequest(
                    Snapshot.Operation,
                    present,
                    installedPackages.Contains(e.PackageId)) switch
                {
                    NativePackageRequest.Install => RequestState.Present,
                    NativePackageRequest.Remove => RequestState.Absent,
                    NativePackageRequest.Repair => RequestState.Repair,
                    _ => RequestState.None
                };
            }
        };
        CacheAcquireProgress += (_, e) =>
        {
            e.Cancel = cancel;
            // During a preparation, cache progress is shown only until execution starts; after
            // that, ExecuteProgress drives the display.
            if (!IsPreparation || !preparationExecutionStarted)
            {
                // The key joins package or container id and payload id, so each payload's bytes
                // are tracked separately.
                var second = byteProgress.Observe(
                    "native", "copy",
                    $"{e.PackageOrContainerId}/{e.PayloadId}", e.Progress, e.Total);
                if (second is not null)
                {
                    Publish(Snapshot with
                    {
                        Progress = e.OverallPercentage,
                        MessageKey = IsPreparation ? "installerSetupPreparing" : "installerPreparing",
                        // Telemetry belongs to the phase it was sampled in; the phase that
                        // changed the message key clears it, so an unchanged second must
                        // clear it too or the phase name lies for the whole second
                        Telemetry = null
                    });
                }
            }
        };
        CacheAcquireResolving += (_, e) =>
        {
            // A payload that is neither found locally nor inside a container has no source.
            // Keeping the key makes a later failing Finish report installerSourceMissing instead
            // of the generic failure text.
            if (!e.FoundLocal && string.IsNullOrEmpty(e.PayloadContainerId))
            {
                failureMessage = "installerSourceMissing";
                Publish(Snapshot with { MessageKey = failureMessage, Detail = e.PackageOrContainerId });
            }
        };
        ExecutePackageBegin += (_, e) =>
        {
            executingForward = e.ShouldExecute;
            // Only forward execution is cancelled. Rollback packages run even after a cancel.
            e.Cancel = cancel && e.ShouldExecute;
            if (IsPreparation && e.ShouldExecute)
            {
                preparationExecutionStarted = true;
                Publish(Snapshot with { MessageKey = "installerSetupInstalling", Progress = null, PreparationStage = PreparationStage.InstallAndOpen });
            }
            // ShouldExecute false marks rollback, so the phase switches to RollingBack, which
            // CanCancel also refuses.
            if (!e.ShouldExecute)
            {
                Publish(Snapshot with { Phase = InstallPhase.RollingBack, MessageKey = "installerRollingBack", Progress = null });
            }
        };
        ExecuteProgress += (_, e) =>
        {
            // Cancel requests stop once rollback starts, matching ExecutePackageBegin.
            e.Cancel = cancel && executingForward;
            ReportProgress(e.OverallPercentage,
                executingForward ? IsPreparation ? "installerSetupInstalling" :
                    Snapshot.Operation == InstallOperation.Uninstall ? "installerNativeUninstalling" : "installerInstalling" :
                    "installerRollingBack");
        };
        // Files in use always cancel the package. The failure key is kept for Finish, the blocked
        // action is journaled, and the busy files are listed in Detail.
        ExecuteFilesInUse += (_, e) =>
        {
            failureMessage = IsPreparation ? "installerSetupToolRunning" : "installerRunning";
            e.Result = Result.Cancel;
            const string errorCode = "NATIVE_FILES_IN_USE";
            DiagnosticJournal.Write(new UiActionEvent(
                "files-in-use", "installerModules",
                UiActionResult.Blocked, errorCode));
            Publish(Snapshot with
            {
                MessageKey = failureMessage,
                Detail = string.Join(", ", e.Files),
                ErrorCode = errorCode
            });
        };
        Error += (_, e) =>
        {
            engine.Log(LogLevel.Error,
                $"Installer error {e.ErrorCode} in package {e.PackageId}: {e.ErrorMessage}");
            // During a cancel the error is answered with Cancel rather than Error. Detail shows
            // the numeric error code, formatted with the invariant culture.
            e.Result = cancel ? Result.Cancel : Result.Error;
            Publish(Snapshot with { Detail = e.ErrorCode.ToString(CultureInfo.InvariantCulture) });
        };
        ElevateBegin += (_, _) =>
        {
            // During a busy preparation, elevation gets its own message and stale telemetry is
            // cleared.
            if (IsPreparation && InstallerPolicy.IsBusy(Snapshot.Phase))
            {
                Publish(Snapshot with { Phase = InstallPhase.Applying, MessageKey = "installerSetupElevating", Progress = null, Telemetry = null });
            }
        };
        ElevateComplete += (_, _) =>
        {
            // Restores the preparing message only if nothing else has replaced the elevating one
            // meanwhile.
            if (IsPreparation && Snapshot.MessageKey == "installerSetupElevating")
            {
                Publish(Snapshot with { MessageKey = "installerSetupPreparing", Progress = null });
            }
        };
        ApplyComplete += (_, e) =>
        {
            // Leaves restarts to Finish, which reports RestartRequired when the engine asked for
            // one.
            e.Action = BOOTSTRAPPER_APPLYCOMPLETE_ACTION.None;
            Finish(e.Status, e.Restart != ApplyRestart.None);
        };
    }

    /// <summary>
    /// Preparation runs do not expose the workflow session, so the UI cannot drive native reviews
    /// during them.
    /// </summary>
    public NativeWorkflowSession? NativeWorkflow => IsPreparation ? null : workflow;
    /// <summary>
    /// Cancel is refused while maintenance is being opened and during rollback, an unconfirmed
    /// result or a cancel already in progress.
    /// </summary>
    public bool CanCancel => !openingMaintenance && Snapshot.Phase is not
        (InstallPhase.RollingBack or InstallPhase.Unconfirmed or InstallPhase.Cancelling);

    public InstallSnapshot Snapshot { get { lock (sync) return snapshot; } }
    public InstallOptions Options { get; private set; } = new("", false, "en-US", true, true, "session");
    public string Version => ReleaseVersion.Installer;
    public string DeliveryType => ReleaseVersion.DeliveryType();
    public string PackageRevision { get; private set; } = "0.0.0";
    public string ComponentVersion(string id) => ComponentIdentities.TargetVersion(null, id);
    public string? LogPath { get; private set; }
    private string[] journalArguments = Array.Empty<string>();
    private readonly object mirrorGate = new();
    private (InstallPhase phase, string key, string error) mirrored = (InstallPhase.Detecting, "", "");
    private readonly NativeProgressJournal preparationJournal = new();
    /// <summary>
    /// True for a launch with an Uninstall or Repair action, or any of the RemoveModules,
    /// ModifyModules or ApplySelection flags.
    /// </summary>
    public bool HasStartupAction =>
        command is not null &&
        (command.Action is LaunchAction.Uninstall or LaunchAction.Repair || modifyModules || removeModules || applySelection);
    private InstallOperation? ExplicitStartupOperation => command is null ? null :
        NativeStartupPolicy.ExplicitOperation(
            command.Action == LaunchAction.Uninstall,
            command.Action == LaunchAction.Repair,
            removeModules,
            modifyModules);
    /// <summary>
    /// Falls back from the command-line operation to the review's operation and then to Modify, but
    /// only when the launch carries a startup action.
    /// </summary>
    public InstallOperation? StartupOperation => HasStartupAction ?
        ExplicitStartupOperation ?? workflow.Review?.Request.Operation ??
            InstallOperation.Modify : null;

    public event Action<InstallSnapshot>? Changed;
    public event Action? CloseRequested;

    /// <summary>
    /// Mirrors each published phase change into the engine log.
    /// </summary>
    /// <param name="value">The snapshot that was just published.</param>
    private void Mirror(InstallSnapshot value)
    {
        var error = value.ErrorCode ?? "";
        lock (mirrorGate)
        {
            // Only changes of phase, key or error code are logged, so progress-only updates do not
            // flood the engine log.
            if (value.Phase == mirrored.phase && value.MessageKey == mirrored.key && error == mirrored.error)
                return;
            mirrored = (value.Phase, value.MessageKey, error);
        }
        // A logging failure is ignored, so a publish never fails because of the log.
        try
        {
            engine.Log(LogLevel.Standard,
                $"DallaRen BA: phase={value.Phase} key={value.MessageKey} code={(error.Length > 0 ? error : "-")} progress={value.Progress?.ToString(CultureInfo.InvariantCulture) ?? "-"}");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs before Run. Any rejected option becomes startupError instead of throwing; Detect then
    /// fails with installerInvalidOptions, and the online path passes the error to its controller.
    /// </summary>
    protected override void OnCreate(CreateEventArgs args)
    {
        base.OnCreate(args);
        command = args.Command;
        interactive = command.Display == Display.Full;
        PackageRevision = engine.GetVariableVersion("WixBundleVersion");
        LogPath = engine.GetVariableString("WixBundleLog");
        try
        {
            // Only the Help, Install, Uninstall, Modify and Repair launch actions are accepted.
            if (command.Action is not (LaunchAction.Help or LaunchAction.Install or LaunchAction.Uninstall or LaunchAction.Modify or LaunchAction.Repair))
            {
                throw new ArgumentException("installerInvalidOptions");
            }
            // The 64-bit registry view reads the native machine keys whatever the process's own
            // bitness.
            using var registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var existing = registry.OpenSubKey(@"Software\DallaRen\Installer");
            installedVersion = null;
            // Any client registry key counts as an installed client; its values supply the default
            // folder, shortcut and language.
            installedClient = existing is not null;
            string installFolder = existing?.GetValue("InstallFolder") as string ?? InstallerPolicy.DefaultInstallFolder();
            bool desktopShortcut = Convert.ToInt32(existing?.GetValue("DesktopShortcut") ?? 0, CultureInfo.InvariantCulture) != 0;
            bool clientSelected = existing is not null;
            using var device = registry.OpenSubKey(@"Software\DallaRen\DeviceService");
            var registration = InstallationCatalog.Registration(device);
            bool deviceSelected = registration is not null;
            string deviceMode = registration is null ? "session" : registration.GetValue("RuntimeMode") as string ?? "service";
            installedDevice = deviceSelected;
            using var maintenance = registry.OpenSubKey(@"Software\DallaRen\Maintenance");
            // On a machine with no client, device or maintenance registration, the client is
            // selected by default.
            if (!installedClient && registration is null && InstallationCatalog.Registration(maintenance) is null)
                clientSelected = true;
            string language = existing?.GetValue("Language") as string ??
                InstallerPolicy.NormalizeLanguage(CultureInfo.CurrentUICulture.Name);
            var parsed = command.ParseCommandLine();
            setupOptions = SetupLaunchOptions.Parse(parsed.UnknownCommandLineArgs);
            var setupReadyToken = setupOptions.ReadyToken;
            // A ready token from the setup arguments makes this run report its progress to the
            // process that launched it.
            if (setupReadyToken is not null) setupProgress = new SetupProgressSender(setupReadyToken);
            // Setup arguments are set aside first; any other unknown argument rejects the whole
            // command line.
            if (InstallerPolicy.HasUnknownArguments(parsed.UnknownCommandLineArgs.Where(a => !SetupLaunchOptions.IsSetupArgument(a)))) throw new ArgumentException("installerInvalidOptions");
            foreach (var pair in parsed.Variables)
            {
                switch (pair.Key)
                {
                    case "InstallFolder":
                        // A selection replan must not move install folder out from under
                        // the box the user was reviewing
                        if (!installedClient) installFolder = pair.Value;
                        break;
                    case "DesktopShortcut":
                        // As with the folder, the shortcut choice of an installed client cannot be
                        // changed. A value other than 0 or 1 is rejected even when it would have
                        // been ignored? No: only when the client is not installed is the value
                        // checked and used.
                        if (!installedClient)
                        {
                            if (pair.Value is not ("0" or "1"))
                                throw new ArgumentException("installerInvalidOptions");
                            desktopShortcut = pair.Value == "1";
                        }
                        break;
                    // Language and runtime mode are taken as given here and go through Normalize
                    // and Validate below.
                    case "Language": language = pair.Value; break;
                    case "DeviceRuntimeMode": deviceMode = pair.Value; break;
                    case "ClientSelected": clientSelected = pair.Value switch { "1" => true, "0" => false, _ => throw new ArgumentException("installerInvalidOptions") }; break;
                    case "DeviceSelected": deviceSelected = pair.Value switch { "1" => true, "0" => false, _ => throw new ArgumentException("installerInvalidOptions") }; break;
                    case "RemoveModules":
                        removeModules = pair.Value switch
                        {
                            "1" => true,
                            "0" => false,
                            _ => throw new ArgumentException("installerInvalidOptions")
                        };
                        break;
                    case "ModifyModules":
                        modifyModules = pair.Value switch
                        {
                            "1" => true,
                            "0" => false,
                            _ => throw new ArgumentException("installerInvalidOptions")
                        };
                        break;
                    case "ApplySelection":
                        applySelection = pair.Value switch
                        {
                            "1" => true,
                            "0" => false,
                            _ => throw new ArgumentException("installerInvalidOptions")
                        };
                        break;
                    // Any variable not listed is rejected.
                    default: throw new ArgumentException("installerInvalidOptions");
                }
            }
            // Built only after every argument has passed, so a rejected command line is journaled
            // with no arguments.
            journalArguments = parsed.UnknownCommandLineArgs
                .Concat(parsed.Variables.Select(pair => pair.Key + "=" + pair.Value))
                .ToArray();
            // Removing and modifying modules at the same launch is contradictory and is rejected.
            if (removeModules && modifyModules)
                throw new ArgumentException("installerInvalidOptions");
            Options = NativeSelectionPolicy.Normalize(new InstallOptions(
                installFolder, desktopShortcut, language, clientSelected, deviceSelected, deviceMode));
            InstallerPolicy.Validate(Options);
            var installOnly = ReleaseVersion.DeliveryType() == "maintenance-only";
            // A maintenance-only delivery cannot select the client or device or change modules, so
            // any such flag set to 1 is rejected. Both selections are then forced off, and a setup
            // context is assumed.
            if (installOnly && parsed.Variables.Any(pair =>
                    pair.Key is "ClientSelected" or "DeviceSelected" or "ModifyModules" or "RemoveModules" &&
                    pair.Value == "1"))
                throw new ArgumentException("installerInvalidOptions");
            if (installOnly)
                Options = Options with { Client = false, DeviceService = false };
            if (installOnly && !setupOptions.HasContext)
                setupOptions = setupOptions with { HasContext = true };
            var setupAction = command.Action is LaunchAction.Install or LaunchAction.Modify;
            // The && binds first. A maintenance-only Install or Modify is always a preparation;
            // for example, a maintenance-only Repair is not forced, and PreparationPolicy decides
            // from the display mode, the action, the selection variables and HasStartupAction.
            IsPreparation = installOnly && setupAction ||
                PreparationPolicy.UsePreparation(interactive, setupAction,
                    parsed.Variables.Any(pair => pair.Key is "ClientSelected" or "DeviceSelected" or "InstallFolder" or "DesktopShortcut" or "DeviceRuntimeMode"),
                    HasStartupAction);
            // Resume and UpdatedTo arguments are valid only in a maintenance-only preparation.
            // They make the preparation apply right after detection instead of waiting for the
            // user.
            if (setupOptions.ResumeId is not null || setupOptions.UpdatedTo is not null)
            {
                if (!installOnly || !IsPreparation) throw new ArgumentException("installerInvalidOptions");
                preparationApplyRequested = true;
            }
        }
        catch (Exception ex)
        {
            startupError = ex.Message;
            engine.Log(LogLevel.Error, $"Installer options rejected: {ex}");
        }
        // The journal classifies by argument presence only, so it runs after the options
        // harvest that authorizes some of those arguments and never throws.
        DiagnosticSession.Start(
            DeliveryType == "online-bootstrap" || IsPreparation ? "setup" :
                interactive ? "native-bundle" : "native-child",
            journalArguments,
            setupOptions.Channel,
            "");
        // The message is journaled as the error code only when DiagnosticCode.IsCode accepts it;
        // any other exception text is reported as INVALID_OPTIONS.
        if (startupError is not null)
        {
            DiagnosticJournal.Write(new UiFeedbackEvent(
                "error",
                "installerInvalidOptions",
                "",
                DiagnosticCode.IsCode(startupError) ? startupError : "INVALID_OPTIONS",
                "startup",
                interactive));
        }
    }

    protected override void Run()
    {
        try
        {
            // The online bootstrap hands everything to OnlinePreparationController, and none of
            // this class's detect and plan path runs.
            if (DeliveryType == "online-bootstrap")
            {
                if (command.Action == LaunchAction.Help)
                {
                    engine.CloseSplashScreen();
                    engine.Quit(0);
                    return;
                }
                var parsed = command.ParseCommandLine();
                var onlineStartupError = startupError;
                // Online setup accepts only Install or Modify and no variable other than Language.
                // Anything else becomes the error handed to the controller, not an immediate quit.
                if (command.Action is not (LaunchAction.Install or LaunchAction.Modify) ||
                    parsed.Variables.Any(pair => pair.Key != "Language"))
                    onlineStartupError = "installerInvalidOptions";
                // Either of these arguments counts as an explicit channel or source request, which
                // UpdateChannelPolicy weighs against the remembered channel.
                var updateChannelRequested = parsed.UnknownCommandLineArgs.Any(a =>
                    a.StartsWith("--setup-channel=", StringComparison.Ordinal) ||
                    a.StartsWith("--setup-offline-directory=", StringComparison.Ordinal));
                var rememberedChannel = SetupSourcePreferences.RememberedChannel(
                    SetupSourcePreferences.DefaultPath,
                    InstallationCatalog.AnyInstalled(InstallationCatalog.Read()));
                var setup = UpdateChannelPolicy.SetupInitial(
                    setupOptions,
                    updateChannelRequested,
                    rememberedChannel);
                try
                {
                    // Launcher copies Setup beside the installer before launching it;
                    // WiX's persisted original source can remain the browser download.
                    string? source = engine.GetVariableString("WixBundleSourceProcessPath");
                    if (string.IsNullOrWhiteSpace(source))
                        source = engine.GetVariableString("WixBundleOriginalSource");
                    setup = setup with
                    {
                        OfflineDirectory = SetupSourcePolicy.DiscoverOfflineDirectory(
                            source, setupOptions.OfflineDirectory)
                    };
                }
                catch (Exception ex)
                {
                    onlineStartupError = ex.Message;
                }
                if (interactive)
                {
                    // One instance of the UI per user. A second launch asks the first
                    // window to come forward and quits before any window work.
                    setupInstance = SetupInstanceGate.Enter(
                        @"Local\DallaRen.Setup.Window",
                        @"Local\DallaRen.Setup.Activate");
                    // A second interactive launch never opens a window. It quits with 0 after
                    // signalling the first instance, whether or not the signal arrived.
                    if (!setupInstance.IsFirst)
                    {
                        // Foreground permission travels with the second process, which is
                        // about to quit: grant the running window first, then signal it.
                        AllowSetForegroundWindow(-1);
                        var signalled = setupInstance.SignalFirst();
                        DiagnosticJournal.Write(new UiActionEvent(
                            "setup-second-launch", "setup",
                            UiActionResult.Deferred));
                        engine.Log(LogLevel.Standard,
                            $"DallaRen Setup is already open: the first window was asked to come forward ({(signalled ? "signalled" : "not reachable")}).");
                        engine.CloseSplashScreen();
                        engine.Quit(0);
                        return;
                    }
                }
                // Only --setup-channel= counts as an explicit channel for the controller, while
                // the initial setup also counted an offline directory argument.
                var controller = new OnlinePreparationController(
                    Options, setup,
                    parsed.UnknownCommandLineArgs.Any(a => a.StartsWith("--setup-channel=", StringComparison.Ordinal)),
                    onlineStartupError, LogPath, () => engine.CloseSplashScreen(),
                    code => engine.Quit(code), line => engine.Log(LogLevel.Standard, line),
                    setupInstance: setupInstance);
                if (interactive)
                {
                    runUi(controller);
                }
                else
                {
                    // A silent online run blocks here until the controller finishes, then quits
                    // with the exit code of its final snapshot.
                    controller.RunSilent().GetAwaiter().GetResult();
                    engine.Quit(controller.Snapshot.ExitCode);
                }
            }
            else if (interactive)
            {
                runUi(this);
            }
            else
            {
                // The hidden window supplies the handle the engine calls need. Detect starts the
                // engine and silent.Run pumps messages until OnShutdown ends that thread.
                using var silent = new SilentWindow();
                window = silent.Handle;
                silentThread = silent.ThreadId;
                Detect();
                silent.Run();
            }
        }
        catch (Exception ex)
        {
            engine.Log(LogLevel.Error, $"Bootstrapper startup failed: {ex}");
            // Any startup exception quits with 1603, the code this class also uses for an
            // unconfirmed native result.
            engine.Quit(1603);
        }
    }

    protected override void OnShutdown(ShutdownEventArgs args)
    {
        // Releases the single-instance gate, closes the diagnostic session with the final exit
        // code, flushes the progress sender, stops the silent message loop and tells the UI to
        // close.
        setupInstance?.Dispose();
        DiagnosticSession.End(Snapshot.ExitCode);
        setupProgress?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        SilentWindow.Quit(silentThread);
        CloseRequested?.Invoke();
        base.OnShutdown(args);
    }

    public void AttachWindow(nint handle)
    {
        // Engine calls made after this use the UI window's handle instead of the silent one.
        window = handle;
        engine.CloseSplashScreen();
    }

    public void Detect()
    {
        // Each pass starts fresh, since DetectPackageComplete refills the package set and a stale
        // cancel would end the new detection.
        cancel = false;
        installedPackages.Clear();
        if (command.Action == LaunchAction.Help)
        {
            Publish(new InstallSnapshot(InstallPhase.Completed, "installerHelp", Operation: InstallOperation.Uninstall));
            if (!interactive) engine.Quit(0);
            return;
        }
        // A command-line operation gets a review before detection, so DetectComplete keeps it
        // rather than choosing one of its own.
        if (!IsPreparation && workflow.Review is null && ExplicitStartupOperation is { } startup)
            workflow.BeginReview(new NativeReviewRequest(startup, Options, "", ""));
        detectionStamp = workflow.Stamp;
        if (startupError is not null)
        {
            Fail(unchecked((int)0x80070057), "installerInvalidOptions", detectionStamp);
            return;
        }
        Publish(new InstallSnapshot(InstallPhase.Detecting, "installerDetecting"), detectionStamp);
        engine.Detect(window);
    }

    public void DetectForReview()
    {
        BeginReview(new NativeReviewRequest(Snapshot.Operation, Options, "", ""));
    }

    /// <summary>Starts the UI review as an atomic workflow attempt; report only an accepted result.</summary>
    public NativeCommandResult BeginReview(NativeReviewRequest request)
    {
        // Refused while an attempt runs or during a preparation. The review's options become
        // current only once the session accepts it, and detection then reruns against them.
        if (IsPreparation || started) return NativeCommandResult.Busy;
        var result = workflow.BeginReview(request);
        if (result != NativeCommandResult.Accepted) return result;
        Options = request.Options;
        Detect();
        return result;
    }

    /// <summary>Edits a review without mutating the attempt that a worker may have consumed.</summary>
    public NativeCommandResult UpdateReview(InstallOptions options)
    {
        options = NativeSelectionPolicy.Normalize(options);
        InstallerPolicy.Validate(options);
        // For an installed client, the folder and shortcut stay as installed whatever the UI sent.
        options = installedClient
            ? options with { InstallFolder = Options.InstallFolder, DesktopShortcut = Options.DesktopShortcut }
            : options;
        var result = workflow.UpdateReview(options);
        if (result == NativeCommandResult.Accepted) Options = options;
        return result;
    }

    public NativeCommandResult RetryReview()
    {
        if (started) return NativeCommandResult.Busy;
        // Counts as settled only when the last run ended Unconfirmed with
        // PREPARATION_STATE_UNCONFIRMED and the coordinator reports the preparation settled. The
        // session uses that to decide whether a retry is allowed.
        bool preparationSettled = Snapshot.Phase == InstallPhase.Unconfirmed &&
            Snapshot.ErrorCode == "PREPARATION_STATE_UNCONFIRMED" &&
            CoordinatorClient.IsPreparationSettled(
                Path.Combine(AppContext.BaseDirectory, "dallaren-deploy.exe"));
        var result = workflow.RetryReview(preparationSettled);
        if (result == NativeCommandResult.Accepted) Detect();
        return result;
    }

    public NativeCommandResult SubmitReview(NativeWorkflowStamp expected)
    {
        // A downgrade cannot be submitted unless the operation is Uninstall or RemoveModules,
        // which remove packages instead of replacing them.
        if (IsPreparation || started || Snapshot is { Downgrade: true, Operation: not (InstallOperation.Uninstall or InstallOperation.RemoveModules) })
            return NativeCommandResult.Busy;
        // The atomic workflow check and attempt reservation must be one step.
        // Otherwise Cancel or a second submit can slip between them.
        var result = workflow.BeginAttempt(expected, out var attempt);
        if (result != NativeCommandResult.Accepted) return result;
        Options = attempt.Request.Options;
        StartAttempt(attempt);
        return result;
    }

    public bool HasNativeUpdateSource => interactive && startupError is null;
    public void SetOptions(InstallOptions options)
    {
        options = NativeSelectionPolicy.Normalize(options);
        InstallerPolicy.Validate(options);
        // Changes are dropped while busy. With an active native review they go through
        // UpdateReview, whose result is not reported here.
        if (InstallerPolicy.IsBusy(Snapshot.Phase)) return;
        if (!IsPreparation && workflow.Review is not null)
        {
            UpdateReview(options);
            return;
        }
        Options = installedClient
            ? options with { InstallFolder = Options.InstallFolder, DesktopShortcut = Options.DesktopShortcut }
            : options;
    }

    public void Start(InstallOperation operation)
    {
        if (IsPreparation)
        {
            StartPreparation();
            return;
        }
        // Without a review, one is begun and Ready is published under its stamp. The submit below
        // uses the current stamp, so it matches unless the session has moved on.
        if (workflow.Review is null)
        {
            if (workflow.BeginReview(new NativeReviewRequest(operation, Options, "", "")) != NativeCommandResult.Accepted)
                return;
            Publish(new InstallSnapshot(InstallPhase.Ready, "installerReady", Operation: operation),
                workflow.Stamp);
        }
        SubmitReview(workflow.Stamp);
    }

    /// <summary>
    /// Flags change under sync so a concurrent Cancel or snapshot read sees a consistent attempt.
    /// The module flags are reset to match the operation, so HasStartupAction and
    /// ExplicitStartupOperation describe this attempt.
    /// </summary>
    private void StartAttempt(NativeReview attempt)
    {
        var operation = attempt.Request.Operation;
        lock (sync)
        {
            started = true;
            cancel = false;
            failureMessage = null;
            removeModules = operation == InstallOperation.RemoveModules;
            modifyModules = operation == InstallOperation.Modify;
            executionStamp = attempt.Stamp;
            attemptStarted = DateTimeOffset.Now;
        }
        // StartCore runs on the thread pool; setting the flow's stamp first credits all its
        // publishes to this attempt.
        Task.Run(() =>
        {
            publication.Value = attempt.Stamp;
            StartCore(operation);
        });
    }

    private void StartCore(InstallOperation operation)
    {
        try
        {
            InstallerPolicy.Validate(Options);
            var installation = InstallationCatalog.Read();
            // Cancel is checked between each slow step, so a cancel before Plan ends the attempt
            // without touching the engine.
            if (cancel)
            {
                Finish(unchecked((int)0x80070642), restart: false);
                return;
            }
            if (installation.ErrorCode.Length != 0) throw new InvalidOperationException(installation.ErrorCode);
            launchedFrom = installation;
            var review = workflow.Review;
            // A non-empty reviewed identity that no longer matches the fresh catalog read means
            // the machine changed after the review; the catch turns this into a failure.
            if (review?.Request.InstallationIdentity is { Length: > 0 } reviewed &&
                reviewed != NativeWorkflowSession.InstallationIdentity(installation))
            {
                throw new InvalidDataException("NATIVE_STATE_CHANGED");
            }
            installedClient = installation.Client.Installed;
            installedDevice = installation.DeviceService.Installed;
            // A Modify whose only change is the device runtime mode skips the engine and goes
            // straight to completion, which reconfigures the mode. Any other attempt without
            // changes returns to Ready, or quits with 0 when silent.
            if (!NativeSelectionPolicy.HasChanges(operation, Options, installedClient, installedDevice))
            {
                if (operation == InstallOperation.Modify &&
                    Options.DeviceService &&
                    installation.DeviceService.Installed &&
                    installation.DeviceService.RuntimeMode != Options.DeviceRuntimeMode)
                {
                    _ = CompleteNativeWorkflow(executionStamp, operation, Options);
                    return;
                }
                started = false;
                Publish(Snapshot with { Phase = InstallPhase.Ready, MessageKey = "installerHomeNoChanges", Progress = null });
                if (!interactive) engine.Quit(0);
                return;
            }
            var running = NativeProcessGuard.Find(Options.InstallFolder);
            if (cancel)
            {
                Finish(unchecked((int)0x80070642), restart: false);
                return;
            }
            // A running client in the install folder blocks the attempt. Interactive runs show
            // Blocked, and may offer to request an exit; silent runs fail.
            if (running is not null)
            {
                started = false;
                if (!interactive) Fail(unchecked((int)0x80070643), "installerRunning");
                else Publish(Snapshot with
                {
                    Phase = InstallPhase.Blocked, MessageKey = "installerRunning",
                    CanRequestExit = running.CanRequestExit,
                    Detail = $"PID {running.Pid}, session {running.Session}"
                });
                return;
            }
            // The device preflight is skipped for removals, since it only guards installing or
            // keeping the device service.
            if (Options.DeviceService && !NativeRemovalSource.IsRemoval(operation, Options) &&
                NativeProcessGuard.DevicePreflight() is { } blocker && blocker.Blocks)
            {
                started = false;
                if (!interactive) Fail(unchecked((int)0x80070643), DeviceServicePreflight.TitleKey(blocker.Code), code: blocker.Code);
                else Publish(Snapshot with
                {
                    Phase = InstallPhase.Blocked, MessageKey = DeviceServicePreflight.TitleKey(blocker.Code),
                    ErrorCode = blocker.Code, CanRequestExit = false,
                    Detail = blocker.Code + "\n" + blocker.Detail
                });
                return;
            }
            if (cancel)
            {
                Finish(unchecked((int)0x80070642), restart: false);
                return;
            }
            // Hands the chosen folder, shortcut and language to the bundle's packages as engine
            // variables before planning.
            engine.SetVariableString("InstallFolder", Options.InstallFolder, false);
            engine.SetVariableNumeric("DesktopShortcut", Options.DesktopShortcut ? 1 : 0);
            engine.SetVariableString("Language", Options.Language, false);
            // Cleared before planning because PlannedPackage sets them afresh for this plan.
            maintenanceRetained = maintenanceRemovalPlanned = false;
            Publish(Snapshot with { Phase = InstallPhase.Preparing, MessageKey = "installerPreparing", Detail = null, CanRequestExit = false });
            // Modify, RemoveModules and Install all plan Install; PlanPackageBegin sets each
            // package's request to reach the selection.
            engine.Plan(operation switch
            {
                InstallOperation.Repair => LaunchAction.Repair,
                InstallOperation.Uninstall => LaunchAction.Uninstall,
                _ => LaunchAction.Install
            }, BundleScope.PerMachine);
        }
        catch (Exception ex)
        {
            engine.Log(LogLevel.Error, ex.ToString());
            started = false;
            Fail(unchecked((int)0x80070057), "installerFailed");
        }
    }

    /// <summary>
    /// Applies an uninstall after the related maintenance process has left, announcing
    /// the wait while the tool still runs.
    /// </summary>
    private async Task ApplyAfterMaintenanceExits()
    {
        try
        {
            // An empty folder skips the wait. The loop polls every 250 ms for up to
            // MaintenanceExitWait, then applies even if the tool is still running.
            var folder = Path.GetDirectoryName(InstallationCatalog.Read().Maintenance.Path) ?? "";
            var stopwatch = Stopwatch.StartNew();
            while (folder.Length > 0 && !cancel && stopwatch.Elapsed < MaintenanceExitWait &&
                await Task.Run(() => MaintenanceProcessGuard.Running(folder)))
            {
                if (Snapshot.MessageKey != "installerNativeWaitingForTool")
                {
                    Publish(Snapshot with { MessageKey = "installerNativeWaitingForTool" });
                }
                await Task.Delay(250);
            }
            // A cancel during the wait ends the run through Finish before anything is applied.
            if (cancel)
            {
                Finish(unchecked((int)0x80070642), restart: false);
            }
            else
            {
                Publish(Snapshot with { MessageKey = "installerNativeUninstalling" });
                HoldPower();
                engine.Apply(window);
            }
        }
        catch (Exception ex)
        {
            engine.Log(LogLevel.Error, ex.ToString());
            Fail(ex.HResult, "installerFailed");
        }
    }

    /// <summary>
    /// Applies a preparation once the maintenance tool it replaces has exited; a tool
    /// that keeps running past the wait fails the preparation.
    /// </summary>
    private async Task ApplyAfterToolExits()
    {
        try
        {
            // Unlike the native helper, the tool is checked once before the loop, and a tool still
            // running after the wait fails the preparation instead of applying.
            var toolPath = await Task.Run(() => InstallationCatalog.Read().Maintenance.Path);
            var folder = Path.GetDirectoryName(toolPath) ?? "";
            async Task<bool> ToolRunning() =>
                folder.Length > 0 && await Task.Run(() => MaintenanceProcessGuard.Running(folder));
            var toolRunning = await ToolRunning();
            var stopwatch = Stopwatch.StartNew();
            while (PreparationPolicy.RequiresToolExit(PreparationIntent, toolRunning) &&
                !cancel && stopwatch.Elapsed < MaintenanceExitWait)
            {
                if (Snapshot.MessageKey != "installerNativeWaitingForTool")
                {
                    Publish(Snapshot with { Phase = InstallPhase.Preparing, MessageKey = "installerNativeWaitingForTool", Progress = null });
                }
                await Task.Delay(250);
                toolRunning = await ToolRunning();
            }
            if (cancel)
            {
                Finish(unchecked((int)0x80070642), restart: false);
                return;
            }
            if (PreparationPolicy.RequiresToolExit(PreparationIntent, toolRunning))
            {
                engine.Log(LogLevel.Error, "The maintenance tool is still running; the preparation was not applied.");
                Fail(unchecked((int)0x800700AA), "installerSetupToolRunning", code: "SETUP_TOOL_RUNNING");
                return;
            }
            Publish(Snapshot with { Phase = InstallPhase.Applying, MessageKey = "installerSetupPreparing", Progress = null });
            HoldPower();
            engine.Apply(window);
        }
        catch (Exception ex)
        {
            engine.Log(LogLevel.Error, ex.ToString());
            Fail(ex.HResult, "installerFailed");
        }
    }

    /// <summary>
    /// Holds off sleep/shutdown while Windows Installer works on Program Files.
    /// Idempotent within one bundle run.
    /// </summary>
    private void HoldPower()
    {
        // The first call takes the hold and later calls keep it until ReleasePower.
        applyPower ??= SystemPower.Hold("DallaRen is installing Windows components");
    }

    /// <summary>Releases the shutdown-blocker hold after a transaction stops.</summary>
    private void ReleasePower()
    {
        // The exchange hands the hold to exactly one caller, so Fail and Finish together dispose
        // it only once.
        Interlocked.Exchange(ref applyPower, null)?.Dispose();
    }

    /// <summary>
    /// Also clears started, so a new attempt can begin. The exit code comes from InstallerPolicy,
    /// taking the cancel flag into account, and Detail shows the status as eight hex digits.
    /// </summary>
    private void Fail(int status, string key, NativeWorkflowStamp? stamp = null, string? code = null)
    {
        ReleasePower();
        started = false;
        Publish(Snapshot with
        {
            Phase = InstallPhase.Failed,
            MessageKey = key,
            ExitCode = InstallerPolicy.ExitCode(status, cancel, false),
            Detail = $"0x{status:X8}",
            ErrorCode = code ?? Snapshot.ErrorCode
        }, stamp);
        // Silent runs end here; interactive runs stay on the failure screen.
        if (!interactive) engine.Quit(Snapshot.ExitCode);
    }

    private void Finish(int status, bool restart)
    {
        ReleasePower();
        if (IsPreparation)
        {
            started = false;
        }
        // For example, a negative status with no cancel and failureMessage set to installerRunning
        // becomes Failed, and an exit code of 1602, the cancel code, is raised to 1603 because the
        // run failed rather than being cancelled.
        var action = InstallerPolicy.Completion(status, cancel, restart);
        var code = InstallerPolicy.ExitCode(status, cancel, restart);
        if (status < 0 && !cancel && failureMessage is not null)
        {
            action = InstallPhase.Failed;
            if (code == 1602) code = 1603;
        }
        // A preparation that PreparationFlow says should hand off skips the final snapshot and
        // opens the maintenance tool instead.
        if (PreparationFlow.HandoffAfterApply(IsPreparation, action))
        {
            OpenMaintenance();
            return;
        }
        // Native success is not reported yet. The installation is read back first, and started
        // stays set until the completion publishes a terminal phase.
        if (!IsPreparation && action == InstallPhase.Completed)
        {
            // A removal reads back against client and device deselected, as the maintenance tool's does.
            CompleteNativeWorkflow(executionStamp, Snapshot.Operation,
                Snapshot.Operation is InstallOperation.Uninstall or InstallOperation.RemoveModules
                    ? Options with { Client = false, DeviceService = false } : Options);
            return;
        }
        started = false;
        var final = Snapshot with
        {
            Phase = action,
            ExitCode = code,
            Progress = status < 0 ? Snapshot.Progress : 100,
            MessageKey = action switch
            {
                InstallPhase.Completed => "installerCompleted",
                InstallPhase.Cancelled => "installerCancelled",
                InstallPhase.RestartRequired => IsPreparation ? "installerSetupRestartRequired" : "installerRestartRequired",
                _ => failureMessage ?? "installerFailed"
            }
        };
        Publish(final);
        if (!interactive)
        {
            // A silent preparation that completed still hands off to the tool; it does not quit
            // with the exit code.
            if (IsPreparation && action == InstallPhase.Completed)
            {
                OpenMaintenance();
                return;
            }
            engine.Quit(Snapshot.ExitCode);
        }
    }

    /// <summary>
    /// Reads back the installation before reporting native success.
    /// </summary>
    private async Task CompleteNativeWorkflow(
        NativeWorkflowStamp stamp, InstallOperation operation, InstallOptions options)
    {
        // Publishes made during completion, including those from the callbacks below, are credited
        // to this attempt's stamp.
        publication.Value = stamp;
        try
        {
            await NativeWorkflowCompletion.Complete(
                operation,
                DeliveryType,
                options,
                () =>
                {
                    var installation = InstallationCatalog.Read();
                    // When the policy says the maintenance tool should remain, its health from
                    // MaintenanceHealthReader is merged into the readback.
                    installation = NativeCompletionPolicy.RequiresRetainedMaintenance(operation, options)
                        ? NativeCompletionPolicy.WithRetainedMaintenanceHealth(
                            operation, options, installation,
                            MaintenanceHealthReader.Read().Healthy)
                        : installation;
                    DiagnosticJournal.Write(
                        NativeReadbackEvent.Of(installation, null),
                        stamp.ProgressId);
                    return installation;
                },
                (_, report) => NativeCompletionServices.Configure(options, report, false, null, null),
                update =>
                {
                    // Only a terminal phase frees the controller for a new attempt.
                    if (NativeWorkflowSession.IsTerminal(update.Phase)) started = false;
                    Publish(update, stamp);
                },
                interactive,
                operation == InstallOperation.Uninstall && maintenanceRetained,
                null,
                interactive
                    ? async () => (await NativeFailureProbe.RunAsync(
                        stamp.ProgressId, attemptStarted, DateTimeOffset.Now))?.Line
                    : null,
                launchedFrom);
        }
        catch (Exception ex)
        {
            // A failing completion reports the result as unconfirmed with exit 1603, instead of
            // success or a plain failure.
            started = false;
            engine.Log(LogLevel.Error, ex.ToString());
            Publish(new InstallSnapshot(
                InstallPhase.Failed,
                "installerNativeResultUnconfirmed",
                ExitCode: 1603,
                Operation: operation,
                ErrorCode: "NATIVE_READBACK_MISMATCH"), stamp);
        }
        if (!interactive) engine.Quit(Snapshot.ExitCode);
    }

    public async Task RequestExitAndContinue()
    {
        // Only one exit request runs at a time, and only from the Blocked screen.
        if (exitWait is not null || Snapshot.Phase != InstallPhase.Blocked) return;
        var stamp = workflow.Stamp;
        publication.Value = stamp;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        exitWait = timeout;
        try
        {
            // Asks the running client to exit through its named shutdown event. A false result
            // means no request could be made, and the exit offer is withdrawn.
            var requested = await Task.Run(() => NativeProcessGuard.RequestExit(
                Options.InstallFolder, @"Local\DallaRenClientShutdownEvent"))
                .ConfigureAwait(true);
            if (!requested)
            {
                Publish(Snapshot with
                {
                    MessageKey = "installerExitUnavailable",
                    CanRequestExit = false
                });
                return;
            }
            Publish(Snapshot with
            {
                MessageKey = "installerWaitingForExit",
                CanRequestExit = false
            });
            try
            {
                // Polls every 250 ms. When the timeout expires, Task.Delay throws and the catch
                // reports the timeout.
                while (await Task.Run(() => NativeProcessGuard.Find(Options.InstallFolder))
                    .ConfigureAwait(true) is not null)
                {
                    await Task.Delay(250, timeout.Token).ConfigureAwait(true);
                }
                // The attempt is retried only if nothing cancelled it and no newer stamp has
                // replaced this one while waiting.
                if (!cancel && workflow.IsCurrent(stamp))
                    RetryAfterExit();
            }
            catch (OperationCanceledException)
            {
                var timedOut = Snapshot with
                {
                    MessageKey = "installerExitTimeout"
                };
                var running = await Task.Run(() => NativeProcessGuard.Find(Options.InstallFolder))
                    .ConfigureAwait(true);
                // After a timeout the exit offer is shown again only if a client still runs and
                // can be asked.
                Publish(timedOut with { CanRequestExit = running?.CanRequestExit ?? false });
            }
        }
        finally
        {
            exitWait = null;
        }
    }

    public void RetryAfterExit()
    {
        // Starts a new attempt only when the session accepts continuing after the exit.
        if (workflow.ContinueAfterExit(out var attempt) == NativeCommandResult.Accepted)
            StartAttempt(attempt);
    }

    public async Task<NativeCommandResult> ConfigureDeviceMode(
        bool recover, string? configPath, string? stateDirectory)
    {
        // Uses started as the busy flag for the mode change, and the finally clears it even when
        // the workflow throws.
        if (started || InstallerPolicy.IsBusy(Snapshot.Phase)) return NativeCommandResult.Busy;
        started = true;
        try
        {
            return await NativeModeWorkflow.Run(workflow, Options, recover,
                InstallationCatalog.Read,
                report => NativeCompletionServices.Configure(Options, report, recover, configPath, stateDirectory));
        }
        finally { started = false; }
    }

    /// <summary>Starts the companion's own service while retaining one native workflow attempt.</summary>
    public async Task<NativeCommandResult> StartDeviceService()
    {
        // Same guard as the mode change, and also refused during a preparation.
        if (IsPreparation || started || InstallerPolicy.IsBusy(Snapshot.Phase)) return NativeCommandResult.Busy;
        started = true;
        try
        {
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
            started = false;
        }
    }

    public void Cancel()
    {
        if (!CanCancel) return;
        cancel = true;
        // When idle, cancel quits at once with 1602 and stops any exit wait. A busy native run
        // shows Cancelling, and the engine callbacks pick up the flag through e.Cancel. A busy
        // preparation only sets the flag.
        if (!InstallerPolicy.IsBusy(Snapshot.Phase))
        {
            exitWait?.Cancel();
            engine.Quit(1602);
        }
        else if (!IsPreparation)
        {
            Publish(Snapshot with
            {
                Phase = InstallPhase.Cancelling,
                MessageKey = "installerNativeCancelling",
                Progress = null,
                CanRequestExit = false
            }, workflow.Stamp);
        }
    }

    public void Quit()
    {
        // Ignored while busy; otherwise the engine quits with the last snapshot's exit code.
        if (!InstallerPolicy.IsBusy(Snapshot.Phase)) engine.Quit(Snapshot.ExitCode);
    }

    public void LaunchApp()
    {
        // The client launches only from Ready, Completed or RestartRequired, and never after an
        // uninstall.
        if (Snapshot.Phase is not (InstallPhase.Ready or InstallPhase.Completed or InstallPhase.RestartRequired) ||
            Snapshot.Operation == InstallOperation.Uninstall) return;
        try
        {
            AppLauncher.Start(Path.Combine(Options.InstallFolder, "dallaren_client.exe"));
            Publish(Snapshot with { ErrorCode = null }, workflow.Stamp);
        }
        catch (Exception ex)
        {
            engine.Log(LogLevel.Error, ex.ToString());
            // The failure is logged in full, while the snapshot gets only the key, code and detail
            // that ApplicationControl derives from it.
            var (key, code, safeDetail) = ApplicationControl.LaunchFailure(ex);
            Publish(Snapshot with { MessageKey = key, ErrorCode = code, Detail = safeDetail ?? Snapshot.Detail }, workflow.Stamp);
        }
    }

    private void ReportProgress(int percent, string key)
    {
        // Engine percentages are clamped, so 105 shows as 100 and -3 as 0. Stale telemetry is
        // cleared.
        Publish(Snapshot with { Progress = Math.Clamp(percent, 0, 100), MessageKey = key, Telemetry = null });
    }

    private void Publish(InstallSnapshot value, NativeWorkflowStamp? stamp = null)
    {
        // With an active native review, the session decides whether a publish belongs to the
        // current attempt. The stamp comes from the argument, then the flow, then the execution
        // stamp, and a rejected snapshot is neither stored nor logged.
        if (!IsPreparation && workflow.Review is not null)
        {
            // Telemetry carried over by a with-expression belongs to the old message, so it is
            // dropped when only the key changed.
            if (value.MessageKey != Snapshot.MessageKey && ReferenceEquals(value.Telemetry, Snapshot.Telemetry))
                value = value with { Telemetry = null };
            if (workflow.Publish(stamp ?? publication.Value ?? executionStamp, value)) Mirror(value);
            return;
        }
        lock (sync)
        {
            if (value.MessageKey != snapshot.MessageKey && ReferenceEquals(value.Telemetry, snapshot.Telemetry))
                value = value with { Telemetry = null };
            snapshot = value;
            // On the native path the Changed handler reports to the setup sender, so only
            // preparations report here.
            if (IsPreparation) setupProgress?.Report(value);
        }
        Mirror(value);
        // Every snapshot that bypasses the session is also recorded in the preparation journal
        // before listeners hear of it.
        preparationJournal.Phase(value);
        Changed?.Invoke(value);
    }

    /// <summary>
    /// The longest wait for the maintenance tool to exit before applying.
    /// </summary>
    private static readonly TimeSpan MaintenanceExitWait = TimeSpan.FromSeconds(30);

    public bool IsPreparation { get; private set; }
    public PreparationIntent PreparationIntent { get; private set; }
    public bool IsOpeningMaintenance => openingMaintenance;

    /// <summary>
    /// Scopes the package graph to what the preparation may apply: related bundles are
    /// left alone outside an uninstall, and a preparation plans only the maintenance tool.
    /// </summary>
    private void ConfigurePreparation()
    {
        PlanRelatedBundle += (_, e) =>
        {
            // Related bundles are planned only for a native uninstall; otherwise they are left
            // untouched.
            if (IsPreparation || Snapshot.Operation != InstallOperation.Uninstall)
                e.State = RequestState.None;
        };
        PlanRelatedBundleType += (_, e) =>
        {
            if (IsPreparation || Snapshot.Operation != InstallOperation.Uninstall)
                e.Type = RelatedBundlePlanType.None;
        };
        PlanRestoreRelatedBundle += (_, e) =>
        {
            if (IsPreparation || Snapshot.Operation != InstallOperation.Uninstall)
                e.State = RequestState.None;
        };
        PlanForwardCompatibleBundle += (_, e) =>
        {
            if (IsPreparation || Snapshot.Operation != InstallOperation.Uninstall)
                e.IgnoreBundle = true;
        };
        PlanMsiPackage += (_, e) =>
        {
            // A preparation repair of the maintenance MSI reinstalls all of its files regardless
            // of file version.
            if (IsPreparation && e.PackageId == "DallaRenMaintenanceMsi" &&
                PreparationIntent == PreparationIntent.Repair)
                e.FileVersioning = BOOTSTRAPPER_MSI_FILE_VERSIONING.All;
        };
        PlannedPackage += (_, e) =>
        {
            // Any action on another package, forward or rollback, marks the preparation plan as a
            // violation, and PlanComplete fails on it.
            if (IsPreparation && e.PackageId != "DallaRenMaintenanceMsi" &&
                (e.Execute != ActionState.None || e.Rollback != ActionState.None))
                preparationPlanViolation = true;
        };
    }

    /// <summary>
    /// Concludes detection for the maintenance path: it chooses the preparation intent
    /// and either opens the installed tool, plans the preparation, fails or waits.
    /// </summary>
    private void DetectPreparation()
    {
        var health = MaintenanceHealthReader.Read();

        // The intent follows from the bundle's maintenance revision, the tool's measured health
        // and whether detection saw its MSI.
        PreparationIntent = PreparationPolicy.Choose(ReleaseVersion.MaintenanceRevision,
            health, installedPackages.Contains("DallaRenMaintenanceMsi"));
        var openKey = PreparationIntent switch
        {
            PreparationIntent.NewerDamaged => "installerSetupNewerDamaged",
            PreparationIntent.Unavailable => "installerDetectionFailed",
            PreparationIntent.Open => "installerSetupOpening",
            PreparationIntent.Update => "installerSetupUpdateIntro",
            PreparationIntent.Repair => "installerSetupRepairIntro",
            _ => "installerSetupWelcome"
        };
        // Decides the next step from the display mode, the one-shot apply request, the intent and
        // whether a handoff is possible. Silent runs need AppLauncher.CanHandOff.
        var next = PreparationFlow.AfterDetection(interactive, preparationApplyRequested, PreparationIntent,
            interactive || AppLauncher.CanHandOff());
        preparationApplyRequested = false;
        if (next == PreparationNext.Blocked)
        {
            Fail(unchecked((int)0x80070659), "installerSetupNeedsDesktop", code: "SETUP_INTERACTIVE_SESSION_REQUIRED");
        }
        else if (next == PreparationNext.OpenExisting)
        {
            _ = OpenMaintenance();
        }
        else if (next == PreparationNext.Apply)
        {
            PlanPreparation();
        }
        else if (next == PreparationNext.Fail || next == PreparationNext.Informational && !interactive)
        {
            Fail(unchecked((int)0x80004005), openKey);
        }
        else
        {
            // Interactive runs wait on Ready with the intent's message until the user starts.
            var detectedPhase = InstallPhase.Ready;
            Publish(new InstallSnapshot(detectedPhase, openKey, Installed: health.Registered));
        }
    }

    private void StartPreparation()
    {
        // Ignored while a run, a handoff or a busy phase is in progress. The apply request is
        // honoured by the detection it triggers.
        if (started || openingMaintenance || InstallerPolicy.IsBusy(Snapshot.Phase)) return;
        preparationApplyRequested = true;
        Publish(Snapshot with
        {
            Phase = InstallPhase.Detecting, MessageKey = "installerSetupPreparing", Detail = null,
            Progress = null, PreparationStage = PreparationStage.CheckResources
        });
        Detect();
    }

    private void PlanPreparation()
    {
        // Health is read again because the tool may have changed since detection; an intent that
        // no longer applies either opens the tool or fails.
        var verifiedHealth = MaintenanceHealthReader.Read();
        PreparationIntent = PreparationPolicy.Choose(ReleaseVersion.MaintenanceRevision,
                verifiedHealth, installedPackages.Contains("DallaRenMaintenanceMsi"));
        if (!PreparationPolicy.CanApply(PreparationIntent))
        {
            if (PreparationIntent == PreparationIntent.Open) _ = OpenMaintenance();
            else Fail(unchecked((int)0x80004005), "installerSetupFailed");
            return;
        }

        // Resets the per-run preparation flags before planning, since the plan handlers set them
        // afresh.
        started = true;
        cancel = false;
        failureMessage = null;
        preparationPlanViolation = false;
        preparationExecutionStarted = false;
        preparationUpdated = PreparationIntent == PreparationIntent.Update;
        try
        {
            Publish(Snapshot with
            {
                Phase = InstallPhase.Preparing, MessageKey = "installerSetupPreparing",
                Progress = null, Detail = null, PreparationStage = PreparationStage.PrepareTool
            });
            engine.Plan(LaunchAction.Install, BundleScope.PerMachine);
        }
        catch (Exception ex)
        {
            engine.Log(LogLevel.Error, ex.ToString());
            Fail(ex.HResult, "installerSetupFailed");
        }
    }

    /// <summary>
    /// Verifies the installed maintenance tool again and hands off to it; a failed
    /// handoff is reported with the exit code that fits it.
    /// </summary>
    public async Task OpenMaintenance()
    {
        // A second call during a handoff is ignored, and native runs never hand off.
        if (openingMaintenance || !IsPreparation) return;
        openingMaintenance = true;
        try
        {
            Publish(Snapshot with
            {
                Phase = InstallPhase.Applying,
                MessageKey = "installerSetupVerifying",
                Progress = null,
                PreparationStage = PreparationStage.InstallAndOpen
            });
            var health = await Task.Run(MaintenanceHealthReader.Read);
            // Without counting the MSI, the readback must choose Open. Anything else means the
            // installed files or registration failed verification.
            if (PreparationPolicy.Choose(ReleaseVersion.MaintenanceRevision, health, false) != PreparationIntent.Open)
                throw new InvalidOperationException("Installed maintenance files or registration did not pass readback.");
            Publish(Snapshot with { Phase = InstallPhase.Applying, MessageKey = "installerSetupOpening", Progress = null });
            // After an update launched with a setup context, and without resume or UpdatedTo
            // values of its own, the tool is told which revision it was updated to.
            var setup = preparationUpdated && setupOptions is { HasContext: true, ResumeId: null, UpdatedTo: null }
                ? setupOptions with { UpdatedTo = ReleaseVersion.MaintenanceRevision }
                : setupOptions;
            // The second argument is true only without a setup context and with no
            // maintenance-integrity.json beside the tool.
            await Task.Run(() => handoff.Open(health.Executable,
                !setupOptions.HasContext && !File.Exists(Path.Combine(Path.GetDirectoryName(health.Executable)!, "maintenance-integrity.json")),
                setup));
            MaintenanceHandoff.Signal(setupOptions.ReadyToken);
            engine.Quit(0);
        }
        catch (Exception ex)
        {
            engine.Log(LogLevel.Error, $"Maintenance handoff failed: {ex}");
            var expectedRevision = ReleaseVersion.MaintenanceRevision;
            var afterHandoff = await Task.Run(MaintenanceHealthReader.Read);
            // The intent is recomputed from a fresh health read; the exit code depends on the
            // exception and on whether the tool's pending start is still running.
            PreparationIntent = PreparationPolicy.Choose(expectedRevision, afterHandoff, false);
            var failureExit = MaintenanceHandoff.ExitFor(
                ex, handoff.PendingToolRunning);
            Publish(Snapshot with
            {
                Phase = InstallPhase.Failed,
                MessageKey = MaintenanceHandoff.FailureKeyFor(failureExit),
                Detail = ex.Message,
                ExitCode = failureExit
            });
            if (!interactive) engine.Quit(failureExit);
        }
        finally
        {
            // Cleared even after a failure, so the handoff can be tried again.
            openingMaintenance = false;
        }
    }
}

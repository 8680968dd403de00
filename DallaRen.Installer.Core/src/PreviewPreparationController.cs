/*
 * Stands in for the setup preparation flow in preview, driven entirely by preview.Scenario. Detect
 * maps the scenario to one fixed InstallSnapshot. Start, Cancel and ChooseChannel then move that
 * snapshot along a few simple rules. Each change is announced through Changed with the current
 * Snapshot. Counters record how often Start, Cancel, OpenMaintenance and SimulateSecondLaunch were
 * called. Nothing is installed, downloaded or launched.
 */
namespace DallaRen.Installer;

public sealed class PreviewPreparationController(PreviewContext preview) : IPreparationController, IInstallerController
{
    public bool IsPreparation => true;
    public PreparationIntent PreparationIntent => PreparationIntent.Install;
    /// <summary>
    /// Holds a Detecting snapshot until Detect replaces it.
    /// </summary>
    public InstallSnapshot Snapshot { get; private set; } = new(InstallPhase.Detecting, "installerSetupPreparing");
    /// <summary>
    /// A new instance is built on every read. SetOptions discards its argument, so these values
    /// never change.
    /// </summary>
    public InstallOptions Options => new(@"C:\Program Files\DallaRen", false, preview.Language, true, true, "session");

    public string Version => ReleaseVersion.Installer;
    /// <summary>
    /// Only the error-details scenario reports a log path; every other scenario returns null.
    /// </summary>
    public string? LogPath => preview.Scenario == "setup-error-details-open" ? @"C:\Users\lab\AppData\Local\Temp\DallaRen-Setup_20260930101010.log" : null;
    public string? InstalledVersion => preview.Scenario == "setup-installed-welcome" ? ReleaseVersion.Installer : null;
    public event Action<InstallSnapshot>? Changed;
    public event Action? CloseRequested;
    public event Action? MaintenanceRequested;
    public event Action? ActivationRequested;
    public int SecondLaunchCount { get; private set; }
    /// <summary>
    /// Each call counts and raises ActivationRequested, the same signal a real second launch would
    /// send.
    /// </summary>
    public void SimulateSecondLaunch() { SecondLaunchCount++; ActivationRequested?.Invoke(); }
    /// <summary>
    /// Computed once when the controller is built. "channel-stable" yields a choice only when
    /// UpdateChannelPolicy.SetupOffersChoice accepts preview.SetupOptions; otherwise it falls
    /// through to null, as do unlisted scenarios.
    /// </summary>
    SetupChannelChoice? channelChoice = preview.Scenario switch
    {
        "channel-stable" when UpdateChannelPolicy.SetupOffersChoice(preview.SetupOptions) => new SetupChannelChoice(preview.SetupOptions.Channel, true),
        "channel-stable-unpublished" => new SetupChannelChoice("beta", false),
        "setup-installed-welcome" or "setup-cancelled-welcome" => new SetupChannelChoice("stable", true),
        _ => null,
    };
    public SetupChannelChoice? ChannelChoice => channelChoice;

    public IReadOnlyCollection<PreparationStage> FinishedSteps
    {
        get
        {
            // Lists the stages ordered before whatever PreparationStages.Current reports. The list
            // is empty when there is no current stage, or when the phase is Ready even if a stage
            // is set.
            var current = PreparationStages.Current(Snapshot);
            return current is not { } stage || Snapshot.Phase == InstallPhase.Ready
                ? Array.Empty<PreparationStage>()
                : PreparationStages.All.Where(item => item < stage).ToArray();
        }
    }

    public int StartCount { get; private set; }
    public int CancelCount { get; private set; }
    public int OpenMaintenanceCount { get; private set; }

    public void ChooseChannel(string channel)
    {
        // The choice is replaced only when one exists, CanChoose accepts the channel and it
        // differs from the current selection. Picking the channel that is already selected
        // therefore raises no event.
        if (channelChoice is { } choice && choice.CanChoose(channel) && choice.Selected != channel)
        {
            channelChoice = choice with { Selected = channel };
            // The snapshot itself is unchanged. The event only prompts listeners to read
            // ChannelChoice again.
            Changed?.Invoke(Snapshot);
        }
    }

    /// <summary>
    /// Preview has no window work to do, so the handle is ignored.
    /// </summary>
    public void AttachWindow(IntPtr handle) { }
    public void Detect()
    {
        // Each call overwrites Snapshot, so calling Detect again resets any progress made by Start
        // or Cancel. Any scenario not listed, including "development" apart from its tier, gets
        // the Ready welcome snapshot. "setup-cancelled-welcome" is built from the current
        // Snapshot, so on a first call its result comes from the initial Detecting snapshot.
        Snapshot = preview.Scenario switch
        {
            "setup-preparing" => new InstallSnapshot(InstallPhase.Planning, "installerSetupPreparingTool",
                44, InstallOperation.Install, null, 0, false, false, false,
                new ProgressSample("preparation", "prepare-tool", "preview", 1, 0,
                    67108864, 150079024, "bytes", "running", Scope: "phase"),
                PreparationStage.PrepareTool),
            "setup-elevating" => new InstallSnapshot(
                InstallPhase.Executing, "installerSetupElevating",
                PreparationStage: PreparationStage.InstallAndOpen,
                NativeProgress: new SetupProgressMessage("elevate", null, 1)),
            "setup-installing" => new InstallSnapshot(InstallPhase.Executing, "installerSetupInstalling", 62,
                PreparationStage: PreparationStage.InstallAndOpen,
                NativeProgress: new SetupProgressMessage("install", 62, 1)),
            "setup-cache-busy" => new InstallSnapshot(InstallPhase.Failed, "installerSetupCacheBusy",
                ErrorCode: "DOWNLOAD_CACHE_BUSY", PreparationStage: PreparationStage.PrepareTool),
            "setup-proxy-auth" => new InstallSnapshot(InstallPhase.Failed, "installerSetupProxyAuth",
                ErrorCode: "DISTRIBUTION_PROXY_AUTH_REQUIRED", ExitCode: 1603, PreparationStage: PreparationStage.CheckResources),
            "uncancellable-busy" => new InstallSnapshot(
                InstallPhase.Executing, "installerSetupVerifying",
                PreparationStage: PreparationStage.InstallAndOpen,
                NativeProgress: new SetupProgressMessage("verify", null, 1)),
            "setup-tool-running" => new InstallSnapshot(InstallPhase.Failed, "installerSetupToolRunning",
                PreparationStage: PreparationStage.InstallAndOpen, ErrorCode: "MAINTENANCE_EXIT_1603"),
            "setup-source-error" => new InstallSnapshot(InstallPhase.Failed,
                SetupSourcePolicy.MessageKey("OFFLINE_SOURCE_AMBIGUOUS"), ErrorCode: "OFFLINE_SOURCE_AMBIGUOUS", ExitCode: 87),
            "setup-proxy-unreachable" => new InstallSnapshot(InstallPhase.Failed, "installerSetupProxyUnreachable",
                ErrorCode: "DISTRIBUTION_PROXY_UNREACHABLE", ExitCode: 1603, PreparationStage: PreparationStage.CheckResources),
            "setup-installed-welcome" => new InstallSnapshot(InstallPhase.Ready, "installerSetupWelcome", Installed: true),
            "setup-cancelled-welcome" => SetupCancelPolicy.After(Snapshot, true, false),
            "setup-offline-not-local" => new InstallSnapshot(InstallPhase.Failed,
                SetupSourcePolicy.MessageKey("OFFLINE_SOURCE_NETWORK"), ErrorCode: "OFFLINE_SOURCE_NETWORK", ExitCode: 87),
            "setup-error-network" => new InstallSnapshot(InstallPhase.Failed, "installerSetupNetworkFailed",
                ErrorCode: "DISTRIBUTION_UNREACHABLE", ExitCode: 1603, PreparationStage: PreparationStage.CheckResources),
            "setup-error-restart" => new InstallSnapshot(InstallPhase.RestartRequired, "installerSetupRestartRequired",
                ExitCode: 3010, PreparationStage: PreparationStage.InstallAndOpen),
            "setup-checking" => new InstallSnapshot(InstallPhase.Planning, "installerSetupCheckingResources",
                63, InstallOperation.Install, null, 0, false, false, false,
                new ProgressSample("preparation", "verify", "preview", 1, 0,
                    6300000000, 10000000000, "bytes", "running", Scope: "phase"),
                PreparationStage.CheckResources),
            "setup-opening" => new InstallSnapshot(InstallPhase.Executing, "installerSetupOpening",
                PreparationStage: PreparationStage.InstallAndOpen),
            "executing" => new InstallSnapshot(InstallPhase.Executing, "installerSetupInstalling", 58),
            "setup-launch-blocked" => new InstallSnapshot(InstallPhase.Failed, "installerSetupLaunchBlocked",
                ErrorCode: "MAINTENANCE_START_REFUSED: 225", ExitCode: 1603, PreparationStage: PreparationStage.InstallAndOpen),
            "setup-clock-check" => new InstallSnapshot(InstallPhase.Failed, "installerSetupClockCheck",
                ErrorCode: "METADATA_ISSUED_IN_FUTURE", ExitCode: 1603, PreparationStage: PreparationStage.CheckResources),
            "setup-error-elevation-declined" => new InstallSnapshot(
                InstallPhase.Failed, "installerSetupElevationDeclined",
                ErrorCode: "MAINTENANCE_EXIT_1223", ExitCode: 1603, PreparationStage: PreparationStage.InstallAndOpen),
            "setup-error-open-unconfirmed" => new InstallSnapshot(
                InstallPhase.Failed, "installerSetupOpenUnconfirmed",
                ErrorCode: "MAINTENANCE_EXIT_" + 1460, ExitCode: 1603,
                PreparationStage: PreparationStage.InstallAndOpen),
            "setup-error-details-open" => new InstallSnapshot(InstallPhase.Failed, "installerSetupFailed",
                ErrorCode: "MAINTENANCE_EXIT_1603\nC:\\Users\\lab\\AppData\\Local\\Temp\\DallaRen-Setup-Maintenance-0123456789abcdef0123456789abcdef.log",
                ExitCode: 1603, PreparationStage: PreparationStage.InstallAndOpen),
            "error" => new InstallSnapshot(InstallPhase.Failed, "installerSetupFailed", ErrorCode: "0x80070643",
                PreparationStage: PreparationStage.InstallAndOpen),
            "cancelling" => new InstallSnapshot(InstallPhase.RollingBack, "installerRollingBack",
                PreparationStage: PreparationStage.InstallAndOpen),
            "development" => new InstallSnapshot(InstallPhase.Ready, "installerSetupWelcome", Tier: ReleaseTier.Development),
            _ => new InstallSnapshot(InstallPhase.Ready, "installerSetupWelcome"),
        };
        // Raised after the assignment, so handlers that read Snapshot see the new value.
        Changed?.Invoke(Snapshot);
    }

    public void SetOptions(InstallOptions options) { }

    /// <summary>
    /// The operation argument is ignored. The outcome depends only on whether the current phase is
    /// Failed.
    /// </summary>
    public void Start(InstallOperation operation)
    {
        StartCount++;
        // Any phase other than Failed jumps straight to Completed. Failed goes back to Planning at
        // CheckResources. For example, after Detect with "setup-error-network", a first Start
        // gives Planning and a second Start gives Completed.
        Snapshot = Snapshot.Phase is not InstallPhase.Failed
            ? new InstallSnapshot(InstallPhase.Completed, "installerCompleted")
            : new InstallSnapshot(InstallPhase.Planning, "installerSetupCheckingResources",
                PreparationStage: PreparationStage.CheckResources);
        Changed?.Invoke(Snapshot);
    }
    /// <summary>
    /// Counts the call, raises MaintenanceRequested and returns an already completed task.
    /// </summary>
    public Task OpenMaintenance() { OpenMaintenanceCount++; MaintenanceRequested?.Invoke(); return Task.CompletedTask; }
    public Task RequestExitAndContinue() => Task.CompletedTask;
    public void RetryAfterExit() { }
    /// <summary>
    /// Cancel is refused only while Executing with InstallAndOpen as the current stage. That holds
    /// for the elevating, installing, verifying and opening scenarios, whose snapshots set that
    /// stage.
    /// </summary>
    public bool CanCancel => !(Snapshot.Phase == InstallPhase.Executing
        && PreparationStages.Current(Snapshot) == PreparationStage.InstallAndOpen);
    /// <summary>
    /// The two offline-source scenarios never offer a retry; every other scenario does.
    /// </summary>
    public bool CanRetry => preview.Scenario is not ("setup-source-error" or "setup-offline-not-local");
    public void Cancel()
    {
        // The count rises before the CanCancel check, so refused cancels are counted too.
        CancelCount++;
        if (!CanCancel) return;
        // Passes the current Installed flag through, so SetupCancelPolicy can tell an existing
        // install from a fresh one.
        Snapshot = SetupCancelPolicy.After(Snapshot, true, Snapshot.Installed);
        Changed?.Invoke(Snapshot);
    }
    /// <summary>
    /// Raises CloseRequested only; no snapshot change happens here.
    /// </summary>
    public void Quit() => CloseRequested?.Invoke();
    public void LaunchApp() { }
}

/*
 * Implements IInstallerController by publishing fixed snapshots chosen by a scenario string rather
 * than by running any package. All state lives in a NativeWorkflowSession: Publish tags each
 * snapshot with the session's current stamp, and the session's Changed event is forwarded as this
 * controller's Changed. Review calls go to the session first and only update Options or publish
 * once it accepts them. Start chains BeginReview and SubmitReview, which leaves WaitingForExit;
 * RequestExitAndContinue then moves the snapshot on to Running.
 */
using System.Threading.Channels;

namespace DallaRen.Installer;

public sealed class PreviewInstallerController : IInstallerController
{
    private readonly string scenario;
    private readonly InstallOperation? startupOperation;
    private NativeWorkflowSession workflow = new();
    public NativeWorkflowSession NativeWorkflow => workflow;
    /// <summary>
    /// The two removal scenarios count as a startup action even without an explicit operation, and
    /// StartupOperation then reports Uninstall for them.
    /// </summary>
    public bool HasStartupAction => startupOperation.HasValue || scenario is "native-tool-removing" or "native-tool-removed";
    public InstallOperation? StartupOperation => startupOperation ?? (scenario is "native-tool-removing" or "native-tool-removed" ? InstallOperation.Uninstall : null);
    public string DeliveryType => scenario is "native-tool-removing" or "native-tool-removed" ? "maintenance-only" : "full-native";
    public BuildIdentity BuildIdentity { get; set; } = BuildIdentity.Unknown;
    public PreviewInstallerController(string scenario, string language, InstallOperation? startupOperation = null)
    {
        this.scenario = scenario;
        this.startupOperation = startupOperation;
        // The fourth argument is true except for the empty, maintenance-only and both removal
        // scenarios; the fifth is true only for installed and local-remote.
        Options = NativeSelectionPolicy.Normalize(new(
            "C:\\Program Files\\DallaRen",
            false,
            language,
            scenario != "empty" && scenario != "maintenance-only" && scenario != "native-tool-removing" && scenario != "native-tool-removed",
            scenario is "installed" or "local-remote",
            "session"));
        // Forwarding is tied to this session instance, so it must be re-subscribed whenever
        // workflow is replaced, as SetSnapshot does.
        workflow.Changed += value => Changed?.Invoke(value);
    }
    public InstallOptions Options { get; private set; }
    public event Action<InstallSnapshot>? Changed;
    public event Action? CloseRequested;
    public string Version => ReleaseVersion.Installer;
    public string PackageRevision => "0.1.1";
    /// <summary>
    /// Only native-update-client during an Upgrade reports the newer client and device-service
    /// versions; any other id falls back to the installer Version.
    /// </summary>
    public string ComponentVersion(string id) => id switch
    {
        "client" => scenario == "native-update-client" && Snapshot.Operation == InstallOperation.Upgrade ? "7.7.0" : "7.6.0",
        "device-service" => scenario == "native-update-client" && Snapshot.Operation == InstallOperation.Upgrade ? "0.1.15+380" : "0.1.14+362",
        _ => Version
    };
    public string? LogPath => null;
    public bool CanCheckClientUpdate => true;
    public bool UpdateIsCurrent => scenario == "native-update-current";
    public bool CanCancel => Snapshot.Phase is not (InstallPhase.Running or InstallPhase.Finalizing or InstallPhase.NativeExitPending or InstallPhase.Restarting or InstallPhase.RollingBack or InstallPhase.Closing);
    public InstallSnapshot Snapshot => workflow.Snapshot;
    public int StartCount { get; private set; }
    public int Launches { get; private set; }
    public string? LaunchFailure { get; set; }
    /// <summary>
    /// The fixed id is reported only after at least one launch while LaunchFailure is null;
    /// otherwise it is 0.
    /// </summary>
    public int LaunchedProcessId => Launches > 0 && LaunchFailure == null ? 4242 : 0;
    public event Action? Launched;
    public void AttachWindow(nint handle) { }
    /// <summary>
    /// An explicit startup operation wins and opens a review. The removal scenarios publish an
    /// Uninstall at 42% Running or 100% Completed. The two blocked scenarios publish Failed with
    /// exit code 1603. Anything else is Ready, or Failed for "error", with Installed false only for
    /// "empty".
    /// </summary>
    public void Detect()
    {
        if (startupOperation.HasValue)
        {
            BeginReview(new NativeReviewRequest(startupOperation.Value, Options, "preview-startup"));
            return;
        }
        if (HasStartupAction)
        {
            Publish(new InstallSnapshot(scenario == "native-tool-removed" ? InstallPhase.Completed : InstallPhase.Running, scenario == "native-tool-removed" ? "installerCompleted" : "installerNativeUninstalling", scenario == "native-tool-removed" ? 100 : 42, InstallOperation.Uninstall, Installed: scenario != "native-tool-removed"));
            return;
        }
        if (scenario == "app-control-blocked")
        {
            var key = ApplicationControl.TitleKey("DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL");
            var detail = "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL\nservice state: stopped\nDEVICE_SERVICE_BLOCKED_BY_APP_CONTROL · blocked by application control (SCM 7000, error 4551) · " + ApplicationControl.StateLine("on");
            Publish(new(InstallPhase.Failed, key, null, InstallOperation.Install, detail, 1603, true, ErrorCode: "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL"));
            return;
        }
        if (scenario == "device-data-blocked")
        {
            Publish(new(InstallPhase.Failed, "installerNativeDeviceDataTitle", null, InstallOperation.Install, "NATIVE_EXECUTION_EXIT_1603\ninstaller error: 25003 (DallaRenDeviceMsi)", 1603, true, ErrorCode: "DEVICE_DATA_NOT_PROTECTED"));
            return;
        }
        Publish(new(
            scenario == "error" ? InstallPhase.Failed : InstallPhase.Ready,
            scenario == "error" ? "installerFailed" : "installerReady",
            null,
            InstallOperation.Install,
            scenario == "error" ? "PREVIEW_NATIVE_PACKAGE_FAILED" : null,
            Installed: scenario != "empty"));
    }
    public void SetOptions(InstallOptions options) => UpdateReview(options);
    public NativeCommandResult BeginReview(NativeReviewRequest request)
    {
        var result = workflow.BeginReview(request);
        if (result == NativeCommandResult.Accepted)
        {
            Options = request.Options;
            Publish(new InstallSnapshot(InstallPhase.Ready, "installerReady", null, request.Operation, Installed: scenario != "empty"));
        }
        return result;
    }
    public NativeCommandResult UpdateReview(InstallOptions options)
    {
        InstallerPolicy.Validate(options);
        // Validation runs before the session sees the options, and the session receives them in
        // normalized form.
        var result = workflow.UpdateReview(NativeSelectionPolicy.Normalize(options));
        if (result is NativeCommandResult.Accepted or NativeCommandResult.NoChanges)
            Options = NativeSelectionPolicy.Normalize(options);
        return result;
    }
    public NativeCommandResult SubmitReview(NativeWorkflowStamp review)
    {
        // StartCount counts only attempts the session accepted; a rejected stamp returns without
        // publishing.
        var result = workflow.BeginAttempt(review, out var attempt);
        if (result != NativeCommandResult.Accepted)
            return result;
        StartCount++;
        Publish(new InstallSnapshot(InstallPhase.WaitingForExit, "installerWaitingForExit", null, attempt.Request.Operation, Installed: Snapshot.Installed, CanRequestExit: true));
        return result;
    }
    public NativeCommandResult RetryReview()
    {
        var result = workflow.RetryReview();
        if (result == NativeCommandResult.Accepted)
        {
            Publish(new InstallSnapshot(InstallPhase.Ready, "installerReady", null, InstallOperation.Install, Installed: scenario != "empty"));
        }
        return result;
    }
    public void Start(InstallOperation operation)
    {
        // Ignored while busy or already waiting for exit, so repeated clicks cannot start a second
        // attempt.
        if (InstallerPolicy.IsBusy(Snapshot.Phase) || Snapshot.Phase == InstallPhase.WaitingForExit) return;
        // An existing review is reused only when its operation matches; otherwise a new one is
        // opened with the current Options, and Start gives up if the session rejects it.
        if (workflow.Review is null || workflow.Review.Request.Operation != operation)
        {
            if (BeginReview(new NativeReviewRequest(operation, Options, "preview")) != NativeCommandResult.Accepted) return;
        }
        // Uses the session's current stamp, which is the stamp of the review just confirmed or
        // opened.
        SubmitReview(workflow.Stamp);
    }
    public Task RequestExitAndContinue()
    {
        // Keeps the operation and Installed flag of the waiting snapshot and only changes the
        // phase and message.
        Publish(new InstallSnapshot(InstallPhase.Running, "installerInstalling", null, Snapshot.Operation, Installed: Snapshot.Installed));
        return Task.CompletedTask;
    }
    /// <summary>
    /// Returns to the scenario's initial snapshot, or reopens the startup review.
    /// </summary>
    public void RetryAfterExit() => Detect();
    public void Cancel()
    {
        if (CanCancel)
            Publish(Snapshot with { Phase = InstallPhase.Cancelled, MessageKey = "installerCancelled", ExitCode = 1602 });
    }
    public void Quit() => CloseRequested?.Invoke();
    public void LaunchApp()
    {
        // Launches counts failed attempts too, while LaunchedProcessId stays 0 as long as
        // LaunchFailure is set.
        Launches++;
        if (LaunchFailure != null)
        {
            Publish(Snapshot with { MessageKey = "installerWorkflowClientLaunchFailed", ErrorCode = LaunchFailure, Detail = "PREVIEW_LAUNCH_SUPPRESSED" });
            return;
        }
        Publish(Snapshot with { Detail = "PREVIEW_LAUNCH_SUPPRESSED", ErrorCode = null });
        Launched?.Invoke();
    }
    public void SetSnapshot(InstallSnapshot snapshot)
    {
        // A fresh session drops the previous review and stamps. The review is opened for the
        // snapshot's operation before publishing, so Publish has a current stamp to attach.
        workflow = new();
        workflow.Changed += value => Changed?.Invoke(value);
        workflow.BeginReview(new NativeReviewRequest(snapshot.Operation, Options, "preview"));
        Publish(snapshot);
    }
    /// <summary>
    /// Every publish goes through the session with its current stamp, so snapshots follow whichever
    /// review is active.
    /// </summary>
    private void Publish(InstallSnapshot snapshot) => workflow.Publish(workflow.Stamp, snapshot);
}

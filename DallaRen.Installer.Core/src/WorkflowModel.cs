using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>The operator-facing operation selected on the first wizard step.</summary>
public enum InstallOperation
{
    /// <summary>
    /// Install is the default value, so an unset selection reads as Install.
    /// </summary>
    Install = 0,
    Upgrade = 1,
    Repair = 2,
    Uninstall = 3,
    RemoveModules = 4,
    Modify = 5,
    Overwrite = 6,
    /// <summary>No operation selected yet, as on setup's welcome.</summary>
    None = 7,
    /// <summary>Only the device runtime mode changes; no package needs to run for it.</summary>
    DeviceMode = 8,
    /// <summary>A stop asked for while a rollback runs; the modules stay as the rollback leaves them.</summary>
    CancelRollback = 9,
    Remove = Uninstall,
    Update = Upgrade,
    /// <summary>Removing the tool is the uninstall; a maintenance-only delivery holds nothing else.</summary>
    RemoveTool = Uninstall,
}

/// <summary>
/// Coarse, display-independent installer progress.
/// </summary>
public enum InstallPhase
{
    /// <summary>
    /// Values are not in lifecycle order: Verifying, ConfiguringMode, Unconfirmed and Cancelling
    /// follow the terminal phases, so numeric comparison does not track progress.
    /// </summary>
    Detecting = 0,
    Ready = 1,
    WaitingForExit = 2,
    Planning = 3,
    Executing = 4,
    RollingBack = 5,
    Completed = 6,
    Cancelled = 7,
    Failed = 8,
    RestartRequired = 9,
    Verifying = 10,
    ConfiguringMode = 11,
    Unconfirmed = 12,
    Cancelling = 13,
    // Stopping to SafeContinueWaiting is the range IInstallerController.CanCancel refuses.
    Stopping = 14,
    Finalizing = 16,
    NativeExitPending = 17,
    Restarting = 18,
    Closing = 19,
    SafeContinueWaiting = 20,
    Discovery = 21,
    Waiting = 22,
    ApplyingRepair = 23,
    CancelingRepair = 24,
    RemovingTool = 25,
    ToolRemoved = 26,
    ApplyingConfiguration = 27,
    // Other names for the phases above, used by callers that publish them.
    Preparing = Planning,
    Success = Completed,
    Welcome = Ready,
    Error = Failed,
    Applying = Executing,
    // The native bundle runs: the phase whose child progress the session accepts.
    Running = Executing,
    Preparation = Executing,
    NeedsRestart = RestartRequired,
    Broken = Failed,
    Blocked = WaitingForExit,
    // Setup's own states: handed on to another process, an installed tool to reopen, and a
    // failure caused by the network.
    Deferred = 28,
    Repairable = 29,
    NetworkUnavailable = 30,
}

/// <summary>User action requested by the overflow menu or a terminal action.</summary>
public enum NativeViewCommand
{
    /// <summary>
    /// Submit is the default value, so an unset command reads as Submit.
    /// </summary>
    Submit = 0,
    DiscardReview = 1,
    ExitAndContinue = 2,
    RetryAfterExit = 3,
    Cancel = 4,
    RetryReview = 5,
    Home = 6,
    Close = 7,
    Launch = 8,
    ConfigureMode = 9,
    RecoverMode = 10,
    StartService = 11,
}

/// <summary>How a view command was answered.</summary>
public enum NativeCommandResult
{
    /// <summary>
    /// Accepted is the default, so an unset answer reads as accepted rather than InvalidState.
    /// </summary>
    Accepted = 0,
    Busy = 1,
    StaleReview = 2,
    InvalidState = 3,
    NoChanges = 4,
    Unsupported = 5,
    StaleGeneration = 6,
}

/// <summary>The kind of native work a launch starts.</summary>
public enum NativeLaunchKind
{
    ExecuteNative = 0,
    ReleaseDelivery = 1,
    HandoffUninstall = 2,
    CompositeNative = 3,
    SetupMaintenance = 4,
    DeviceModeHelper = 5,
    ToolUpdate = 6,
    /// <summary>A superseded delivery removed in the background, apart from a removal the user chose.</summary>
    Retirement = 7,
}

/// <summary>What a plan asks of one native package.</summary>
public enum NativePackageRequest
{
    /// <summary>
    /// Keep is the default, so an unset request leaves the package as it is.
    /// </summary>
    Keep = 0,
    Present = 1,
    Absent = 2,
    Repair = 3,
    // The names the selection policy and the Burn request mapping use.
    Install = Present,
    Remove = Absent,
    Unchanged = Keep,
}

/// <summary>How an offered native version compares with the installed one.</summary>
public enum NativeUpdateVerdict
{
    Newer = 0,
    Current = 1,
    Downgrade = 2,
    NotInstalled = 3,
    Mismatch = 4,
}

/// <summary>Progress of a composite change.</summary>
public enum CompositeChangeState
{
    /// <summary>
    /// Reviewing is the default, and Unknown is last. Terminal states sit between in-progress ones,
    /// so numeric order is not progress order.
    /// </summary>
    Reviewing = 0,
    Preparing = 1,
    // CompositeChangeSession.NativeUnstarted reads every native state up to Authorized as not started.
    Authorized = 2,
    NativeExecuting = 3,
    NativeVerified = 4,
    BackendSubmitted = 5,
    BackendExecuting = 6,
    BackendWaiting = 7,
    Completed = 8,
    Failed = 9,
    Cancelled = 10,
    RestartRequired = 11,
    NativeIncomplete = 12,
    CleanupIncomplete = 13,
    Unknown = 14,
}

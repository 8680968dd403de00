// Stand-in for the WiX Burn engine API (the host that loads the bootstrapper application), written from
// this project's callers; it installs nothing. Each event-args type carries the members the callers read or
// answer; settable members are the answers the engine reads back after raising the event.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>Carries the HRESULT an engine phase ended with (negative is a failure).</summary>
public class StatusEventArgs(int status) : EventArgs
{
    public int Status { get; } = status;
}

/// <summary>Lets the application stop the current engine phase.</summary>
public class CancellableHResultEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

/// <summary>Lets the application answer a question the engine asks (files in use, an error).</summary>
public class ResultEventArgs : EventArgs
{
    public Result Result { get; set; }
}

/// <summary>A status plus the action the engine proposes, which the application may replace.</summary>
public class ActionEventArgs<T>(int status, T action) : StatusEventArgs(status)
{
    public T Action { get; set; } = action;
}

public class CacheProgressBaseEventArgs(string packageOrContainerId, string payloadId, long progress, long total,
    int overallPercentage) : CancellableHResultEventArgs
{
    public string PackageOrContainerId { get; } = packageOrContainerId;
    public string PayloadId { get; } = payloadId;
    public long Progress { get; } = progress;
    public long Total { get; } = total;
    public int OverallPercentage { get; } = overallPercentage;
}

/// <summary>Given to <c>OnCreate</c>: the engine to drive and the command the bundle was launched with.</summary>
public sealed class CreateEventArgs(IEngine engine, IBootstrapperCommand command) : EventArgs
{
    public IEngine Engine { get; } = engine;
    public IBootstrapperCommand Command { get; } = command;
}

public sealed class ShutdownEventArgs : EventArgs;

public sealed class DetectRelatedBundleEventArgs(RelationType relationType, string version) : EventArgs
{
    public RelationType RelationType { get; } = relationType;
    public string Version { get; } = version;
}

public sealed class DetectPackageCompleteEventArgs(string packageId, PackageState state) : EventArgs
{
    public string PackageId { get; } = packageId;
    public PackageState State { get; } = state;
}

public sealed class DetectCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class PlanForwardCompatibleBundleEventArgs(bool ignoreBundle) : EventArgs
{
    public bool IgnoreBundle { get; set; } = ignoreBundle;
}

public sealed class PlanRelatedBundleTypeEventArgs(RelatedBundlePlanType type) : EventArgs
{
    public RelatedBundlePlanType Type { get; set; } = type;
}

public sealed class PlanRelatedBundleEventArgs(RequestState state) : EventArgs
{
    public RequestState State { get; set; } = state;
}

public sealed class PlanRestoreRelatedBundleEventArgs(RequestState state) : EventArgs
{
    public RequestState State { get; set; } = state;
}

public sealed class PlanPackageBeginEventArgs(string packageId, RequestState state, BOOTSTRAPPER_CACHE_TYPE cacheType)
    : CancellableHResultEventArgs
{
    public string PackageId { get; } = packageId;
    public RequestState State { get; set; } = state;
    public BOOTSTRAPPER_CACHE_TYPE CacheType { get; set; } = cacheType;
}

public sealed class PlanMsiPackageEventArgs(string packageId, BOOTSTRAPPER_MSI_FILE_VERSIONING fileVersioning) : EventArgs
{
    public string PackageId { get; } = packageId;
    public BOOTSTRAPPER_MSI_FILE_VERSIONING FileVersioning { get; set; } = fileVersioning;
}

public sealed class PlannedPackageEventArgs(string packageId, ActionState execute, ActionState rollback) : EventArgs
{
    public string PackageId { get; } = packageId;
    public ActionState Execute { get; } = execute;
    public ActionState Rollback { get; } = rollback;
}

public sealed class PlanCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class ElevateBeginEventArgs : CancellableHResultEventArgs;

public sealed class ElevateCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class CacheAcquireResolvingEventArgs(string packageOrContainerId, string payloadContainerId, bool foundLocal)
    : EventArgs
{
    public string PackageOrContainerId { get; } = packageOrContainerId;
    public string PayloadContainerId { get; } = payloadContainerId;
    public bool FoundLocal { get; } = foundLocal;
}

public sealed class CacheAcquireProgressEventArgs(string packageOrContainerId, string payloadId, long progress, long total,
    int overallPercentage) : CacheProgressBaseEventArgs(packageOrContainerId, payloadId, progress, total, overallPercentage);

/// <summary><see cref="ShouldExecute"/> is false on the rollback pass.</summary>
public sealed class ExecutePackageBeginEventArgs(bool shouldExecute) : CancellableHResultEventArgs
{
    public bool ShouldExecute { get; } = shouldExecute;
}

public sealed class ExecuteProgressEventArgs(int overallPercentage) : CancellableHResultEventArgs
{
    public int OverallPercentage { get; } = overallPercentage;
}

public sealed class ExecuteFilesInUseEventArgs(IList<string> files) : ResultEventArgs
{
    public IList<string> Files { get; } = files;
}

/// <summary><see cref="ErrorCode"/> is the Win32 error code; the apply status carries the HRESULT.</summary>
public sealed class ErrorEventArgs(string packageId, int errorCode, string errorMessage) : ResultEventArgs
{
    public string PackageId { get; } = packageId;
    public int ErrorCode { get; } = errorCode;
    public string ErrorMessage { get; } = errorMessage;
}

public sealed class ApplyCompleteEventArgs(int status, ApplyRestart restart, BOOTSTRAPPER_APPLYCOMPLETE_ACTION action)
    : ActionEventArgs<BOOTSTRAPPER_APPLYCOMPLETE_ACTION>(status, action)
{
    public ApplyRestart Restart { get; } = restart;
}

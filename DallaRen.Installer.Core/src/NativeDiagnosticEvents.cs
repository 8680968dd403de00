using System.Collections.Generic;

namespace DallaRen.Installer;

/// <summary>
/// Native failure-evidence group (WARN, metadata only): the service state, SCM event rows, listener rows,
/// and whether capture ran to completion.
/// </summary>
public sealed record NativeFailureProbeEvent(
    DiagnosticId AttemptId,
    DiagnosticCode Finding,
    DiagnosticServiceState Service,
    IReadOnlyList<DiagnosticScmEvent> ScmEvents,
    IReadOnlyList<DiagnosticListener> Listeners,
    bool Complete) : DiagnosticEvent
{
    public override string Kind => "native.failure-probe";
    /// <summary>
    /// Always Warn, whatever the finding or the Complete flag.
    /// </summary>
    public override DiagnosticLevel Level => DiagnosticLevel.Warn;
}

/// <summary>
/// Native device-preflight listener evidence. INFO only when there is no code and the ports were checked.
/// </summary>
public sealed record DevicePreflightEvent(
    DiagnosticCode Code,
    bool PortsChecked,
    int Listeners,
    int Conflicts) : DiagnosticEvent
{
    public override string Kind => "native.device-preflight";

    /// <summary>
    /// Warns when a code is set, and also when the ports were not checked even with an empty code,
    /// so a skipped check never reports Info.
    /// </summary>
    public override DiagnosticLevel Level =>
        Code.Value.Length == 0 && PortsChecked ? DiagnosticLevel.Info : DiagnosticLevel.Warn;

    public static DevicePreflightEvent Of(DevicePreflightResult result) =>
        new(result.Code, result.PortsChecked, result.Listeners, result.Conflicts);
}

/// <summary>Composite attempt state projection. Words / digests only.</summary>
public sealed record CompositeStateEvent(
    DiagnosticId SessionDigest,
    DiagnosticId BackendOperationId,
    DiagnosticWord Native,
    DiagnosticWord Backend,
    DiagnosticWord State,
    DiagnosticCode Code) : DiagnosticEvent
{
    public override string Kind => "composite.state";

    /// <summary>
    /// Only the exact words "failed" and "unknown" warn; the match is case-sensitive and any other
    /// word logs at Info.
    /// </summary>
    public override DiagnosticLevel Level =>
        State.Value is "failed" or "unknown" ? DiagnosticLevel.Warn : DiagnosticLevel.Info;
}

/// <summary>An observed operation frame: state + step + code + sequence only.</summary>
public sealed record OperationObserveEvent(
    DiagnosticId OperationId,
    DiagnosticWord State,
    DiagnosticWord Step,
    DiagnosticCode Code,
    long? Sequence) : DiagnosticEvent
{
    public override string Kind => "operation.observe";
    /// <summary>
    /// Unlike the composite event, "unknown" stays at Info here; only "failed" warns.
    /// </summary>
    public override DiagnosticLevel Level => State.Value == "failed" ? DiagnosticLevel.Warn : DiagnosticLevel.Info;
}

/// <summary>
/// Catalog ownership decision: the source, transport, target, whether it is managed, the connection state
/// and the refusal code.
/// </summary>
public sealed record CatalogOwnershipEvent(
    DiagnosticWord Source,
    DiagnosticWord Transport,
    DiagnosticId TargetId,
    bool Managed,
    DiagnosticWord ConnectionState,
    DiagnosticCode Code) : DiagnosticEvent
{
    public override string Kind => "catalog.ownership";
    /// <summary>
    /// Severity follows the code alone; Managed and ConnectionState never raise it.
    /// </summary>
    public override DiagnosticLevel Level => Code.Value.Length == 0 ? DiagnosticLevel.Info : DiagnosticLevel.Warn;
}

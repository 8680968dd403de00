namespace DallaRen.Installer;

/// <summary>Normalized and safe component snapshot from validated transaction data.</summary>
public sealed record DiagnosticComponent(
    bool Installed,
    DiagnosticVersion Version,
    DiagnosticVersion PackageRevision,
    DiagnosticWord RuntimeState,
    DiagnosticWord RuntimeMode = default) : IDiagnosticRecord
{
    /// <summary>Produces the safe counterpart of the native snapshot; this type never parses raw transaction paths.</summary>
    public static DiagnosticComponent From(NativeComponent component) => new(
        component.Installed,
        component.Version,
        component.PackageRevision,
        component.RuntimeState,
        component.RuntimeMode);
}

/// <summary>Read-only service state. Never includes raw ImagePath, SID, or principal fields.</summary>
public sealed record DiagnosticServiceState(
    DiagnosticName Name,
    bool Registered,
    DiagnosticWord State,
    int? ProcessId,
    long? Win32Exit,
    long? ServiceExit) : IDiagnosticRecord;
/// <summary>Service control manager event. EventId is safe and raw EventData is omitted.</summary>
public sealed record DiagnosticScmEvent(
    int EventId,
    DiagnosticTime At,
    DiagnosticName Service,
    long? ServiceExit,
    int? Count) : IDiagnosticRecord;
/// <summary>Listening port correlated with its owning process.</summary>
public sealed record DiagnosticListener(
    int Port,
    DiagnosticWord Address,
    int ProcessId,
    DiagnosticName Process) : IDiagnosticRecord;
/// <summary>Finite labeled operational count.</summary>
public sealed record DiagnosticCount(DiagnosticWord Name, long Count) : IDiagnosticRecord;

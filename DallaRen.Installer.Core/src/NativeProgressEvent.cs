namespace DallaRen.Installer;

/// <summary>
/// Progress of a native install step (stage, percentage), with the time the progress has stayed
/// unchanged and whether the event is a heartbeat.
/// </summary>
public sealed record NativeProgressEvent(
    DiagnosticId ProgressId,
    DiagnosticWord Stage,
    int? Percent,
    long UnchangedMs,
    bool Heartbeat
) : DiagnosticEvent {
    /// <summary>
    /// Each native record overrides Kind with its own fixed string, so the four can be told apart.
    /// </summary>
    public override string Kind => "native.progress";
}

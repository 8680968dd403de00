namespace DallaRen.Installer;

/// <summary>
/// A coordinator process outcome. An exit code of zero, or no exit code, with no matched signature is Info. A
/// non-zero exit, or a matched signature, is Error. A signature carries the matched type names and the panic's code.
/// </summary>
public sealed record CoordinatorProcessEvent(DiagnosticWord Event, int ProcessId, int? ExitCode, long? UptimeMs, long? StderrBytes, IReadOnlyList<DiagnosticTypeName>? Signature = null, DiagnosticCode PanicCode = default) : DiagnosticEvent
{
    public override string Kind => "coordinator.process";

    /// <summary>
    /// A missing exit code counts as zero. A null or empty signature counts as no match, so either
    /// alone stays Info.
    /// </summary>
    public override DiagnosticLevel Level => (ExitCode ?? 0) == 0 && Signature is not { Count: > 0 } ? DiagnosticLevel.Info : DiagnosticLevel.Error;
}

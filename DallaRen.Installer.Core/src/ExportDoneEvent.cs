namespace DallaRen.Installer;

/// <summary>
/// The outcome of <c>diagnostics export</c>. It records whether the export succeeded and its code, the bundle's
/// size and file count, and the redaction counts by kind. It also records the skipped entries, the elapsed time,
/// and whether the export ended early (<see cref="Partial"/>). A failed export is a Warn.
/// </summary>
public sealed record ExportDoneEvent(bool Succeeded, DiagnosticCode Code, long Bytes, int Files, IReadOnlyList<DiagnosticCount> Redactions, int Skipped, long ElapsedMs, bool Partial) : DiagnosticEvent
{
    public override string Kind => "export.done";

    /// <summary>
    /// Partial and Skipped do not affect the level, so a partial export that succeeded is still
    /// Info.
    /// </summary>
    public override DiagnosticLevel Level => Succeeded ? DiagnosticLevel.Info : DiagnosticLevel.Warn;
}

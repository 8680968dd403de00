/*
 * Declares the diagnostics export contracts: a delegate reading a named coordinator method's JSON
 * answer, output formats and levels, and interfaces that write and flush lines, collect system
 * facts and export on request.
 */
using System.IO.Compression;
using System.Security.Principal;
using System.Text.Json;

namespace DallaRen.Installer;

public delegate Task<JsonElement> DiagnosticCoordinatorRead(
    string method,
    object parameters,
    CancellationToken cancellation);

public enum DiagnosticFormat
{
    Text = 0,
    Json = 1,
    JsonLines = 2,
}

public enum DiagnosticLevel
{
    /// <summary>
    /// Levels rise in severity from Debug (0) to Error (3), so numeric comparison orders them.
    /// </summary>
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
}

public interface IDiagnosticSink
{
    bool TryWrite(DiagnosticLevel level, string line);

    Task<bool> FlushAsync(TimeSpan timeout);
}

public interface IDiagnosticSystemProbe
{
    Task<SystemFacts> CollectAsync(
        DiagnosticProbeOptions options,
        CancellationToken cancellation);
}

public interface IDiagnosticsExporter
{
    Task<DiagnosticExportResult> ExportAsync(
        DiagnosticExportRequest request,
        CancellationToken cancellation);
}

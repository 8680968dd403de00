/*
 * Records each export request for later inspection and returns a fixed unsuccessful result without
 * writing anything. An optional Hold task keeps the export pending until that task completes or
 * the token is cancelled.
 */
using System.Text.Json;
namespace DallaRen.Installer;
/// <summary>Deterministic completed export for preview; performs no disk work or network.</summary>
public sealed class PreviewDiagnosticsExporter : IDiagnosticsExporter
{
    public const string PreviewCode = "PREVIEW_ONLY";
    public int Requests { get; private set; }
    public int ReceivedSecrets { get; private set; }
    public DiagnosticExportRequest? LastRequest { get; private set; }
    public Task? Hold { get; set; }
    public async Task<DiagnosticExportResult> ExportAsync(DiagnosticExportRequest request, CancellationToken cancellation)
    {
        // This check runs before any counting, so a call that is already cancelled leaves Requests
        // and LastRequest untouched.
        cancellation.ThrowIfCancellationRequested();
        Requests++;
        ReceivedSecrets = request.SessionSecrets.Count;
        // Only the number of secrets is kept; the stored request has an empty secret list.
        LastRequest = request with { SessionSecrets = [] };
        if (Hold is { } hold)
        {
            try { await hold.WaitAsync(cancellation); }
            catch (OperationCanceledException)
            {
                // A cancelled wait returns a CANCELLED result instead of throwing.
                return new DiagnosticExportResult(false, "CANCELLED", null, 0, 0, false, [], new Dictionary<string, long>(), 0, false);
            }
        }
        return new DiagnosticExportResult(false, PreviewCode, null, 0, 0, false, [], new Dictionary<string, long>(), 0, true);
    }
}

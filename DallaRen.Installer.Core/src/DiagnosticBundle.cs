using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaRen.Installer;

/// <summary>
/// Writes the diagnostics archive: the governed source files, the system facts and a summary,
/// each redacted before it is written, within DiagnosticExportLimits. The archive is assembled in
/// the staging folder and moved into place only when complete, so a failed export leaves no
/// half-written zip where the user looks.
/// </summary>
public sealed class DiagnosticBundle : IDiagnosticsExporter
{
    /// <summary>
    /// Running exports, used as a concurrent set: the byte value is never read. Each task stays
    /// here until its continuation removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<Task, byte> pending = new();

    /// <summary>Lets exports still writing finish before the process ends, up to the timeout.</summary>
    public static void DrainPending(TimeSpan timeout) => Task.WaitAll(pending.Keys.ToArray(), timeout);

    /// <summary>
    /// Runs the export on the thread pool and registers it, so DrainPending can wait for it. The
    /// continuation removes the task whether it succeeded, faulted or was cancelled.
    /// </summary>
    public Task<DiagnosticExportResult> ExportAsync(DiagnosticExportRequest request, CancellationToken cancellation)
    {
        var export = Task.Run(() => Export(request, cancellation));
        pending.TryAdd(export, 0);
        _ = export.ContinueWith(done => pending.TryRemove(done, out _), TaskScheduler.Default);
        return export;
    }

    /// <summary>
    /// Failures inside the try become a failed result with a code. In both cases the staged file is
    /// deleted or moved and the outcome is journalled.
    /// </summary>
    private static async Task<DiagnosticExportResult> Export(DiagnosticExportRequest request, CancellationToken cancellation)
    {
        var clock = Stopwatch.StartNew();
        var limits = request.Limits ?? DiagnosticExportLimits.Default;
        var roots = request.Roots;
        // Empty secrets are dropped because Redact divides by each secret's length and replaces it
        // by text. Distinct keeps a repeated secret from being counted twice.
        var secrets = request.SessionSecrets.Where(static s => s.Length > 0).Distinct().ToArray();
        var redactor = new DiagnosticRedactor(secrets, request.Environment ?? DiagnosticEnvironment.Current);
        var skipped = new List<DiagnosticSkip>();
        var redactions = new Dictionary<string, long>(StringComparer.Ordinal);
        var entries = new List<string>();
        var partial = false;
        // A fresh GUID per export keeps concurrent exports from sharing a staged file. CreateNew
        // would fail on a clash rather than share one.
        var staged = Path.Combine(roots.Staging, Guid.NewGuid().ToString("N") + ".zip.partial");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One deadline covers the whole export: flushes, reads, the native read, the probe and the
        // coordinator call. The caller's own token stays separate, so the catch can tell a user
        // cancel from a timeout.
        deadline.CancelAfter(limits.Total);
        var token = deadline.Token;
        string Redact(string text)
        {
            // Counts the non-overlapping occurrences removed. For example, 100 chars holding an
            // 8-char secret twice gives (100 - 84) / 8 = 2.
            var found = secrets.Sum(s => (text.Length - text.Replace(s, "", StringComparison.Ordinal).Length) / s.Length);
            if (found > 0) redactions["session-secret"] = redactions.GetValueOrDefault("session-secret") + found;
            var redacted = redactor.RedactText(text);
            // Checked after the fact: a secret that survives redaction stops the export rather
            // than ship.
            if (secrets.Any(s => redacted.Contains(s, StringComparison.Ordinal)))
                throw new DiagnosticRedactionException("DIAGNOSTICS_REDACTION_VERIFY_FAILED");
            return redacted;
        }
        DiagnosticExportResult result;
        try
        {
            // The directory must be absolute, and the file name must be a bare name. "..\x.zip"
            // fails because GetFileName returns "x.zip". This check runs before anything is
            // written.
            if (!Path.IsPathFullyQualified(request.Directory)
                || request.FileName is { } name && Path.GetFileName(name) != name)
                throw new DiagnosticExportException("DIAGNOSTICS_VALIDATION_FAILED");
            // This session's pending journal lines and request traces are written out first, so
            // they are in the archive.
            await DiagnosticJournal.FlushAsync(limits.Flush);
            await CoordinatorDiagnostics.FlushAsync(limits.Flush);
            // One timestamp for every source, so their time windows line up.
            var now = DateTime.UtcNow;
            // Groups are taken in ascending Priority. Earlier groups claim the shared input budget
            // first, and later ones are the ones skipped once it runs out.
            var groups = new[]
            {
                DiagnosticSources.Journal(roots, now, request.CurrentJournal ?? DiagnosticJournal.OwnedPaths),
                DiagnosticSources.BurnLogs(roots, now, DiagnosticSources.SessionLogReferences(roots), request.Context.NativeLogPath),
                DiagnosticSources.ModeSwitches(roots, now),
                DiagnosticSources.RequestLogs(roots, now),
                DiagnosticSources.State(roots),
                DiagnosticSources.Resolver(roots),
                DiagnosticSources.Platform(roots, now),
            }.OrderBy(static g => g.Priority);
            var summary = new DiagnosticSummary();
            Directory.CreateDirectory(roots.Staging);
            // leaveOpen lets stream.Length be read while entries are added. The archive is
            // disposed first so its directory is written, and both are closed before the move.
            await using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                void Add(string entry, string redacted)
                {
                    // Each entry's stream is closed before the next is created, as Create mode
                    // allows only one open entry. Entries are written as UTF-8 without a BOM.
                    using var writer = new StreamWriter(archive.CreateEntry(entry, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                    writer.Write(redacted);
                    entries.Add(entry);
                }
                // Bytes read from source files across all groups, measured before redaction.
                long input = 0;
                foreach (var group in groups)
                {
                    skipped.AddRange(group.Skipped);
                    long used = 0;
                    foreach (var file in group.Files)
                    {
                        token.ThrowIfCancellationRequested();
                        // A file gets what is left of its group's cap, the export's input cap and
                        // the per-file cap; a larger one keeps only its newest part.
                        var allowance = Math.Min(Math.Min(group.Cap - used, limits.InputBytes - input), limits.FileReadBytes);
                        // Archive size is checked only before each source file. Events, the
                        // coordinator answer and the summary are added afterwards and can take it
                        // past ZipBytes.
                        if (allowance <= 0 || stream.Length >= limits.ZipBytes)
                        {
                            skipped.Add(new DiagnosticSkip(file.EntryName, "CAP_EXCEEDED"));
                            partial = true;
                            continue;
                        }
                        var cut = file.Length > allowance;
                        partial |= cut;
                        string text;
                        try
                        {
                            // A cut file is always read as a tail. The text then goes through
                            // CompleteLines because the read starts mid-file.
                            var bytes = DiagnosticSources.ReadShared(file with { TailOnly = file.TailOnly || cut }, allowance, out var encoding);
                            // Budgets count the bytes actually read, not file.Length.
                            used += bytes.Length;
                            input += bytes.Length;
                            text = DiagnosticTextCodec.WithoutNul(DiagnosticTextCodec.Decode(bytes, encoding).Text);
                            if (cut) text = DiagnosticSources.CompleteLines(text, true);
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException or DiagnosticRedactionException)
                        {
                            // A file that cannot be read or decoded is skipped under its own code,
                            // and the export goes on.
                            skipped.Add(new DiagnosticSkip(file.EntryName, error is DiagnosticRedactionException decode ? decode.Code
                                : error is UnauthorizedAccessException ? "ACCESS_DENIED" : "READ_FAILED"));
                            continue;
                        }
                        // Redact sits outside the per-file catch. A secret that survives redaction
                        // fails the whole export rather than skipping one file.
                        text = Redact(text);
                        summary.Observe(file.EntryName, text, file.Format);
                        Add(file.EntryName, text);
                    }
                }
                NativeInstallationSnapshot? native = null;
                if (request.ReadNative is { } read)
                {
                    // On timeout only the wait stops, and the read keeps running. A cancelled
                    // deadline propagates to the outer catch, as does any other exception from the
                    // read.
                    try { native = await Task.Run(read).WaitAsync(limits.NativeRead, token); }
                    catch (TimeoutException) { skipped.Add(new DiagnosticSkip("native", "TIMEOUT")); }
                }
                // Without a snapshot, the probe gets no install folders and no product codes.
                var components = native is null ? [] : new[] { native.Client, native.DeviceService, native.Maintenance };
                var facts = request.Probe is { } probe
                    ? await probe.CollectAsync(new DiagnosticProbeOptions(
                        components.Select(static c => Path.GetDirectoryName(c.Path) ?? "").Where(static p => p.Length > 0).ToArray(),
                        components.Select(static c => c.ProductCode).Where(static p => p.Length > 0).ToArray(),
                        DateTimeOffset.Now, limits.Command), token)
                    : SystemFacts.Empty([new DiagnosticSkip("system", "UNAVAILABLE")]);
                skipped.AddRange(facts.Skipped);
                void Events(string entry, IEnumerable<object> values) =>
                    Add(entry, Redact(string.Concat(values.Select(static v => JsonSerializer.Serialize(v, DiagnosticJson.Options) + "\n"))));
                Events("system/events-system.jsonl", facts.SystemEvents);
                Events("system/events-application.jsonl", facts.ApplicationEvents);
                // Missing power events still produce an empty entry.
                Events("system/events-power.jsonl", facts.PowerEvents ?? []);
                // The selected target's own reading, when the page named one and a coordinator runs.
                JsonObject? stack = null;
                if (request.Coordinator is { } coordinator && request.SelectedTarget is { } target)
                {
                    // The call gets its own timer linked to the export deadline.
                    using var call = CancellationTokenSource.CreateLinkedTokenSource(token);
                    call.CancelAfter(limits.CoordinatorCall);
                    try
                    {
                        var answer = await coordinator("Diagnose", new { target = target.Target, credentials = target.Credentials ?? new { } }, call.Token);
                        // The answer is redacted before parsing. An answer that is not a JSON
                        // object leaves stack null.
                        stack = JsonNode.Parse(Redact(answer.GetRawText())) as JsonObject;
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        skipped.Add(new DiagnosticSkip("coordinator", "TIMEOUT"));
                    }
                    catch (Exception error) when (error is CoordinatorException or IOException or InvalidOperationException)
                    {
                        skipped.Add(new DiagnosticSkip("coordinator", error is CoordinatorException refused
                            ? DiagnosticCode.Sanitize(refused.Code) : "COORDINATOR_UNAVAILABLE"));
                    }
                }
                var context = request.Context;
                var product = new JsonObject
                {
                    ["installerVersion"] = context.InstallerVersion,
                    ["maintenanceRevision"] = context.MaintenanceRevision,
                    ["bundleRevision"] = context.BundleRevision,
                    ["deliveryType"] = context.DeliveryType,
                    ["releaseTier"] = context.ReleaseTier,
                    ["channel"] = context.Channel,
                    ["uiLanguage"] = context.UiLanguage,
                };
                var conflicts = DiagnosticSources.AnalyzePorts(facts.Listeners,
                    facts.Services.FirstOrDefault(static s => s.Name == NativeFailureProbe.ServiceName)?.ProcessId, []);
                // Complete is reported as !partial, so any cap or cut marks the report incomplete.
                var report = summary.Build(Guid.NewGuid().ToString("N"), DateTimeOffset.Now, clock.ElapsedMilliseconds, !partial,
                    context, facts, native, product, stack, [], conflicts, redactions);
                report["files"] = new JsonArray(entries.Select(static e => (JsonNode)e).ToArray());
                report["skipped"] = new JsonArray(skipped.Select(static s => (JsonNode)new JsonObject
                {
                    ["source"] = s.Source,
                    ["reason"] = s.Reason,
                }).ToArray());
                // Written last so the files and skipped lists are final. The summary text is
                // redacted again as a whole.
                Add("summary.json", Redact(report.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
            }
            Directory.CreateDirectory(request.Directory);
            // The default name uses local time, e.g. DallaRen-Diagnostics-20250101-093000.zip.
            var path = Path.Combine(request.Directory, request.FileName ?? $"DallaRen-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            // Overwrites the empty placeholder a save picker leaves at the chosen path.
            File.Move(staged, path, true);
            result = new(true, "", path, new FileInfo(path).Length, entries.Count, partial, skipped, redactions, clock.ElapsedMilliseconds);
        }
        catch (Exception error)
        {
            // A missing staged file does not throw. A failure here is swallowed so the original
            // error's code is the one reported.
            try { File.Delete(staged); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            // Order matters. A cancel is CANCELLED only when the caller's token fired; a cancel
            // from the deadline falls to the next arm as a timeout.
            var code = error switch
            {
                OperationCanceledException when cancellation.IsCancellationRequested => "CANCELLED",
                OperationCanceledException or TimeoutException => "DIAGNOSTICS_TIMEOUT",
                DiagnosticExportException export => export.Code,
                DiagnosticRedactionException => "DIAGNOSTICS_REDACTION_VERIFY_FAILED",
                UnauthorizedAccessException => "DIAGNOSTICS_ACCESS_DENIED",
                IOException => "DIAGNOSTICS_WRITE_FAILED",
                _ => "DIAGNOSTICS_EXPORT_FAILED",
            };
            result = new(false, code, null, 0, entries.Count, partial, skipped, redactions, clock.ElapsedMilliseconds);
        }
        // Written after the archive is closed, so this event appears in the next export, not this
        // one.
        DiagnosticJournal.Write(new ExportDoneEvent(result.Succeeded, result.Code, result.Bytes, result.Files,
            redactions.Select(static r => new DiagnosticCount(r.Key, r.Value)).ToArray(), skipped.Count, result.ElapsedMs, result.Partial));
        return result;
    }
}

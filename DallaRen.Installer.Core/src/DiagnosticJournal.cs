/*
 * Holds one process-wide sink, turns each diagnostic event into a single-line JSON envelope and
 * hands it to that sink, and prunes old diagnostic files. Start installs a file sink only if none
 * exists; Use and UseMemory swap in another sink and begin a new session; Reset removes the sink.
 * Write does nothing while no sink is set and counts lines the sink refuses in Dropped. Prune
 * deletes stale partial exports and journal files past the age or size limits, sparing the files
 * the current file sink owns.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace DallaRen.Installer;

public static class DiagnosticJournal {
    /// <summary>
    /// One stopwatch serves both UptimeMs and each envelope's "mono" field, so those values are
    /// unaffected by wall-clock changes.
    /// </summary>
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static IDiagnosticSink? sink;
    private static long sequence;
    private static long dropped;
    /// <summary>
    /// Only Use replaces the session id; Start keeps the one made when the type is initialized.
    /// </summary>
    public static string SessionId { get; private set; } = Guid.NewGuid().ToString("N");
    public static string Process { get; private set; } = "";
    public static string DiagnosticsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Maintenance", "diagnostics");
    public static string JournalDirectory => Path.Combine(DiagnosticsDirectory, "journal");
    public static readonly TimeSpan StaleExport = TimeSpan.FromMinutes(10);
    public static long Dropped => Interlocked.Read(ref dropped);
    public static long UptimeMs => clock.ElapsedMilliseconds;
    public static bool Enabled => Volatile.Read(ref sink) is not null;
    public static IDiagnosticSink? Sink => Volatile.Read(ref sink);
    public static IReadOnlyCollection<string> OwnedPaths => (Volatile.Read(ref sink) as FileDiagnosticSink)?.OwnedPaths ?? Array.Empty<string>();

    public static void Start(string process, string? directory = null, DiagnosticJournalLimits? limits = null) {
        // Once a sink exists, Start returns at once, even when given another process name or
        // directory.
        if (Volatile.Read(ref sink) is not null) return;
        var word = new DiagnosticWord(process).Value;
        Process = word;
        Interlocked.CompareExchange(ref sink, new FileDiagnosticSink(directory ?? JournalDirectory, word, limits), null);
    }

    public static MemoryDiagnosticSink UseMemory(string process) {
        var memory = new MemoryDiagnosticSink();
        Use(memory, process);
        return memory;
    }

    /// <summary>
    /// Starts a new session with a fresh id and a sequence restarted at zero, so the next envelope
    /// has seq 1. A replaced FileDiagnosticSink is disposed, waiting at most two seconds.
    /// </summary>
    public static void Use(IDiagnosticSink target, string process) {
        Process = new DiagnosticWord(process).Value;
        SessionId = Guid.NewGuid().ToString("N");
        Interlocked.Exchange(ref sequence, 0);
        (Interlocked.Exchange(ref sink, target) as FileDiagnosticSink)?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Clears the dropped count but keeps the session id and the sequence.
    /// </summary>
    public static void Reset() {
        (Interlocked.Exchange(ref sink, null) as FileDiagnosticSink)?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        Interlocked.Exchange(ref dropped, 0);
    }

    public static void Write(DiagnosticEvent value, DiagnosticId? operation = null) {
        var current = Volatile.Read(ref sink);
        if (current is null) return;
        string line;
        // An event that fails to serialize is skipped without being counted in Dropped; only a
        // refusal by the sink increments it.
        try { line = Envelope(value, operation); } catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { return; }
        if (!current.TryWrite(value.Level, line)) Interlocked.Increment(ref dropped);
    }

    /// <summary>
    /// With no sink, the flush reports success at once.
    /// </summary>
    public static Task<bool> FlushAsync(TimeSpan timeout) => Volatile.Read(ref sink)?.FlushAsync(timeout) ?? Task.FromResult(true);

    /// <summary>
    /// A window about to close may be the first writer of its process, so the journal is started
    /// here if nothing started it; the display scale is not journaled.
    /// </summary>
    public static void Open(string process, double scale) => Start(process);

    /// <summary>Like the session end: waits at most one second so a closing window is not held.</summary>
    public static void Flush() => FlushAsync(TimeSpan.FromSeconds(1)).Wait(TimeSpan.FromSeconds(1));

    /// <summary>
    /// The metadata fields come first, then "data" holds the event serialized as its runtime type,
    /// so properties of derived event types are included. The sequence number is taken before the
    /// data is serialized, so a failed serialization leaves a gap in seq.
    /// </summary>
    internal static string Envelope(DiagnosticEvent value, DiagnosticId? operation) {
        using var memory = new MemoryStream();
        using (var writer = new Utf8JsonWriter(memory, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) {
            writer.WriteStartObject();
            writer.WriteNumber("v", 1);
            writer.WriteString("at", DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
            writer.WriteNumber("mono", clock.ElapsedMilliseconds);
            writer.WriteNumber("seq", Interlocked.Increment(ref sequence));
            writer.WriteString("sid", SessionId);
            writer.WriteString("proc", Process);
            writer.WriteNumber("pid", Environment.ProcessId);
            writer.WriteString("lvl", value.Level.ToString().ToLowerInvariant());
            writer.WriteString("kind", value.Kind);
            if (DiagnosticScope.Current is { Value.Length: > 0 } scope) writer.WriteString("scope", scope.Value);
            if (operation is { Value.Length: > 0 } operationId) writer.WriteString("op", operationId.Value);
            writer.WritePropertyName("data");
            JsonSerializer.Serialize(writer, value, value.GetType(), DiagnosticJson.Options);
            writer.WriteEndObject();
        }
        // Utf8JsonWriter writes no line breaks by default, so each envelope is one line of a
        // .jsonl file.
        return Encoding.UTF8.GetString(memory.ToArray());
    }
    /// <summary>
    /// Returns how many files were deleted, or 0 when the directory is missing or cannot be listed.
    /// </summary>
    public static int Prune(string? directory = null, DiagnosticJournalLimits? limits = null, DateTimeOffset? now = null) {
        limits ??= DiagnosticJournalLimits.Default;
        var anchor = directory ?? DiagnosticsDirectory;
        // Files owned by the current file sink are never deleted, but their sizes still count
        // toward the retained total.
        var protectedPaths = OwnedPaths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = new List<FileInfo>();
        var staging = new List<FileInfo>();
        var nowUtc = (now ?? DateTimeOffset.UtcNow).UtcDateTime;
        try {
            var root = new DirectoryInfo(anchor);
            if (!root.Exists) return 0;
            files.AddRange(root.EnumerateFiles("requests-*.jsonl").Concat(root.EnumerateFiles("native-*.jsonl")));
            var current = new DirectoryInfo(Path.Combine(anchor, "journal"));
            if (current.Exists && !current.Attributes.HasFlag(FileAttributes.ReparsePoint)) files.AddRange(current.EnumerateFiles("*.jsonl"));
            var stage = new DirectoryInfo(DiagnosticRoots.StagingOf(anchor));
            // Partial exports are deleted only when they were created more than StaleExport ago,
            // measured from now.
            if (stage.Exists && !DiagnosticSources.HasReparsePoint(anchor, stage.FullName)) staging.AddRange(stage.EnumerateFiles("*.zip.partial").Where(file => !file.Attributes.HasFlag(FileAttributes.ReparsePoint) && file.CreationTimeUtc < nowUtc - StaleExport));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        var oldest = nowUtc - limits.MaximumAge;
        var deleted = 0;
        long retained = 0;
        foreach (var file in staging) {
            try { file.Delete(); deleted++; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Newest first, a file is kept while it is younger than MaximumAge and fits the running
        // total. With a 10 MB limit and files of 6, 3 and 4 MB, it keeps 6, keeps 3 (9 MB) and
        // deletes 4 (13 MB). A smaller, older file may still fit afterwards. A file that cannot be
        // deleted counts as retained.
        foreach (var file in files.Where(file => !file.Attributes.HasFlag(FileAttributes.ReparsePoint)).OrderByDescending(file => file.LastWriteTimeUtc)) {
            if (protectedPaths.Contains(file.FullName) || file.LastWriteTimeUtc >= oldest && retained + file.Length <= limits.DirectoryBytes) { retained += file.Length; continue; }
            try { file.Delete(); deleted++; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { retained += file.Length; }
        }
        return deleted;
    }
}

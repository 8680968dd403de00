/*
 * Keeps up to capacity lines in memory and refuses the rest, ignoring the level, and its flush
 * completes at once with true.
 */
using System.Text.Json;

namespace DallaRen.Installer;

public sealed class MemoryDiagnosticSink(int capacity = 4096) : IDiagnosticSink
{
    private readonly object gate = new();
    private readonly List<string> lines = [];
    /// <summary>Return every bounded line accepted so far, in sequence order.</summary>
    public IReadOnlyList<string> Lines { get { lock (gate) return [.. lines]; } }
    /// <summary>Parsed event envelopes for assertions.</summary>
    public IEnumerable<JsonElement> Events =>
        Lines.Select(line =>
        {
            // Clone lets the element outlive the disposed document, and every enumeration parses
            // the lines again.
            using var document = JsonDocument.Parse(line);
            return document.RootElement.Clone();
        });
    public IEnumerable<JsonElement> OfKind(string kind) =>
        Events.Where(e => e.GetProperty("kind").GetString() == kind);
    public bool TryWrite(DiagnosticLevel level, string line)
    {
        lock (gate)
        {
            if (lines.Count >= capacity) return false;
            lines.Add(line);
            return true;
        }
    }
    public Task<bool> FlushAsync(TimeSpan timeout) => Task.FromResult(true);
}

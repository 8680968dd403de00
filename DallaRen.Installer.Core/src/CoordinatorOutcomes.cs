/*
 * Holds the result types for coordinator calls: an exception that carries a code, an optional
 * message and a remote flag, and diagnostic records with counters and per-stage attempts and
 * timings. It also has helpers that classify operation state strings and read or print JSON
 * values.
 */
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// The code is also passed as the base message, so Message equals Code.
/// </summary>
public sealed class CoordinatorException(string code, string? safeMessage = null, bool remote = false) : Exception(code)
{
    public string Code { get; } = code;
    public string? SafeMessage { get; } = safeMessage;
    public bool Remote { get; } = remote;
}

public sealed record CoordinatorStageDiagnostic(long Attempts, long ElapsedMs);

public sealed record CoordinatorDiagnostic(
    string RequestId,
    string Method,
    string Outcome,
    long ElapsedMs,
    IReadOnlyDictionary<string, long> Counters,
    IReadOnlyDictionary<string, CoordinatorStageDiagnostic> Stages)
{
    public string? At { get; init; }
    public string? StartedAt { get; init; }
    public long? ClientElapsedMs { get; init; }
    public string? ErrorCode { get; init; }
    public string? Kind { get; init; }
    public string? Scope { get; init; }
    public string? Session { get; init; }
    public string? LogPath { get; init; }
}

public static class OperationPresentation
{
    /// <summary>
    /// Matching is exact and case-sensitive, and an unlisted state counts as neither terminal nor
    /// waiting.
    /// </summary>
    public static bool IsTerminal(string state)
        => state is "completed" or "failed" or "cancelled" or "rolled_back";

    public static bool IsWaiting(string state)
        => state is "needs-activation" or "needs-recovery" or "waiting-for-reconnect" or "transfer-paused" or "submission-unknown";

    /// <summary>
    /// Returns "" when value is not an object or lacks the property; a string child gives its text,
    /// other kinds give their JSON.
    /// </summary>
    public static string String(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var child) ? child.ToString() : "";

    public static string Format(JsonElement value)
        => JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true });
}

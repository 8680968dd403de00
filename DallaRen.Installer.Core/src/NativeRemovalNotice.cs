using System.Text.Json;

namespace DallaRen.Installer;

public static class NativeRemovalNotice
{
    /// <summary>
    /// A completed removal may leave the local runtime behind; it is reported then.
    /// </summary>
    public static string? LocalRuntime(bool localRuntimePresent, Func<string, string> text) =>
        localRuntimePresent ? text("installerNativeRemoveAllLocalRuntimeNotice") : null;

    /// <summary>
    /// A valid cache is not an installation. Report its absolute path and measured size as a
    /// muted retention notice instead of hiding it or presenting it as a product.
    /// </summary>
    public static (string Text, bool Muted)? Cache(JsonElement? inspected, Func<string, string> text)
    {
        // Anything other than a JSON object produces no notice.
        if (inspected is not { ValueKind: JsonValueKind.Object } value) return null;
        string path = MaintenancePresentation.Text(value, "path");
        // The path is shown on its own line, so it must be non-empty, rooted and free of control
        // characters.
        if (path.Length == 0 || !Path.IsPathRooted(path) || path.Any(char.IsControl)) return null;
        bool measured = value.TryGetProperty("measured", out JsonElement measuredValue) &&
            measuredValue.ValueKind == JsonValueKind.True;
        // A missing or non-numeric bytes value, or one outside Int64, reads as 0.
        long bytes = value.TryGetProperty("bytes", out JsonElement bytesValue) &&
            bytesValue.ValueKind == JsonValueKind.Number && bytesValue.TryGetInt64(out long count)
            ? count : 0;
        // A measured size of zero or less suppresses the notice. An unmeasured cache shows its
        // path without a size.
        if (measured && bytes <= 0) return null;
        return ($"{text("installerNativeCacheKept")}\n{path}" +
            (measured ? $" · {ByteSize.Format(bytes)}" : ""), true);
    }

    /// <summary>
    /// A skipped purge or a report with anything remaining is a failure. A report without a
    /// remaining count is not.
    /// </summary>
    public static string? PurgeFailureKey(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object ||
            MaintenancePresentation.Text(result, "skipped").Length > 0)
        {
            return "installerNativeCachePurgeSkipped";
        }
        // "remaining": 0 is success. Any other number, or a non-number such as "0", is reported as
        // partial.
        if (!result.TryGetProperty("remaining", out JsonElement remaining)) return null;
        return remaining.ValueKind == JsonValueKind.Number && remaining.TryGetInt64(out long count) &&
            count == 0 ? null : "installerNativeCachePurgePartial";
    }
}

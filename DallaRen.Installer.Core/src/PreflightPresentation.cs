/*
 * Turns setup failure codes and advisory JSON into localized checklist text. Keys decides whether
 * a code gets a visible row, and Help and ShowsDetail choose what that row shows. Violation words
 * policy codes that carry numeric required and actual values. Help and DiskDetail read "key:
 * value" lines from a failure message through Detail, while Advisories passes each JSON entry to
 * Memory. All wording comes from the caller's text lookup, and all sizes pass through FormatBytes.
 */
using System.Globalization;
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Promotes stable setup failures to checklist rows that warn before Apply. A check remains in
/// diagnostics; only the small, known set used by customers becomes a visible guided blocker.
/// </summary>
public static class PreflightPresentation
{
    public const string DiskSpace = "INSUFFICIENT_DISK_SPACE";
    public const string HostArchitecture = "UNSUPPORTED_HOST_ARCHITECTURE";
    public const string WindowsVersion = "WINDOWS_VERSION_UNSUPPORTED";
    public const string MediaFoundation = "MEDIA_FOUNDATION_MISSING";
    public const string Virtualization = "VIRTUALIZATION_DISABLED";
    public const string WslServicing = "WSL_OS_UPDATE_REQUIRED";
    public const string WslPolicy = "WSL_DISABLED_BY_POLICY";
    public const string PowerShell = "RUNTIME_POWERSHELL_RESTRICTED";
    public const string MemoryAdvisory = "MEMORY_BELOW_RECOMMENDED";

    /// <summary>
    /// Null keeps a code diagnostics-only. WSL_IMPORT_FAILED is promoted here without a named
    /// constant, and MEMORY_BELOW_RECOMMENDED gets no row here because Memory handles it as an
    /// advisory.
    /// </summary>
    public static (string Title, string Help)? Keys(string code) => code switch
    {
        DiskSpace => ("installerPreflightDiskTitle", "installerPreflightDiskHelpGeneric"),
        HostArchitecture => ("installerPreflightArchTitle", "installerPreflightArchHelp"),
        WindowsVersion => ("installerPreflightBuildTitle", "installerPreflightBuildHelp"),
        MediaFoundation => ("installerPreflightMediaTitle", "installerPreflightMediaHelpClient"),
        Virtualization => ("installerPreflightVirtualizationTitle", "installerPreflightVirtualizationHelp"),
        WslServicing => ("installerPreflightWslServicingTitle", "installerPreflightWslServicingHelp"),
        WslPolicy => ("installerPreflightWslPolicyTitle", "installerPreflightWslPolicyHelp"),
        PowerShell => ("installerPreflightPowerShellTitle", "installerPreflightPowerShellHelp"),
        "WSL_IMPORT_FAILED" => ("installerPreflightImportTitle", "installerPreflightImportHelp"),
        _ => null
    };

    /// <summary>Only host detail rows show their measured detail.</summary>
    public static bool ShowsDetail(string code) => code is DiskSpace or HostArchitecture or WindowsVersion or MediaFoundation or PowerShell;

    /// <summary>
    /// Only two codes get help that depends on the message. Media help picks the server wording
    /// when the edition line reads exactly server, and disk help fills in the volume and sizes.
    /// Other codes, and disk messages whose details fail DiskDetail, return null.
    /// </summary>
    public static string? Help(string code, string safeMessage, Func<string, string> text)
    {
        if (code == MediaFoundation)
            return text(Detail(safeMessage, "edition") == "server" ? "installerPreflightMediaHelpServer" : "installerPreflightMediaHelpClient");
        if (code != DiskSpace) return null;
        if (DiskDetail(safeMessage) is not var (volume, required, available)) return null;
        return string.Format(CultureInfo.CurrentCulture, text("installerPreflightDiskHelp"),
            volume, FormatBytes(required, SizeRounding.Up), FormatBytes(available, SizeRounding.Down));
    }

    /// <summary>
    /// Returns the trimmed value of the first line that starts with key plus a colon and a space,
    /// or an empty string for a blank message or no match. For example, lines "volume: D:" and
    /// "required: 42" give "42" for key required.
    /// </summary>
    public static string Detail(string safeMessage, string key)
    {
        if (string.IsNullOrWhiteSpace(safeMessage)) return "";
        foreach (var raw in safeMessage.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // The match is ordinal and needs the exact separator, so "Required: 42" or
            // "required:42" is not found.
            if (line.StartsWith(key + ": ", StringComparison.Ordinal))
                return line[(key.Length + 2)..].Trim();
        }
        return "";
    }

    /// <summary>The volume is bounded to one Windows path length.</summary>
    public static (string Volume, long Required, long Available)? DiskDetail(string safeMessage)
    {
        if (string.IsNullOrWhiteSpace(safeMessage)) return null;
        var volume = Detail(safeMessage, "volume");
        // NumberStyles.None accepts plain digits only, so a sign, a separator or a decimal point
        // fails the parse and makes the whole result null.
        var required = long.TryParse(Detail(safeMessage, "required"), NumberStyles.None, CultureInfo.InvariantCulture, out var requiredBytes);
        var available = long.TryParse(Detail(safeMessage, "available"), NumberStyles.None, CultureInfo.InvariantCulture, out var availableBytes);
        return volume.Length is > 0 and <= 260 && required && available ? (volume, requiredBytes, availableBytes) : null;
    }

    /// <returns>A customer-facing threshold label, including sizes, or null for an unknown policy value.</returns>
    public static string? Violation(string code, string required, string actual, Func<string, string> text)
    {
        // Disk sizes parse as long, with required rounded up and actual rounded down as in Help.
        // OS builds parse as int and are shown unformatted. A non-digit value or any other code
        // gives null.
        if (code is DiskSpace && long.TryParse(required, NumberStyles.None, CultureInfo.InvariantCulture, out var req)
            && long.TryParse(actual, NumberStyles.None, CultureInfo.InvariantCulture, out var act))
            return string.Format(CultureInfo.CurrentCulture, text("installerReleaseDiskSpace"),
                FormatBytes(req, SizeRounding.Up), FormatBytes(act, SizeRounding.Down));
        if (code is "MINIMUM_OS_NOT_MET" && int.TryParse(required, NumberStyles.None, CultureInfo.InvariantCulture, out var reqBuild)
            && int.TryParse(actual, NumberStyles.None, CultureInfo.InvariantCulture, out var actBuild))
            return string.Format(CultureInfo.CurrentCulture, text("installerReleaseWindowsBuild"), reqBuild, actBuild);
        return null;
    }

    /// <summary>Promotes only understood advisory values. Unknown codes remain diagnostic-only and never become guidance.</summary>
    public static IReadOnlyList<string> Advisories(JsonElement advisories, Func<string, string> text)
    {
        var result = new List<string>();
        if (advisories.ValueKind != JsonValueKind.Array) return result;
        // Only the first eight entries are examined, and entries that Memory rejects are dropped.
        // A non-array gives an empty list, and an array may give fewer than eight lines.
        foreach (var advisory in advisories.EnumerateArray().Take(8))
            if (Memory(advisory, text) is { } memory) result.Add(memory);
        return result;
    }

    public static string? Memory(JsonElement advisory, Func<string, string> text)
    {
        // Reads a non-negative integer that fits in a long. A missing property, a non-number, a
        // fraction or a negative value reads as 0, which the checks below treat as absent.
        long Number(string key) => advisory.ValueKind == JsonValueKind.Object && advisory.TryGetProperty(key, out var value) &&
            value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number >= 0 ? number : 0;
        if (advisory.ValueKind != JsonValueKind.Object || !advisory.TryGetProperty("code", out var code) || code.GetString() != MemoryAdvisory) return null;
        var hostBytes = Number("hostBytes");
        var wslBytes = Number("wslBytes");
        var recommended = Number("recommendedBytes");
        // Host memory and the recommendation must both be present. Host memory is rounded down and
        // the recommendation up.
        if (hostBytes <= 0 || recommended <= 0) return null;
        var result = string.Format(CultureInfo.CurrentCulture, text("installerPreflightMemoryAdvisory"),
            FormatBytes(hostBytes, SizeRounding.Down), FormatBytes(recommended, SizeRounding.Up));
        // The WSL sentence is appended after one space, and only for a positive WSL size. A source
        // of exactly wslconfig picks the configured wording and anything else the default; the
        // size uses nearest rounding.
        if (wslBytes > 0)
        {
            var source = advisory.TryGetProperty("source", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
            result += " " + string.Format(CultureInfo.CurrentCulture, text(source == "wslconfig" ? "installerPreflightMemoryWslConfigured" : "installerPreflightMemoryWslDefault"), FormatBytes(wslBytes));
        }
        return result;
    }

    /// <summary>Localized sizes for setup microcopy; exact raw measurements remain available in diagnostics.</summary>
    public static string FormatBytes(long bytes, SizeRounding rounding = SizeRounding.Nearest) => ByteSize.Precise(bytes, rounding);
}

namespace DallaRen.Installer;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// §B.11.13 / §B.12.1-§B.12.2: classifies a bootstrapper log into stable codes by contiguous literal
/// match first, with exit code as fallback. Reboot-required 3010 rows are not failures, and
/// ERROR_INSTALL_ALREADY_RUNNING (1618) is bundle-global busy.
/// </summary>
public static partial class NativeFailureClassifier
{
    public const string DeviceServiceStartFailed = "DEVICE_SERVICE_START_FAILED";
    public const string DeviceDataNotProtected = "DEVICE_DATA_NOT_PROTECTED";
    public const string InstallerBusy = "NATIVE_INSTALLER_BUSY";
    public const string FilesInUse = "NATIVE_FILES_IN_USE";
    public const string ClientRunning = "NATIVE_CLIENT_RUNNING";
    public const string Cancelled = "NATIVE_INSTALL_CANCELLED";
    /// <summary>
    /// §B.11.13: tail-window classification, the LATEST mirrored failure and error wins, headers can
    /// precede it by megabytes of repair logging. The window is 256 KiB.
    /// </summary>
    public const int TailBytes = 262_144;

    /// <summary>
    /// §B.22.4a: when the classification is a device-service code, the immediate preflight is run and
    /// its result is attached as the observation: the blocking code and its detail, or that no
    /// conflict was found. The code itself is kept. A preflight that throws leaves the
    /// classification unchanged.
    /// </summary>
    public static Classification? WithPreflight(Classification? classified, Func<DevicePreflightResult> preflight)
    {
        // A null or non-device-service classification is returned as is, and the preflight is
        // never invoked.
        if (classified is not { } first || !DeviceServicePreflight.IsCode(first.Code)) { return classified; }
        DevicePreflightResult result;
        try
        {
            result = preflight();
        }
        catch (Exception)
        {
            return classified;
        }
        // Code, InstallerError and Package are kept. Only Observed is replaced.
        return first with
        {
            Observed = "device preflight after the refusal: "
                + (result.Blocks
                    ? result.Code + (result.Detail.Length > 0 ? "\n" + result.Detail : "")
                    : "no conflict found" + (result.PortsChecked ? "" : " (ports not checked)"))
        };
    }

    // §B.22.4a / §B.22.9: the engine's Failed row, mirroring the failure code in its code= value.
    [GeneratedRegex(@"DallaRen BA: phase=Failed key=[A-Za-z0-9_]+ code=([A-Z][A-Z0-9_]{2,95}) ", RegexOptions.CultureInvariant)]
    private static partial Regex MirroredFailure();

    // §B.11.13: the bootstrapper's own error rows, optionally naming the package.
    [GeneratedRegex(@"Installer error (\d{1,10})(?: in package ([A-Za-z0-9_.]{1,64}))?:", RegexOptions.CultureInvariant)]
    private static partial Regex InstallerError();

    // "Applying execute package: <id>," names the package that the following error rows apply to.
    [GeneratedRegex(@"Applying execute package: ([A-Za-z0-9_.]{1,64}),", RegexOptions.CultureInvariant)]
    private static partial Regex ExecutePackage();

    /// <summary>
    /// Classify <paramref name="logPath"/>, reading only the TAIL window (256 KiB, bytes
    /// [length-262144, length]) so a huge repair log is never fully loaded, a failure LATER than a
    /// success header still classifies. Missing/unreadable logs classify by exit code alone.
    /// </summary>
    public static Classification? Classify(string? logPath, int exitCode)
    {
        if (string.IsNullOrEmpty(logPath)) { return ClassifyText("", exitCode); }

        try
        {
            using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // §H.2 C19: encoding-aware tail. Logs may be UTF-16LE or ANSI: sniff the encoding from the
            // prefix, keep the tail start on a UTF-16 unit boundary, and decode the tail with the
            // detected encoding (a tail from offset 0 is decoded from its own preamble).
            var prefix = new byte[(int)Math.Min(stream.Length, 4096)];
            // An empty log gives a zero-length prefix, and nothing is read.
            stream.ReadExactly(prefix);
            var encoding = DiagnosticTextCodec.Sniff(prefix);

            var start = Math.Max(0L, stream.Length - TailBytes);
            // UTF-16 text is in 2-byte units, so an odd tail start is moved one byte forward. For
            // example, a 262,145-byte log gives start 1, which becomes 2, and the window shrinks
            // by one byte.
            if (DiagnosticTextCodec.UnitBytes(encoding) == 2 && (start & 1) == 1) { start += 1; }

            stream.Seek(start, SeekOrigin.Begin);
            // The tail is at most TailBytes long, or one byte less after alignment.
            var tail = new byte[stream.Length - start];
            stream.ReadExactly(tail);

            // A tail from offset 0 still holds the file's preamble, so it is decoded on its own. A
            // later start has no preamble and needs the encoding sniffed from the prefix.
            var (log, _) = start == 0
                ? DiagnosticTextCodec.Decode(tail)
                : DiagnosticTextCodec.Decode(tail, encoding);
            return ClassifyText(log, exitCode);
        }
        // A missing or unreadable log classifies by exit code alone.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Only these exception types fall back. Any other exception propagates to the caller.
            return ClassifyText("", exitCode);
        }
    }

    /// <summary>The literal-pattern classifier, public so the locale-free contract can be tested directly.</summary>
    public static Classification? ClassifyText(string log, int exitCode)
    {
        // Mirrored installer failure first, the LATEST one wins (a FIRST match would miss an
        // engine-chatter process exit scanned above a real late failure). Device-service only, others
        // stay device-agnostic.
        var mirrored = MirroredFailure().Matches(log).LastOrDefault()?.Groups[1].Value;
        // Other mirrored codes fall through to the row scan. A missing match leaves mirrored null,
        // and the "is" pattern is then false.
        if (DeviceServicePreflight.IsCode(mirrored) || mirrored is DeviceServiceStartFailed or FilesInUse)
        {
            // InstallerError is null, so Line renders as "bootstrapper: <code>".
            return new Classification(mirrored, null, "");
        }

        // The bootstrapper's own error rows, "Installer error <n> in package <id>:", never the MSI
        // summary's wrapped "installer error code" (a different, unanchored shape).
        string package = "";
        foreach (var line in log.Split('\n'))
        {
            var execute = ExecutePackage().Match(line);
            // An execute-package row sets the package for the rows after it. It is never an error
            // row, so scanning moves on.
            if (execute.Success) { package = execute.Groups[1].Value; continue; }

            var installerError = InstallerError().Match(line);
            // Up to ten digits can exceed int range. Such a row fails TryParse and is skipped
            // rather than deciding. NumberStyles.None accepts digits only.
            if (!installerError.Success || !int.TryParse(installerError.Groups[1].Value,
                NumberStyles.None, CultureInfo.InvariantCulture, out var number)) { continue; }
            // A package named in the error row itself overrides the one taken from the last
            // execute-package row.
            if (installerError.Groups[2].Success) { package = installerError.Groups[2].Value; }

            // The first parsed error row decides: a number without a code here (such as a
            // reboot-required 3010) classifies as no failure.
            var code = number switch
            {
                // §B.22.4c: the wrapped MSI 25002 and the wrapped rollback 25003 both arrive as 1920;
                // these bind only when the row belongs to the device-service package.
                1920 or 25002 when package == ComponentIdentities.DeviceService.BurnPackageId => DeviceServiceStartFailed,
                25003 when package == ComponentIdentities.DeviceService.BurnPackageId => DeviceDataNotProtected,
                1618 => InstallerBusy,            // ERROR_INSTALL_ALREADY_RUNNING, bundle-global busy
                25001 => ClientRunning,
                1602 => Cancelled,                // MSI user cancel
                _ => null,
            };
            if (code != null) { return new Classification(code, number, package); }
            // Only the first error row that parses decides. If its number maps to no code, the
            // result is null, no later rows are scanned, and the exit-code fallback is never
            // consulted.
            return null;
        }

        // No mirrored or row evidence: only exit code 1223 (elevation declined) or 1602 (cancel)
        // classify, as a cancellation.
        return exitCode is 1223 or 1602 ? new Classification(Cancelled, null, "") : null;
    }

    /// <param name="Observed">§B.22.4a (H36): WHY this code was assigned when it is an OBSERVATION
    /// rather than proof (the preflight result recorded after a first-attempt device-service refusal;
    /// the preflight sees PRESENT STATE, not what attempt 1 hit).</param>
    public sealed record Classification(string Code, int? InstallerError,
        string Package, string Observed = "")
    {
        /// <summary>
        /// For example, error 1618 with no package and no observation renders as "installer error:
        /// 1618".
        /// </summary>
        public string Line => InstallerError is { } number
            ? $"installer error: {number.ToString(CultureInfo.InvariantCulture)}{(Package.Length > 0 ? $" ({Package})" : "")}{(Observed.Length > 0 ? $"\n{Observed}" : "")}"
            : $"bootstrapper: {Code}{(Observed.Length > 0 ? $"\n{Observed}" : "")}";
    }
}

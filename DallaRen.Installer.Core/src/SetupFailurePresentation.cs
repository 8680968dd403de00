/*
 * Reduces a setup failure message to one localized message key, then to a hint key and a button
 * label. Key checks fixed prefixes first, then the leading code before the first colon or newline.
 * Only for a MAINTENANCE_EXIT_ line does it use the native exit number, reading the log named on
 * the second line at most once when the number alone cannot decide. HintKey takes the result of
 * Key; a message key with no case there gets the generic retry hint.
 */
using System.Globalization;

namespace DallaRen.Installer;

/// <summary>Maps the redacted failure row to a short next step. Exact exit numbers stay in support only.</summary>
public static class SetupFailurePresentation
{
    public const string ToolRunningKey = "installerSetupToolRunning";
    public const string CacheBusyKey = "installerSetupCacheBusy";
    public const string FailedKey = "installerSetupFailed";
    public const string LaunchBlockedKey = "installerSetupLaunchBlocked";
    public const string ClockKey = "installerSetupClockCheck";
    public const string ProxyAuthKey = "installerSetupProxyAuth";
    public const string ProxyUnreachableKey = "installerSetupProxyUnreachable";
    public const string NetworkKey = "installerSetupNetworkFailed";
    public const string ElevationDeclinedKey = "installerSetupElevationDeclined";
    public const string RestartRequiredKey = "installerSetupRestartRequired";
    public const string InstallerBusyKey = "installerSetupInstallerBusy";
    public const string OpenUnconfirmedKey = "installerSetupOpenUnconfirmed";
    /// <summary>Package bytes or publisher identity could not be trusted (never reworded as "network").</summary>
    public const string VerificationFailedKey = "installerSetupVerificationFailed";
    public const string RetryHintKey = "installerSetupRetryHint";
    /// <summary>A previous product Setup stopped abruptly.</summary>
    public const string PreviousUnfinishedKey = "installerSetupPreviousUnfinished";
    public const string RetryShortHintKey = "installerSetupRetryShortHint";
    public const string CancelledStopHintKey = "installerSetupCancelledStopHint";

    /// <summary>
    /// Message prefixes and codes matched by Key; LaunchRefused is the prefix that
    /// SetupLaunch.Start writes before a native error code.
    /// </summary>
    public const string LaunchRefused = "MAINTENANCE_START_REFUSED";
    public const string PendingRestart = "PREVIOUS_SETUP_PENDING_RESTART_REQUIRED";
    public const string ReadyNotConfirmed = "MAINTENANCE_READY_NOT_CONFIRMED";
    /// <summary>
    /// Exit numbers checked directly, before any log is read.
    /// </summary>
    public const int ToolRunningExit = 170;
    public const int OpenUnconfirmedExit = 1460;

    /// <param name="readLog">Best-effort reader for the native log path.</param>
    public static string Key(string? message, Func<string, string?>? readLog = null)
    {
        if (string.IsNullOrEmpty(message)) return FailedKey;
        // Prefix checks run before the code is split out, so a TARGET_BUSY or refused-launch
        // message matches whatever text follows the prefix.
        if (message.StartsWith("TARGET_BUSY", StringComparison.Ordinal))
            return CacheBusyKey;
        if (message.StartsWith(LaunchRefused, StringComparison.Ordinal)) return LaunchBlockedKey;
        // The code is the trimmed text before the first newline or colon; for example,
        // "DISTRIBUTION_HTTP_503: Service Unavailable" gives DISTRIBUTION_HTTP_503.
        var code = message.Split(['\n', ':'], 2)[0].Trim();
        if (code is "METADATA_ISSUED_IN_FUTURE" or "CLOCK_ROLLBACK_DETECTED" or "METADATA_EXPIRED")
            return ClockKey;
        if (code == "DISTRIBUTION_PROXY_AUTH_REQUIRED") return ProxyAuthKey;
        if (code == "DISTRIBUTION_PROXY_UNREACHABLE") return ProxyUnreachableKey;
        // A stable network code or retryable server error is recoverable. Do not regex prose.
        if (IsNetworkCode(code)) return NetworkKey;
        if (code is "MAINTENANCE_SIGNATURE_OR_HASH_INVALID"
            or "ARTIFACT_DIGEST_MISMATCH" or "ARTIFACT_SIZE_MISMATCH" or "METADATA_DIGEST_MISMATCH")
            return VerificationFailedKey;
        if (code == PendingRestart) return PreviousUnfinishedKey;
        if (code == ReadyNotConfirmed) return OpenUnconfirmedKey;
        // Only a native exit line may consult the log; untrusted log prose never selects guidance
        // unless it carries an exact, stable native term.
        if (!message.StartsWith("MAINTENANCE_EXIT_", StringComparison.Ordinal)) return FailedKey;
        var lines = message.Split('\n', 2);
        // The exit number must be plain digits right up to the newline. "MAINTENANCE_EXIT_1603"
        // parses to 1603, while a trailing colon or space makes the whole message fall back to the
        // generic key.
        if (!int.TryParse(lines[0].AsSpan("MAINTENANCE_EXIT_".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var exitCode)) return FailedKey;
        if (exitCode == ToolRunningExit) return ToolRunningKey;
        string? log = null;
        bool read = false;
        // Reads the log at most once and remembers the result, including null, because both the
        // 1603 check and the native classifier may ask for it. Without a second line no reader is
        // called.
        string? ReadLog()
        {
            if (read) return log;
            read = true;
            try
            {
                if (lines.Length > 1) log = readLog?.Invoke(lines[1].Trim());
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // An unreadable log leaves the exit number alone to decide.
            }
            return log;
        }
        // ERROR_INSTALL_FAILURE is generic. Trust only the exact native term.
        if (exitCode == 1603 && ReadLog()?.Contains("key=" + ToolRunningKey, StringComparison.Ordinal) == true) return ToolRunningKey;
        // A 1603 without the exact term is not decided by these checks and reaches the native
        // classifier below.
        if (exitCode is 1223 or 1602) return ElevationDeclinedKey;
        if (exitCode == OpenUnconfirmedExit) return OpenUnconfirmedKey;
        if (exitCode == 1618) return InstallerBusyKey;
        // Any remaining exit number, including 1603, is classified from the log text. With no
        // readable log the result is the generic failure key.
        var native = ReadLog() is { } nativeText ? NativeFailureClassifier.ClassifyText(nativeText, exitCode)?.Code : null;
        return native switch
        {
            "NATIVE_INSTALL_CANCELLED" => ElevationDeclinedKey,
            "NATIVE_INSTALLER_BUSY" => InstallerBusyKey,
            _ => FailedKey
        };
    }

    /// <summary>Metadata and artifact download are network. Package trust is verification.</summary>
    private static bool IsNetworkCode(string code)
        => code is "DISTRIBUTION_UNREACHABLE" or "METADATA_REQUEST_TIMEOUT" or "ARTIFACT_REQUEST_TIMEOUT"
            or "ARTIFACT_DOWNLOAD_FAILED" or "METADATA_READ_FAILED" or "ARTIFACT_HEADER_TIMEOUT"
            or "ARTIFACT_READ_TIMEOUT" or "ARTIFACT_DOWNLOAD_INTERRUPTED"
            || IsServerError(code, "DISTRIBUTION_HTTP_") || IsServerError(code, "ARTIFACT_HTTP_");

    /// <summary>
    /// True only for the prefix plus exactly three characters, a 5 followed by two ASCII digits.
    /// DISTRIBUTION_HTTP_503 qualifies, but DISTRIBUTION_HTTP_404 and DISTRIBUTION_HTTP_5030 do
    /// not.
    /// </summary>
    private static bool IsServerError(string code, string prefix)
        => code.Length == prefix.Length + 3 && code.StartsWith(prefix, StringComparison.Ordinal)
            && code[prefix.Length] == '5' && char.IsAsciiDigit(code[^2]) && char.IsAsciiDigit(code[^1]);

    /// <summary>
    /// The Open intent gets a reopen label and every other intent a retry label.
    /// </summary>
    public static string ActionKey(PreparationIntent intent) => intent == PreparationIntent.Open
        ? "installerSetupReopen" : "installerSetupRetry";

    /// <summary>
    /// Keys without a hint of their own share the short retry hint, and installerCancelled matches
    /// SetupCancelPolicy.CancelledKey. Anything unlisted, including FailedKey, gets the general
    /// retry hint.
    /// </summary>
    public static string HintKey(string messageKey) => messageKey switch
    {
        NetworkKey => "installerSetupNetworkHint",
        ElevationDeclinedKey => "installerSetupElevationDeclinedHint",
        RestartRequiredKey => "installerSetupRestartHint",
        InstallerBusyKey => "installerSetupInstallerBusyHint",
        OpenUnconfirmedKey => "installerSetupOpenUnconfirmedHint",
        VerificationFailedKey => "installerSetupVerificationHint",
        PreviousUnfinishedKey => "installerSetupPreviousUnfinishedHint",
        LaunchBlockedKey or ToolRunningKey or CacheBusyKey or ProxyAuthKey or ClockKey or ProxyUnreachableKey => RetryShortHintKey,
        "installerCancelled" => CancelledStopHintKey,
        _ => RetryHintKey
    };
}

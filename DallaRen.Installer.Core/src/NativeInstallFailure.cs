/*
 * Decides how a native install failure is reported: Unchanged compares before and after snapshots,
 * Code and SessionCode turn that result or a session state into a failure code, and Detail builds
 * the multi-line log text. A snapshot carrying an error code can never count as unchanged.
 */
using System.Globalization;

namespace DallaRen.Installer;

/// <summary>Dependency-free rules for the composite helper's real failure.</summary>
public static class NativeInstallFailure
{
    /// <summary>True when comparing read models proves that no composite component changed.</summary>
    /// <remarks>An uninspectable side must remain a change, unknown result.</remarks>
    public static bool Unchanged(NativeInstallationSnapshot before, NativeInstallationSnapshot after) =>
        before.ErrorCode.Length == 0 && after.ErrorCode.Length == 0
        && Same(before.Client, after.Client)
        && Same(before.DeviceService, after.DeviceService)
        && Same(before.Maintenance, after.Maintenance);

    /// <summary>
    /// A component counts as unchanged only if Installed, PackageRevision and ProductCode all
    /// match; a difference in any one of them is a change.
    /// </summary>
    private static bool Same(NativeComponent before, NativeComponent after) =>
        before.Installed == after.Installed
        && before.PackageRevision == after.PackageRevision
        && before.ProductCode == after.ProductCode;

    /// <summary>
    /// Pass true only when Unchanged proved no change; otherwise the outcome stays unconfirmed.
    /// </summary>
    public static string Code(bool unchanged) =>
        unchanged ? "NATIVE_INSTALL_FAILED" : "NATIVE_INSTALL_UNCONFIRMED";

    /// <summary>
    /// Example: exit 1603, no classification, service already stopped before launch gives false, so
    /// the attempt is not blamed.
    /// </summary>
    public static bool ServiceStoppedByAttempt(int exitCode, string? classifiedCode, bool stoppedBeforeLaunch) =>
        exitCode == 0 || classifiedCode == "DEVICE_SERVICE_START_FAILED" || (classifiedCode is null && !stoppedBeforeLaunch);

    /// <summary>
    /// For "failed", an unchanged value of null or false both give NATIVE_INSTALL_UNCONFIRMED.
    /// </summary>
    public static string? SessionCode(string state, bool? unchanged = null) => state switch
    {
        "failed" => Code(unchanged == true),
        "readback-unknown" => "NATIVE_READBACK_MISMATCH",
        "device-service-stopped" => "DEVICE_SERVICE_START_FAILED",
        "restart-required" => "RESTART_REQUIRED",
        _ => null
    };

    /// <summary>
    /// Example: exit -1 renders as "exit code: -1 (0xFFFFFFFF)". Blank classification or finding
    /// lines are left out.
    /// </summary>
    public static string Detail(int exitCode, bool unchanged, string? finding, string log, string? classification = null) =>
        "exit code: " + exitCode.ToString(CultureInfo.InvariantCulture)
        + " (0x" + exitCode.ToString("X8", CultureInfo.InvariantCulture) + ")"
        + "\nwindows components: " + (unchanged ? "unchanged (re-read)" : "changed or unknown")
        + (string.IsNullOrWhiteSpace(classification) ? "" : "\n" + classification.Trim())
        + (string.IsNullOrWhiteSpace(finding) ? "" : "\n" + finding.Trim())
        + "\nlog: " + log;
}

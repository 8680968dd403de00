using System.ComponentModel;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security;

namespace DallaRen.Installer;

/// <summary>Smart App Control and Device Guard signal a block by a fixed set of codes that a sentence under "failed" reads as a defect. One classifier is shared by the service start result and the client launch result, so both report the same plain condition, and a block is never retried (_client/client-phase-1-scope.md: a block is surfaced).</summary>
public static class ApplicationControl
{
    public const string DeviceServiceBlocked = "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL";
    public const string ClientBlocked = "CLIENT_BLOCKED_BY_APP_CONTROL";
    private const string StatePrefix = "smart app control: ";

    /// <summary>577 load refused, 1260 not authorized by a group assignment, 4551 a Device Guard policy denies the image. 430 is deliberately not here: it is also every package whose writer died, and the deployment log is what tells those apart.</summary>
    public static bool IsBlock(long? error) => error is 577 or 1260 or 4551;

    /// <summary>SERVICE_START_ERROR_577 from the coordinator classifies exactly like the Windows client's 577.</summary>
    public static bool IsBlockedStart(string? startCode)
        => startCode is not null && startCode.StartsWith("SERVICE_START_ERROR_", StringComparison.Ordinal)
            && long.TryParse(startCode["SERVICE_START_ERROR_".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            && IsBlock(code);

    public static bool IsCode(string code) => code is DeviceServiceBlocked or ClientBlocked;

    /// <summary>Which sentence a block gets, because the service and client cases name opposite actions. Shared with <see cref="ConfigurationFlow.Describe"/> so the computed title is the one its confirmation check reads.</summary>
    public static string TitleKey(string code) => code == ClientBlocked ? "installerAppControlClientTitle" : "installerAppControlDeviceTitle";

    public static string HelpKey(string detail) => SmartAppControlOn(detail) ? "installerAppControlSmartHelp" : "installerAppControlHelp";

    /// <summary>Smart App Control on is different information from App Control generally: Device Guard code integrity can hold 4551 with CI\Policy at off, and telling such a person to use an administrator approval prompt that never appears would be the defect this branch exists to remove.</summary>
    public static bool SmartAppControlOn(string? detail)
        => detail is not null && detail.Replace("\r\n", "\n").Split('\n').SelectMany(line => line.Split(" · "))
            .Any(part => part.Trim() == StateLine("on"));

    public static string StateLine(string state) => StatePrefix + state;

    /// <summary>0 off, 1 on, 2 evaluation. Any other value is reported as what it is, not folded into off.</summary>
    [SupportedOSPlatform("windows")]
    public static string ReadSmartAppControl()
    {
        using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var policy = hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy");
        return policy?.GetValue("VerifiedAndReputablePolicyState") switch
        {
            0 => "off",
            1 => "on",
            2 => "evaluation",
            null => "unknown",
            _ => "other",
        };
    }

    /// <summary>Three classes a launch failure can be.</summary>
    /// <returns>Title key, wire code, and a detail line for the report, or the generic failure with nothing</returns>
    public static (string Title, string Code, string? Detail) LaunchFailure(Exception error, Func<string>? smartAppControl = null)
    {
        for (Exception? failure = error; failure is not null; failure = failure.InnerException)
            if (failure is Win32Exception win32 && IsBlock(win32.NativeErrorCode))
                return ("installerAppControlClientTitle", ClientBlocked, ClientBlocked + '\n' + "launch: error " + win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture) + '\n' + (smartAppControl ?? ReadStateLine)());
        return ("installerLaunchFailed", "CLIENT_LAUNCH_FAILED", null);
    }

    /// <summary>The registry may be unreadable to the elevated host; that is reported as unknown rather than folded into off.</summary>
    public static string ReadStateLine()
    {
        if (!OperatingSystem.IsWindows()) return StateLine("unknown");
        try { return StateLine(ReadSmartAppControl()); }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException) { return StateLine("unknown"); }
    }
}

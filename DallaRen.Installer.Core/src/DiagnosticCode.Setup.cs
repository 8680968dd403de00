namespace DallaRen.Installer;

/// <summary>Setup's failure keys and the way a setup failure is read, worded and turned into an exit code.</summary>
public readonly partial record struct DiagnosticCode
{
    public const string BrowserDownloadOOD = "installerSetupBrowserDownloadOutdated";
    public const string RefusedHelperTrust = SetupFailurePresentation.VerificationFailedKey;
    public const string CSharpInstallerFailed = "CSHARP_INSTALLER_FAILED";

    /// <summary>The key a failed maintenance installer's exit code stands for, until its log says more.</summary>
    public static string HelperExitFor(ManagedInstallExitCode code) => code switch
    {
        ManagedInstallExitCode.ToolRunning => SetupFailurePresentation.ToolRunningKey,
        ManagedInstallExitCode.ElevationDeclined or ManagedInstallExitCode.Cancelled => SetupFailurePresentation.ElevationDeclinedKey,
        ManagedInstallExitCode.OpenUnconfirmed => SetupFailurePresentation.OpenUnconfirmedKey,
        ManagedInstallExitCode.InstallerBusy => SetupFailurePresentation.InstallerBusyKey,
        _ => SetupFailurePresentation.FailedKey,
    };

    /// <summary>
    /// A catalog key or a leading code ("CODE: argument") is kept with its argument; any other
    /// message is filed under the fallback code with the whole message as argument.
    /// </summary>
    public static (string ErrorKey, string? ErrorArgument) Failure(Exception error, string fallback)
    {
        var parts = error.Message.Split(':', 2);
        var lead = parts[0].Trim();
        if (ErrorCatalog.Text(lead) is not null) return (lead, null);
        return IsCode(lead) ? (lead, parts.Length > 1 ? parts[1].Trim() : null) : (fallback, error.Message);
    }

    /// <summary>The failure line setup shows in its details: the catalog's wording or the code, then the argument.</summary>
    public static string LocalizedSetupFailure(string key, string? argument) =>
        (ErrorCatalog.Text(key) ?? key) + (string.IsNullOrEmpty(argument) ? "" : ": " + argument);

    /// <summary>The exit code setup ends with for a failure key or code it knows, else null.</summary>
    public static int? ExitCodeFor(string key) => key switch
    {
        SetupFailurePresentation.ReadyNotConfirmed or SetupFailurePresentation.OpenUnconfirmedKey => SetupFailurePresentation.OpenUnconfirmedExit,
        SetupFailurePresentation.PendingRestart => 3010,
        SetupFailurePresentation.ToolRunningKey => SetupFailurePresentation.ToolRunningExit,
        NativeFailureClassifier.InstallerBusy or SetupFailurePresentation.InstallerBusyKey => 1618,
        NativeFailureClassifier.Cancelled or SetupFailurePresentation.ElevationDeclinedKey => 1602,
        CSharpInstallerFailed => 1603,
        _ => null,
    };
}

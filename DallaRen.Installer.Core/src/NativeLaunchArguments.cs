namespace DallaRen.Installer;

/// <summary>Native launch argument recipes.</summary>
public static class NativeLaunchArguments
{
    /// <summary>Temporary path for the composite helper engine log.</summary>
    public static string CompositeLogPath(string sessionDigest, string attempt, string? temporary = null) =>
        Path.Combine(temporary ?? Path.GetTempPath(), $"DallaRen-Native-compose-{sessionDigest[..Math.Min(12, sessionDigest.Length)]}-{attempt}.log");

    /// <summary>User-requested composite helper execution: the complete Wix switch spelling pinned by the product.</summary>
    public static string[] Composite(string progressToken, string logPath, string installFolder) =>
        ["/quiet", "/norestart", "ClientSelected=1", "DeviceSelected=1", "ApplySelection=1",
         "InstallFolder=" + installFolder, "--setup-ready=" + progressToken, "/log", logPath];

    /// <summary>Install folder for the composite: the installed client's folder, else the default.</summary>
    public static string CompositeInstallFolder(NativeInstallationSnapshot current) =>
        current.Client.Installed && Path.GetDirectoryName(current.Client.Path) is { Length: > 0 } folder
            ? folder : InstallerPolicy.DefaultInstallFolder();

    /// <summary>Temporary path for the setup maintenance helper engine log.</summary>
    public static string SetupMaintenanceLogPath(string session, string? temporary = null) =>
        Path.Combine(temporary ?? Path.GetTempPath(), "DallaRen-Setup-Maintenance-" + session + ".log");

    /// <summary>Unattended repair and resume execution.</summary>
    public static string[] SetupMaintenance(string readyToken, SetupLaunchOptions handoff, string logPath) =>
        ["/quiet", "/norestart", "--setup-ready=" + readyToken,
         .. handoff.MaintenanceArguments(), "/log", logPath];

    /// <summary>Temporary path for the tool update helper engine log.</summary>
    public static string ToolUpdateLogPath(string resumeId, string? temporary = null) =>
        Path.Combine(temporary ?? Path.GetTempPath(), "DallaRen-Tool-Update-" + resumeId + ".log");

    /// <summary>Unattended tool update repair or resume execution.</summary>
    public static string[] ToolUpdate(string progressToken, SetupLaunchOptions handoff, string logPath) =>
        (handoff.ResumeId is null && handoff.UpdatedTo is null)
            ? throw new ArgumentException("installerInvalidOptions")
            : ["/quiet", "/norestart", "--setup-ready=" + progressToken, .. handoff.MaintenanceArguments(), "/log", logPath];
}

namespace DallaRen.Installer;

/// <summary>The exit codes the maintenance installer (this program run as a bundle) ends with.</summary>
public enum ManagedInstallExitCode
{
    Success = 0,
    InvalidOptions = 87,
    ToolRunning = SetupFailurePresentation.ToolRunningExit,
    ElevationDeclined = 1223,
    OpenUnconfirmed = SetupFailurePresentation.OpenUnconfirmedExit,
    Cancelled = 1602,
    Failed = 1603,
    InstallerBusy = 1618,
    RestartStarted = 1641,
    RestartRequired = 3010,
}

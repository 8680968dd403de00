namespace DallaRen.Installer;

/// <summary>The exit codes the maintenance installer (this program run as a bundle) ends with.</summary>
public enum ManagedInstallExitCode
{
    ToolRunning = SetupFailurePresentation.ToolRunningExit,
    ElevationDeclined = 1223,
    OpenUnconfirmed = SetupFailurePresentation.OpenUnconfirmedExit,
    Cancelled = 1602,
    InstallerBusy = 1618,
}

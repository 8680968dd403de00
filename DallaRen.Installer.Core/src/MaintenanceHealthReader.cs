namespace DallaRen.Installer;

/// <summary>The maintenance tool's health as setup and the bundle judge it, read from the installation catalog.</summary>
public static class MaintenanceHealthReader
{
    /// <summary>Registered: Windows Installer knows the package. Healthy: its executable is on disk.</summary>
    public static MaintenanceHealth Read()
    {
        var snapshot = InstallationCatalog.Read();
        var tool = snapshot.Maintenance;
        return new(tool.Installed && tool.PackageRegistered, tool.Version.Length > 0 ? tool.Version : null,
            tool.Path.Length > 0 ? tool.Path : null, tool.RuntimeState == "installed",
            snapshot.ErrorCode.Length > 0 ? snapshot.ErrorCode : null);
    }
}

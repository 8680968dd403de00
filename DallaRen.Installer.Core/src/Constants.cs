namespace DallaRen.Installer;

/// <summary>Names and places online setup shares with the maintenance installer it launches.</summary>
public static class Constants
{
    public const string AppId = "DallaRen";
    public const string ChildInstallLogPrefix = "DallaRen_MaintenanceSetup_";

    /// <summary>Where the maintenance tool is installed for every user of the machine.</summary>
    public static string MachinePackageRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DallaRen", "Maintenance");

    /// <summary>Where a per-user copy of the maintenance tool's packages is kept.</summary>
    public static string UserPackageRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Maintenance", "packages");
}

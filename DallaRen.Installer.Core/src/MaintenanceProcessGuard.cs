namespace DallaRen.Installer;

/// <summary>Whether the maintenance tool runs, so its package is never replaced or removed under it.</summary>
public static class MaintenanceProcessGuard
{
    /// <summary>Any process whose image lies under the tool's folder counts as the tool.</summary>
    public static bool Running(string folder) => NativeProcessGuard.Find(folder) is not null;
}

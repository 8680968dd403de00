namespace DallaRen.Installer;

/// <summary>Apply goes ahead only when the reviewed expectations raised no refusal.</summary>
public static class MaintenanceApplyGuard
{
    public static bool Allows(string? refusal) => refusal is null;
}

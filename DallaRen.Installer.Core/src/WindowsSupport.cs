namespace DallaRen.Installer;

/// <summary>The installer's minimum platform floor.</summary>
public static class WindowsSupport
{
    // Windows 10 22H2. Newer Windows 10 servicing builds satisfy this floor.
    public const int MinimumBuild = 19045;
}

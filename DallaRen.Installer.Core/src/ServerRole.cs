namespace DallaRen.Installer;

/// <summary>Where a release stack runs the server: the host profiles the catalog offers.</summary>
public enum ServerRole
{
    Wsl = 0,
    Linux = 1,
}

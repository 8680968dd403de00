namespace DallaRen.Installer;

/// <summary>Where the running installer's bundle lives.</summary>
public enum DiskIdentityKind
{
    Local,
}

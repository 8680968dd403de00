namespace DallaRen.Installer;

/// <summary>Product names that end up in paths the user sees.</summary>
public static class InstallerBranding
{
    /// <summary>The folder name under a chosen install location, as under Program Files.</summary>
    public const string ProductId = "DallaRen";
}

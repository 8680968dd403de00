namespace DallaRen.Installer;

/// <summary>The proof setup gives that the installer it launches is the publisher's.</summary>
public static class TrustedLaunchProve
{
    public const string Authenticode = "authenticode";

    /// <summary>This setup holds nothing beyond the installer's Authenticode signature, which Windows checks at launch.</summary>
    public static string AuthenticodeOnly() => Authenticode;
}

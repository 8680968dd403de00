namespace DallaRen.Installer;

/// <summary>The routes the release helper reports a release came by; the public ones cross the network.</summary>
public static class ReleaseRouteContract
{
    public const string Public = "public";
    public const string PublicPlate = "public-plate";
}

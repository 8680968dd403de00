/*
 * Checks that installed native packages and a registered delivery belong to this product before
 * removal. PackageIdentityValid recomputes each installed package's product code from its family
 * and revision and compares it with the registered one. Matches combines that check with
 * IsTrustedDelivery's signature, vendor and revision test, then applies it according to the
 * installation type. IsRemoval separately classifies the operations that take components away.
 */
using System.Security.Cryptography;
using System.Text;

namespace DallaRen.Installer;

public static class NativeRemovalSource
{
    public const string BundleFamily = "{7DE8BF2B-7797-4C2A-9B99-E07079BDA82D}";

    /// <summary>
    /// Keyed by component Id with ordinal comparison. Package feeds the product-code hash, and
    /// Upgrade is compared case-insensitively with the registered upgrade code. An Id missing here
    /// fails identity.
    /// </summary>
    private static readonly Dictionary<string, (string Package, string Upgrade)> Families = new(StringComparer.Ordinal)
    {
        ["client"] = ("MSI", "{C405BC55-919E-4D63-8A33-A6DCA0132D04}"),
        ["device-service"] = ("DeviceService", "{763EBF3D-0331-49B2-9623-956211C647DA}"),
        ["maintenance"] = ("Maintenance", "{9EA73EA3-C63C-4F60-A367-1A4CD0A9FE58}")
    };

    /// <summary>
    /// Modify counts as removal only when the client is deselected, because Normalize makes the
    /// Device Service follow the client.
    /// </summary>
    public static bool IsRemoval(InstallOperation operation, InstallOptions options) =>
        operation is InstallOperation.Uninstall or InstallOperation.RemoveModules ||
        (operation == InstallOperation.Modify && !options.Client);

    /// <summary>
    /// ARP registration alone is not enough. The upgrade code must match the component's family
    /// and the product code must be the package build's deterministic identity for its revision.
    /// </summary>
    public static bool PackageIdentityValid(NativeComponent component)
    {
        // An absent package passes, so Matches and the retention check can require validity of all
        // three packages when only some are installed.
        if (!component.Installed) return true;
        if (!component.PackageRegistered || !Families.TryGetValue(component.Id, out var expected) ||
            !StringComparer.OrdinalIgnoreCase.Equals(component.UpgradeCode, expected.Upgrade) ||
            !Version.TryParse(component.PackageRevision, out Version? version) ||
            version.Build < 0 || version.Revision > 0)
        {
            return false;
        }
        string display = $"{version.Major}.{version.Minor}.{version.Build}";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            "DallaRen/" + expected.Package + "/x64/" + display));
        return Guid.TryParse(component.ProductCode, out Guid actual) &&
            new Guid(hash.AsSpan(0, 16)) == actual;
    }

    public static bool IsTrustedDelivery(
        string registeredRevision,
        string executableVersion,
        string company,
        string product,
        bool trustedSignature)
    {
        bool trusted = trustedSignature && company == "com.example-vendor" &&
            product is "DallaRen Installer" or "DallaRen";
        return trusted && NativeDeliverySelection.Matches(registeredRevision, executableVersion);
    }

    /// <summary>
    /// The source must be a trusted delivery matching the executing bootstrap, and all currently
    /// present packages must have a valid identity and carry its delivery.
    /// </summary>
    public static bool Matches(
        string type,
        NativeInstallationSnapshot actual,
        string registeredRevision,
        string executableVersion,
        string company,
        string product,
        bool trustedSignature)
    {
        if (actual.ErrorCode.Length > 0 ||
            !IsTrustedDelivery(registeredRevision, executableVersion, company, product, trustedSignature))
        {
            return false;
        }
        if (type == "maintenance-only")
        {
            // The revision check here is exact ordinal equality, not
            // NativeDeliverySelection.Matches.
            return !actual.Client.Installed && !actual.DeviceService.Installed &&
                actual.Maintenance.Installed && PackageIdentityValid(actual.Maintenance) &&
                actual.Maintenance.NativeDeliveryRevision == registeredRevision;
        }
        if (type != "full-native") return false;
        if (!actual.Client.Installed && !actual.DeviceService.Installed) return false;
        return PackageIdentityValid(actual.Client) && PackageIdentityValid(actual.DeviceService) &&
            PackageIdentityValid(actual.Maintenance) &&
            NativeDeliverySelection.RequiredDelivery(
                actual.Client, actual.DeviceService, actual.Maintenance) == registeredRevision;
    }
}

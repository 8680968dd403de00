/*
 * Holds a fixed table of the three installable components and the identifiers each one carries in
 * the native, catalog, bundle-package and upgrade-code naming schemes. The lookup helpers search
 * the shared list in order and return the first match. Native and catalog lookups throw on a miss,
 * while upgrade-code and package lookups return null. TargetVersion uses that table to pick the
 * version a component should reach: first from a receipt, then from the release data, then from a
 * caller-supplied observation.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DallaRen.Installer;

public sealed record ComponentIdentity(
    string NativeId,
    string CatalogId,
    string BurnPackageId,
    string UpgradeCode,
    string ProductCodeOwner,
    string RegistryKey,
    string LabelKey,
    string? ParentNativeId = null,
    bool RequiresServiceRunning = false,
    bool FollowsClientSelection = false);

public static class ComponentIdentities
{
    public static readonly ComponentIdentity Client = new(
        "client",
        "dallaren-client",
        "DallaRenMsi",
        "{C405BC55-919E-4D63-8A33-A6DCA0132D04}",
        "MSI",
        @"Software\DallaRen\Installer",
        "installerClientModule",
        null,
        false,
        true);

    public static readonly ComponentIdentity DeviceService = new(
        "device-service",
        "device-service-host",
        "DallaRenDeviceMsi",
        "{763EBF3D-0331-49B2-9623-956211C647DA}",
        "DeviceService",
        @"Software\DallaRen\DeviceService",
        "installerHomeDeviceTitle",
        "client",
        true,
        true);

    public static readonly ComponentIdentity Maintenance = new(
        "maintenance",
        "dallaren-installer",
        "DallaRenMaintenanceMsi",
        "{9EA73EA3-C63C-4F60-A367-1A4CD0A9FE58}",
        "Maintenance",
        @"Software\DallaRen\Maintenance",
        "installerEditorMaintenanceRequired");

    public const string BundleFamily = "{7DE8BF2B-7797-4C2A-9B99-E07079BDA82D}";

    /// <summary>
    /// Lookups scan this list in order, so if two entries shared an identifier, the earlier one
    /// would win.
    /// </summary>
    public static readonly IReadOnlyList<ComponentIdentity> All =
    [Client, DeviceService, Maintenance];

    /// <summary>
    /// The comparison is exact and case-sensitive, and an unknown id throws instead of returning
    /// null.
    /// </summary>
    public static ComponentIdentity ByNative(string id) =>
        All.FirstOrDefault(c => c.NativeId == id)
        ?? throw new InvalidDataException("UNKNOWN_NATIVE_COMPONENT");

    /// <summary>
    /// Throws the same error code as ByNative, so a caller cannot tell from the code which lookup
    /// missed.
    /// </summary>
    public static ComponentIdentity ByCatalog(string id) =>
        All.FirstOrDefault(c => c.CatalogId == id)
        ?? throw new InvalidDataException("UNKNOWN_NATIVE_COMPONENT");

    /// <summary>
    /// Ignores case so that upgrade codes whose hex letters differ only in case still match.
    /// </summary>
    public static ComponentIdentity? ByUpgradeCode(string code) =>
        All.FirstOrDefault(c => string.Equals(
            c.UpgradeCode,
            code,
            StringComparison.OrdinalIgnoreCase));

    public static ComponentIdentity? ByBurnPackage(string id) =>
        All.FirstOrDefault(c => c.BurnPackageId == id);

    /// <summary>
    /// Only "client" and "device-service" are matched by name; every other identity falls through
    /// to the maintenance entry, so this never throws.
    /// </summary>
    public static NativeComponent Select(
        NativeInstallationSnapshot snapshot,
        ComponentIdentity identity) =>
        identity.NativeId switch
        {
            "client" => snapshot.Client,
            "device-service" => snapshot.DeviceService,
            _ => snapshot.Maintenance
        };

    /// <summary>
    /// Only the exact string "maintenance-only" narrows the list; any other value, including an
    /// unexpected one, yields all three ids with maintenance first.
    /// </summary>
    public static string[] ExpectedCatalogIds(string deliveryType) =>
        deliveryType == "maintenance-only"
            ? [Maintenance.CatalogId]
            : [Maintenance.CatalogId, Client.CatalogId, DeviceService.CatalogId];

    public static string TargetVersion(
        JsonElement? receipt,
        string nativeId,
        Func<string, string>? observed = null)
    {
        // Resolving the identity first means an unknown nativeId throws even when a receipt or
        // observer could have answered.
        var identity = ByNative(nativeId);
        // A null receipt or a non-object JSON value skips the receipt step.
        if (receipt is { ValueKind: JsonValueKind.Object } document)
        {
            var expected = NativeReceipt.Packages(document)
                .FirstOrDefault(p => p.ComponentId == identity.CatalogId);
            if (expected is not null) return expected.Version;
        }

        var release = ReleaseVersion.Component(nativeId);
        // For example, with no receipt entry, a non-empty release version wins; if that is empty
        // and no observer is given, the result is "".
        return release.Length > 0 ? release : observed?.Invoke(nativeId) ?? "";
    }
}

/*
 * Builds fixed maintenance self-update data for preview from one shared Offer. ResolutionOffer
 * returns the short resolution form as an anonymous object. Answer returns a JSON element that
 * adds the delivery, the native receipt and a local executable path. Both read channel, revisions
 * and installer version from Offer, so changing Offer updates both shapes together.
 */
namespace DallaRen.Installer;

public static class PreviewToolUpdate
{
    /// <summary>
    /// The same value is used for the delivery, the receipt bundle and the top-level sha256 in
    /// Answer. All three must stay equal.
    /// </summary>
    public const string Sha256 =
        "5555555555555555555555555555555555555555555555555555555555555555";
    /// <summary>
    /// Shared by the delivery and the bundle blocks, like Sha256.
    /// </summary>
    public const long Size = 150_079_024;
    public static readonly MaintenanceUpdateOffer Offer = new(
        "beta", "0.1.230", "0.1.231", "0.1.231", "0.5.0+231");

    /// <summary>
    /// The same facts as the head of Answer, without the delivery, receipt and tool fields, as the
    /// resolution's maintenanceUpdate that MaintenanceUpdateOffer.Parse reads.
    /// </summary>
    public static object ResolutionOffer() => new
    {
        channel = Offer.Channel,
        installedRevision = Offer.InstalledRevision,
        requiredRevision = Offer.RequiredRevision,
        offeredRevision = Offer.OfferedRevision,
        installer = new
        {
            version = Offer.InstallerVersion,
            target = "windows/amd64",
        },
    };

    /// <summary>
    /// The maintenance block appears twice with identical values, so change both together. The
    /// names are those MaintenanceSelfUpdatePolicy.Prepared reads.
    /// </summary>
    public static System.Text.Json.JsonElement Answer() => System.Text.Json.JsonSerializer
        .SerializeToElement(new
        {
            channel = Offer.Channel,
            installedRevision = Offer.InstalledRevision,
            requiredRevision = Offer.RequiredRevision,
            offeredRevision = Offer.OfferedRevision,
            installer = new
            {
                version = Offer.InstallerVersion,
                target = "windows/amd64",
                delivery = new
                {
                    path = "deliveries/windows/preview-maintenance.exe",
                    sha256 = Sha256,
                    size = Size,
                },
            },
            nativeReceipt = new
            {
                schemaVersion = 2,
                command = (int)DallaRenCommand.NativeDeliveryReceipt,
                kind = nameof(DallaRenCommand.NativeDeliveryReceipt),
                deliveryType = "maintenance-only",
                bundle = new
                {
                    path = "deliveries/windows/preview-maintenance.exe",
                    sha256 = Sha256,
                    size = Size,
                },
                packages = new[]
                {
                    new
                    {
                        // componentVersion is a literal equal to Offer.InstallerVersion and must
                        // be kept in step by hand. packageRevision follows Offer.OfferedRevision
                        // automatically.
                        componentId = "dallaren-installer",
                        componentVersion = "0.5.0+231",
                        packageRevision = Offer.OfferedRevision,
                        productCode = "{00000000-0000-0000-0000-000000000231}",
                        upgradeCode = ComponentIdentities.Maintenance.UpgradeCode,
                    },
                },
            },
            // A full path on the machine the preview runs on.
            executable = Path.Combine(Path.GetTempPath(), "DallaRenPreview", "native-preview.exe"),
            sha256 = Sha256,
        });
}

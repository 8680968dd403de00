namespace DallaRen.Installer;

public static class PreviewToolUpdate
{
    /// <summary>
    /// Used for both maintenance entries and for toolSha256 in Answer. It has 64 hex digits, the
    /// length of a SHA-256 digest.
    /// </summary>
    public const string Sha256 =
        "5555555555555555555555555555555555555555555555555555555555555555";
    /// <summary>
    /// Same total as the byte count in the setup-preparing progress sample.
    /// </summary>
    public const long Size = 150_079_024;
    public static readonly MaintenanceUpdateOffer Offer = new(
        "beta", "0.1.230", "0.1.231", "0.1.231", "0.5.0+231");

    /// <summary>
    /// Same shape as the head of Answer, without the maintenance, answer and tool fields. Anonymous
    /// member names become JSON property names unchanged.
    /// </summary>
    public static object ResolutionOffer() => new
    {
        channel = Offer.Channel,
        installedRevision = Offer.InstalledRevision,
        requiredRevision = Offer.RequiredRevision,
        offeredRevision = Offer.OfferedRevision,
        delivery = new
        {
            installerVersion = Offer.InstallerVersion,
            target = "windows/amd64",
        },
    };

    /// <summary>
    /// The maintenance block appears twice with identical values, so change both together.
    /// </summary>
    public static System.Text.Json.JsonElement Answer() => System.Text.Json.JsonSerializer
        .SerializeToElement(new
        {
            channel = Offer.Channel,
            installedRevision = Offer.InstalledRevision,
            requiredRevision = Offer.RequiredRevision,
            offeredRevision = Offer.OfferedRevision,
            delivery = new
            {
                installerVersion = Offer.InstallerVersion,
                target = "windows/amd64",
                maintenance = new
                {
                    path = "deliveries/windows/preview-maintenance.exe",
                    sha256 = Sha256,
                    size = Size,
                },
            },
            answer = new
            {
                command = (int)DallaRenCommand.NativeDeliveryReceipt,
                name = nameof(DallaRenCommand.NativeDeliveryReceipt),
                outcome = "maintenance-only",
                maintenance = new
                {
                    path = "deliveries/windows/preview-maintenance.exe",
                    sha256 = Sha256,
                    size = Size,
                },
                components = new[]
                {
                    new
                    {
                        // Version and revision repeat Offer.InstallerVersion and
                        // Offer.OfferedRevision.
                        identity = "dallaren-installer",
                        version = "0.5.0+231",
                        revision = Offer.OfferedRevision,
                        productCode = "{00000000-0000-0000-0000-000000000231}",
                        upgradeCode = ComponentIdentities.Maintenance.UpgradeCode,
                    },
                },
            },
            toolPath = @"C:\DallaRenPreview\native-preview.exe",
            toolSha256 = Sha256,
        });
}

using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DallaRen.Installer;

public sealed record NativeServicingSelection(
    string SelectionId, JsonElement Receipt,
    string DeliveryType, string Purpose, string InstallationId)
{
    /// <summary>
    /// Purposes other than these two are checked as repair registrations.
    /// </summary>
    public const string InstallClient = "install-client";
    public const string UpdateClient = "update-client";
    public string ComponentVersion(string id) =>
        ComponentIdentities.TargetVersion(Receipt, id);

    public static async Task<NativeServicingSelection> Resolve(
        ICoordinatorClient coordinator, SetupLaunchOptions setup,
        string deliveryType, string purpose, string installationId,
        NativeInstallationSnapshot actual, CancellationToken token)
    {
        // Everything the coordinator returns is validated below before it is used.
        var response = await coordinator.CallAsync(
            "ResolveNativeServicing",
            new
            {
                channel = setup.Channel,
                offline_dir = setup.OfflineDirectory,
                delivery_type = deliveryType,
                purpose,
                installation_id = installationId
            }, token);
        // Clone detaches the receipt from the response document so it stays valid after that
        // document is released. A missing selectionId becomes empty and fails the length check.
        var selection = new NativeServicingSelection(
            response.GetProperty("selectionId").GetString() ?? "",
            response.GetProperty("nativeReceipt").Clone(), deliveryType,
            purpose, installationId);
        // The selection id must be exactly 64 ASCII hex characters. Schema version 1 receipts are
        // taken as full-native without reading deliveryType. Any mismatch with the requested type
        // rejects the selection.
        if (selection.SelectionId.Length != 64 ||
            selection.SelectionId.Any(static c =>
                !char.IsAsciiHexDigit(c)) ||
            (selection.Receipt.GetProperty("schemaVersion").GetInt32() == 1
                ? "full-native"
                : selection.Receipt.GetProperty("deliveryType").GetString()) !=
                deliveryType)
            throw new InvalidDataException("NATIVE_SOURCE_CHANGED");
        // A well-formed receipt is still rejected when it no longer fits the observed
        // installation.
        if (!selection.MatchesInstallation(actual))
            throw new InvalidDataException("NATIVE_STATE_CHANGED");
        return selection;
    }

    public bool MatchesInstallation(NativeInstallationSnapshot actual) =>
        Purpose switch
        {
            InstallClient => new NativeClientSource("", "", Receipt)
                .MatchesInstallation(actual),
            UpdateClient =>
                NativeUpdatePolicy.Matches(Receipt, actual),
            _ => NativeReceipt.MatchesRepairRegistration(Receipt, actual)
        };
}

public sealed record NativeClientSource(
    string Executable, string SHA256, JsonElement Receipt)
{
    public string ComponentVersion(string id) =>
        ComponentIdentities.TargetVersion(Receipt, id);

    // The installer owns this Windows mapping. Keeping it here makes every
    // launch path use the same contract and makes new target names fail.
    public static async Task<NativeClientSource> Prepare(
        ICoordinatorClient coordinator, SetupLaunchOptions setup,
        string installationId, NativeInstallationSnapshot actual,
        CancellationToken token,
        NativeClientSource? reviewed = null)
    {
        // Without a prior review, selection_id is empty. Otherwise the reviewed bundle hash is
        // sent as the selection.
        var response = await coordinator.CallAsync(
            // The exact reviewed bundle fixes installation, package version,
            // supported operations, files, and records; changed current state
            // is rejected below instead of reviewing one installation and
            // mutating another.
            "PrepareNativeServicing",
            new
            {
                channel = setup.Channel,
                offline_dir = setup.OfflineDirectory,
                delivery_type = "full-native",
                purpose = NativeServicingSelection.InstallClient,
                installation_id = installationId,
                selection_id = reviewed?.SHA256 ?? ""
            }, token);
        var source = new NativeClientSource(
            response.GetProperty("executable").GetString() ?? "",
            response.GetProperty("sha256").GetString() ?? "",
            response.GetProperty("nativeReceipt").Clone());
        // The executable must be a fully qualified path that does not start with \\ and has an
        // .exe extension. The hash must be 64 hex characters and equal the receipt's bundle hash
        // in an exact, case-sensitive comparison. A reviewed source must come back with the same
        // hash and a deeply equal receipt.
        if (!Path.IsPathFullyQualified(source.Executable) ||
            source.Executable.StartsWith(@"\\", StringComparison.Ordinal) ||
            !string.Equals(
                Path.GetExtension(source.Executable), ".exe",
                StringComparison.OrdinalIgnoreCase) ||
            source.SHA256.Length != 64 ||
            source.SHA256.Any(static c => !char.IsAsciiHexDigit(c)) ||
            source.Receipt.GetProperty("bundle").GetProperty("sha256")
                .GetString() != source.SHA256 ||
            (reviewed != null &&
                (source.SHA256 != reviewed.SHA256 ||
                    !JsonElement.DeepEquals(source.Receipt, reviewed.Receipt))))
            throw new InvalidDataException("NATIVE_SOURCE_CHANGED");
        // This runs after preparation, so a state change during the call is rejected.
        if (!source.MatchesInstallation(actual))
            throw new InvalidDataException("NATIVE_STATE_CHANGED");
        return source;
    }

    public static async Task<NativeClientSource> Prepare(
        ICoordinatorClient coordinator, SetupLaunchOptions setup,
        NativeServicingSelection reviewed, NativeInstallationSnapshot actual,
        CancellationToken token)
    {
        // Preflight is advisory and one-version specific. The later
        // installation-bound purpose recompiles its complete component
        // descriptors immediately before the client writes maintenance policy.
        if (!reviewed.MatchesInstallation(actual))
            throw new InvalidDataException("NATIVE_STATE_CHANGED");
        // Every request field comes from the reviewed selection, so the call cannot drift to
        // another installation or purpose.
        var response = await coordinator.CallAsync(
            "PrepareNativeServicing",
            new
            {
                channel = setup.Channel,
                offline_dir = setup.OfflineDirectory,
                delivery_type = reviewed.DeliveryType,
                purpose = reviewed.Purpose,
                installation_id = reviewed.InstallationId,
                selection_id = reviewed.SelectionId
            }, token);
        var source = new NativeClientSource(
            response.GetProperty("executable").GetString() ?? "",
            response.GetProperty("sha256").GetString() ?? "",
            response.GetProperty("nativeReceipt").Clone());
        // The returned selection id and receipt must equal the reviewed ones exactly. Installation
        // state was already checked before the call.
        if (response.GetProperty("selectionId").GetString() !=
                reviewed.SelectionId ||
            !JsonElement.DeepEquals(
                source.Receipt, reviewed.Receipt) ||
            !Path.IsPathFullyQualified(source.Executable) ||
            source.Executable.StartsWith(@"\\", StringComparison.Ordinal) ||
            !string.Equals(
                Path.GetExtension(source.Executable), ".exe",
                StringComparison.OrdinalIgnoreCase) ||
            source.SHA256.Length != 64 ||
            source.SHA256.Any(static c => !char.IsAsciiHexDigit(c)) ||
            source.Receipt.GetProperty("bundle").GetProperty("sha256")
                .GetString() != source.SHA256)
            throw new InvalidDataException("NATIVE_SOURCE_CHANGED");
        return source;
    }

    // Ownership alone is not install success. If the maintenance package was
    // also installed, its revision must match; otherwise incomplete optional
    // deliveries can masquerade as the single transitional client artifact.
    public bool MatchesInstallation(NativeInstallationSnapshot actual)
    {
        // Without an installed maintenance component nothing matches, regardless of the receipt.
        if (actual.ErrorCode.Length > 0 || !actual.Maintenance.Installed)
            return false;
        var packages = NativeReceipt.Packages(Receipt);
        // The receipt must list exactly three packages.
        if (packages.Count != 3) return false;
        // A registered maintenance version is authoritative even after a
        // same-product downgrade. Client/service versions follow that server
        // observed state; an uninstalled component still needs its replacement
        // descriptor, while a removed client may retain its service until a
        // later slice repairs its missing credential. A stale, reversed, or
        // unrelated maintenance registration fails closed.
        return packages.All(p => {
            var component = NativeReceipt.Component(actual, p.ComponentId);
            // An uninstalled client or device service passes. Maintenance always goes through the
            // registration check.
            if (!component.Installed &&
                p.ComponentId != ComponentIdentities.Maintenance.CatalogId)
                return true;
            // The fallback applies only to maintenance with a valid package identity that
            // IsDowngrade flags against the receipt revision. Build metadata is stripped first, so
            // registered 7.6.0+b against required 7.6.0+a compares 7.6.0 with 7.6.0 and passes the
            // version test.
            return NativeReceipt.MatchesRegistration(p, component) ||
                // A maintenance build-metadata refresh cannot preserve the
                // recorded descriptor even when its SemVer is identical.
                // Neither compare metadata as precedence nor discard its
                // immutable package. Treat only the same source version as
                // the same Reset owner; every other change stays a mismatch.
                p.ComponentId == ComponentIdentities.Maintenance.CatalogId &&
                    NativeRemovalSource.PackageIdentityValid(component) &&
                    NativeServicingPolicy.IsDowngrade(
                        component, p.PackageRevision) &&
                    Version.TryParse(
                        WithoutBuildMetadata(component.Version), out var registered) &&
                    Version.TryParse(
                        WithoutBuildMetadata(p.Version), out var required) &&
                    registered >= required;
        });
    }

    /// <summary>
    /// Only the first '+' splits, so 1.2.3+a+b gives 1.2.3. Text without '+' is returned unchanged.
    /// </summary>
    internal static string WithoutBuildMetadata(string version) =>
        version.Split('+', 2)[0];
}

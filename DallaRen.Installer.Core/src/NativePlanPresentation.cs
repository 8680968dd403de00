/*
 * Builds the change list shown for native install paths, checks a delivery receipt against an
 * observed installation snapshot, and writes session state files. Create maps the operation,
 * client selection and snapshot to NativePlanItem entries, and NativePresentedPlan derives the
 * removal flags that the title and description key methods read. NativeReceipt parses the receipt
 * JSON, throws InvalidDataException codes when its shape or package set is wrong, and then
 * compares each expected package with the matching snapshot component. NativeInstallSession checks
 * digests, states and session ids before writing JSON through a temporary file that is then moved
 * into place.
 */
using System.Text.Json;

namespace DallaRen.Installer;

public sealed record NativePlanItem(
    string Id,
    string Version,
    string Change,
    int Depth = 0);

public sealed record NativePresentedPlan(IReadOnlyList<NativePlanItem> Items)
{
    /// <summary>
    /// Every change except "keep" and "current" counts, so "configure", "install", "update",
    /// "remove" and "repair" all count; an empty plan has no changes.
    /// </summary>
    public bool HasChanges =>
        Items.Any(i => i.Change is not "keep" and not "current");

    /// <summary>
    /// A new array is built on every access.
    /// </summary>
    public IReadOnlyList<NativePlanItem> Removed =>
        Items.Where(i => i.Change == "remove").ToArray();

    public bool RemovesMaintenance =>
        Removed.Any(i => i.Id == "maintenance");

    /// <summary>
    /// True when maintenance is the single removal, for example an uninstall that finds only the
    /// maintenance component installed.
    /// </summary>
    public bool RemovesOnlyMaintenance =>
        Removed.Count == 1 && RemovesMaintenance;
}

/// <summary>Pure visibility/change policy for the native asynchronous paths.</summary>
public static class NativePlanPresentation
{
    public static NativePresentedPlan Create(
        InstallOperation operation,
        bool clientSelected,
        string deviceMode,
        NativeInstallationSnapshot current,
        Func<string, string> targetVersion,
        string deliveryType = "full-native",
        bool updateCurrent = false)
    {
        // A snapshot that carries an error code gives an empty plan, so HasChanges is false.
        if (current.ErrorCode.Length > 0)
        {
            return new([]);
        }

        var items = new List<NativePlanItem>();
        if (deliveryType == "full-native")
        {
            // The client must be added before the device service, because the depth test on the
            // next call searches the items already added for the parent id.
            Add(current.Client, 0);
            // Depth is 1 only when the parent produced an item; if the client's action was "none",
            // the device service stays at depth 0.
            Add(current.DeviceService,
                items.Any(i => i.Id == ComponentIdentities.DeviceService.ParentNativeId) ? 1 : 0);
        }
        else if (deliveryType != "maintenance-only")
        {
            // A delivery type other than full-native or maintenance-only gives an empty plan;
            // maintenance-only skips straight to the maintenance item.
            return new([]);
        }

        var maintenance = current.Maintenance;
        // Uninstall removes maintenance if it is installed, and otherwise adds nothing. Other
        // operations install it when it is absent, repair it on Repair, and keep it otherwise, so
        // maintenance never receives "update" here.
        var maintenanceAction = operation == InstallOperation.Uninstall
            ? maintenance.Installed ? "remove" : "none"
            : !maintenance.Installed ? "install"
            : operation == InstallOperation.Repair ? "repair" : "keep";
        if (maintenanceAction != "none")
        {
            items.Add(new NativePlanItem(
                "maintenance",
                maintenance.Installed ? maintenance.Version : targetVersion("maintenance"),
                maintenanceAction));
        }
        return new(items);

        // Local function that appends to items and uses the enclosing operation, selection and
        // updateCurrent values.
        void Add(NativeComponent component, int depth)
        {
            var request = NativeSelectionPolicy.PackageRequest(
                operation, clientSelected, component.Installed);
            // Arms are tried in order. For example, Upgrade with an installed component whose
            // request is Present gives "update", or "current" when updateCurrent is set; Absent
            // for a component that is not installed falls through to "none".
            var action = request switch
            {
                NativePackageRequest.Repair => "repair",
                NativePackageRequest.Absent when component.Installed => "remove",
                NativePackageRequest.Present when !component.Installed => "install",
                NativePackageRequest.Present when operation == InstallOperation.Upgrade =>
                    updateCurrent ? "current" : "update",
                _ when component.Installed => "keep",
                _ => "none"
            };
            // A kept device service becomes "configure" only in Modify with the client selected
            // and a requested mode that differs from the running mode.
            if (component.Id == ComponentIdentities.DeviceService.NativeId &&
                action == "keep" && clientSelected &&
                operation == InstallOperation.Modify &&
                deviceMode != component.RuntimeMode)
            {
                action = "configure";
            }
            if (action != "none")
            {
                // Install and update show the target version; every other action, "current"
                // included, shows the installed version.
                items.Add(new NativePlanItem(component.Id,
                    action is "install" or "update"
                        ? targetVersion(component.Id)
                        : component.Version,
                    action,
                    depth));
            }
        }
    }

    /// <summary>
    /// A lookup that throws InvalidDataException is rethrown as ArgumentOutOfRangeException naming
    /// the id parameter.
    /// </summary>
    public static string ComponentKey(string id)
    {
        try
        {
            return ComponentIdentities.ByNative(id).LabelKey;
        }
        catch (InvalidDataException)
        {
            throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    /// <summary>
    /// Any unlisted change, including "keep" and "none", maps to the keep label.
    /// </summary>
    public static string ChangeKey(string change) => change switch
    {
        "install" => "installerEditorAdd",
        "remove" => "installerEditorRemove",
        "repair" => "installerRepair",
        "update" => "installerUpgrade",
        "configure" => "installerNativeConfigure",
        "current" => "installerNativeUpToDate",
        _ => "installerEditorKeep"
    };

    /// <summary>
    /// Only an update of a component that was already installed shows a before → after pair;
    /// everything else shows the display form of the plan version.
    /// </summary>
    public static string ShownVersion(NativePlanItem item, NativeComponent original)
    {
        if (item.Change != "update" || !original.Installed)
        {
            return ReleaseVersion.Display(item.Version);
        }

        var before = ReleaseVersion.Display(original.Version);
        var after = ReleaseVersion.Display(item.Version);
        // If Display renders both versions as the same text, the raw strings are shown instead, so
        // the two sides of the arrow still differ.
        return before == after
            ? $"{original.Version} → {item.Version}"
            : $"{before} → {after}";
    }

    /// <summary>
    /// Compares (Id, Version) pairs regardless of order and ignores Change; duplicate ids count, so
    /// one list with a repeated entry differs from one without it.
    /// </summary>
    public static bool RemovalListDiffers(
        IReadOnlyList<NativePlanItem> shown,
        IReadOnlyList<NativePlanItem> current) =>
        !shown.Select(i => (i.Id, i.Version)).OrderBy(i => i.Id, StringComparer.Ordinal)
            .SequenceEqual(current.Select(i => (i.Id, i.Version))
                .OrderBy(i => i.Id, StringComparer.Ordinal));

    /// <summary>
    /// Only maintenance removed gives the tool title, maintenance plus other components gives the
    /// remove-all title, and anything else gives the client title.
    /// </summary>
    public static string RemovalTitleKey(NativePresentedPlan plan) =>
        plan.RemovesOnlyMaintenance ? "installerNativeRemoveTool"
            : plan.RemovesMaintenance ? "installerNativeRemoveAll"
                : "installerNativeRemoveClient";

    public static string RemovalDescriptionKey(NativePresentedPlan plan) =>
        plan.RemovesOnlyMaintenance ? "installerNativeRemoveToolDescription"
            : plan.RemovesMaintenance ? "installerNativeRemoveAllDescription"
                : "installerUninstallDescription";
}

/// <summary>Expected immutable payload from the native-delivery receipt.</summary>
public sealed record NativePackageExpectation(
    string ComponentId,
    string Version,
    string PackageRevision,
    string ProductCode,
    string UpgradeCode);

/// <summary>Fail-closed receipt reader.</summary>
public static class NativeReceipt
{
    public static IReadOnlyList<NativePackageExpectation> Packages(JsonElement receipt)
    {
        // The schema is read before the kind is checked, so a missing or non-numeric schemaVersion
        // throws from JsonElement before any InvalidDataException.
        var schema = receipt.GetProperty("schemaVersion").GetInt32();
        if (receipt.GetProperty("kind").GetString() != "NativeDeliveryReceipt" ||
            schema is not 1 and not 2)
        {
            throw new InvalidDataException("NATIVE_RECEIPT_REQUIRED");
        }
        // Schema 1 receipts are treated as full-native; schema 2 must name its delivery type.
        var type = schema == 1 ? "full-native"
            : receipt.GetProperty("deliveryType").GetString() ?? "";
        if (type != "maintenance-only" && type != "full-native")
        {
            throw new InvalidDataException("INVALID_NATIVE_DELIVERY_TYPE");
        }
        var packages = receipt.GetProperty("packages").EnumerateArray().Select(p => new NativePackageExpectation(
            p.GetProperty("componentId").GetString()!,
            p.GetProperty("componentVersion").GetString()!,
            p.GetProperty("packageRevision").GetString()!,
            p.GetProperty("productCode").GetString()!,
            p.GetProperty("upgradeCode").GetString()!)).ToArray();
        var expected = ComponentIdentities.ExpectedCatalogIds(type);
        // Sorted ids must equal the expected catalog ids exactly, so a missing, extra or
        // duplicated component rejects the whole receipt.
        if (!packages.Select(p => p.ComponentId).Order(StringComparer.Ordinal)
            .SequenceEqual(expected.Order(StringComparer.Ordinal)))
        {
            throw new InvalidDataException("INVALID_NATIVE_PACKAGE_SET");
        }
        return packages;
    }

    /// <summary>
    /// A component matches when its registration matches, its files are not reported missing, a
    /// service-mode component that requires running is running, and its path exists on disk.
    /// </summary>
    public static bool Matches(NativePackageExpectation expected, NativeComponent actual)
    {
        if (!MatchesRegistration(expected, actual) || actual.RuntimeState == "files-missing")
        {
            return false;
        }
        var component = ComponentIdentities.ByCatalog(expected.ComponentId);
        if (component.RequiresServiceRunning && actual.RuntimeMode == "service" &&
            actual.RuntimeState != "running")
        {
            return false;
        }
        return actual.Path.Length > 0 && File.Exists(actual.Path);
    }

    /// <summary>
    /// Version and package revision must match exactly, while product and upgrade codes are
    /// compared ignoring case.
    /// </summary>
    public static bool MatchesRegistration(
        NativePackageExpectation expected,
        NativeComponent actual) =>
        actual.Installed && actual.PackageRegistered &&
        actual.Version == expected.Version &&
        actual.PackageRevision == expected.PackageRevision &&
        StringComparer.OrdinalIgnoreCase.Equals(actual.ProductCode, expected.ProductCode) &&
        StringComparer.OrdinalIgnoreCase.Equals(actual.UpgradeCode, expected.UpgradeCode);

    public static NativeComponent Component(NativeInstallationSnapshot snapshot, string id) =>
        ComponentIdentities.Select(snapshot, ComponentIdentities.ByCatalog(id));

    /// <summary>
    /// Each call re-parses the receipt, so an invalid receipt throws instead of returning false.
    /// Maintenance may also pass when the caller allows keeping a newer one that is registered, in
    /// state "installed", and that the servicing policy reports as a downgrade from the receipt
    /// revision.
    /// </summary>
    public static bool Matches(
        JsonElement receipt,
        NativeInstallationSnapshot actual,
        bool keepNewerHealthyMaintenance = false) =>
        actual.ErrorCode.Length == 0 &&
        Packages(receipt).All(p => Matches(p, Component(actual, p.ComponentId)) ||
            (p.ComponentId == ComponentIdentities.Maintenance.CatalogId &&
             keepNewerHealthyMaintenance &&
             actual.Maintenance.PackageRegistered &&
             actual.Maintenance.RuntimeState == "installed" &&
             NativeServicingPolicy.IsDowngrade(actual.Maintenance, p.PackageRevision)));

    /// <summary>
    /// The device service is copied with its state forced to "running", so this is true only when
    /// the service is stopped but every other check in Matches passes.
    /// </summary>
    public static bool DeviceServiceStopped(
        JsonElement receipt,
        NativeInstallationSnapshot actual,
        bool keepNewerHealthyMaintenance = false) =>
        actual.ErrorCode.Length == 0 &&
        actual.DeviceService.RuntimeMode == "service" &&
        NativeCompletionPolicy.ServiceNotRunning(actual.DeviceService) &&
        Matches(receipt, actual with
        {
            DeviceService = actual.DeviceService with { RuntimeState = "running" }
        }, keepNewerHealthyMaintenance);

    /// <summary>
    /// Checks registration fields only, with no file or runtime checks; the maintenance exception
    /// here needs no caller flag, only a valid package identity and a downgrade.
    /// </summary>
    public static bool MatchesRepairRegistration(
        JsonElement receipt,
        NativeInstallationSnapshot actual) =>
        actual.ErrorCode.Length == 0 &&
        Packages(receipt).All(p => MatchesRegistration(p, Component(actual, p.ComponentId)) ||
            (p.ComponentId == ComponentIdentities.Maintenance.CatalogId &&
             NativeRemovalSource.PackageIdentityValid(actual.Maintenance) &&
             NativeServicingPolicy.IsDowngrade(actual.Maintenance, p.PackageRevision)));
}

/// <summary>Writes the maintenance session link and native session state.</summary>
public static class NativeInstallSession
{
    /// <summary>
    /// A null session id writes nothing. Otherwise the id must be a 32-digit GUID in "N" form and
    /// the digest 64 hex characters, or InvalidDataException is thrown.
    /// </summary>
    public static void LinkSetup(string? setupSessionId, string planDigest)
    {
        if (setupSessionId is null)
        {
            return;
        }
        if (!Guid.TryParseExact(setupSessionId, "N", out _) ||
            planDigest.Length != 64 || planDigest.Any(c => !char.IsAsciiHexDigit(c)))
        {
            throw new InvalidDataException("INVALID_SETUP_SESSION_LINK");
        }
        var directory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "DallaRen", "Maintenance", "sessions");
        Directory.CreateDirectory(directory);
        var artifact = new
        {
            schemaVersion = 1,
            setupSessionId,
            planDigest,
            updatedAtUtc = DateTimeOffset.UtcNow
        };
        AtomicWrite(Path.Combine(directory, $"setup-{setupSessionId}.json"),
            JsonSerializer.SerializeToUtf8Bytes(artifact));
    }

    public static void Record(
        string planDigest,
        string stackId,
        string backendOperationId,
        string state,
        string receiptSHA256,
        int? exitCode = null,
        NativeInstallationSnapshot? observed = null,
        string? setupSessionId = null,
        string? logPath = null,
        string? attemptId = null)
    {
        // Uses the same 64-hex-character digest rule as LinkSetup; the digest also names the
        // session directory.
        if (planDigest.Length != 64 || planDigest.Any(c => !char.IsAsciiHexDigit(c)))
        {
            throw new InvalidDataException("INVALID_PLAN_DIGEST");
        }
        if (state is not ("pending" or "submission-unknown" or "executing" or
            "completed" or "failed" or "restart-required" or "readback-unknown" or
            "device-service-stopped"))
        {
            throw new InvalidDataException("INVALID_NATIVE_STATE");
        }
        if (setupSessionId is not null && !Guid.TryParseExact(setupSessionId, "N", out _))
        {
            throw new InvalidDataException("INVALID_SETUP_SESSION_LINK");
        }
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DallaRen", "Maintenance", "sessions", planDigest);
        Directory.CreateDirectory(directory);
        // One file per plan digest, overwritten on each call, so only the most recent state is
        // kept; sideEffects is always written as "pending".
        var path = Path.Combine(directory, "native-session.json");
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            planDigest,
            setupSessionId,
            stackId,
            backendOperationId,
            installerVersion = ReleaseVersion.Installer,
            updatedAtUtc = DateTimeOffset.UtcNow,
            native = new { state, receiptSHA256, exitCode, observed },
            sideEffects = "pending",
            logPath,
            attemptId
        });
        AtomicWrite(path, json);
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, which CreateNew refuses to
    /// reuse, flushes it to disk, and then moves it over the target, so readers see either the old
    /// file or the complete new one.
    /// </summary>
    private static void AtomicWrite(string path, byte[] json)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None))
            {
                stream.Write(json);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            // Reached after a failed write or move; a successful move has already removed the
            // temporary name.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}

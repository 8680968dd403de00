namespace DallaRen.Installer;

public static class NativeDeliverySelection
{
    // The recorded delivery is authoritative once installed. Before a legacy
    // maintenance-only package is proven current, only its earlier native
    // revision may be corrected in place to the current client delivery.
    // Callers that pass no maintenance revision never take that correction.
    public static bool Matches(
        string recordedDelivery, string candidate, string maintenanceRevision = "") =>
        Version.TryParse(candidate, out var selected) &&
        (!string.IsNullOrWhiteSpace(recordedDelivery)
            ? Version.TryParse(recordedDelivery, out var recorded) &&
              Normalize(recorded) == Normalize(selected)
            : Version.TryParse(maintenanceRevision, out var maintenance) &&
              Normalize(maintenance) == new Version(7, 6, 0) &&
              Normalize(selected) == Normalize(maintenance));

    // Require one delivery per installation, even when the detail/home
    // surface still routes this target as maintenance-only after a client
    // removal. This prevents a newly selected native source from silently
    // replacing an unrelated retained delivery.
    public static string? RequiredDelivery(
        NativeComponent client, NativeComponent device, NativeComponent maintenance)
    {
        // Precedence for an installed component is native delivery revision, then package
        // revision, then version. An uninstalled component contributes null.
        static string? DeliveryOf(NativeComponent component) => component.Installed
            ? component.NativeDeliveryRevision is { Length: > 0 } delivery
                ? delivery
                : component.PackageRevision is { Length: > 0 } package
                    ? package
                    : component.Version
            : null;
        var clientDelivery = DeliveryOf(client);
        var deviceDelivery = DeliveryOf(device);
        // Client and device service must agree when both are installed. When one is absent, the
        // other one decides.
        if (clientDelivery is not null &&
            deviceDelivery is not null &&
            clientDelivery != deviceDelivery)
            throw new InvalidDataException("NATIVE_DELIVERY_CONFLICT");
        // Maintenance decides only when neither client nor device service is installed.
        return clientDelivery ?? deviceDelivery ?? DeliveryOf(maintenance);
    }

    private static Version Normalize(Version version) => new(
        version.Major, version.Minor, Math.Max(0, version.Build));
}

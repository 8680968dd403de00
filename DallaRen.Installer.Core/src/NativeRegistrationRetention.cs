namespace DallaRen.Installer;

public static class NativeRegistrationRetention
{
    /// <summary>
    /// Returns registered deliveries that may be removed, oldest first. Any catalog error, no
    /// installed package, a failed package identity or an unparsable installed revision yields an
    /// empty list, so bad input never widens removal.
    /// </summary>
    public static IReadOnlyList<RegisteredDelivery> Stale(
        IEnumerable<RegisteredDelivery> registered,
        NativeInstallationSnapshot catalog,
        string currentBundleCode,
        Func<NativeComponent, IEnumerable<string>>? dependentsOf = null)
    {
        if (catalog.ErrorCode.Length > 0) return [];
        NativeComponent[] packages = [catalog.Client, catalog.DeviceService, catalog.Maintenance];
        if (!packages.Any(p => p.Installed) ||
            !packages.All(NativeRemovalSource.PackageIdentityValid))
        {
            return [];
        }
        // The uninstall record is an internal lifecycle record, not an executable source. If
        // it no longer follows live ARP, removing either owner could erase the remaining tool.
        // Keep the owner and let the incorporated Maintenance removal use its compiled source.
        string? toolRevision = null;
        var sources = new List<string>();
        foreach (NativeComponent package in packages.Where(p => p.Installed))
        {
            // A non-empty delivery revision takes precedence over the package revision.
            string actualRevision = package.NativeDeliveryRevision.Length > 0
                ? package.NativeDeliveryRevision : package.PackageRevision;
            if (!Version.TryParse(actualRevision, out _)) return [];
            if (ReferenceEquals(package, catalog.Maintenance)) toolRevision = actualRevision;
            else sources.Add(actualRevision);
        }
        // Duplicate bundle codes keep their first entry regardless of case. Records with
        // unparsable revisions are dropped, so they are never reported stale.
        List<RegisteredDelivery> records = [.. registered
            .DistinctBy(d => d.BundleCode, StringComparer.OrdinalIgnoreCase)
            .Where(d => Version.TryParse(d.Revision, out _))];
        HashSet<string> toolDependents = DependentsOf(catalog.Maintenance);
        bool Verified(RegisteredDelivery d) => sources.Any(source =>
            NativeDeliverySelection.Matches(source, d.Revision));
        bool ToolDependent(RegisteredDelivery d) => Verified(d) && toolDependents.Contains(d.BundleCode);
        // Maintenance counts as a source only when no verified record is one of its dependents.
        if (toolRevision != null && !records.Any(ToolDependent)) sources.Add(toolRevision);
        // The current bundle is never stale. Version ordering is numeric, so 1.2.0 sorts before
        // 1.10.0.
        List<RegisteredDelivery> stale = [.. records
            .Where(d => !StringComparer.OrdinalIgnoreCase.Equals(d.BundleCode, currentBundleCode) &&
                !Verified(d))
            .OrderBy(d => Version.Parse(d.Revision))
            .ThenBy(d => d.BundleCode, StringComparer.OrdinalIgnoreCase)];
        foreach (NativeComponent package in packages.Where(p => p.Installed))
        {
            // A retained record is not removed for being old. Keep a complete dependency closure
            // together instead of exposing only the newest owner and leaving dependent records.
            HashSet<string> dependents = DependentsOf(package);
            // If no dependent of this package is retained, all of its registered dependents are
            // retained, so an installed package keeps its owners.
            if (records.Except(stale).Any(d => dependents.Contains(d.BundleCode))) continue;
            stale.RemoveAll(d => dependents.Contains(d.BundleCode));
        }
        return stale;

        // With no callback, packages have no dependents and the dependency rules never fire.
        HashSet<string> DependentsOf(NativeComponent package) => new(
            dependentsOf?.Invoke(package) ?? [],
            StringComparer.OrdinalIgnoreCase);
    }
}

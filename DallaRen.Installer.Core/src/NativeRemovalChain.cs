namespace DallaRen.Installer;

public static class NativeRemovalChain
{
    /// <summary>
    /// Runs the source first and the other deliveries by revision. The delivery matching the
    /// maintenance receipt, otherwise the source or the newest delivery, runs last.
    /// </summary>
    public static IReadOnlyList<RegisteredDelivery> Order(
        IEnumerable<RegisteredDelivery> registered,
        string sourceCode,
        string maintenanceReceipt)
    {
        // Unparsable revisions sort as 0.0, ahead of every parsable one.
        List<RegisteredDelivery> all = [.. registered
            .DistinctBy(d => d.BundleCode, StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => Version.TryParse(d.Revision, out Version? version) ? version : new Version())
            .ThenBy(d => d.BundleCode, StringComparer.OrdinalIgnoreCase)];
        if (all.Count == 0) return [];
        RegisteredDelivery? source = all.FirstOrDefault(d =>
            StringComparer.OrdinalIgnoreCase.Equals(d.BundleCode, sourceCode));
        // Picks the highest revision that matches the receipt.
        RegisteredDelivery? descendant = all.LastOrDefault(d =>
            NativeDeliverySelection.Matches(maintenanceReceipt, d.Revision));
        // Example: A 1.0, B 2.0 and C 3.0, with source B and a receipt matching A, give the chain
        // B, C, A.
        RegisteredDelivery terminal = descendant ?? source ?? all[^1];
        var chain = new List<RegisteredDelivery>();
        // When the source is also terminal, it appears only once, at the end.
        if (source != null && source != terminal) chain.Add(source);
        chain.AddRange(all.Where(d => d != source && d != terminal));
        chain.Add(terminal);
        return chain;
    }
}

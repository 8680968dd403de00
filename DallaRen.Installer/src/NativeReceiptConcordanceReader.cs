using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Decides whether the machine already matches a reviewed receipt from several reads of the
/// installed catalog and health, so one read taken mid-change cannot decide it alone.
/// </summary>
internal static class NativeReceiptConcordanceReader
{
    /// <summary>Matches once <paramref name="agreeing"/> of at most <paramref name="reads"/> reads match.</summary>
    public static (bool Matches, int Reads) Read(JsonElement receipt, int reads, int agreeing)
    {
        var matching = 0;
        for (var read = 1; read <= reads; read++)
        {
            if (NativeReceipt.Matches(receipt, InstallationCatalog.Read(), MaintenanceHealthReader.Read().Healthy)
                && ++matching >= agreeing) return (true, read);
            // The remaining reads can no longer reach agreement.
            if (matching + reads - read < agreeing) return (false, read);
        }
        return (false, reads);
    }
}

using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Decides whether installing has to be left to an authority outside this setup.</summary>
public static class InstallerAuthority
{
    /// <summary>
    /// The bootstrap configuration lists the launch proofs it still accepts ("launchProofs", by
    /// default Authenticode alone). A proof it no longer accepts means this download is out of date.
    /// </summary>
    public static bool ShouldUseExternalAuthority(string proof)
    {
        using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "setup-bootstrap-config.json")));
        return config.RootElement.TryGetProperty("launchProofs", out var proofs) &&
            !proofs.EnumerateArray().Any(accepted => accepted.GetString() == proof);
    }
}

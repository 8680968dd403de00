/*
 * Decides which local directory, if any, serves as Setup's offline payload source, and turns its
 * startup error codes into message keys. An explicit directory wins; otherwise an `offline`
 * sibling of the launching executable is probed, and either one passes through ValidateDirectory
 * before use. An empty result means no offline source.
 */
namespace DallaRen.Installer;

// The single-file Setup normally carries its payload inside the same executable.  A `offline`
// directory beside that original executable is an explicit, auditable warm-cache source and wins
// over both `latest` and `stable` so offline media cannot silently contact GitHub.
public static class SetupSourcePolicy
{
    public static string DiscoverOfflineDirectory(string originalExecutable, string explicitDirectory)
    {
        // Empty means no explicit choice; a non-empty one is validated as is, without being tied
        // to the executable's folder.
        if (explicitDirectory.Length > 0) return ValidateDirectory(explicitDirectory);
        if (!Path.IsPathFullyQualified(originalExecutable))
            throw new ArgumentException("SETUP_ORIGINAL_SOURCE_INVALID");
        var sibling = Path.Combine(
            Path.GetDirectoryName(originalExecutable)!,
            "offline");
        // Beside a UNC executable, an existing sibling is an error rather than being ignored; no
        // sibling simply means no offline source.
        if (IsNetworkPath(originalExecutable))
            return Path.Exists(sibling)
                ? throw new IOException("OFFLINE_SOURCE_NETWORK")
                : "";
        // Only a missing path yields ""; other probe failures propagate, and a file named
        // `offline` fails validation.
        try { File.GetAttributes(sibling); }
        catch (FileNotFoundException) { return ""; }
        catch (DirectoryNotFoundException) { return ""; }
        return ValidateDirectory(sibling);
    }

    public static string MessageKey(string startupError) => startupError switch
    {
        "OFFLINE_SOURCE_AMBIGUOUS" => "installerSetupOfflineAmbiguous",
        "OFFLINE_SOURCE_NETWORK" => "installerSetupOfflineNotLocal",
        _ when startupError.StartsWith("OFFLINE_SOURCE_INVALID:", StringComparison.Ordinal)
            => "installerSetupOfflineInvalid",
        "SETUP_ORIGINAL_SOURCE_INVALID" => "installerSetupSourceNotLocal",
        _ => "installerInvalidOptions",
    };

    public static bool IsNetworkPath(string path) => path.StartsWith("\\\\", StringComparison.Ordinal);

    private static string ValidateDirectory(string path)
    {
        if (!Path.IsPathFullyQualified(path) || IsNetworkPath(path))
            throw new IOException("OFFLINE_SOURCE_INVALID: " + path);
        var attrs = File.GetAttributes(path);
        // Junctions and symbolic links are rejected even when they point at a directory.
        if ((attrs & FileAttributes.Directory) == 0 || (attrs & FileAttributes.ReparsePoint) != 0)
            throw new IOException("OFFLINE_SOURCE_INVALID: " + path);
        return Path.GetFullPath(path);
    }
}

using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>What the release helper needs to prepare a release: the options, where things go and whose they are.</summary>
public sealed record OperationConfig(
    InstallOptions Options, string MachineRoot, string UserRoot, JsonElement Bootstrap,
    string ManifestDirectory, string ProgressJournal, string OwnerSid)
{
    /// <summary>The bootstrap configuration is read here, so the helper is handed its content, not a path.</summary>
    public static OperationConfig From(InstallOptions options, string machineRoot, string userRoot,
        string bootstrapConfigPath, string manifestDirectory, SetupProgressJournal journal, string ownerSid)
    {
        using var bootstrap = JsonDocument.Parse(File.ReadAllText(bootstrapConfigPath));
        return new(options, machineRoot, userRoot, bootstrap.RootElement.Clone(), manifestDirectory, journal.Path, ownerSid);
    }
}

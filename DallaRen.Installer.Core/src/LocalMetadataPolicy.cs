namespace DallaRen.Installer;

/// <summary>Where setup keeps the release metadata it has read, and the exit code a failed local setup reports.</summary>
public static class LocalMetadataPolicy
{
    /// <summary>The exit code of a failed installer that left no log to read.</summary>
    public const int LocalSetupExitCode = 1603;

    public static string SetupManifestDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Maintenance", "distribution", "manifests");

    /// <summary>An installer error the log names wins over the bundle's own exit code.</summary>
    public static int SetupExitCode(int exitCode, string detail) =>
        NativeFailureClassifier.ClassifyText(detail, exitCode)?.InstallerError ?? exitCode;
}

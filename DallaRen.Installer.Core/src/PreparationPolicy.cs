namespace DallaRen.Installer;

/// <summary>Chooses a guided, interactive default without changing explicit CLI behavior.</summary>
public static class PreparationPolicy
{
    /// <summary>
    /// Any single condition being false disables preparation. Explicit CLI choices always keep
    /// their own path.
    /// </summary>
    public static bool UsePreparation(bool interactive, bool normalLaunch, bool explicitNativeSelection, bool startupAction)
        => interactive && normalLaunch && !explicitNativeSelection && !startupAction;

    public static PreparationIntent Choose(string sourceVersion, MaintenanceHealth installed, bool maintenancePackagePresent = false)
    {
        // A detection error wins over registration and version.
        if (installed.Error != null) return PreparationIntent.Unavailable;
        if (!installed.Registered)
        {
            // Leftover package content without registration is repaired rather than freshly
            // installed.
            return maintenancePackagePresent ? PreparationIntent.Repair : PreparationIntent.Install;
        }
        // An unparsable installed version is Unavailable, not guessed. sourceVersion must parse,
        // because Version.Parse throws otherwise.
        if (!Version.TryParse(installed.Version, out var found)) return PreparationIntent.Unavailable;
        var source = Version.Parse(sourceVersion);
        // Display identity is MAJOR.MINOR.BUILD. A distinct maintenance revision is not rank.
        var packageRank = System.Math.Max(0, found.Build);
        int rank = new Version(found.Major, found.Minor, packageRank).CompareTo(new Version(source.Major, source.Minor, System.Math.Max(0, source.Build)));
        // A newer installation is never updated. It is opened, or reported as NewerDamaged.
        if (rank > 0) return !installed.Healthy ? PreparationIntent.NewerDamaged : PreparationIntent.Open;
        if (rank < 0) return PreparationIntent.Update;
        if (!installed.Healthy) return PreparationIntent.Repair;
        return PreparationIntent.Open;
    }

    /// <remarks>A same-version MSI repair is explicit reinstall of that exact package, not PATCH.</remarks>
    public static NativePackageRequest PackageRequest(string package, PreparationIntent intent) =>
        package == "DallaRenMaintenanceMsi"
            ? intent is PreparationIntent.Install or PreparationIntent.Update ? NativePackageRequest.Present
                : intent == PreparationIntent.Repair ? NativePackageRequest.Repair
                : NativePackageRequest.Keep
            : NativePackageRequest.Keep;

    /// <remarks>A newer healthy installation may be opened, but the current process is not downgraded.</remarks>
    public static bool CanApply(PreparationIntent intent)
        => intent is PreparationIntent.Install or PreparationIntent.Update or PreparationIntent.Repair;

    public static bool RequiresToolExit(PreparationIntent intent, bool toolRunning)
        => toolRunning && CanApply(intent);
}

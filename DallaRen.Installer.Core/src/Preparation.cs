namespace DallaRen.Installer;

/// <summary>What preparation is about to do for the installation it found.</summary>
public enum PreparationIntent
{
    /// <summary>
    /// Install is the default value, so an unset intent reads as a fresh install.
    /// </summary>
    Install = 0,
    Update = 1,
    Repair = 2,
    Open = 3,
    NewerDamaged = 4,
    Unavailable = 5,
    // What setup's window does for these: report the newer installation, and detect again.
    Newer = NewerDamaged,
    Detect = Unavailable,
}

/// <summary>
/// The preparation stages in operator order: check resources, then the installer
/// tool, then installation and launch.
/// </summary>
public enum PreparationStage
{
    /// <summary>
    /// Values follow operator order, so comparing stage numbers tracks progress through
    /// preparation.
    /// </summary>
    CheckResources = 0,
    PrepareTool = 1,
    InstallAndOpen = 2,
    Verify = InstallAndOpen,
}

/// <summary>Whether maintenance needs a tool update or a setup first.</summary>
public enum MaintenanceUpdateStep
{
    NotNeeded = 0,
    UpdateTool = 1,
    SetupRequired = 2,
}

/// <summary>How an interrupted setup resumes.</summary>
public enum SetupResumeDecision
{
    /// <summary>
    /// Skip is the default value, so an unset decision skips resuming.
    /// </summary>
    Skip = 0,
    RestartRequired = 1,
    Inspect = 2,
    // The names the resume loop acts on: move to the next record, or finish a pending restart.
    Advance = Skip,
    FinishPendingRestart = RestartRequired,
}

/// <summary>Account binding session of the installer.</summary>
public interface IInstallerBindingSession
{
    bool Authorized { get; }

    Task<InstallerBindingStatus> InspectAsync();

    Task BeginAsync(string username, string password);

    Task<InstallerBindingStatus> StartAsync();

    Task<InstallerBindingStatus> PollAsync();

    Task CancelAsync();

    Task ReleaseAsync();
}

namespace DallaRen.Installer;

/// <summary>
/// One row of the preparation timeline: what the installer has already settled
/// (Finished) and what is being done now (Current).
/// </summary>
public enum SetupStepStatus
{
    /// <summary>
    /// Pending is the default, so a new row starts as not yet reached.
    /// </summary>
    Pending = 0,
    Current = 1,
    Finished = 2,
    Failed = 3,
    Stopped = 4,
    Completed = Finished,
}

using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Progress of opening the client after installation.</summary>
public enum ClientLaunchStep
{
    /// <summary>
    /// AlreadyRunning is the default value, not Undetermined.
    /// </summary>
    AlreadyRunning = 0,
    Opening = 1,
    Opened = 2,
    NotDetected = 3,
    StartFailed = 4,
    Blocked = 5,
    ExitedEarly = 6,
    Undetermined = 7,
}

/// <summary>Whether the client process is running.</summary>
public enum ClientProcess
{
    None = 0,
    Running = 1,
    Unknown = 2,
    Undetermined = 3,
}

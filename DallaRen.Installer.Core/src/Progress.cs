namespace DallaRen.Installer;

/// <summary>Taskbar indication of the running operation.</summary>
public enum TaskbarProgressMode
{
    /// <summary>
    /// None is the default, so an unset state shows no taskbar indication.
    /// </summary>
    None = 0,
    Indeterminate = 1,
    Normal = 2,
    Error = 3,
    Paused = 4,
}

/// <summary>Receives the taskbar indication of the running operation.</summary>
public interface ITaskbarProgressSink
{
    void Set(TaskbarProgressState state);

    void Flash();
}

/// <summary>Where an upgrade's tool handoff stands while its outcome is awaited.</summary>
public enum ToolUpdateHandoffState
{
    /// <summary>
    /// Waiting is the default, so an unset handoff still reads as awaiting its outcome.
    /// </summary>
    Waiting = 0,
    TookOver = 1,
    Failed = 2,
}

/// <summary>
/// Why a task has no answer yet.
/// </summary>
public enum TaskUnanswered
{
    /// <summary>
    /// Lost is the default value, so an unset reason reads as a lost answer rather than Reading.
    /// </summary>
    Lost = 0,
    Reading = 1,
    Retrying = 2,
    Missing = 3,
}

/// <summary>Colour-free presentation classification for a failure's card.</summary>
public enum FailureSeverity
{
    Informational = 0,
    Warning = 1,
    Error = 2,
    // The names CoordinatorFailurePresentation.Severity and the workspace's banner mapping use.
    Neutral = Informational,
    Intervention = Warning,
    Blocking = Error,
}

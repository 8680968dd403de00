namespace DallaRen.Installer;

/// <summary>Turns a progress display's facts into the taskbar state it asks for.</summary>
public static class TaskbarProgressMap
{
    /// <summary>
    /// A failure or pause outranks progress; a running display shows its percent, or the
    /// indeterminate state while it is uncertain; anything else clears the taskbar.
    /// </summary>
    public static TaskbarProgressState Map(bool running, bool uncertain, int? percent, bool failed, bool paused) =>
        failed ? new(TaskbarProgressMode.Error, percent ?? 100)
        : paused ? new(TaskbarProgressMode.Paused, percent ?? 100)
        : !running ? new(TaskbarProgressMode.None)
        : uncertain || percent is null ? new(TaskbarProgressMode.Indeterminate)
        : new(TaskbarProgressMode.Normal, percent.Value);
}

namespace DallaRen.Installer;

/// <summary>When a finished native run asks for attention on the taskbar.</summary>
public static class TaskbarFlashPolicy
{
    /// <summary>
    /// Only a run that was seen busy and has now stopped somewhere other than Ready flashes, and
    /// only while the window is in the background.
    /// </summary>
    public static bool ForNative(InstallPhase phase, bool wasRunning, bool foreground) =>
        wasRunning && !foreground && phase != InstallPhase.Ready;
}

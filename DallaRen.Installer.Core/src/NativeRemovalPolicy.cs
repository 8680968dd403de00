/*
 * Returns the waits-for-task notice key while a workspace command, runtime removal call or
 * composite native run is active, otherwise null.
 */
namespace DallaRen.Installer;

public static class NativeRemovalPolicy
{
    public const string WaitsForTask = "installerNativeRemovalWaitsForTask";

    public static string? ToolRemovalBlockedBy(
        bool workspaceCommand, bool runtimeRemovalCallInFlight, bool compositeNativeRunning) =>
        workspaceCommand || runtimeRemovalCallInFlight || compositeNativeRunning
            ? WaitsForTask : null;
}

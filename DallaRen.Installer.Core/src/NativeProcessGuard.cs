using System.ComponentModel;
using System.Diagnostics;

namespace DallaRen.Installer;

/// <summary>
/// The running processes that stop native servicing: a client under the install folder, and a
/// device runtime that would collide with the service's restart.
/// </summary>
public static class NativeProcessGuard
{
    /// <summary>
    /// The first process whose image lies under the folder, or null. A process whose image can't
    /// be read (it exited, or access is refused) is passed over.
    /// </summary>
    public static ProcessBlocker? Find(string folder)
    {
        var root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
            using (process)
            {
                try
                {
                    if (process.MainModule?.FileName is { } image
                        && image.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        return new ProcessBlocker(1, (uint)process.Id, (uint)process.SessionId);
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException) { }
            }
        return null;
    }

    /// <summary>
    /// Signals the client's shutdown event; false when no client here can be asked or the event
    /// does not exist.
    /// </summary>
    public static bool RequestExit(string folder, string eventName)
    {
        if (Find(folder) is not { CanRequestExit: true }) return false;
        if (!EventWaitHandle.TryOpenExisting(eventName, out var shutdown)) return false;
        using (shutdown) return shutdown.Set();
    }

    /// <summary>
    /// Gathers the facts DeviceServicePreflight.Classify judges. A fact that can't be read is left
    /// null, which Classify reports as an inspection failure rather than a pass.
    /// </summary>
    public static DevicePreflightResult DevicePreflight()
    {
        try
        {
            var device = InstallationCatalog.Read().DeviceService;
            int runtimeLock;
            try
            {
                runtimeLock = Mutex.TryOpenExisting(DeviceServicePreflight.RuntimeLockName, out var held) ? 1 : 0;
                held?.Dispose();
            }
            catch (UnauthorizedAccessException) { runtimeLock = 1; }
            IReadOnlyList<DeviceRuntimeProcess>? processes;
            try
            {
                processes = Process.GetProcessesByName("DallaRen.DeviceAgent").Select(p =>
                {
                    using (p)
                    {
                        string image;
                        try { image = p.MainModule?.FileName ?? ""; }
                        catch (Exception error) when (error is Win32Exception or InvalidOperationException) { image = ""; }
                        return new DeviceRuntimeProcess(p.Id, p.ProcessName, image);
                    }
                }).ToArray();
            }
            catch (InvalidOperationException) { processes = null; }
            var service = WindowsDiagnosticProbe.ReadService(NativeFailureProbe.ServiceName);
            var listeners = DeviceServicePreflight.EffectiveListeners(
                File.Exists(device.ConfigPath) ? File.ReadAllText(device.ConfigPath) : null!);
            IReadOnlyList<DiagnosticSources.TcpListenerRow>? table;
            try { table = WindowsDiagnosticProbe.ReadListeners(); }
            catch (IOException) { table = null; }
            return DeviceServicePreflight.Classify(new DevicePreflightFacts(runtimeLock, service.ProcessId ?? 0,
                device.RuntimeMode, device.Path, processes!, listeners, table!));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return new DevicePreflightResult(DeviceServicePreflight.InspectionFailed, error.Message);
        }
    }
}

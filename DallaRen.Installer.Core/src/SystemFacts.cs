/*
 * Immutable records carry a snapshot of system diagnostics: OS, reboot, CPU, memory, disks, proxy,
 * services, TCP listeners, processes, WSL, a scheduled task, event logs and skipped checks, plus
 * the options record holding install roots, product codes, a time and a command timeout.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace DallaRen.Installer;

/// <summary>
/// Nullable members may be absent; PowerEvents and DeviceSessionControl default to null, so callers
/// can omit them.
/// </summary>
public sealed record SystemFacts(
    OsFacts? Os,
    PendingRebootFacts? PendingReboot,
    string SmartAppControl,
    CpuFacts? Cpu,
    MemoryFacts? Memory,
    IReadOnlyList<DiskFacts> Disks,
    ProxyFacts? Proxy,
    IReadOnlyList<ServiceFacts> Services,
    IReadOnlyList<DiagnosticSources.TcpListenerRow> Listeners,
    IReadOnlyList<ProcessFacts> Processes,
    WslFacts? Wsl,
    string RuntimeTaskName,
    DiagnosticSources.ScheduledTaskState? RuntimeTask,
    IReadOnlyList<DiagnosticSources.WindowsEvent> SystemEvents,
    IReadOnlyList<DiagnosticSources.WindowsEvent> ApplicationEvents,
    IReadOnlyList<DiagnosticSkip> Skipped,
    IReadOnlyList<DiagnosticSources.PowerSessionEvent>? PowerEvents = null,
    IReadOnlyDictionary<string, string>? DeviceSessionControl = null)
{
    /// <summary>
    /// Returns a record with no facts, keeping only the skip list: "unknown" Smart App Control,
    /// empty task name, empty arrays and null optional members.
    /// </summary>
    public static SystemFacts Empty(IReadOnlyList<DiagnosticSkip> skipped) => new(
        null,
        null,
        "unknown",
        null,
        null,
        Array.Empty<DiskFacts>(),
        null,
        Array.Empty<ServiceFacts>(),
        Array.Empty<DiagnosticSources.TcpListenerRow>(),
        Array.Empty<ProcessFacts>(),
        null,
        "",
        null,
        Array.Empty<DiagnosticSources.WindowsEvent>(),
        Array.Empty<DiagnosticSources.WindowsEvent>(),
        skipped);
}

/// <summary>
/// Now is supplied as a value rather than read inside the record.
/// </summary>
public sealed record DiagnosticProbeOptions(
    IReadOnlyList<string> InstallRoots,
    IReadOnlyList<string> ProductCodes,
    DateTimeOffset Now,
    TimeSpan CommandTimeout);

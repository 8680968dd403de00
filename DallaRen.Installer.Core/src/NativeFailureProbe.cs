using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using static DallaRen.Installer.DiagnosticSources;

namespace DallaRen.Installer;

/// <summary>What the device service last failed with, read from itself.</summary>
///
/// <remarks>
/// It reads from the one place SCM writes for every attempt — System events
/// 7000/7009/7011 and their neighbours for this service — and names an endpoint by
/// what owns it.
/// </remarks>
public static class NativeFailureProbe
{
    public const string DeviceServiceStartFailed = "DEVICE_SERVICE_START_FAILED";
    public const string ServiceName = "DallaRenDeviceService";

    /// <summary>The most the whole probe may cost.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Names a "service did not start" only when the evidence exists: a changed
    /// service with no events after the attempt is not evidence of anything, and
    /// inventing a cause there would put a false sentence in the installer log.
    /// </summary>
    public static (string Code, string Line)? Describe(ServiceFacts service,
        IReadOnlyList<WindowsEvent> events, IReadOnlyList<TcpListenerRow> listeners,
        Func<string>? smartAppControl = null)
    {
        // Keeps only this service's start, failure and crash events, so another service's SCM
        // failure in the same window is never named.
        var lifecycle = events.Where(e =>
            string.Equals(e.ServiceKey, ServiceName, StringComparison.OrdinalIgnoreCase)
            && e.EventId is 7000 or 7009 or 7011 or 7023 or 7024 or 7031 or 7034).ToArray();
        // The latest block wins when several attempts were blocked within the window.
        var ca = lifecycle.LastOrDefault(e => e.EventId == 7000 && ApplicationControl.IsBlock(e.ExitCode));
        if (ca is not null)
        {
            // A block is the whole answer: exit codes and port conflicts are not added after it.
            var sentences = new List<string> { "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL", $"blocked by application control (SCM 7000, error {ca.ExitCode?.ToString(CultureInfo.InvariantCulture)})" };
            // A missing reader, or one that returns null, still yields a state line, with
            // "unknown".
            sentences.Add(smartAppControl?.Invoke() ?? ApplicationControl.StateLine("unknown"));
            return ("DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL", string.Join(" · ", sentences));
        }
        var parts = new List<string>();
        // Win32 1066 (ERROR_SERVICE_SPECIFIC_ERROR) means the service chose its own exit code.
        long? specific = service is { Win32Exit: 1066, ServiceExit: > 0 } ? service.ServiceExit : null;
        // The service's own code counts as this attempt's exit only when SCM logged something for
        // it. With no events it is reported below as an earlier attempt's exit.
        long? exit = lifecycle.Select(e => e.ExitCode).LastOrDefault(code => code is not null) ?? (lifecycle.Length == 0 ? null : specific);
        if (exit is { } code)
            parts.Add($"service exit {code.ToString(CultureInfo.InvariantCulture)}");
        else if (lifecycle.Any(e => e.EventId is 7000 or 7009 or 7011))
            parts.Add($"service did not start (SCM {lifecycle.First(e => e.EventId is 7000 or 7009 or 7011).EventId})");
        // 7031 and 7034 each count once per event. Example: two crashes give "stopped unexpectedly
        // x2".
        var unexpected = lifecycle.Count(e => e.EventId is 7031 or 7034);
        if (unexpected > 0) parts.Add($"stopped unexpectedly x{unexpected}");
        // Only a *different* attempt's exit is worth naming; this one's is the code.
        if (exit is null && specific is { } before)
            parts.Add($"service exit {before.ToString(CultureInfo.InvariantCulture)} before this attempt");
        // A stopped service's leftover PID is never passed as the owner.
        int? owner = service is { State: "running" } ? service.ProcessId : null;
        // Each port is named once, from its first conflict, however many conflicting rows it has.
        foreach (var conflict in AnalyzePorts(listeners, owner, []).Where(static c => c.Conflict).GroupBy(static c => c.Port).Select(static g => g.First()))
            parts.Add($"port {conflict.Port} held by {(conflict.Process.Length > 0 ? conflict.Process : "unknown")} (PID {conflict.ProcessId})");
        // With no exit, no event and no conflict there is nothing to say, so no line is written.
        if (parts.Count == 0) return null;
        // Without SCM events the code is empty and the line has no prefix. Example: no events, old
        // exit 5, one conflict gives ("", "service exit 5 before this attempt · port … held by
        // …").
        var recorded = exit is not null || lifecycle.Length > 0;
        return (recorded ? DeviceServiceStartFailed : "", string.Join(" · ", recorded ? parts.Prepend(DeviceServiceStartFailed) : parts));
    }

    /// <summary>Reads the service, its listeners and its SCM events within <see cref="Budget"/>.</summary>
    [SupportedOSPlatform("windows")]
    public static async Task<Finding?> RunAsync(string attemptId, DateTimeOffset launched, DateTimeOffset exited, CancellationToken cancellation = default)
    {
        // wevtutil exists only on Windows; the call site must not have to know this.
        if (!OperatingSystem.IsWindows()) return null;
        // One deadline covers all three reads: the caller's cancellation or Budget, whichever
        // comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(Budget);
        ServiceFacts? service = null;
        IReadOnlyList<TcpListenerRow> listeners = Array.Empty<TcpListenerRow>();
        IReadOnlyList<WindowsEvent> events = Array.Empty<WindowsEvent>();
        var complete = true;
        // The three reads run at the same time, so the probe costs at most one Budget, not the sum
        // of three.
        var serviceRead = Task.Run(() => WindowsDiagnosticProbe.ReadService(ServiceName));
        var portRead = Task.Run(WindowsDiagnosticProbe.ReadListeners);
        // SCM records a start failure only after the attempt concludes, so the read runs
        // from a minute before launch to a minute after exit.
        var from = launched.AddMinutes(-1).UtcDateTime;
        // The time is cut to whole seconds and padded to .000/.999. The window therefore only
        // widens. Example: launch at 10:00:30.4 gives 09:59:30.000Z.
        var since = from.ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'", CultureInfo.InvariantCulture);
        var to = exited.AddMinutes(1).UtcDateTime;
        var until = to.ToString("yyyy-MM-dd'T'HH:mm:ss'.999Z'", CultureInfo.InvariantCulture);
        var scmEvents = "Service Control Manager";
        var events_7000_7011_23_24_31_34 = "EventID=7000 or EventID=7009 or EventID=7011 or EventID=7023 or EventID=7024 or EventID=7031 or EventID=7034";
        // /c:200 caps the events read. /uni:true makes the output Unicode, which is then decoded
        // before parsing.
        var eventRead = DiagnosticCommand.RunAsync(
            Path.Combine(Environment.SystemDirectory, "wevtutil.exe"),
            ["qe", "System", $"/q:*[System[Provider[@Name='{scmEvents}'] and ({events_7000_7011_23_24_31_34}) and TimeCreated[@SystemTime>='{since}' and @SystemTime<='{until}']]]", "/f:RenderedXml", "/c:200", "/uni:true"],
            Budget, deadline.Token);
        // WaitAsync stops waiting at the deadline, but the read itself keeps running. A failed or
        // late read leaves its default value and marks the record incomplete.
        try { service = await serviceRead.WaitAsync(deadline.Token); }
        catch (Exception ex) when (ex is OperationCanceledException or UnauthorizedAccessException or IOException) { complete = false; }
        try { listeners = await portRead.WaitAsync(deadline.Token); }
        catch (Exception ex) when (ex is OperationCanceledException or UnauthorizedAccessException or IOException) { complete = false; }
        try
        {
            // Only a clean run (no code, exit 0) is parsed. Any other result leaves the event list
            // empty.
            var read = await eventRead;
            if (read.Code.Length == 0 && read.ExitCode == 0)
                events = ParseRenderedXml("System", DiagnosticTextCodec.Decode(read.Output).Text);
            else complete = false;
        }
        catch (OperationCanceledException) { complete = false; }
        var named = Describe(service, events, listeners, ApplicationControl.ReadStateLine);
        // Unlike Describe, this keeps all of the service's returned events, including ones with
        // unlisted IDs.
        var ours = events.Where(e => string.Equals(e.ServiceKey, ServiceName, StringComparison.OrdinalIgnoreCase)).ToArray();
        var journalService = service is null ? null : new DiagnosticServiceState(service.Name, service.Registered, service.State, service.ProcessId, service.Win32Exit, service.ServiceExit);
        // Identical (ID, exit) events collapse into one entry with a count and the latest time.
        // Example: three 7031s give one entry with count 3.
        var events_ = ours.GroupBy(static e => (e.EventId, e.ExitCode)).Select(static g => new DiagnosticScmEvent(g.Key.EventId, new DiagnosticTime(g.Max(static e => e.At)?.ToLocalTime()), ServiceName, g.Key.ExitCode, g.Count())).ToArray();
        var owner = service is { State: "running" } ? service.ProcessId : null;
        // The journal keeps every conflicting row. Only the log line is reduced to one row per
        // port.
        var journalEvent = new NativeFailureProbeEvent(attemptId, named?.Code, journalService, events_, AnalyzePorts(listeners, owner, []).Where(static c => c.Conflict).Select(static c => new DiagnosticListener(c.Port, c.Address, c.ProcessId, c.Process)).ToArray(), complete);
        // The journal is written even when nothing was named, so an empty or incomplete read is
        // still on record.
        DiagnosticJournal.Write(journalEvent, attemptId);
        return named is { } sentence ? new Finding(sentence.Code, sentence.Line, journalEvent) : null;
    }

    /// <param name="Code">The finding's code; empty when no SCM event for this attempt
    /// was recorded.</param>
    /// <param name="Line">The sentence for the installer log.</param>
    /// <param name="Event">The bounded read as recorded.</param>
    public sealed record Finding(string Code, string Line, NativeFailureProbeEvent Event);
}

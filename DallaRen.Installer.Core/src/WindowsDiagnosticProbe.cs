/*
 * Collects a diagnostics snapshot of the machine. It covers the operating system, pending-reboot
 * markers, CPU, memory, fixed disks with the roles they hold, and proxy settings. It also covers
 * one service's state, TCP listeners, matching processes, WSL state and filtered System and
 * Application event records. CollectAsync reads these one after another. Registry and API reads go
 * through a local Read helper and tool runs through Run. Both helpers record a failed source in
 * one shared skipped list and yield null. ReadService and ReadListeners are public and throw
 * IOException on failure; Read turns that into a skip.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using static DallaRen.Installer.DiagnosticSources;

namespace DallaRen.Installer;

/// <summary>
/// Reads the machine facts a diagnostics export carries from the registry, the service manager,
/// the TCP table, the event logs and the Windows tools. A read that fails is named in Skipped, so
/// it never passes for an empty answer; off Windows nothing is read.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDiagnosticProbe : IDiagnosticSystemProbe
{
    /// <summary>
    /// Only the tool runs receive the cancellation token. Every fact, skip and event list is
    /// gathered into a single SystemFacts at the end.
    /// </summary>
    public async Task<SystemFacts> CollectAsync(DiagnosticProbeOptions options, CancellationToken cancellation)
    {
        // Off Windows the result is an empty fact set whose only skip names the platform.
        if (!OperatingSystem.IsWindows())
            return SystemFacts.Empty([new DiagnosticSkip("system", "UNSUPPORTED_PLATFORM")]);
        var skipped = new List<DiagnosticSkip>();
        // Read catches only I/O, access, security and Win32 exceptions, so any other exception
        // still escapes CollectAsync. T is a reference type so that null can mark a failed read.
        T? Read<T>(string source, Func<T> read) where T : class
        {
            try { return read(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException or Win32Exception)
            {
                skipped.Add(new DiagnosticSkip(source, "READ_FAILED"));
                return null;
            }
        }
        // Output is used only when the command reports no code of its own and exits with 0.
        // Otherwise the skip carries the command's code, or EXIT_ plus the exit code, e.g. EXIT_1
        // for a tool that exits with 1.
        async Task<byte[]?> Run(string source, string tool, params string[] arguments)
        {
            var result = await DiagnosticCommand.RunAsync(Path.Combine(Environment.SystemDirectory, tool), arguments,
                options.CommandTimeout, cancellation);
            if (result.Code.Length == 0 && result.ExitCode == 0) return result.Output;
            skipped.Add(new DiagnosticSkip(source, result.Code.Length > 0 ? result.Code
                : "EXIT_" + result.ExitCode.ToString(CultureInfo.InvariantCulture)));
            return null;
        }
        // Newest first, so the 200 cap keeps the latest records.
        async Task<IReadOnlyList<WindowsEvent>?> Events(string log, string query) =>
            await Run("events/" + log.ToLowerInvariant(), "wevtutil.exe", "qe", log, "/q:" + query, "/f:RenderedXml",
                "/c:200", "/rd:true", "/uni:true") is { } output
                ? ParseRenderedXml(log, DiagnosticTextCodec.Decode(output).Text)
                : null;

        // Missing values read as empty strings, and a missing UBR reads as null, rather than
        // failing the whole read. The last field is uptime in hours: a TickCount64 of 5_400_000 ms
        // gives 1.5.
        var os = Read("os", () =>
        {
            using var version = LocalMachine().OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            string Text(string name) => version?.GetValue(name)?.ToString() ?? "";
            return new OsFacts(Text("ProductName"), Text("DisplayVersion"), Text("CurrentBuild"), version?.GetValue("UBR") as int?,
                Text("EditionID"), RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                CultureInfo.CurrentUICulture.Name, Math.Round(Environment.TickCount64 / 3_600_000d, 1));
        });
        var reboot = Read("pending-reboot", () =>
        {
            // Two of the markers count by the mere presence of their key. The third counts when
            // the Session Manager holds a pending rename value.
            using var hive = LocalMachine();
            bool Exists(string key) { using var found = hive.OpenSubKey(key); return found is not null; }
            using var session = hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            return new PendingRebootFacts(
                Exists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"),
                Exists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"),
                session?.GetValue("PendingFileRenameOperations") is not null);
        });
        // A failed Smart App Control read adds a skip and is exported as unknown.
        var smartAppControl = Read("smart-app-control", ApplicationControl.ReadSmartAppControl) ?? "unknown";
        var cpu = Read("cpu", () =>
        {
            using var processor = LocalMachine().OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return new CpuFacts(processor?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "", null, Environment.ProcessorCount);
        });
        // The struct's own size has to be written into Length before the call. No exception marks
        // a failure here, so a false return is recorded as a skip by hand.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        var memory = GlobalMemoryStatusEx(ref status) ? new MemoryFacts(GiB(status.TotalPhys), GiB(status.AvailPhys)) : null;
        if (memory is null) skipped.Add(new DiagnosticSkip("memory", "READ_FAILED"));
        // Each well-known folder and every install root is tagged with a role, so each disk can
        // list which of them it holds.
        var roles = new[]
        {
            ("system", Environment.SystemDirectory),
            ("program-data", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)),
            ("temp", Path.GetTempPath()),
        }.Concat(options.InstallRoots.Select(static root => ("install", root))).ToArray();
        // Only fixed, ready drives are listed. A role attaches to a drive when its path root
        // equals the drive name, ignoring case, and duplicate roles collapse. For example, two
        // install roots under D:\ give D:\ the single role install.
        var disks = Read("disks", () => DriveInfo.GetDrives().Where(static d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new DiskFacts(d.Name, d.DriveFormat, GiB(d.TotalSize), GiB(d.AvailableFreeSpace),
                roles.Where(r => string.Equals(Path.GetPathRoot(r.Item2), d.Name, StringComparison.OrdinalIgnoreCase))
                    .Select(static r => r.Item1).Distinct().ToArray()))
            .ToArray()) ?? [];
        var proxy = Read("proxy", () =>
        {
            using var machine = LocalMachine().OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections");
            using var user = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            using var connections = user?.OpenSubKey("Connections");
            // WinHttpSettings: flags at byte 8 (2 = proxy), then the proxy list's length and text.
            var winHttp = machine?.GetValue("WinHttpSettings") is byte[] { Length: >= 16 } settings && (settings[8] & 2) != 0 &&
                BitConverter.ToInt32(settings, 12) is var length and > 0 && 16 + length <= settings.Length
                ? Encoding.ASCII.GetString(settings, 16, length) : "";
            // A manual proxy counts only when ProxyEnable holds the integer 1. Any other value
            // leaves it empty.
            var manual = user?.GetValue("ProxyEnable") is 1 ? user.GetValue("ProxyServer")?.ToString() ?? "" : "";
            // DefaultConnectionSettings: byte 8 holds the flags, 8 = detect settings automatically.
            var detect = connections?.GetValue("DefaultConnectionSettings") is byte[] { Length: > 8 } defaults && (defaults[8] & 8) != 0;
            // Proxy and auto-config values pass through DiagnosticUrl reduction before export. For
            // environment variables, only the names of the set proxy variables are kept, never
            // their values.
            return new ProxyFacts(DiagnosticUrl.ReduceProxy(winHttp), DiagnosticUrl.ReduceProxy(manual),
                DiagnosticUrl.Reduce(user?.GetValue("AutoConfigURL")?.ToString() ?? ""), detect,
                new[] { "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "NO_PROXY" }
                    .Where(static name => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))).ToArray());
        });
        // A service that is not registered comes back as a fact, not an exception, so only other
        // failures become a skip.
        var service = Read("services", () => ReadService(NativeFailureProbe.ServiceName));
        // A failed listener table becomes a skip plus an empty list, so it never reads as a
        // machine with no listeners.
        var listeners = Read("listeners", ReadListeners) ?? [];
        // Processes are matched by name prefix or exact name, both ignoring case. Each Process
        // object is disposed once its facts are copied.
        var processes = Process.GetProcesses()
            .Where(static p => p.ProcessName.StartsWith("DallaRen", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.ProcessName, "device_service", StringComparison.OrdinalIgnoreCase))
            .Select(static p =>
            {
                using (p)
                {
                    DateTimeOffset? started;
                    // StartTime can throw for a process this one may not inspect. The time then
                    // falls back to null rather than dropping the process.
                    try { started = p.StartTime; }
                    catch (Exception error) when (error is Win32Exception or InvalidOperationException) { started = null; }
                    return new ProcessFacts(p.ProcessName, p.Id, started, p.SessionId);
                }
            })
            .ToArray();
        // Each failing WSL command adds its own skip under the source name wsl.
        var wslStatus = await Run("wsl", "wsl.exe", "--status");
        var wslVersion = await Run("wsl", "wsl.exe", "--version");
        var wslList = await Run("wsl", "wsl.exe", "--list", "--verbose");
        var wslRunning = await Run("wsl", "wsl.exe", "--list", "--quiet", "--running");
        // NUL characters and surrounding whitespace are stripped from the decoded output.
        string Decoded(byte[]? output) => output is null ? "" : DiagnosticTextCodec.Decode(output).Text.Replace("\0", "").Trim();
        // WSL facts exist only if the verbose list ran. Status then falls back to unknown, the
        // version to an empty string, and the running names to none.
        var wsl = wslList is null ? null : new WslFacts(wslStatus is null ? "unknown" : Decoded(wslStatus), Decoded(wslVersion),
            ParseWslList(wslList), wslRunning is null ? [] : ParseWslNames(wslRunning));
        // Several System queries can return the same record, so the merged records are made
        // distinct by RecordId when the result is built.
        var system = new List<WindowsEvent>();
        foreach (var query in SystemEventQueries(LogWindow))
            system.AddRange(await Events("System", query) ?? []);
        // The number is formatted invariantly, so the XPath window never picks up culture-specific
        // separators.
        var recent = FormattableString.Invariant($"TimeCreated[timediff(@SystemTime) <= {(long)LogWindow.TotalMilliseconds}]");
        var application = await Events("Application", "*[System[((Provider[@Name='Application Error'] and (" + EventIds(1000) +
            ")) or (Provider[@Name='Windows Error Reporting'] and (" + EventIds(1001) + ")) or (Provider[@Name='MsiInstaller'] and (" +
            EventIds(1033, 1034, 1035, 11708) + "))) and " + recent + "]]");
        // Power and session events are converted with the current user's SID, or with an empty
        // string when none is available.
        var power = await Events("System", PowerSessionEventQuery(LogWindow));
        // Failed list reads become empty lists. Os, reboot, cpu, memory, proxy, wsl and power stay
        // null, and their skips say why.
        return new SystemFacts(os, reboot, smartAppControl, cpu, memory, disks, proxy, service is null ? [] : [service], listeners,
            processes, wsl, "", null, system.DistinctBy(static e => e.RecordId).ToArray(), application ?? [], skipped,
            power is null ? null : ToPowerSessionEvents(power, WindowsIdentity.GetCurrent().User?.Value ?? ""));
    }

    /// <summary>The service as the service manager sees it now. A failed read throws IOException.</summary>
    public static ServiceFacts ReadService(string name)
    {
        // The manager and service handles each close in their own finally, so every return and
        // throw path releases what it opened.
        var manager = OpenSCManagerW(null, null, 0x0001);
        // The last Win32 error is passed as the IOException's HResult.
        if (manager == 0) throw new IOException("SERVICE_MANAGER_UNAVAILABLE", Marshal.GetLastPInvokeError());
        try
        {
            var service = OpenServiceW(manager, name, 0x0004);
            if (service == 0)
            {
                // 1060: ERROR_SERVICE_DOES_NOT_EXIST.
                var error = Marshal.GetLastPInvokeError();
                // Only a missing service returns a fact; any other open error throws.
                return error == 1060 ? new ServiceFacts(name, false, "not-registered", null, null, null, "", [])
                    : throw new IOException("SERVICE_READ_FAILED", error);
            }
            try
            {
                if (!QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatus>(), out _))
                    throw new IOException("SERVICE_READ_FAILED", Marshal.GetLastPInvokeError());
                using var key = LocalMachine().OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
                // Any state value not listed reads as paused. A Start value outside the listed
                // ones, or a missing key, reads as an empty string.
                return new ServiceFacts(name, true, status.State switch
                    {
                        1 => "stopped",
                        2 => "starting",
                        3 => "stopping",
                        4 => "running",
                        5 => "continuing",
                        6 => "pausing",
                        _ => "paused",
                    }, status.ProcessId == 0 ? null : (int)status.ProcessId, status.Win32Exit, status.ServiceExit,
                    key?.GetValue("Start") switch
                    {
                        0 => "boot",
                        1 => "system",
                        2 => "automatic",
                        3 => "manual",
                        4 => "disabled",
                        _ => "",
                    }, FailureActions(key?.GetValue("FailureActions") as byte[]));
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>Every IPv4 and IPv6 TCP listener with its owner. A table that cannot be read throws
    /// IOException: an unread table must never pass for one without listeners.</summary>
    public static IReadOnlyList<TcpListenerRow> ReadListeners()
    {
        // Both address families must be read or the whole call throws. Rows come in IPv4 first,
        // then IPv6.
        var rows = new List<TcpListenerRow>();
        // 2 is AF_INET, 23 AF_INET6; table class 3 is TCP_TABLE_OWNER_PID_LISTENER.
        foreach (var (family, ipv6) in new[] { (2, false), (23, true) })
        {
            var table = FetchListenerTable((byte[]? buffer, ref int size) => GetExtendedTcpTable(buffer, ref size, false, family, 3, 0));
            // A missing table and an unparseable one both throw; neither ever yields an empty
            // list.
            var parsed = (table is null ? null : ParseListenerTable(table, ipv6)) ?? throw new IOException("LISTENER_TABLE_UNAVAILABLE");
            foreach (var (address, port, pid) in parsed)
            {
                // A process that has exited by the time its owner is looked up gets an empty name
                // and path, and its row is still kept.
                var (process, path) = Owner(pid);
                rows.Add(new TcpListenerRow(address, port, pid, process, path));
            }
        }
        return rows;
    }

    private static (string Name, string Path) Owner(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            string path;
            // The image path can be denied even when the name can be read, so only the path falls
            // back to empty.
            try { path = process.MainModule?.FileName ?? ""; }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException) { path = ""; }
            return (process.ProcessName, path);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { return ("", ""); }
    }

    /// <summary>The registry form of SERVICE_FAILURE_ACTIONS: the action count at byte 12, then
    /// from byte 20 one (type, delay in ms) pair per action.</summary>
    private static IReadOnlyList<string> FailureActions(byte[]? value)
    {
        // A value shorter than the 20-byte header reads as no actions.
        if (value is not { Length: >= 20 }) return [];
        // The stated count is capped by the pairs actually present. A 36-byte value holds (36 -
        // 20) / 8 = 2 pairs even if byte 12 says 5. A negative count yields no actions.
        var count = Math.Min(BitConverter.ToInt32(value, 12), (value.Length - 20) / 8);
        // Each action reads as type/delay, e.g. a restart after 60000 ms gives restart/60000.
        return Enumerable.Range(0, Math.Max(count, 0)).Select(i => (BitConverter.ToInt32(value, 20 + i * 8) switch
        {
            0 => "none",
            1 => "restart",
            2 => "reboot",
            3 => "run-command",
            _ => "other",
        }) + "/" + BitConverter.ToInt32(value, 24 + i * 8).ToString(CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>
    /// Rounds to GiB with one decimal, e.g. 8589934592 bytes gives 8.
    /// </summary>
    private static double GiB(long bytes) => GiB((ulong)bytes);
    private static double GiB(ulong bytes) => Math.Round(bytes / 1073741824d, 1);

    /// <summary>
    /// Always the 64-bit registry view, so a 32-bit process still reads the machine's own keys.
    /// </summary>
    private static RegistryKey LocalMachine() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>
    /// Field order and widths must match what QueryServiceStatusEx writes, since it fills the
    /// struct by position and size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint Type, State, ControlsAccepted, Win32Exit, ServiceExit, CheckPoint, WaitHint, ProcessId, Flags;
    }

    /// <summary>
    /// Fields are read by position, so their order and widths must match what GlobalMemoryStatusEx
    /// fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenServiceW(nint manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(nint service, int level, out ServiceStatus status, int size, out int needed);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>
    /// The size argument carries the buffer length in and the length the table needs out.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(byte[]? table, ref int size, bool order, int family, int tableClass, uint reserved);
}

using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace DallaRen.Installer;

/// <summary>
/// The <c>--device-mode-helper &lt;pipe&gt; &lt;session&gt; &lt;pid&gt;</c> process. The device-mode
/// configuration starts it and serves the pipe; the helper answers only the exact process that
/// started it, in the session it was meant for, then switches the device runtime mode it is asked for.
/// Exit codes: 0 switched, 1 the switch failed, 2 the peer was refused, 3 wrong session, 4 the
/// configuration went away or sent no request.
/// </summary>
internal static class DeviceModeSwitch
{
    public static readonly TimeSpan ConnectDeadline = TimeSpan.FromSeconds(30);

    public static async Task<int> RunHelper(string pipe, int session, long parentPid)
    {
        if (Process.GetCurrentProcess().SessionId != session || parentPid is <= 0 or > int.MaxValue) return 3;
        DeviceModeHandshake.Expected expected;
        try
        {
            // Read before connecting, so a pid reused by another process later cannot pass.
            using var parent = Process.GetProcessById((int)parentPid);
            expected = new(parent.Id, parent.StartTime.ToUniversalTime().Ticks, Environment.ProcessPath ?? "",
                WindowsIdentity.GetCurrent().User?.Value ?? "");
        }
        catch (ArgumentException) { return 4; }
        using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await client.ConnectAsync((int)ConnectDeadline.TotalMilliseconds); }
        catch (TimeoutException) { return 4; }
        if (DeviceModeHandshake.ValidateServer(ServerFacts(client), expected) is not null) return 2;
        using var reader = new StreamReader(client);
        using var writer = new StreamWriter(client) { AutoFlush = true };
        if (await reader.ReadLineAsync() is not { } line || JsonSerializer.Deserialize<DeviceModeRequest>(line) is not { } request) return 4;
        var result = Switch(request);
        await writer.WriteLineAsync(JsonSerializer.Serialize(result));
        return result.State == "completed" ? 0 : 1;
    }

    /// <summary>The registration carries the mode the catalog reads back; the service runs only in service mode.</summary>
    static DeviceModeResult Switch(DeviceModeRequest request)
    {
        if (request.Mode is not ("service" or "session")) return new("failed", "MODE_INVALID", request.Mode);
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using (var key = machine.OpenSubKey(ComponentIdentities.DeviceService.RegistryKey, true)
                ?? throw new IOException("DEVICE_SERVICE_NOT_REGISTERED"))
            {
                key.SetValue("RuntimeMode", request.Mode);
                key.SetValue("ConfigPath", request.ConfigPath);
                key.SetValue("StateDirectory", request.StateDirectory);
            }
            var service = NativeFailureProbe.ServiceName;
            string[][] steps = request.Mode == "service"
                ? [["config", service, "start=", "auto"], ["start", service]]
                : [["stop", service], ["config", service, "start=", "demand"]];
            foreach (var step in steps)
            {
                using var sc = Process.Start(new ProcessStartInfo("sc.exe", step) { UseShellExecute = false, CreateNoWindow = true })!;
                sc.WaitForExit();
                // 1056: already running; 1062: not started. Both leave the service as the mode wants it.
                if (sc.ExitCode is not (0 or 1056 or 1062)) return new("failed", "MODE_SERVICE_CHANGE_FAILED", sc.ExitCode.ToString(), null, step[0]);
            }
            return new("completed", "");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or System.Security.SecurityException)
        {
            return new("failed", "MODE_SWITCH_FAILED", error.Message);
        }
    }

    static DeviceModeHandshake.ServerFacts ServerFacts(NamedPipeClientStream client)
    {
        if (!GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out var pid)) return new(0, 0, "", "", "");
        using var server = Process.GetProcessById((int)pid);
        var owner = client.GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value ?? "";
        return new((int)pid, server.StartTime.ToUniversalTime().Ticks, server.MainModule?.FileName ?? "", UserOf(server), owner);
    }

    static string UserOf(Process process)
    {
        if (!OpenProcessToken(process.Handle, 0x0008 /* TOKEN_QUERY */, out var token)) return "";
        try { using var identity = new WindowsIdentity(token); return identity.User?.Value ?? ""; }
        finally { CloseHandle(token); }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(nint pipe, out uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);
}

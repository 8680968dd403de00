/*
 * Starts an executable for the interactive desktop user and returns the new process id. When the
 * installer is not elevated it starts the child directly with Process.Start. When it is elevated,
 * it borrows the token of the process that owns the shell window, checks through ChooseShellToken
 * that the token is acceptable, and starts the child with a copy of that token and that user's
 * environment. CanHandOff, ShellElevationType and LaunchUserSid reuse the same shell-token lookup,
 * so they fail or succeed under the same conditions as the elevated path of Start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DallaRen.Installer;

/// <summary>Starts an application with the desktop shell's non-elevated token.</summary>
internal static class AppLauncher
{
    /// <summary>
    /// Result of judging the shell token; only Refuse stops a launch.
    /// </summary>
    internal enum LaunchTokenDecision
    {
        UseShellToken,
        Refuse,
    }

    /// <summary>
    /// Elevation type that ChooseShellToken accepts from an elevated shell; it is also passed as
    /// the type argument when the token is duplicated in Start.
    /// </summary>
    private const int TokenElevationTypeDefault = 1;

    /// <summary>
    /// Refuses only when the shell is elevated and its type is not the default one. For example,
    /// elevated with type 1 gives UseShellToken, elevated with type 2 gives Refuse, and not
    /// elevated gives UseShellToken whatever the type.
    /// </summary>
    internal static LaunchTokenDecision ChooseShellToken(bool shellElevated,
        int shellElevationType) => shellElevated &&
        shellElevationType != TokenElevationTypeDefault ?
        LaunchTokenDecision.Refuse :
        LaunchTokenDecision.UseShellToken;

    /// <summary>
    /// Returns the child's process id; no handle to the child is kept, so callers can identify the
    /// child but cannot wait on it through this method.
    /// </summary>
    internal static int Start(string executable, string[]? arguments = null)
    {
        // A full path keeps the working directory and the quoted command line consistent with each
        // other.
        executable = Path.GetFullPath(executable);
        // A non-elevated installer already has the right token, so no shell token is needed.
        if (!IsElevated(Environment.ProcessId))
        {
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
            };
            // ArgumentList leaves the quoting of each argument to .NET.
            foreach (string argument in arguments ?? [])
                startInfo.ArgumentList.Add(argument);
            using Process? child = Process.Start(startInfo);
            // A null child throws a Win32Exception built from the last Win32 error.
            if (child == null) throw new Win32Exception();
            return child.Id;
        }

        using SafeAccessTokenHandle token = OpenShellToken();
        // The copy, not the shell's own token, is what the child is created with; the using block
        // below disposes it.
        if (!DuplicateTokenEx(token, 0x02000000, 0, 2, TokenElevationTypeDefault,
            out SafeAccessTokenHandle duplicate)) throw new Win32Exception();
        using (duplicate)
        {
            // The environment block is built from the shell user's token, so the child gets that
            // user's variables rather than the installer's; the finally block frees it.
            if (!CreateEnvironmentBlock(out IntPtr environment, duplicate, false))
                throw new Win32Exception();
            try
            {
                // The native call requires Size to be set, and Desktop places the child on the
                // interactive desktop.
                var startup = new StartupInfo
                {
                    Size = Marshal.SizeOf<StartupInfo>(),
                    Desktop = @"winsta0\default",
                };
                // The native call takes a single command string, so arguments are joined by hand.
                // For example, the argument list ["a b"] gives "\"<exe>\" \"a b\"".
                string command = "\"" + executable + "\"" +
                    string.Concat((arguments ?? []).Select(value =>
                        " " + QuoteArgument(value)));
                // The command is passed as a StringBuilder because the native call may write into
                // the command buffer.
                if (!CreateProcessWithTokenW(duplicate, 1, executable,
                    new StringBuilder(command), 1024, environment,
                    Path.GetDirectoryName(executable)!, ref startup,
                    out ProcessInfo process)) throw new Win32Exception();
                // Both handles are closed at once, because only the pid is returned.
                CloseHandle(process.Thread);
                CloseHandle(process.Process);
                // The checked cast throws OverflowException rather than returning a wrapped id.
                return checked((int)process.Pid);
            }
            finally { DestroyEnvironmentBlock(environment); }
        }
    }

    private static SafeAccessTokenHandle OpenShellToken() =>
        OpenShellToken(out _);

    /// <summary>
    /// The token is opened from the process that owns the shell window, so it belongs to whoever
    /// runs the desktop. On success the caller owns the returned token; elevationType is set before
    /// the check runs.
    /// </summary>
    private static SafeAccessTokenHandle OpenShellToken(out int elevationType)
    {
        IntPtr window = GetShellWindow();
        // Reported as InvalidOperationException so that CanHandOff can treat it as "cannot hand
        // off".
        if (window == IntPtr.Zero)
            throw new InvalidOperationException("No interactive desktop is available.");
        GetWindowThreadProcessId(window, out uint pid);
        using SafeProcessHandle process = OpenProcess(0x00001000, false, pid);
        if (process.IsInvalid || !OpenProcessToken(process, 0x000A, out SafeAccessTokenHandle token))
            throw new Win32Exception();
        try
        {
            // Both four-byte values are needed by ChooseShellToken.
            if (!GetTokenInformation(token, 20, out int elevated, 4, out _) ||
                !GetTokenInformation(token, 18, out elevationType, 4, out _))
                throw new Win32Exception();
            if (ChooseShellToken(elevated != 0, elevationType) ==
                LaunchTokenDecision.Refuse)
                throw new InvalidOperationException("The desktop does not provide a non-elevated token.");
            return token;
        }
        catch
        {
            // The token is disposed on every failure path, because the caller receives it only on
            // success.
            token.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns false when there is no interactive session. It returns true when a direct start is
    /// possible, or when the shell token can be opened and accepted. Any exception other than the
    /// two caught ones propagates.
    /// </summary>
    internal static bool CanHandOff()
    {
        if (!Environment.UserInteractive) return false;
        if (!IsElevated(Environment.ProcessId)) return true;
        // The token is opened only as a test and is disposed immediately.
        try { using var token = OpenShellToken(); return true; }
        catch (Exception exception) when (exception is
            InvalidOperationException or Win32Exception) { return false; }
    }

    /// <summary>
    /// Only accepted elevation types are returned, because a refused shell token throws inside
    /// OpenShellToken.
    /// </summary>
    internal static int ShellElevationType()
    {
        using var token = OpenShellToken(out int elevationType);
        return elevationType;
    }

    /// <summary>
    /// Returns null when the installer is not elevated or not on Windows; otherwise returns the
    /// user SID of the shell token that Start would launch with.
    /// </summary>
    internal static SecurityIdentifier? LaunchUserSid()
    {
        if (!OperatingSystem.IsWindows() ||
            !IsElevated(Environment.ProcessId)) return null;
        using SafeAccessTokenHandle token = OpenShellToken();
        using var identity = new WindowsIdentity(token.DangerousGetHandle());
        return identity.User ??
            throw new InvalidOperationException("Process owner is unavailable.");
    }

    /// <summary>
    /// Wraps a value in quotes so that a Windows command-line parser reads it back unchanged. For
    /// example, c:\dir\ becomes "c:\dir\\", and a\"b becomes "a\\\"b".
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        var text = new StringBuilder("\"");
        // Length of the run of backslashes not yet written.
        int slashes = 0;
        foreach (char character in value)
        {
            // How many backslashes a run needs depends on the character that follows, so the run
            // is held back until then.
            if (character == '\\') { slashes++; continue; }
            // Before a quote, a run of n backslashes becomes 2n+1: n literal backslashes plus the
            // escape for the quote. Before any other character, the n backslashes are written
            // unchanged.
            text.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
            text.Append(character);
            slashes = 0;
        }
        // A trailing run is doubled so that the closing quote is not read as escaped; an empty
        // value yields "".
        return text.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Throws Win32Exception when the process or its token cannot be opened, and OverflowException
    /// for a negative pid.
    /// </summary>
    public static bool IsElevated(int pid)
    {
        using SafeProcessHandle process = OpenProcess(0x00001000, false, checked((uint)pid));
        if (process.IsInvalid ||
            !OpenProcessToken(process, 0x0008, out SafeAccessTokenHandle token))
            throw new Win32Exception();
        using (token)
        {
            if (!GetTokenInformation(token, 20, out int elevated, 4, out _))
                throw new Win32Exception();
            return elevated != 0;
        }
    }

    /// <summary>
    /// Returns the owner's SID as a string. Failure cases match IsElevated, and
    /// PlatformNotSupportedException is thrown off Windows.
    /// </summary>
    public static string ProcessOwnerSid(int pid)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using SafeProcessHandle process = OpenProcess(0x00001000, false, checked((uint)pid));
        if (process.IsInvalid ||
            !OpenProcessToken(process, 0x0008, out SafeAccessTokenHandle token))
            throw new Win32Exception();
        using (token)
        {
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            return identity.User?.Value ??
                throw new InvalidOperationException("Process owner is unavailable.");
        }
    }

    /// <summary>
    /// For imports marked SetLastError, new Win32Exception() reports the error code of the failing
    /// call.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit,
        uint pid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process,
        uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token,
        int information, out int value, int size, out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token,
        uint access, IntPtr attributes, int impersonation, int type,
        out SafeAccessTokenHandle duplicate);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment,
        SafeAccessTokenHandle token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token,
        uint logonFlags, string application, StringBuilder command, uint flags,
        IntPtr environment, string directory, ref StartupInfo startup,
        out ProcessInfo process);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Receives the native process information; Start closes both handles and returns Pid.
    /// </summary>
    private struct ProcessInfo
    {
        public IntPtr Process, Thread;
        public uint Pid, Tid;
    }

    /// <summary>
    /// Field order and Unicode strings must match the native startup structure that
    /// CreateProcessWithTokenW reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public uint X, Y, Width, Height, XChars, YChars, Fill, Flags;
        public ushort Show, ReservedSize;
        public IntPtr ReservedPointer, Input, Output, Error;
    }
}

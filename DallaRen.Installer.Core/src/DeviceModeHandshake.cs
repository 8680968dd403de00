/*
 * Checks that a launched mode helper is the process it claims to be, and guards the waits on it.
 * ValidateClient and ValidateServer return null when the peer matches and a code string when it
 * does not. AwaitConnection and ReadLine each race a pipe operation against the helper's exit and
 * a deadline. They throw ModeHelperException with Exited or TimedOut, so a dead or silent helper
 * ends the wait instead of hanging it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DallaRen.Installer;

public sealed class ModeHelperException(string code) : IOException(code)
{
    public string Code { get; } = code;
}

/// <summary>Exact helper peer and signed-readiness validation.</summary>
public static class DeviceModeHandshake
{
    public const string Exited = "MODE_HELPER_EXITED";
    public const string TimedOut = "MODE_HELPER_TIMEOUT";
    public const string PeerMismatch = "MODE_HELPER_PEER_MISMATCH";

    public sealed record Expected(int ProcessId, long StartTicks, string ImagePath, string UserSid);
    public sealed record ServerFacts(int ProcessId, long StartTicks, string ImagePath, string UserSid, string PipeOwnerSid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint size);

    /// <summary>
    /// Both ids must agree and be positive, so a zero id that matches a zero launch id still fails.
    /// </summary>
    public static string? ValidateClient(int clientProcessId, int launchedHelperId)
        => clientProcessId == launchedHelperId && clientProcessId > 0 ? null : PeerMismatch;

    /// <summary>Checks the server's process identity, image path and users against the expected helper.</summary>
    public static string? ValidateServer(ServerFacts actual, Expected expected, Func<string, string>? canonical = null)
    {
        // A non-positive expected process id is not an identity, so it never validates.
        if (expected.ProcessId <= 0 || actual.ProcessId != expected.ProcessId || actual.StartTicks != expected.StartTicks) return PeerMismatch;

        // Callers may pass their own canonicalizer; otherwise both paths go through Canonical
        // before the case-insensitive comparison.
        canonical ??= Canonical;
        if (actual.ImagePath.Length == 0 || !string.Equals(
                canonical(actual.ImagePath),
                canonical(expected.ImagePath),
                StringComparison.OrdinalIgnoreCase)) return PeerMismatch;
        // An empty expected SID always fails. The pipe's owner must also be the expected user, not
        // only the server process.
        return expected.UserSid.Length > 0 && actual.UserSid == expected.UserSid && actual.PipeOwnerSid == expected.UserSid
            ? null : PeerMismatch;
    }

    public static string Canonical(string path)
    {
        var full = Path.GetFullPath(path);
        // Short-name expansion is Windows-only; elsewhere the full path is the canonical form.
        if (!OperatingSystem.IsWindows()) return full;
        try
        {
            var buffer = new StringBuilder(1024);
            var length = GetLongPathName(full, buffer, (uint)buffer.Capacity);
            // GetLongPathName returns the required size when the buffer is too small, so a length
            // at or above the capacity falls back to the full path.
            return length > 0 && length < buffer.Capacity ? Path.GetFullPath(buffer.ToString()) : full;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return full;
        }
    }

    public static async Task AwaitConnection(Task connection, Task<int> helperExit, TimeSpan deadline)
    {
        using var timer = new CancellationTokenSource();
        var timeout = Task.Delay(deadline, timer.Token);
        var completed = await Task.WhenAny([connection, helperExit, timeout]);
        // Cancelling stops the pending delay once any of the three tasks has finished.
        timer.Cancel();
        // A finished connection wins even if the helper also exited, and awaiting it rethrows any
        // fault it ended with.
        if (connection.IsCompleted) await connection;
        else if (ReferenceEquals(completed, helperExit)) throw new ModeHelperException(Exited);
        else throw new ModeHelperException(TimedOut);
    }

    public static async Task<string> ReadLine(
        Func<CancellationToken, ValueTask<string?>> read,
        Task<int> helperExit,
        TimeSpan deadline)
    {
        using var stop = new CancellationTokenSource(deadline);
        var pending = read(stop.Token).AsTask();
        // If the helper exits first, the read gets a 500 ms grace to return a line the helper
        // wrote before exiting.
        if (ReferenceEquals(await Task.WhenAny(pending, helperExit), helperExit) && !pending.IsCompleted)
        {
            using var grace = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            try
            {
                var tail = await pending.WaitAsync(grace.Token);
                if (tail is not null) return tail;
            }
            catch (OperationCanceledException)
            {
                // The deadline token cancels the read, which is awaited with its outcome ignored
                // before the exit is reported.
                stop.Cancel();
                try { await pending; } catch (Exception) { }
            }
            throw new ModeHelperException(Exited);
        }
        // A null line counts as the helper exiting, and cancellation by the deadline token becomes
        // TimedOut.
        try { return await pending ?? throw new ModeHelperException(Exited); }
        catch (OperationCanceledException) { throw new ModeHelperException(TimedOut); }
    }
}

namespace DallaRen.Installer;

/// <summary>
/// One rule for watching a backend task, shared by the task page and the runtime-backup jobs, so a
/// dropped call is absorbed the same way everywhere and only a lasting or unsafe failure stops the
/// watch.
/// </summary>
public static class TaskPollPolicy
{
    public static readonly TimeSpan BaseInterval = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan MaxInterval = TimeSpan.FromSeconds(30);

    /// <summary>Failures that last this long stop the watch; a long run survives short outages.</summary>
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(5);

    /// <summary>The first dropped call is not news; the second in a row is said.</summary>
    private const int AnnounceAfter = 2;

    public enum Decision
    {
        /// <summary>Counted and backed off, nothing shown.</summary>
        Silent,
        /// <summary>Said as retrying.</summary>
        ShowRetrying,
        /// <summary>Said as retrying, and the target is reported unreachable.</summary>
        ShowUnreachable,
        /// <summary>The connection can no longer be trusted, or has been gone too long: stop.</summary>
        ConnectionUnsafe,
        /// <summary>The task is gone: polling cannot bring it back.</summary>
        TaskMissing,
        Ignored = Silent,
        Stop = ConnectionUnsafe,
        PermanentStop = TaskMissing,
    }

    /// <summary>
    /// Sleep would halt a task running in the local WSL runtime; a remote one only needs this
    /// machine while it is the one transferring.
    /// </summary>
    public static bool HoldsPower(string state, bool? executionActive, string transport) =>
        transport == "wsl"
            ? executionActive ?? state is "running" or "transferring" or "prepared" or "queued"
            : state == "transferring";

    /// <summary>Counts consecutive poll failures and the backoff they earn.</summary>
    public sealed class Tracker
    {
        private DateTimeOffset? firstFailure;

        public int Failures { get; private set; }

        public TimeSpan Interval { get; private set; } = BaseInterval;

        public void Reset()
        {
            Failures = 0;
            firstFailure = null;
            Interval = BaseInterval;
        }

        /// <param name="shown">A failure is already being shown, so the next one is said at once.</param>
        public Decision Failed(string code, DateTimeOffset now, bool shown)
        {
            Failures++;
            firstFailure ??= now;
            // 2 s, 4 s, 8 s … capped at 30 s.
            Interval = TimeSpan.FromTicks(Math.Min(MaxInterval.Ticks,
                BaseInterval.Ticks << Math.Min(Failures, 5)));
            if (code.EndsWith("OPERATION_NOT_FOUND", StringComparison.Ordinal))
                return Decision.TaskMissing;
            if (code == "OPERATION_CONNECTION_CHANGED" || UsabilityPresentation.IdentityConflict(code)
                || UsabilityPresentation.AuthorizationFailure(code) || now - firstFailure >= GiveUpAfter)
                return Decision.ConnectionUnsafe;
            if (!shown && Failures < AnnounceAfter)
                return Decision.Silent;
            return UsabilityPresentation.ConnectionFailure(code)
                ? Decision.ShowUnreachable : Decision.ShowRetrying;
        }
    }
}

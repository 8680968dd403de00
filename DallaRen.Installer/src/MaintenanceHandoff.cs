using System.Diagnostics;

namespace DallaRen.Installer;

/// <summary>
/// The hand-over from an installer to the maintenance tool. Whoever started the installer waits on
/// a named manual-reset event made from the ready token; the installer sets it once the tool is up.
/// </summary>
internal sealed class MaintenanceHandoff
{
    /// <summary>How long an opened tool has to confirm that its window is up.</summary>
    public static readonly TimeSpan ReadyWait = TimeSpan.FromSeconds(30);

    /// <summary>Set when the last Open gave up waiting while the tool it started still ran.</summary>
    public bool PendingToolRunning { get; private set; }

    /// <summary>The token is normalised, so upper- and lower-case tokens name the same event.</summary>
    public static string EventName(string token) =>
        @"Local\DallaRenMaintenanceReady-" + Guid.ParseExact(token, "N").ToString("N");

    /// <summary>
    /// Without a well-formed token, or with nobody waiting on its event, there is no one to tell.
    /// </summary>
    public static void Signal(string? token)
    {
        if (!Guid.TryParseExact(token, "N", out _) || !OperatingSystem.IsWindows()) return;
        if (EventWaitHandle.TryOpenExisting(EventName(token), out var ready))
        {
            using (ready) ready.Set();
        }
    }

    /// <summary>
    /// Starts the tool with the desktop's non-elevated token and waits for its ready signal, so
    /// setup never reports an open it cannot vouch for. An <paramref name="unconfirmed"/> open (a
    /// tool without the ready handshake that no setup waits on) only starts it.
    /// </summary>
    public void Open(string executable, bool unconfirmed, SetupLaunchOptions setup)
    {
        PendingToolRunning = false;
        var token = Guid.NewGuid().ToString("N");
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(token));
        string[] arguments = unconfirmed ? ["--maintenance", .. setup.MaintenanceArguments()]
            : ["--maintenance", .. setup.MaintenanceArguments(), "--maintenance-ready=" + token];
        var pid = AppLauncher.Start(executable, arguments);
        if (unconfirmed) return;
        using var tool = Process.GetProcessById(pid);
        var waited = Stopwatch.StartNew();
        while (!ready.WaitOne(250))
        {
            if (tool.HasExited) throw new IOException("MAINTENANCE_EXIT_" + tool.ExitCode);
            if (waited.Elapsed < ReadyWait) continue;
            PendingToolRunning = true;
            throw new TimeoutException(SetupFailurePresentation.ReadyNotConfirmed);
        }
    }

    /// <summary>A tool that is still starting is unconfirmed rather than failed.</summary>
    public static int ExitFor(Exception error, bool pendingToolRunning) =>
        pendingToolRunning ? SetupFailurePresentation.OpenUnconfirmedExit : 1603;

    public static string FailureKeyFor(int exitCode) => exitCode == SetupFailurePresentation.OpenUnconfirmedExit
        ? SetupFailurePresentation.OpenUnconfirmedKey : "installerSetupOpenFailed";
}

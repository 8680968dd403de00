namespace DallaRen.Installer;

/// How the installer home page reads the installed client's running state.
/// Not running and not known are kept apart: only the first means the
/// installer could tell.
public enum ClientProcess {
    /// No session holds the client executable as a process image.
    None,
    /// This window's session holds it.
    Running,
    /// The host could not be asked, or another session holds it.
    Unknown,
    /// The host said it cannot answer now.
    Undetermined,
}

/// Where the home page's record of the launch stands.
public enum ClientLaunchStep {
    /// <summary>
    /// NotStartedStep's answer for any reading other than Undetermined.
    /// </summary>
    AlreadyRunning,
    /// <summary>
    /// Settle's answer while the deadline has not passed, and the only step drawn as busy.
    /// </summary>
    Opening,
    /// <summary>
    /// The only step whose line shows a time.
    /// </summary>
    Opened,
    /// The wait reached its deadline without seeing the client running.
    NotDetected,
    /// <summary>
    /// Line draws it with the start-failed wording.
    /// </summary>
    NotStarted,
    /// The client ended inside the wait with a nonzero exit code.
    ExitedEarly,
    /// The process could not be asked at all.
    Undetermined,
    /// Windows' App Control refused to start the client.
    Blocked,
    /// <summary>
    /// ForStartError's answer for every error code except the App Control one.
    /// </summary>
    StartFailed,
}

/// What one line of the client-launch record draws: its wording and styling,
/// minus the clock it carries, which the caller owns. Plain data with no
/// Windows type behind it, so a rendered record is built here rather than in
/// the presentation that draws it.
public sealed record ClientLaunchLine(
    ClientLaunchStep Step,
    string Key,
    bool Busy,
    bool Failure,
    bool ShowsTime) {
    /// A record's sentence, with its time and exit code inserted where the
    /// step has them. A blocked client reads the page's suggestion when there
    /// is one.
    public string Format(
        Func<string, string> text,
        DateTimeOffset now,
        int? exitCode = null,
        string? blockedKey = null
    ) =>
        Step switch {
            ClientLaunchStep.Opened =>
                string.Format(text(Key), ClientLaunchPresentation.Clock(now)),
            ClientLaunchStep.ExitedEarly =>
                string.Format(text(Key), exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""),
            _ => text(Step == ClientLaunchStep.Blocked && blockedKey is not null ? blockedKey : Key),
        };

    /// The lines a page without room for the explanation draws as a badge
    /// alone.
    public bool Brief => Step is ClientLaunchStep.Opening or ClientLaunchStep.Opened;
}

/// The decisions behind the home page's latest-client-launch line.
public static class ClientLaunchPresentation {
    /// The interval between process queries while the wait runs.
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// The longest the wait may watch before its state is frozen.
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(15);

    /// What one poll reading means. A busy console session is undetermined;
    /// a client that only a session other than this window's owns cannot
    /// settle the wait and reads as unknown.
    public static ClientProcess Observe(int kind, uint session, uint currentSession) =>
        kind switch {
            0 => ClientProcess.None,
            1 when session == currentSession => ClientProcess.Running,
            3 or 4 => ClientProcess.Undetermined,
            _ => ClientProcess.Unknown,
        };

    /// <inheritdoc cref="Observe(int, uint, uint)"/>
    public static ClientProcess Observe(ProcessSighting? sighting, uint currentSession) =>
        sighting is null ? ClientProcess.None : Observe(sighting.Kind, sighting.Session, currentSession);

    /// Whether the wait should start the client. A client already running in
    /// this session, or a host that cannot answer now, gets no second process.
    public static bool ShouldStart(ClientProcess before) =>
        before is not ClientProcess.Running and not ClientProcess.Undetermined;

    /// The step a launch that did not start is recorded as, from what was
    /// observed before it: undetermined when the host could not answer,
    /// already running otherwise.
    public static ClientLaunchStep NotStartedStep(ClientProcess before) =>
        before is ClientProcess.Undetermined ? ClientLaunchStep.Undetermined : ClientLaunchStep.AlreadyRunning;

    /// What a sighting settles the wait as, or <c>null</c> for a state that
    /// keeps it watching.
    public static ClientProcess? Seen(ClientProcess observed) =>
        observed is ClientProcess.None or ClientProcess.Running ? observed : null;

    /// The step a finished wait settles on. A running client is opened; one
    /// that ended with a nonzero exit code exited early; otherwise the wait
    /// is still opening until the deadline, and not detected after it.
    public static ClientLaunchStep Settle(ClientProcess seen, int? earlyExitCode, bool deadlinePassed) {
        // Checked first, so a client seen running counts as opened even if an exit code was also
        // recorded.
        if (seen == ClientProcess.Running) { return ClientLaunchStep.Opened; }
        // A zero or absent exit code is not an early exit, so the wait keeps opening until the
        // deadline. For example, code 0 before the deadline settles as Opening.
        return earlyExitCode is { } code && code != 0
            ? ClientLaunchStep.ExitedEarly
            : deadlinePassed ? ClientLaunchStep.NotDetected : ClientLaunchStep.Opening;
    }

    /// What a step draws, given whether the line is drawn on the home page.
    /// The wording is the resource keys', which the presentation looks up.
    public static ClientLaunchLine Line(ClientLaunchStep step, bool onHome = true) {
        // Blocked, NotStarted and StartFailed fall through to the last arm. Format replaces a
        // Blocked line's key only when a blocked key is given. Only the not-detected and
        // start-failed wordings change off the home page.
        return step switch {
            ClientLaunchStep.AlreadyRunning => new(step, "installerHomeClientRunning", false, false, false),
            ClientLaunchStep.Opening => new(step, "installerHomeClientOpening", true, false, false),
            ClientLaunchStep.Opened => new(step, "installerHomeClientOpened", false, false, true),
            ClientLaunchStep.NotDetected =>
                new(step, onHome ? "installerHomeClientNotDetected" : "installerHomeClientNotDetectedPage", false, true, false),
            ClientLaunchStep.ExitedEarly => new(step, "installerHomeClientExited", false, true, false),
            ClientLaunchStep.Undetermined => new(step, "installerHomeClientUndetermined", false, true, false),
            _ =>
                new(
                    step,
                    onHome ? "installerHomeClientStartFailed" : "installerHomeClientStartFailedPage",
                    false,
                    true,
                    false),
        };
    }

    /// How a start refused by the machine's App Control policy is told apart
    /// from every other start failure.
    public static ClientLaunchStep ForStartError(string errorCode) =>
        errorCode == "CLIENT_BLOCKED_BY_APP_CONTROL"
            ? ClientLaunchStep.Blocked
            : ClientLaunchStep.StartFailed;

    /// Local wall time, to the minute, in the invariant separators.
    public static string Clock(DateTimeOffset time) =>
        time.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}

/// Which session holds the installed client's executable as a process image.
/// Plain data with no Win32 type behind it.
public sealed record ProcessSighting(int Kind, uint Pid, uint Session);

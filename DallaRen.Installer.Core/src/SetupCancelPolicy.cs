/*
 * Holds small rules for the setup window: what a cancel turns the snapshot into, which welcome
 * hint and check-and-open offer to show, how a failed maintenance process start is reported, and
 * whether a recorded setup run should be resumed.
 */
namespace DallaRen.Installer;

/// <summary>Window close maps to explicit cancellation.</summary>
public static class SetupCancelPolicy
{
    public const string WelcomeKey = "installerSetupCancelledWelcome";
    public const string CancelledKey = "installerCancelled";
    public const int ExitCode = 1602;

    /// <summary>
    /// An interactive cancel returns a fresh Ready welcome snapshot that keeps only the installed
    /// flag. A non-interactive cancel keeps the current snapshot and marks it Cancelled. Both carry
    /// exit code 1602.
    /// </summary>
    public static InstallSnapshot After(InstallSnapshot current, bool interactive, bool installed) => interactive
        ? new InstallSnapshot(InstallPhase.Ready, WelcomeKey, Operation: InstallOperation.Install, ExitCode: ExitCode, Installed: installed)
        : current with { Phase = InstallPhase.Cancelled, MessageKey = CancelledKey, ExitCode = ExitCode };
}

/// <summary>Maps the welcome state and visible installed value for the normal no-action launch.</summary>
public static class SetupWelcomePresentation
{
    public static string HintKey(InstallSnapshot snapshot, bool installedVersionKnown) => snapshot.MessageKey switch
    {
        SetupCancelPolicy.WelcomeKey => "installerSetupCancelledHint",
        _ when snapshot.Installed && installedVersionKnown => "installerSetupInstalledHint",
        _ => "installerSetupPurpose"
    };

    public static bool OffersCheckAndOpen(InstallSnapshot snapshot, PreparationIntent intent, bool installedVersionKnown)
        => intent == PreparationIntent.Install
            && snapshot.Phase == InstallPhase.Ready && snapshot.Installed && installedVersionKnown;
}

/// <summary>Reports a native process refusal without killing or relabelling the caller's window state.</summary>
public static class SetupLaunch
{
    public static T Start<T>(Func<T?> start, Action<int> refused) where T : class
    {
        try
        {
            // A null process is reported as MAINTENANCE_START_FAILED without calling refused.
            // Exceptions other than Win32Exception pass through unchanged.
            return start() ?? throw new IOException("MAINTENANCE_START_FAILED");
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            refused(error.NativeErrorCode);
            // The message begins with LaunchRefused, which SetupFailurePresentation.Key maps to
            // the launch-blocked guidance.
            throw new IOException(SetupFailurePresentation.LaunchRefused + ": " + error.NativeErrorCode, error);
        }
    }
}

/// <summary>A terminal record owns its answer. A record from another boot is skipped.</summary>
public static class SetupResumePolicy
{
    public static SetupResumeDecision Classify(string? stage, Guid? recordedBoot, Guid currentBoot, Func<int> processId)
    {
        if (stage is "completed" or "failed") return SetupResumeDecision.Skip;
        if (recordedBoot is { } bootId && bootId != currentBoot) return SetupResumeDecision.Skip;
        // A null recorded boot is not skipped. processId runs only after both skip checks, and a
        // zero process id or a restart-required stage classifies as RestartRequired.
        return processId() != 0 && stage != "restart-required" ? SetupResumeDecision.Inspect : SetupResumeDecision.RestartRequired;
    }
}

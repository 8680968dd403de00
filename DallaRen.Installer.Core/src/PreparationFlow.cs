namespace DallaRen.Installer;

/// <summary>The pre-apply router. IO lives with the controller; this describes only its permitted outcomes.</summary>
public enum PreparationNext
{
    /// <summary>Preparation was not requested for this interactive launch.</summary>
    None,
    /// <summary>Apply a real package or repair the installed layout.</summary>
    Apply,
    /// <summary>Idempotently start the installed maintenance tool.</summary>
    Open,
    /// <summary>Keep an informational pre-install view.</summary>
    Informational,
    /// <summary>Show the needs-desktop state without Apply or fabricated success.</summary>
    NeedsDesktop,
    /// <summary>The preparation worker recorded a failure.</summary>
    Fail,
    /// <summary>The controller's names for NeedsDesktop and Open.</summary>
    Blocked = NeedsDesktop,
    OpenExisting = Open
}

/// <summary>Routing rules for a preparation run.</summary>
public static class PreparationFlow
{
    /// <summary>
    /// unchecked keeps the 32-bit pattern, so the constant is negative as an int.
    /// </summary>
    public const int NeedsDesktopStatus = unchecked((int)0x80070659);
    public const string NeedsDesktopCode = "SETUP_INTERACTIVE_SESSION_REQUIRED";
    public const string NeedsDesktopKey = "installerSetupNeedsDesktop";

    public static PreparationNext AfterDetection(bool interactive, bool requested, PreparationIntent intent, bool canHandOff = true)
    {
        // An interactive launch without a request gives None. A non-interactive launch ignores
        // requested. Open is tested before CanApply, and intents that cannot apply become
        // Informational.
        var next = interactive && !requested ? PreparationNext.None
            : intent == PreparationIntent.Open ? PreparationNext.Open
            : PreparationPolicy.CanApply(intent) ? PreparationNext.Apply : PreparationNext.Informational;
        // Without an interactive session or a hand-off, an Apply or Open stops visibly instead.
        if (!interactive && !canHandOff && next is PreparationNext.Apply or PreparationNext.Open) next = PreparationNext.NeedsDesktop;
        return next;
    }

    /// <summary>
    /// Only a completed apply hands off. Failure and cancellation stay in setup.
    /// </summary>
    public static bool HandoffAfterApply(bool preparation, InstallPhase result)
        => preparation && result == InstallPhase.Completed;
}

/// <summary>Top-level detection facts for the installed maintenance tool.</summary>
public sealed record MaintenanceHealth(bool Registered, string? Version, string? Executable, bool Healthy, string? Error = null);

/*
 * Describes one progress update sent over the setup pipe: a stage name, an optional percent, and a
 * sequence that orders updates. It checks a received message and maps its stage to message keys
 * for the setup window and the native surface. It also derives the pipe name from a token and
 * builds a message from an install snapshot.
 */
namespace DallaRen.Installer;

/// Stage names the elevated maintenance process reports to its setup window (SETUP-20).
public sealed record SetupProgressMessage(string Stage, int? Percent, long Sequence)
{
    /// <summary>
    /// Valid means a sequence above zero, a percent that is absent or within 0 to 100, and one of
    /// the six stage names; any other stage is rejected.
    /// </summary>
    public bool IsValid => Sequence > 0 && Percent is null or >= 0 and <= 100 &&
        Stage is "prepare" or "elevate" or "install" or "verify" or "open" or "rollback";
    public string MessageKey => Stage switch
    {
        "install" => "installerSetupInstalling",
        "verify" => "installerSetupVerifying",
        "open" => "installerSetupOpening",
        "rollback" => "installerRollingBack",
        "elevate" => "installerSetupElevating",
        _ => "installerSetupPreparing"
    };
    public string NativeMessageKey(bool removal) => Stage switch
    {
        "install" => removal ? "installerNativeUninstalling" : "installerInstalling",
        "verify" => "installerNativeCheckingResult",
        "rollback" => "installerRollingBack",
        _ => "installerPreparing"
    };

    public static string PipeName(string token)
    {
        if (!Guid.TryParseExact(token, "N", out var value))
            throw new ArgumentException("Invalid progress token.");
        // Reformatting the parsed Guid lowercases it, so an uppercase and a lowercase token name
        // the same pipe.
        return "DallaRenSetupProgress-" + value.ToString("N");
    }

    /// The stage an install snapshot reports to the setup window, or null when its
    /// phase has none. Only the install, prepare and rollback stages carry a percent.
    public static SetupProgressMessage FromSnapshot(InstallSnapshot snapshot, long sequence)
    {
        string? stage = snapshot.Phase switch
        {
            InstallPhase.RollingBack => "rollback",
            InstallPhase.Detecting or InstallPhase.Planning => "prepare",
            InstallPhase.Executing => snapshot.MessageKey switch
            {
                "installerSetupOpening" => "open",
                "installerSetupVerifying" => "verify",
                "installerSetupPreparing" or "installerPreparing" => "prepare",
                "installerSetupElevating" => "elevate",
                _ => "install"
            },
            InstallPhase.Verifying or InstallPhase.ApplyingConfiguration => "verify",
            _ => null
        };
        // Percent is kept only for install, prepare and rollback, so a verify snapshot at 80 sends
        // a null percent.
        return stage is null ? null! :
            new SetupProgressMessage(
                stage, stage is "install" or "prepare" or "rollback" ? snapshot.Progress : null,
                sequence);
    }
}

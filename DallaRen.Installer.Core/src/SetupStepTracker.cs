namespace DallaRen.Installer;

// Derives one stable row of six checkpoints from the bounded snapshot stream. It is per
// deployment intent: Setup resets it at "Install or repair"/"Check for updates", and the
// journal's Ready terminal resets it as well. A regression to an earlier checkpoint (defensive:
// snapshots are accepted in order) re-opens the downstream checkpoints, so the row is never stale.
public sealed class SetupStepTracker
{
    private readonly HashSet<PreparationStage> finished = [];
    private PreparationStage? last;

    public IReadOnlyCollection<PreparationStage> Finished => finished;

    public void Reset()
    {
        finished.Clear();
        last = null;
    }

    public void Observe(InstallSnapshot snapshot)
    {
        // Ready clears the row before any stage lookup.
        if (snapshot.Phase == InstallPhase.Ready)
        {
            Reset();
            return;
        }
        // A snapshot naming no stage leaves the row unchanged.
        if (PreparationStages.Current(snapshot) is not { } current) return;
        if (last is { } previous)
        {
            // Moving forward marks only the immediately previous stage finished, so jumping from
            // the first to the third leaves the second unmarked; any step back clears every
            // finished checkpoint, and a repeated stage changes nothing.
            if (current > previous) finished.Add(previous);
            else if (current < previous) finished.Clear();
        }
        last = current;
    }

    // Pure derivation (static for scenario testing): completed checkpoints are Finished; the
    // checkpoint the snapshot names gets the phase's verb; everything later stays Pending.
    public static SetupStepStatus StatusOf(
        PreparationStage stage, InstallSnapshot snapshot,
        IReadOnlyCollection<PreparationStage> finished)
    {
        // Finished wins over whatever phase the snapshot reports.
        if (finished.Contains(stage)) return SetupStepStatus.Finished;
        if (PreparationStages.Current(snapshot) != stage) return SetupStepStatus.Pending;
        return snapshot.Phase switch
        {
            InstallPhase.Failed => SetupStepStatus.Failed,
            InstallPhase.Cancelled or InstallPhase.RestartRequired => SetupStepStatus.Stopped,
            _ => SetupStepStatus.Current,
        };
    }

    public SetupStepStatus StatusOf(PreparationStage stage, InstallSnapshot snapshot) =>
        StatusOf(stage, snapshot, finished);

    /// <summary>
    /// Failed and Stopped share one key; Current and anything else fall to
    /// installerSetupStageCurrent.
    /// </summary>
    public static string NameKey(SetupStepStatus status) => status switch
    {
        SetupStepStatus.Finished => "installerSetupStepFinished",
        SetupStepStatus.Failed or SetupStepStatus.Stopped => "installerSetupStepStopped",
        SetupStepStatus.Pending => "installerSetupStepPending",
        _ => "installerSetupStageCurrent",
    };
}

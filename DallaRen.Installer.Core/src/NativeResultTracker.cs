namespace DallaRen.Installer;

/// <summary>
/// A terminal result is first an unviewed notification. Showing the native page records
/// its exact stamp as viewed, so the home status stops flagging it without deleting the
/// operation, rollback, or uninstall evidence that the maintenance page needs.
/// </summary>
public sealed class NativeResultTracker
{
    /// <summary>
    /// A result counts as pending while it is submitting, busy, or waiting for exit or
    /// confirmation.
    /// </summary>
    public static bool Pending(InstallSnapshot snapshot, bool submitting) =>
        submitting || InstallerPolicy.IsBusy(snapshot.Phase) ||
        snapshot.Phase is InstallPhase.WaitingForExit or InstallPhase.Unconfirmed;

    /// <summary>
    /// Terminal is checked first, so a terminal phase is always classed as "result".
    /// </summary>
    public static string PhaseClass(InstallPhase phase) =>
        NativeWorkflowSession.IsTerminal(phase) ? "result" : phase == InstallPhase.Ready ? "ready" :
        phase is InstallPhase.WaitingForExit or InstallPhase.Unconfirmed ? "waiting" :
        InstallerPolicy.IsBusy(phase) ? "busy" : "other";

    private NativeWorkflowStamp? shown;

    public void Shown(InstallSnapshot snapshot)
    {
        // Non-terminal snapshots leave the stamp alone, so a result stays viewed until a different
        // stamp arrives.
        if (NativeWorkflowSession.IsTerminal(snapshot.Phase)) shown = snapshot.Workflow;
    }

    public void Observed(InstallSnapshot snapshot, bool nativePageShown)
    {
        if (nativePageShown) Shown(snapshot);
    }

    /// <summary>
    /// An empty attempt id is never flagged.
    /// </summary>
    public bool Unviewed(InstallSnapshot current) => NativeWorkflowSession.IsTerminal(current.Phase) &&
        current.Workflow.AttemptId != Guid.Empty && shown != current.Workflow;

    public string? HomeStatusKey(InstallSnapshot current, string statusKey) =>
        Pending(current, false) || Unviewed(current) ? statusKey : null;
}

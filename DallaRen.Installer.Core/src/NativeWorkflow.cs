/*
 * Tracks one native install review and its attempts under a single lock. Each snapshot is stamped
 * with a review id, revision and attempt id, so callbacks carrying an older stamp can be refused.
 * BeginReview opens a review in Detecting, BindReviewEvidence and UpdateReview refine it, and
 * BeginAttempt turns a Ready review into an attempt in Preparing. Progress and Publish calls
 * change state only when their stamp matches the current snapshot. Every accepted change raises
 * Sequence by one and is then journaled and raised through Changed outside the lock.
 */
namespace DallaRen.Installer;

/// <summary>
/// Record struct equality compares all three fields, so a stamp from an earlier revision or attempt
/// never equals the current one.
/// </summary>
public readonly record struct NativeWorkflowStamp(Guid ReviewId, long Revision, Guid AttemptId)
{
    public bool IsEmpty => ReviewId == Guid.Empty;
    /// <summary>
    /// Before an attempt the id depends on review and revision, so each UpdateReview or RetryReview
    /// yields a new one. During an attempt it depends only on the attempt id.
    /// </summary>
    public string ProgressId => AttemptId == Guid.Empty ? $"native-review-{ReviewId:N}-{Revision}" : $"native-attempt-{AttemptId:N}";
}

public sealed record NativeReviewRequest(InstallOperation Operation, InstallOptions Options, string InstallationIdentity, string SourceIdentity = "");

public sealed record NativeReview(NativeWorkflowStamp Stamp, NativeReviewRequest Request, string SelectionId = "");

public sealed class NativeWorkflowSession
{
    /// <summary>
    /// Guards both review and snapshot; every read and write of either goes through it.
    /// </summary>
    private readonly object gate = new();
    private NativeReview? review;
    /// <summary>
    /// Starts with a default Workflow stamp, so until BeginReview only a default stamp passes
    /// IsCurrent or Publish.
    /// </summary>
    private InstallSnapshot snapshot = new(InstallPhase.Detecting, "installerDetecting", null, InstallOperation.Install, null,
        0, false, false, false, null, null, null, default, 0);
    private readonly NativeProgressJournal journal = new();

    public event Action<InstallSnapshot>? Changed;
    /// <summary>
    /// Called only after the lock is released, so subscribers never run while holding gate;
    /// Sequence lets them order snapshots.
    /// </summary>
    private void Notify(InstallSnapshot next)
    {
        journal.Phase(next);
        Changed?.Invoke(next);
    }
    public NativeReview? Review { get { lock (gate) return review; } }
    public InstallSnapshot Snapshot { get { lock (gate) return snapshot; } }
    public NativeWorkflowStamp Stamp { get { lock (gate) return snapshot.Workflow; } }

    public NativeCommandResult BeginReview(NativeReviewRequest request)
    {
        InstallSnapshot next;
        NativeWorkflowStamp stamp;
        lock (gate)
        {
            // The first review is always accepted. A new review may replace one that is Ready or
            // has ended in Success, Failed or Cancelled, but not one still working or unresolved.
            if (review is not null && (InstallerPolicy.IsBusy(snapshot.Phase) ||
                                       snapshot.Phase is InstallPhase.WaitingForExit or InstallPhase.Unconfirmed))
                return NativeCommandResult.Busy;
            // A fresh review starts at revision 1 with no attempt, and the Detecting snapshot
            // drops all fields of the previous one except Sequence.
            stamp = new NativeWorkflowStamp(Guid.NewGuid(), 1, Guid.Empty);
            review = new NativeReview(stamp, request);
            snapshot = next = new InstallSnapshot(InstallPhase.Detecting, "installerDetecting", null, request.Operation, null,
                0, false, false, false, null, null, null, stamp, snapshot.Sequence + 1);
        }
        Notify(next); return NativeCommandResult.Accepted;
    }

    public NativeCommandResult UpdateReview(InstallOptions options)
    {
        InstallSnapshot next;
        lock (gate)
        {
            if (review is null || snapshot.Phase != InstallPhase.Ready) return NativeCommandResult.InvalidState;
            // Unchanged options return NoChanges without raising the revision or notifying anyone.
            if (review.Request.Options == options) return NativeCommandResult.NoChanges;
            // Raising the revision, for example from 1 to 2, makes BeginAttempt with a stamp
            // captured at revision 1 return StaleReview. The phase stays Ready.
            var stamp = review.Stamp with { Revision = review.Stamp.Revision + 1 };
            review = review with { Stamp = stamp, Request = review.Request with { Options = options } };
            snapshot = next = snapshot with { Workflow = stamp, Sequence = snapshot.Sequence + 1 };
        }
        Notify(next); return NativeCommandResult.Accepted;
    }

    public NativeCommandResult BeginAttempt(NativeWorkflowStamp expected, out NativeReview? accepted)
    {
        accepted = null; InstallSnapshot next;
        NativeWorkflowStamp stamp;
        lock (gate)
        {
            // The stamp is checked before the phase, so a stale caller gets StaleReview even while
            // the session is busy.
            if (review is null || expected != review.Stamp) return NativeCommandResult.StaleReview;
            if (InstallerPolicy.IsBusy(snapshot.Phase) || snapshot.Phase is InstallPhase.WaitingForExit or InstallPhase.Unconfirmed)
                return NativeCommandResult.Busy;
            if (snapshot.Phase != InstallPhase.Ready) return NativeCommandResult.InvalidState;
            // The revision is kept and only the attempt id is set; progress is accepted only for
            // this attempt id.
            stamp = review.Stamp with { AttemptId = Guid.NewGuid() };
            accepted = review = review with { Stamp = stamp };
            // Installed carries over from the last detection result; the other outcome fields are
            // reset for the attempt.
            snapshot = next = new InstallSnapshot(InstallPhase.Preparing, "installerPreparing", null, review.Request.Operation,
                null, 0, snapshot.Installed, false, false, null, null, null, stamp, snapshot.Sequence + 1);
        }
        Notify(next); return NativeCommandResult.Accepted;
    }

    public NativeCommandResult RetryReview(bool preparationSettled = false)
    {
        InstallSnapshot next;
        lock (gate)
        {
            if (review is null) return NativeCommandResult.InvalidState;
            // A lightweight launch failure may have settled while the shell continued transferring backend rollback
            // evidence. Only that exact caller supplies the settlement flag; technical busy and other unconfirmed
            // states remain closed.
            if (InstallerPolicy.IsBusy(snapshot.Phase) || snapshot.Phase == InstallPhase.WaitingForExit ||
                (snapshot.Phase == InstallPhase.Unconfirmed && !preparationSettled)) return NativeCommandResult.Busy;
            // For example, revision 2 with attempt A becomes revision 3 with no attempt, so later
            // progress or Publish calls stamped for attempt A are rejected.
            var stamp = review.Stamp with { Revision = review.Stamp.Revision + 1, AttemptId = Guid.Empty };
            review = review with { Stamp = stamp };
            snapshot = next = new InstallSnapshot(InstallPhase.Detecting, "installerDetecting", null, review.Request.Operation,
                null, 0, false, false, false, null, null, null, stamp, snapshot.Sequence + 1);
        }
        Notify(next); return NativeCommandResult.Accepted;
    }

    public NativeCommandResult ContinueAfterExit(out NativeReview? accepted)
    {
        accepted = null; InstallSnapshot next;
        lock (gate)
        {
            // The stamp is unchanged, so the caller continues the same attempt in Planning and
            // exit-related fields are cleared.
            if (review is null || snapshot.Phase != InstallPhase.WaitingForExit) return NativeCommandResult.InvalidState;
            accepted = review;
            snapshot = next = snapshot with { Phase = InstallPhase.Planning, MessageKey = "installerPreparing",
                CanRequestExit = false, Detail = null, ErrorCode = null, Sequence = snapshot.Sequence + 1 };
        }
        Notify(next); return NativeCommandResult.Accepted;
    }

    public bool IsCurrent(NativeWorkflowStamp stamp) { lock (gate) return stamp == snapshot.Workflow; }

    public bool ReportNativeProgress(NativeWorkflowStamp stamp, SetupProgressMessage message)
    {
        InstallSnapshot next;
        lock (gate)
        {
            // Progress is accepted only for the current attempt, only while the bundle runs or rolls
            // back, and only with a strictly rising message sequence. Once rolling back, only
            // "rollback" messages pass, so the phase cannot return to Running.
            if (stamp != snapshot.Workflow || stamp.AttemptId == Guid.Empty || !message.IsValid ||
                message.Stage == "open" || snapshot.Phase is not (InstallPhase.Running or InstallPhase.RollingBack) ||
                (snapshot.NativeProgress is not null && message.Sequence <= snapshot.NativeProgress.Sequence) ||
                (snapshot.Phase == InstallPhase.RollingBack && message.Stage != "rollback")) return false;
            // A "rollback" message switches the phase to RollingBack, and a "verify" message
            // clears the percentage. The message key depends on whether the request is a removal.
            snapshot = next = snapshot with { Phase = message.Stage == "rollback" ? InstallPhase.RollingBack : snapshot.Phase,
                MessageKey = message.NativeMessageKey(review is not null && NativeRemovalSource.IsRemoval(review.Request.Operation, review.Request.Options)),
                Progress = message.Stage == "verify" ? null : message.Percent,
                NativeProgress = message,
                Telemetry = null,
                Sequence = snapshot.Sequence + 1 };
        }
        // The message is journaled under the attempt's progress id before Notify journals the
        // phase change.
        journal.Progress(next.Workflow.ProgressId, message);
        Notify(next);
        return true;
    }

    public bool BindReviewEvidence(NativeWorkflowStamp stamp, string installationIdentity, string selectionId = "")
    {
        lock (gate)
        {
            // Evidence binds only to the exact review stamp during Detecting. It changes neither
            // snapshot nor Sequence, so no notification follows.
            if (review is null || stamp != review.Stamp || snapshot.Phase != InstallPhase.Detecting) return false;
            review = review with { Request = review.Request with { InstallationIdentity = installationIdentity },
                SelectionId = selectionId };
            return true;
        }
    }

    public bool Publish(NativeWorkflowStamp stamp, InstallSnapshot value)
    {
        InstallSnapshot next;
        lock (gate)
        {
            // While Cancelling, phases that would look like a restart or a normal advance are
            // dropped. A terminal phase only accepts a republish of the same phase, so Failed
            // followed by Running returns false and Failed followed by Failed is accepted.
            if (stamp != snapshot.Workflow) return false;
            if (snapshot.Phase == InstallPhase.Cancelling &&
                value.Phase is InstallPhase.Detecting or InstallPhase.Ready or InstallPhase.Preparing or InstallPhase.Verifying) return false;
            if (IsTerminal(snapshot.Phase) && value.Phase != snapshot.Phase) return false;
            // The operation is forced to the review's, and the stamp and Sequence come from the
            // session rather than the caller's value.
            snapshot = next = value with { Operation = review?.Request.Operation ?? value.Operation, Workflow = stamp,
                Sequence = snapshot.Sequence + 1 };
        }
        Notify(next); return true;
    }

    /// <summary>
    /// Unconfirmed counts as terminal here, yet BeginReview, BeginAttempt and RetryReview without
    /// the settlement flag still treat it as busy.
    /// </summary>
    public static bool IsTerminal(InstallPhase phase) =>
        phase is InstallPhase.Success or InstallPhase.Failed or InstallPhase.Cancelled or InstallPhase.Unconfirmed;

    /// <summary>
    /// Joins the client, device service and maintenance components with '|', each as eight
    /// ':'-separated fields, so a change in any field, such as a version, gives a different
    /// identity.
    /// </summary>
    public static string InstallationIdentity(NativeInstallationSnapshot value) => string.Join('|',
        new[] { value.Client, value.DeviceService, value.Maintenance }.Select(component => "" +
            $"{component.Id}:{component.Installed}:{component.Version}:{component.ServicingVersion}:" +
            $"{component.RuntimeMode}:{component.ProductCode}:{component.NativeDeliveryRevision}:{component.PackageRegistered}"));
}

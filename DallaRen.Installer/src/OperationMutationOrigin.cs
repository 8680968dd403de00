namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace
{
    /// <summary>
    /// One click on a task mutation (cancel, resume, ...). Only the latest attempt, still on the
    /// task it was made for, may present its outcome; an older reply stays silent.
    /// </summary>
    private readonly record struct OperationMutationOrigin(int Attempt, string OperationId)
    {
        private static int attempts;

        /// <summary>The number of attempts made so far; the next attempt is this plus one.</summary>
        internal static int PageRevision => Volatile.Read(ref attempts);

        internal static OperationMutationOrigin NextAttempt(MaintenanceWorkspace workspace) =>
            new(Interlocked.Increment(ref attempts), workspace.operationId.Text);

        internal bool Accept(MaintenanceWorkspace workspace) =>
            !workspace.closed && Attempt == PageRevision && OperationId == workspace.operationId.Text;

        /// <summary>A failure surfaces only for the attempt the click at <paramref name="revision"/> made.</summary>
        internal bool CanSurfaceFor(MaintenanceWorkspace workspace, int revision) =>
            Attempt == revision + 1 && Accept(workspace);
    }
}

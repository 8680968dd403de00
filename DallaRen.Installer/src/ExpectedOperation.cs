namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace
{
    /// <summary>The task a mutation was sent for; a reply is used only while that task is still shown.</summary>
    private sealed record ExpectedOperation(string Identifier, object Target, int TargetRevision)
    {
        internal static ExpectedOperation Capture(MaintenanceWorkspace workspace) =>
            new(workspace.operationId.Text, workspace.BoundTarget(), workspace.targetRevision);

        internal bool Current(MaintenanceWorkspace workspace) => !workspace.closed
            && workspace.operationId.Text == Identifier && workspace.targetRevision == TargetRevision;

        internal void Ensure(MaintenanceWorkspace workspace)
        {
            if (!Current(workspace)) throw new CoordinatorException("OPERATION_IDENTITY_CHANGED");
        }
    }
}

using System.Text.Json;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace
{
    /// <summary>
    /// What an apply was reviewed against, captured before its first await, so every later check
    /// compares with the state the operator saw.
    /// </summary>
    private sealed class ExpectedApply
    {
        private readonly MaintenanceWorkspace workspace;
        private readonly int targetRevision, draftRevision;

        private ExpectedApply(MaintenanceWorkspace workspace)
        {
            this.workspace = workspace;
            Plan = workspace.draft.Plan ?? throw new CoordinatorException("INVALID_PLAN");
            targetRevision = workspace.targetRevision;
            draftRevision = workspace.draft.Revision;
        }

        internal JsonElement Plan { get; }

        internal static ExpectedApply Capture(MaintenanceWorkspace workspace) => new(workspace);

        /// <summary>
        /// Only the apply's own consumption may have moved the draft; the target must still be
        /// owned, and the last native preflight must not have found the client running.
        /// </summary>
        internal static string? RefusalFor(ExpectedApply expected, MaintenanceDraft draft, JsonElement? inspection,
            ClientRunningRefusal? preflight) =>
            draft.Revision != expected.draftRevision + 1 ? "PLAN_INPUT_CHANGED"
            : inspection is not { } found || MaintenancePresentation.IsExternalOrUnowned(found) ? "ENVIRONMENT_NOT_OWNED"
            : preflight is not null ? "NATIVE_CLIENT_RUNNING" : null;

        /// <summary>An activation code accepted with the review travels with the apply.</summary>
        internal static string? AcceptanceToken(string confirmation) => confirmation.Length == 0 ? null : confirmation;

        internal void Ensure(MaintenanceWorkspace current)
        {
            if (current.closed || current.targetRevision != targetRevision)
                throw StaleInput.Changed(StaleInputSite.ApplyReview, StaleInput.Of(
                    (current.closed, StaleInputChange.Closed),
                    (current.targetRevision != targetRevision, StaleInputChange.Target)), "Apply");
        }

        /// <summary>Binds the task page to the operation the plan started.</summary>
        internal void EnsureActiveTask()
        {
            workspace.operationId.Text = Value(Plan, "operationId");
            workspace.operationTarget = Plan.GetProperty("target").Clone();
        }
    }
}

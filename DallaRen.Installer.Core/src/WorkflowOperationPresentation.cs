using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Pure decisions behind upgrade cancellation and its failure presentation.
/// </summary>
public static class WorkflowOperationPresentation
{
    /// <summary>
    /// Capabilities are matched by exact, case-sensitive equality against the inspection's
    /// capabilities array, so these strings must equal the coordinator's advertised names character
    /// for character.
    /// </summary>
    public const string AbandonFailedCapability = "abandon-failed-first-install-v1";
    public const string AbandonUncommittedCapability = "abandon-uncommitted-first-install-v1";
    public const string StoppedTitleKey = "installerTaskStoppedTitle";

    public const string StoppedTitleNoStepKey = "installerTaskStoppedTitleNoStep";
    public const string StoppedHelpKey = "installerTaskRecoveryHelp";
    /// <summary>
    /// True when a cancel was requested but the task stopped for recovery before
    /// the cancellation settled.
    /// </summary>
    public static bool CancellationRequiresRecovery(JsonElement record) =>
        record.ValueKind == JsonValueKind.Object
        && MaintenancePresentation.Text(record, "state") is "needs-recovery" or "failed"
        && Flag(record, "cancelRequested") && !Flag(record, "cancellationSettled");

    /// <summary>True while the backend still has cancellation outcome to report.</summary>
    public static bool CancellationPending(JsonElement record) =>
        Active(record) && !CancellationRequiresRecovery(record)
        && Flag(record, "cancelRequested") && !Flag(record, "cancellationSettled");

    /// <summary>
    /// Cancel may be requested while Active, except once the task needs recovery,
    /// needs activation or has its transfer paused, and only when no abandon or
    /// cancel was requested before.
    /// </summary>
    public static bool CanCancel(JsonElement record) =>
        Active(record) && !Flag(record, "abandonRequested")
        && MaintenancePresentation.Text(record, "state") is not ("needs-recovery"
            or "needs-activation" or "transfer-paused")
        && !Flag(record, "cancelRequested") && !Flag(record, "cancellationSettled");

    /// <summary>
    /// Whether an upgrade still before its commit boundary can be undone only because
    /// the coordinator holds a pre-operation copy of the environment. Setup supplies
    /// that backup before any mutation moves. The offer requires the commit step
    /// itself to be Pending, so a step that reaches Completed shows none and the
    /// normal cancel or failed path is used if it nevertheless occurs.
    /// </summary>
    public static bool CanAbandonUpgrade(JsonElement record, string transport, string tier,
        JsonElement inspection) => transport == "wsl" && tier == "official"
        && (Active(record) || MaintenancePresentation.Text(record, "state") == "failed")
        && Capability(inspection, "abandon-upgrade-v1")
        && PlanText(record, "action") == "upgrade"
        && PlanText(record, "recoveryOf").Length == 0
        && MaintenancePresentation.Text(record, "recoveryOperationId").Length == 0
        && record.TryGetProperty("steps", out var steps)
        && steps.ValueKind == JsonValueKind.Array
        && steps.EnumerateArray().Any(step =>
            MaintenancePresentation.Text(step, "id") == "commit"
            && MaintenancePresentation.Text(step, "state") == "pending");

    /// <summary>True once an earlier command already asked to lose the started change.</summary>
    public static bool AbandonRequested(JsonElement record) => Flag(record, "abandonRequested");

    /// <summary>
    /// True while an installation command has a completion receipt still busy.
    /// Status, liveness, and claimed automation can never settle that span, so a
    /// cancel or abandon button would mutate state the command still holds.
    /// </summary>
    public static bool SubmissionInFlight(string state, bool commandActive) =>
        commandActive && state == "submission-unknown";

    /// <summary>
    /// True when data was restored but starting the restored product discovered its
    /// ports are busy.
    /// </summary>
    public static bool RestoredDataAwaitingServices(JsonElement record) =>
        PlanText(record, "recoveryOf").Length > 0
        && StepCompleted(record, "restore")
        && MaintenancePresentation.Text(record, "state") == "needs-recovery"
        && MaintenancePresentation.Text(record, "errorCode") == "HOST_PORT_IN_USE";

    /// <summary>
    /// True when a local install is paused in its transfer and can be cancelled
    /// because no cancel was requested yet.
    /// </summary>
    public static bool CanCancelPreparation(JsonElement record, string transport) =>
        Active(record) && transport == "wsl"
        && MaintenancePresentation.Text(record, "state") == "transfer-paused"
        && PlanText(record, "action") == "install"
        && !Flag(record, "cancelRequested") && !Flag(record, "cancellationSettled");

    /// <summary>True while no destination object exists to cancel or remove.</summary>
    public static bool CanRemoveUnsubmittedLocal(JsonElement record, string transport) =>
        CanCancelPreparation(record, transport);

    /// <summary>
    /// Offered only for an official-tier upgrade that is not itself a recovery and whose backup
    /// step completed. The inspection must also list a backup with this operation's id that carries
    /// an environmentSnapshot object. Neither transport nor task state is checked.
    /// </summary>
    public static bool CanOfferRestore(JsonElement record, string environmentTier,
        JsonElement inspection) =>
        environmentTier == "official"
        && PlanText(record, "action") == "upgrade"
        && PlanText(record, "recoveryOf").Length == 0
        && MaintenancePresentation.Text(record, "recoveryOperationId").Length == 0
        && StepCompleted(record, "backup")
        && BackupSnapshot(inspection, PlanText(record, "operationId"));

    /// <summary>
    /// A failed record passes the first clause even though Active excludes it. The state test then
    /// narrows the offer to needs-recovery or failed. Any one of the three capabilities is enough.
    /// </summary>
    public static bool CanOfferAbandon(JsonElement record, string transport,
        JsonElement inspection) =>
        (Active(record) || MaintenancePresentation.Text(record, "state") == "failed") && transport == "wsl"
        && MaintenancePresentation.Text(record, "state") is "needs-recovery" or "failed"
        && PlanText(record, "action") == "install"
        && PlanText(record, "recoveryOf").Length == 0
        && MaintenancePresentation.Text(record, "recoveryOperationId").Length == 0
        && (Capability(inspection, AbandonFailedCapability)
            || Capability(inspection, AbandonUncommittedCapability)
            || Capability(inspection, "abandon-uninitialized-first-install-v1"));

    /// <summary>
    /// True when the running coordinator only advertises the uncommitted form of
    /// abandon: it discards uncommitted work but keeps an activation.
    /// </summary>
    public static bool AbandonKeepsActivation(JsonElement inspection) =>
        Capability(inspection, AbandonUncommittedCapability)
        && !Capability(inspection, AbandonFailedCapability);

    /// <summary>
    /// The two lines shown at a failed task's outcome: what went wrong and what is
    /// outstanding. Restored data awaiting its ports answers first; then a
    /// coordinator code with dedicated wording decides; an offered abandon names
    /// the failed first install; otherwise the generic stopped wording is used.
    /// </summary>
    public static (string Title, string HelpKey) RecoveryKeys(JsonElement record,
        bool abandonOffered = false, bool activationKept = false)
    {
        // This check comes before every code check, so a restored recovery waiting on
        // HOST_PORT_IN_USE never reaches a code-based branch below.
        if (RestoredDataAwaitingServices(record))
        {
            return ("installerTaskRestoredPortsTitle", "installerTaskRestoredPortsHelp");
        }

        var code = MaintenancePresentation.Text(record, "errorCode");
        if (code == "UPDATE_RESTORE_REQUESTED")
        {
            return ("installerTaskRestoreRequestedTitle", "installerTaskRestoreRequestedHelp");
        }
        // These are ordinal prefix matches, so any code beginning with BACKUP_ or RECOVERY_SOURCE_
        // shares the recovery-point wording.
        if (code.StartsWith("BACKUP_", StringComparison.Ordinal)
            || code.StartsWith("RECOVERY_SOURCE_", StringComparison.Ordinal))
        {
            return ("installerTaskRecoveryPointTitle", "installerTaskRecoveryPointHelp");
        }
        if (code.StartsWith("LICENSE_PLATFORM_", StringComparison.Ordinal))
        {
            return ("installerTaskLicensePlatformTitle", "installerTaskLicensePlatformHelp");
        }
        if (code == "TARGET_DISK_FULL")
        {
            return ("installerTaskDiskFullTitle", "installerTaskDiskFullHelp");
        }
        if (code == "TARGET_STORAGE_FAILED")
        {
            return ("installerTaskStorageFailedTitle", "installerTaskStorageFailedHelp");
        }
        if (code == "STEP_TIMEOUT")
        {
            return (StoppedTitleKey, "installerTaskStepTimeoutHelp");
        }
        // Only non-empty codes are probed. A null answer falls through to the abandon or generic
        // wording.
        if (code.Length > 0 && CoordinatorFailurePresentation.Keys(code,
                MaintenancePresentation.Text(record, "errorDetail")) is { } probed)
        {
            return probed;
        }
        // Abandon wording ranks below every code with its own wording, so a known cause keeps its
        // lines even when abandon is offered.
        if (abandonOffered)
        {
            return activationKept
                ? ("installerTaskFirstInstallFailedTitle", "installerTaskUncommittedInstallHelp")
                : ("installerTaskFirstInstallFailedTitle", "installerTaskFirstInstallFailedHelp");
        }
        // These codes are checked after the abandon branch, so an offered abandon takes precedence
        // over the ambiguous-result wording.
        if (code is "AMBIGUOUS_STEP_RESULT" or "COMPLETED_STEP_DRIFT")
        {
            return (StoppedTitleKey, "installerTaskAmbiguousHelp");
        }
        return (StoppedTitleKey, StoppedHelpKey);
    }

    /// <summary>
    /// The outcome title for the plan's action.
    /// </summary>
    public static string OutcomeTitleKey(JsonElement record) =>
        TaskStateWording.OutcomeTitle(PlanText(record, "action"));

    /// <summary>
    /// Unlike Active, this needs no operation id. Any object record in needs-recovery or failed
    /// counts.
    /// </summary>
    public static bool StoppedForRecovery(JsonElement record)
    {
        if (record.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return MaintenancePresentation.Text(record, "state") is "needs-recovery" or "failed";
    }

    /// <summary>
    /// True once every owned change of a failed task has been undone.
    /// </summary>
    public static bool UndoneAfterFailure(JsonElement record) =>
        record.ValueKind == JsonValueKind.Object
        && MaintenancePresentation.Text(record, "state") == "cancelled"
        && Flag(record, "cancellationSettled") && !Flag(record, "cancelRequested")
        && !Flag(record, "abandonRequested")
        && MaintenancePresentation.Text(record, "errorCode").Length > 0;

    /// <summary>
    /// True when an undo was refused because a shared database is still present,
    /// as reported in the error detail.
    /// </summary>
    public static bool UndoRefusedSharedDatabase(JsonElement record) =>
        MaintenancePresentation.Text(record, "errorDetail")
            .Contains("ADDITIVE_UNDO_SHARED_DATABASE_PRESENT", StringComparison.Ordinal);

    /// <summary>
    /// True for the checkpoint the coordinator records before a restart:
    /// transfer-paused with <c>RESTART_REQUIRED</c>.
    /// </summary>
    public static bool RestartPaused(JsonElement record) =>
        record.ValueKind == JsonValueKind.Object
        && MaintenancePresentation.Text(record, "state") == "transfer-paused"
        && MaintenancePresentation.Text(record, "errorCode") == "RESTART_REQUIRED";

    /// <summary>
    /// The state this task's answer proves, never the backend's raw one. A
    /// cancelled task whose changes were undone after a failure reads as failed.
    /// </summary>
    public static string BackendState(JsonElement record)
    {
        var state = MaintenancePresentation.Text(record, "state");
        // A cancel that settled without a request, carrying an error code, was an undo after
        // failure and is reported as failed.
        return UndoneAfterFailure(record) ? "failed" : state;
    }

    /// <summary>
    /// The two lines for a task whose every change was undone. Disk-full and
    /// storage failures keep their own wording.
    /// </summary>
    public static (string Title, string HelpKey) UndoneKeys(JsonElement record)
    {
        // Only these two codes get their own undone wording. Every other code, including an empty
        // one, uses the generic undone lines.
        var code = MaintenancePresentation.Text(record, "errorCode");
        return code switch
        {
            "TARGET_DISK_FULL" => ("installerTaskDiskFullTitle", "installerTaskDiskFullHelp"),
            "TARGET_STORAGE_FAILED" => ("installerTaskStorageFailedTitle", "installerTaskStorageFailedHelp"),
            _ => ("installerWorkflowTaskUndone", "installerWorkflowUndoneHint"),
        };
    }

    /// <summary>The answer's code and, when present, its detail on the next line.</summary>
    public static string ErrorText(JsonElement record)
    {
        var code = MaintenancePresentation.Text(record, "errorCode");
        var detail = MaintenancePresentation.Text(record, "errorDetail");
        // For example, code TARGET_DISK_FULL with detail "no space" gives "TARGET_DISK_FULL\nno
        // space". An empty detail returns the code alone.
        return detail.Length == 0 ? code : code + "\n" + detail;
    }

    /// <summary>
    /// An empty operation id never matches, so a plan without an id can never offer restore.
    /// </summary>
    static bool BackupSnapshot(JsonElement inspection, string operationId) =>
        operationId.Length > 0
        && inspection.ValueKind == JsonValueKind.Object
        && inspection.TryGetProperty("backups", out var backups)
        && backups.ValueKind == JsonValueKind.Array
        && backups.EnumerateArray().Any(backup =>
            MaintenancePresentation.Text(backup, "id") == operationId
            && backup.TryGetProperty("environmentSnapshot", out var snapshot)
            && snapshot.ValueKind == JsonValueKind.Object);

    /// <summary>
    /// Non-string entries are skipped. A missing or non-array capabilities value means no
    /// capability is present.
    /// </summary>
    static bool Capability(JsonElement inspection, string name) =>
        inspection.ValueKind == JsonValueKind.Object
        && inspection.TryGetProperty("capabilities", out var capabilities)
        && capabilities.ValueKind == JsonValueKind.Array
        && capabilities.EnumerateArray().Any(value =>
            value.ValueKind == JsonValueKind.String && value.GetString() == name);

    static bool Active(JsonElement record)
    {
        if (record.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var operationId = MaintenancePresentation.Text(record, "operationId");
        // Falls back to plan.operationId when the top-level id is missing or empty.
        if (operationId.Length == 0 && record.TryGetProperty("plan", out var plan))
        {
            operationId = MaintenancePresentation.Text(plan, "operationId");
        }

        // needs-recovery and submission-unknown count as active. failed, cancelled and any
        // unlisted state do not.
        return operationId.Length > 0
            && MaintenancePresentation.Text(record, "state") is "prepared" or "queued"
                or "transferring" or "running" or "needs-activation" or "needs-recovery"
                or "waiting-for-reconnect" or "transfer-paused" or "submission-unknown";
    }

    /// <summary>
    /// A record without a plan yields "", which the Length == 0 checks treat as absent.
    /// </summary>
    static string PlanText(JsonElement record, string key) =>
        record.ValueKind == JsonValueKind.Object
        && record.TryGetProperty("plan", out var plan)
            ? MaintenancePresentation.Text(plan, key)
            : "";

    static bool StepCompleted(JsonElement record, string id) =>
        record.ValueKind == JsonValueKind.Object
        && record.TryGetProperty("steps", out var steps)
        && steps.ValueKind == JsonValueKind.Array
        && steps.EnumerateArray().Any(step =>
            MaintenancePresentation.Text(step, "id") == id
            && MaintenancePresentation.Text(step, "state") == "completed");

    /// <summary>
    /// Only a JSON true counts. A string "true", 1 or a missing key all read as false.
    /// </summary>
    static bool Flag(JsonElement record, string key) =>
        record.ValueKind == JsonValueKind.Object && record.TryGetProperty(key, out var value)
        && value.ValueKind == JsonValueKind.True;
}

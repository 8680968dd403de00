namespace DallaRen.Installer;

/// <summary>
/// Step is set only when Key has a placeholder for the step label.
/// </summary>
public readonly record struct TaskWord(string Key, string? Step);

/// <summary>
/// The one task-status language: tile works, home, footer, readiness, end marks, the task page, and the user-task log all say the same thing.
/// </summary>
public static class TaskStateWording
{
    /// <summary>The footer while a task runs — shared with operations so the page and the request bar agree.</summary>
    public const string FooterProgress = "installerTaskFooterProgress";

    /// <summary>Stating the question before any answer — a writable link that never reports is reading, not lost.</summary>
    public const string Reading = "installerBusyReadTask";

    /// <summary>
    /// Chooses the wording used when no answer arrived. Lost, or any unlisted reason, uses the key
    /// the caller passes in.
    /// </summary>
    private static string Unanswered(TaskUnanswered why, string lost) => why switch
    {
        TaskUnanswered.Reading => Reading,
        TaskUnanswered.Retrying => "installerWorkflowPollRetrying",
        // The daemon's route settled with no task behind it.
        TaskUnanswered.Missing => "installerTaskMissing",
        _ => lost,
    };

    /// <summary>
    /// A lost connection overrides every state and never carries a step.
    /// </summary>
    public static TaskWord Phase(string state, bool connected, bool readbackVerified, string step, bool checking = false, bool undone = false, TaskUnanswered why = TaskUnanswered.Lost)
    {
        var known = step.Length > 0;
        // A known step selects the key with the step placeholder. Otherwise the bare key is used
        // and Step stays null.
        TaskWord Stepped(string withStep, string bare) => known ? new(withStep, step) : new(bare, null);
        if (!connected) return new(Unanswered(why, "installerTaskDisconnectedPhase"), null);
        return state switch
        {
            "running" or "transferring" => Stepped("installerTaskWordRunning", "installerWorkflowTaskExecuting"),
            // The paused outcome (reason and exact continue instant) lives outside the step description, which is about what the task was doing.
            "transfer-paused" => Stepped("installerTaskWordPausedStep", "installerTaskWordPaused"),
            // The end mark — the phase must say the task stopped.
            "needs-recovery" or "failed" => Stepped("installerProgressOutcomeAttention", "installerTaskAttention"),
            // The roll-back journal returned every change before cancelling,
            // so the end mark and the phase say the work was undone.
            "cancelled" when undone => Stepped("installerProgressOutcomeFailed", "installerTaskOutcomeFailed"),
            "cancelled" => Stepped("installerProgressOutcomeCancelled", "installerTaskOutcomeCancelled"),
            "needs-activation" => Stepped("installerProgressOutcomeActivation", "installerTaskWaitingActivation"),
            "submission-unknown" or "waiting-for-reconnect" => new("installerTaskWordUnconfirmed", null),
            "recovered" => new("installerTaskWordRecovered", null),
            "completed" => new(readbackVerified ? "installerTaskWordAllDone" : checking ? "installerProgressConfirming" : "installerTaskWordCompletionChecking", null),
            _ => new("installerProgressWorking", null),
        };
    }

    /// <summary>
    /// Precedence is a lost connection, then a pending cancel, then the task state.
    /// </summary>
    public static string Footer(string state, bool connected, bool readbackVerified, bool cancelPending = false, bool undone = false, bool checking = false, TaskUnanswered why = TaskUnanswered.Lost) => !connected
        ? Unanswered(why, "installerUxTaskDisconnected")
        : cancelPending ? "installerWorkflowCancelPending"
        : state switch
        {
            "running" or "transferring" => FooterProgress,
            // The footer carries no next-step sentence: the task page's paused
            // section holds the reason and the single continue command.
            "transfer-paused" => "installerTaskWordPaused",
            "needs-recovery" or "failed" => "installerTaskAttention", // toast prefix only; the reasons follow it.
            "cancelled" => undone ? "installerWorkflowTaskUndone" : "installerWorkflowTaskCancelled",
            "needs-activation" => "installerTaskWaitingActivation",
            "submission-unknown" or "waiting-for-reconnect" => "installerTaskWordUnconfirmed",
            "recovered" => "installerTaskWordRecovered",
            "completed" => readbackVerified ? "installerUxTaskComplete" : checking ? "installerUxTaskCheckPending" : "installerTaskCompletionUnconfirmed",
            _ => "installerWorkflowTaskExecuting",
        };

    /// <summary>
    /// Same precedence as Footer. The install flag matters only for verified completion, and action
    /// only for failed or needs-recovery.
    /// </summary>
    public static string Title(string state, bool connected, bool readbackVerified, bool checking = false, bool cancelPending = false, bool undone = false, bool install = false, TaskUnanswered why = TaskUnanswered.Lost, string action = "") => !connected
        ? Unanswered(why, "installerEditorUnreachable")
        : cancelPending ? "installerWorkflowCancelPending"
        : state switch
        {
            "completed" => readbackVerified ? install ? "installerUxDeploymentComplete" : "installerWorkflowTaskCompleted" : checking ? "installerEditorReadbackPending" : "installerTaskCompletionUnconfirmed",
            "cancelled" => undone ? "installerWorkflowTaskUndone" : "installerWorkflowTaskCancelled",
            "failed" or "needs-recovery" => OutcomeTitle(action),
            "needs-activation" => "installerTaskActivationTitle",
            // Never the failure end mark: Continue here reinvokes the same transfer, and the reason travels in the page.
            "transfer-paused" => "installerTaskTransferPausedTitle",
            "submission-unknown" or "waiting-for-reconnect" => "installerTaskUnconfirmedTitle",
            "recovered" => "installerOperationRecovered",
            _ => "installerWorkflowTaskExecuting",
        };

    /// <summary>The task-attempt stop title for a non-completed end state (cancelled excluded — its outcome depends on the undo flag).</summary>
    public static string OutcomeTitle(string action) => action switch
    {
        "upgrade" => "installerTaskDidNotFinishUpdate",
        "install" => "installerTaskDidNotFinishInstall",
        "repair" => "installerTaskDidNotFinishRepair",
        "remove" => "installerTaskDidNotFinishRemove",
        "restore" => "installerTaskDidNotFinishRestore",
        _ => "installerTaskDidNotFinishOther",
    };

    /// <summary>The one footer classification — a footer word is either a running question (busy), a running task (running), or an answer (readback): never a fourth.</summary>
    public static StatusKind Kind(string state, bool connected, bool readbackVerified, bool cancelPending = false, bool undone = false, bool checking = false, TaskUnanswered why = TaskUnanswered.Lost)
    {
        // A connected failed task is classified by its own failed key rather than the shared
        // attention footer, which needs-recovery still uses.
        if (connected && !cancelPending && state == "failed")
            return StatusKindMap.Readback("installerWorkflowTaskFailed");
        var footer = Footer(state, connected, readbackVerified, cancelPending, undone, checking, why);
        // Only the running footer counts as Running. Every other footer word, including
        // disconnected ones, goes through the readback map.
        return footer == FooterProgress ? StatusKind.Running : StatusKindMap.Readback(footer);
    }
}

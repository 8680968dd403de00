/*
 * Turns a task record in JSON into progress wording keys and per-module progress rows for the
 * installer UI. ProgressKey and ProgressPhaseText read the record's state and current step and
 * pass them to TaskStateWording.Phase. When a step comes back, StepLabel renders it as a module
 * label plus a stage label chosen by StepKey, and FlowPhase can add a step-of-three suffix for
 * install plans. Rows groups the record's steps by module prefix and gives each module a row
 * state, and CurrentStep falls back to those rows when the record names no step. Every field is
 * read through Text, so missing or non-string values count as empty.
 */
using System.Text.Json;

namespace DallaRen.Installer;

public static class TaskProgressPresentation
{
// The install flow's fixed three progress phases: acquire, deploy and verify.
public const int FlowPhases = 3;

/// <summary>
/// Returns only the wording key, with no step label, and assumes by default a connected, verified
/// task.
/// </summary>
public static string ProgressKey(JsonElement record, bool connected = true, bool readbackVerified = true, bool checking = false, TaskUnanswered why = TaskUnanswered.Lost)
    => TaskStateWording.Phase(
        Text(record, "state"), connected, readbackVerified, CurrentStep(record), checking,
        WorkflowOperationPresentation.UndoneAfterFailure(record), why).Key;

public static string ProgressPhaseText(JsonElement record, bool connected, bool readbackVerified, bool checking, Func<string, string> text, TaskUnanswered why = TaskUnanswered.Lost)
{
    var state = Text(record, "state");
    var (phaseKey, step) = TaskStateWording.Phase(
        state, connected, readbackVerified, CurrentStep(record), checking,
        WorkflowOperationPresentation.UndoneAfterFailure(record), why);
    // Without a step, the phase key is the whole text; with one, the key's text is used as a
    // format string that takes the step label.
    if (step is null) return text(phaseKey);
    var phase = string.Format(System.Globalization.CultureInfo.CurrentCulture, text(phaseKey), StepLabel(step, text));
    // The suffix is added only while the task is running or transferring. For example, an install
    // plan at step "deploy" has FlowPhase 1, so "installerProgressStepOf" is formatted with 2 and
    // 3.
    if ((state == "running" || state == "transferring") && FlowPhase(record) is { } flowPhase)
        phase += " · " + string.Format(System.Globalization.CultureInfo.CurrentCulture, text("installerProgressStepOf"), flowPhase + 1, FlowPhases);
    return phase;
}

public static string CurrentStep(JsonElement record)
{
    var declared = Text(record, "currentStep");
    // A declared currentStep always wins. A non-object record returns the empty string here rather
    // than scanning rows.
    if (declared.Length > 0 || record.ValueKind != JsonValueKind.Object) return declared;
    // Otherwise the focused step of the first row needing attention, running or waiting for
    // activation is used, with rows computed as if connected.
    return Rows(record).FirstOrDefault(row => row.State is "attention" or "running" or "waiting-activation")?.CurrentStep ?? "";
}

public static string StepLabel(string step, Func<string, string> text)
{
    var separator = step.IndexOf(':');
    var label = text(StepKey(step));
    // A step with no colon, or one that starts with a colon, shows only the stage label.
    if (separator <= 0) return label;
    var module = step[..separator];
    // An unknown module id is shown raw. For example, "web:deploy" gives the web module's label,
    // then " · ", then the deploy stage label.
    var definition = MaintenancePresentation.Modules.FirstOrDefault(definition => definition.Id == module);
    return (definition is null ? module : text(definition.LabelKey)) + " · " + label;
}

public static int? FlowPhase(JsonElement record)
{
    // Only plans whose action is "install" map to a flow phase; anything else returns null, so no
    // suffix is shown.
    if (record.ValueKind != JsonValueKind.Object
        || !record.TryGetProperty("plan", out var plan)
        || Text(plan, "action") != "install") return null;
    var current = Text(record, "currentStep");
    // Completion, or any step from integration-verify onwards, counts as the last phase, index 2.
    var completed = Text(record, "state") == "completed"
        || current is "integration-verify" or "commit" or "release";
    // An empty step or an acquisition step is phase 0, and every other step is phase 1. For
    // example, "integration-apply" gives 1.
    return completed ? FlowPhases - 1
        : current.Length == 0 || current is "stage" or "runtime" or "integration-acquire" ? 0
        : 1;
}

public static string StepKey(string step)
{
    // Checked first, so any module's purge step gets the purge label whatever precedes the colon.
    if (step.EndsWith(":purge", StringComparison.Ordinal)) return "installerTaskStagePurge";
    // "web:deploy" yields "deploy", while "stage/images" yields "stage". Unmatched phases fall to
    // the generic working key.
    var phase = step.Contains(':')
        ? step.Split(':')[^1]
        : step.Split('/')[0];
    return phase switch
    {
        "images" => "installerTaskStageImages",
        "deploy" => "installerTaskStageDeploy",
        "integration-acquire" => "installerTaskStagePrepareChanges",
        "release" => "installerTaskStageFinish",
        "backup-retain" => "installerTaskStageBackupCleanup",
        "stage" => "installerWorkflowStageResources",
        "runtime" => "installerWorkflowStageRuntime",
        "backup" => "installerTaskStageBackup",
        "restore" => "installerTaskStageRestore",
        "remove" => "installerTaskStageRemove",
        "storage-resume" => "installerTaskStageStorageResume",
        "restart-dependents" => "installerTaskStageRestartDependents",
        "configure" or "integration-apply" => "installerWorkflowStageConfig",
        "quiesce" => "installerWorkflowStagePause",
        "migrate" => "installerWorkflowStageMigrate",
        "health" or "verify" or "integration-verify" => "installerWorkflowStageVerify",
        "commit" => "installerWorkflowStageRecord",
        _ => "installerProgressWorking"
    };
}

public static bool IsActivelyRunning(string state, bool connected = true)
    => connected && state is "running" or "transferring";

public static bool Stopped(string state)
    => state is "failed" or "cancelled" or "needs-recovery";

public static bool RequestBarVisible(bool commandActive, bool taskPage, string commandTask, string boundTask, bool taskBarRunning)
    => commandActive && !(taskPage && commandTask.Length > 0 && commandTask == boundTask && taskBarRunning);

public static (string Key, string State) StepStatus(string stepState, string operationState, bool connected = true)
{
    // Completion is checked before the connection, so finished steps still read as done while
    // disconnected.
    if (stepState == "completed") return ("installerEditorStageDone", "completed");
    if (!connected) return ("installerHomeUnknown", "unknown");
    if (stepState == "failed") return ("installerTaskAttention", "failed");
    if (stepState == "needs-recovery") return ("installerTaskAttention", "attention");
    // A step marked running takes its wording from the operation's state. Unmatched cases fall
    // through to waiting.
    if (stepState == "running")
    {
        if (IsActivelyRunning(operationState)) return ("installerWorkflowTaskExecuting", "running");
        if (operationState == "failed") return ("installerTaskAttention", "failed");
        if (operationState == "needs-recovery") return ("installerTaskAttention", "attention");
        if (operationState == "needs-activation") return ("installerTaskWaitingActivation", "waiting-activation");
        if (operationState == "waiting-for-reconnect" || operationState == "submission-unknown")
            return ("installerHomeUnknown", "unknown");
    }

    return ("installerEditorStageWaiting", "unknown");
}

public static IReadOnlyList<TaskProgressRow> Rows(JsonElement record, bool connected = true)
{
    if (record.ValueKind != JsonValueKind.Object) return Array.Empty<TaskProgressRow>();
    var groups = new Dictionary<string, List<(string Id, string State)>>(StringComparer.Ordinal);
    var order = new List<string>();
    // Keeps the first-seen module order and ignores duplicates.
    void declare(string module)
    {
        if (groups.TryAdd(module, new())) order.Add(module);
    }

    // Plan modules are declared first, so a module with no steps yet still gets a pending row.
    if (record.TryGetProperty("plan", out var plan) && plan.ValueKind == JsonValueKind.Object
        && plan.TryGetProperty("modules", out var modules) && modules.ValueKind == JsonValueKind.Array)
    {
        foreach (var module in modules.EnumerateArray())
            if (module.ValueKind == JsonValueKind.String && module.GetString() is { Length: > 0 } id) declare(id);
    }

    if (record.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
    {
        foreach (var entry in steps.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            var step = Text(entry, "id");
            if (step.Length == 0) continue;
            var separator = step.IndexOf(':');
            // Steps without a module prefix are grouped under the empty module id.
            var module = separator > 0 ? step[..separator] : "";
            declare(module);
            groups[module].Add((step, Text(entry, "state")));
        }
    }

    var state = Text(record, "state");
    var current = Text(record, "currentStep");
    return order
        .OrderBy(MaintenancePresentation.ModuleRank)
        .Select(module =>
        {
            var steps = groups[module];
            if (steps.Count == 0) return new TaskProgressRow(module, connected ? "pending" : "unknown", "");
            var allCompleted = steps.All(step => step.State == "completed");
            // The step shown is the current step, else the first failed, needs-recovery or running
            // step, else the first incomplete step, else the last step.
            var step = steps.FirstOrDefault(step => step.Id == current);
            if (step.Id is null) step = steps.FirstOrDefault(step => step.State is "failed" or "needs-recovery" or "running");
            if (step.Id is null) step = steps.FirstOrDefault(step => step.State != "completed");
            if (step.Id is null) step = steps[^1];
            var rowState = allCompleted ? "completed" : connected ? "pending" : "unknown";
            if (!allCompleted && connected)
            {
                var focused = steps.Any(step => step.State is "running" or "failed" or "needs-recovery" || step.Id == current);
                var failedHere = steps.Any(step => step.State is "failed" or "needs-recovery");
                // A failure inside the module always means attention. A task-level failure or
                // activation wait marks only the focused module.
                if (failedHere || (focused && state is "failed" or "needs-recovery"))
                    rowState = "attention";
                else if (focused && state == "needs-activation")
                    rowState = "waiting-activation";
                else if (IsActivelyRunning(state) && steps.Any(step => step.State == "running"))
                    rowState = "running";
                else if (state is "waiting-for-reconnect" or "submission-unknown")
                    rowState = "unknown";
            }

            return new TaskProgressRow(module, rowState, step.Id ?? "");
        })
        .ToArray();
}

/// <summary>
/// Missing keys, non-objects and non-string values all read as the empty string.
/// </summary>
private static string Text(JsonElement value, string key)
    => value.ValueKind == JsonValueKind.Object
        && value.TryGetProperty(key, out var property)
        && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? ""
            : "";

}

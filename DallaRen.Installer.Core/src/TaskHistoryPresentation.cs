namespace DallaRen.Installer;

/// <summary>
/// The recent-tasks list speaks the same action and task-state words as the editor and the task
/// page, so a task reads alike wherever it appears.
/// </summary>
public static class TaskHistoryPresentation
{
    /// <summary>The same action words the module rows use.</summary>
    public static string ActionKey(string action) => action switch
    {
        "install" => "installerEditorAdd",
        "remove" => "installerEditorRemove",
        "upgrade" => "installerUpgrade",
        "repair" => "installerRepair",
        "restore" => "installerRestore",
        "rollback" => "installerRollback",
        _ => "installerWorkflowTask",
    };

    /// <summary>
    /// One line per recorded task, e.g. "Upgrade · Paused · 2024-03-01 14:05 +01:00". A recorded
    /// state is the task's own word; its readback is not this list's concern.
    /// </summary>
    public static object Row(string action, string state, string createdAt,
        Func<string, string> text, Func<string, string> date) =>
        $"{text(ActionKey(action))} · {text(TaskStateWording.Phase(state, true, true, "").Key)} · {date(createdAt)}";
}

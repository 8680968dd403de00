namespace DallaRen.Installer;

/// <summary>One module's line in a task's progress: its state and the step it is on.</summary>
public sealed record TaskProgressRow(string ModuleId, string State, string CurrentStep);

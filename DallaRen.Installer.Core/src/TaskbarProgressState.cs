namespace DallaRen.Installer;

/// <summary>One taskbar indication: its mode and, for Normal, how far the operation is.</summary>
public readonly record struct TaskbarProgressState(TaskbarProgressMode Mode, int Percent = 0);

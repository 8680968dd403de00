namespace DallaRen.Installer;

/// <summary>Which part of the program a lifecycle event belongs to.</summary>
public enum DiagnosticLifecyclePhase
{
    MaintenanceWindow,
}

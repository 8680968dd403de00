namespace DallaRen.Installer;

/// <summary>
/// A window lifecycle moment, with the page it happened on (Stage) and the installer phase it
/// left behind (Exit), so a closed window can be told apart from a crash.
/// </summary>
public sealed record LifecycleEvent(
    DiagnosticEventKind Event, DiagnosticLifecyclePhase Phase, DiagnosticWord Stage, DiagnosticWord Exit) : DiagnosticEvent
{
    public override string Kind => "app.lifecycle";
}

namespace DallaRen.Installer;

/// <summary>The window lifecycle moments the journal records.</summary>
public enum DiagnosticEventKind
{
    WindowClosed,
}

namespace DallaRen.Installer;

/// <summary>
/// The shape of a page body: a 760px column, a 1440px list, or a list with a detail pane.
/// </summary>
public enum BodyKind
{
    Column,
    List,
    Split,
}

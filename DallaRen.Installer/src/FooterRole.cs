namespace DallaRen.Installer;

/// <summary>
/// A footer command's role. The values are the footer's left-to-right order (FramePolicy.FooterOrder
/// sorts by them): leave, secondary, Danger, Primary. Close belongs to no page footer.
/// </summary>
public enum FooterRole
{
    Leave,
    Secondary,
    Danger,
    Primary,
    Close,
}

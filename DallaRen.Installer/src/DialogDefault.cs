namespace DallaRen.Installer;

/// <summary>
/// The button Enter means in a dialog, with ContentDialogButton's values, so policy code needs no WinUI.
/// </summary>
public enum DialogDefault
{
    None,
    Primary,
    Secondary,
    Close,
}

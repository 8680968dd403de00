namespace DallaRen.Installer;

/// <summary>
/// One footer button of a native setup page, kept as plain data so the view state can choose
/// the buttons (and the layout key can compare them) without WinUI.
/// </summary>
public sealed record NativeViewAction(
    string LabelKey, NativeViewCommand Command, bool Primary = false, bool Danger = false, bool Enabled = true);

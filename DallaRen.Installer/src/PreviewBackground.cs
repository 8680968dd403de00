using Microsoft.UI.Xaml;

namespace DallaRen.Installer;

/// <summary>
/// A background preview captures and closes on its own, so its window stays out of the operator's
/// way: out of the taskbar and Alt+Tab, and placed beyond the visible desktop.
/// </summary>
internal static class PreviewBackground
{
    public static void Prepare(Window window) => window.AppWindow.IsShownInSwitchers = false;

    public static void Place(Window window) => window.AppWindow.Move(new(-32000, -32000));
}

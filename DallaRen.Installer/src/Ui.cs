using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace DallaRen.Installer;

/// <summary>Geometry the layout audits share, measured in the window's content coordinates.</summary>
internal static class Ui
{
    /// <summary>
    /// The element's rendered box relative to the window content, so edges of elements in
    /// different panels can be compared directly.
    /// </summary>
    public static Rect Frame(FrameworkElement element) =>
        element.TransformToVisual(null).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

    /// <summary>The element's top-left corner in the window content, the line the shell edges are drawn on.</summary>
    public static Point AbsolutePosition(this UIElement element) => element.TransformToVisual(null).TransformPoint(new Point(0, 0));
}

using System.Text.Json;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

/// <summary>
/// Proof that the drawn title bar still behaves as a caption: the header clears the system
/// insets, the band under the top row drags the window and the utility buttons stay clickable.
/// The outcome is always written beside the audit path, and a failure is rethrown.
/// </summary>
static class PreviewCaptionAudit
{
    public static async Task Run(InstallerWindow window, Grid root, Grid header, StackPanel utilities, PreviewContext? preview)
    {
        var path = preview?.AuditPath ?? throw new InvalidOperationException("The caption audit requires an isolated preview");
        var checks = new List<string>();
        try
        {
            // The regions follow layout, so they are read only after the page has settled.
            root.UpdateLayout();
            await Task.Delay(150);
            root.UpdateLayout();
            var scale = root.XamlRoot.RasterizationScale;
            var bar = window.AppWindow.TitleBar;
            Assert(Math.Abs(header.Margin.Left - bar.LeftInset / scale) < 0.5 && Math.Abs(header.Margin.Right - bar.RightInset / scale) < 0.5,
                "the header clears the system caption insets", checks);
            var source = InputNonClientPointerSource.GetForWindowId(window.AppWindow.Id);
            var caption = source.GetRegionRects(NonClientRegionKind.Caption);
            var passthrough = source.GetRegionRects(NonClientRegionKind.Passthrough);
            // Region rectangles are physical pixels, so the DIP bounds are scaled, with a pixel of slack.
            Assert(caption.Any(rect => rect.Y == (int)Math.Ceiling(32 * scale) && rect.Width >= window.AppWindow.ClientSize.Width && rect.Height > 0),
                "the full-width band under the top row drags the window", checks);
            var bounds = utilities.TransformToVisual(root).TransformBounds(new(0, 0, utilities.ActualWidth, utilities.ActualHeight));
            double left = Math.Floor(bounds.X * scale), right = Math.Floor(bounds.Right * scale);
            Assert(passthrough.Any(rect => rect.X <= left + 1 && rect.X + rect.Width >= right - 1),
                "the utility buttons lie inside the passthrough region", checks);
            Assert(caption.All(rect => rect.X + rect.Width <= left + 1 || rect.X >= right - 1 || rect.Y >= Math.Floor(bounds.Bottom * scale) - 1),
                "no drag region covers the utility buttons", checks);
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = true, checks }));
        }
        catch (Exception error)
        {
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = false, error = error.ToString(), checks }));
            throw;
        }
    }

    static void Assert(bool passed, string description, List<string> checks)
    {
        // Throwing keeps the list to the checks that passed, in order.
        if (!passed) throw new InvalidOperationException(description);
        checks.Add(description);
    }
}

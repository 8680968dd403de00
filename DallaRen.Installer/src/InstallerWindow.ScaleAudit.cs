/*
 * Checks the laid-out window against its design tokens: text sizes, corner radii and brush
 * colours, and whether text gets clipped when it is enlarged. PageCode walks the live visual tree
 * and yields only visible, sized elements from the authored markup. AuditOffToken checks each of
 * those elements against the token tables and reports each distinct mismatch once through the
 * caller's callback. AuditTextScale enlarges every scalable TextBlock, runs layout again, reports
 * clipped text and then puts the font sizes back. Both audits read ActualWidth and ActualHeight,
 * so they only give meaningful results after layout has run.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using WinRT;


namespace DallaRen.Installer;


sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Pairs each brush property the audit checks with the label used in reports. The first type
    /// test that matches wins, and an element of any other type gets an empty sequence, so its
    /// brushes are never checked.
    /// </summary>
    private static IEnumerable<(string Key, DependencyProperty Prop)> BrushRoles(FrameworkElement element) =>
        element is TextBlock ? new[] { ("foreground", TextBlock.ForegroundProperty) } :
        element is Border ? new[] { ("background", Border.BackgroundProperty), ("border", Border.BorderBrushProperty) } :
        element is Control ? new[] { ("foreground", Control.ForegroundProperty), ("background", Control.BackgroundProperty), ("border", Control.BorderBrushProperty) } :
        element is Shape ? new[] { ("stroke", Shape.StrokeProperty), ("fill", Shape.FillProperty) } :
        element is Panel ? new[] { ("background", Panel.BackgroundProperty) } :
        element is IconElement ? new[] { ("foreground", IconElement.ForegroundProperty) } :
        Array.Empty<(string Key, DependencyProperty Prop)>();


    /// <summary>
    /// Returns true only if an IconElement is found above the node before any Control; reaching the
    /// root also returns false.
    /// </summary>
    private static bool InIcon(DependencyObject node)
    {
        // Text inside a glyph belongs to the icon; the search stops at the
        // nearest control.
        for (var up = VisualTreeHelper.GetParent(node); up != null; up = VisualTreeHelper.GetParent(up))
        {
            if (up is IconElement) return true;
            if (up is Control) return false;
        }
        return false;
    }
    /// <summary>
    /// Returns the number of distinct findings, which equals the number of reports sent, because
    /// Off reports only when the seen set grows.
    /// </summary>
    internal static int AuditOffToken(FrameworkElement scope, Action<string, string, object> report)
    {


        // A radius passes if it is 0, 4 or 8, or if it makes a pill or circle. For example, on a
        // 40×24 element the pill threshold is 24/2 − 0.5 = 11.5, so 12 passes and 6 is reported.
        bool RadiusOk(FrameworkElement element, double value) =>
            value == 0 || value == 4 || value == 8 || value >= Math.Min(element.ActualWidth, element.ActualHeight) / 2 - 0.5;
        var tokens = LabColours(scope);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The key combines kind, detail and element type, so the same wrong value on many elements
        // of one type is reported only once.
        void Off(FrameworkElement element, string kind, string detail)
        {
            if (seen.Add(kind + "|" + detail + "|" + element.GetType().Name))
                report("LAYOUT_OFF_TOKEN", kind + ": " + detail, new { Type = element.GetType().Name, element.Name, element.IsLoaded });
        }


        foreach (var element in PageCode(scope))
        {
            // Empty text and glyph text are skipped. The quoted text is cut to 24 characters to
            // keep the detail short.
            if (element is TextBlock text && !string.IsNullOrEmpty(text.Text) && !InIcon(text) && Array.IndexOf(TypeRamp, text.FontSize) < 0)
                Off(element, "font size", $"{text.FontSize:0.#} on '{(text.Text.Length > 24 ? text.Text[..24] : text.Text)}'");
            // Only these four types expose CornerRadius here; any other element gets null and
            // skips the radius check.
            var radius = element is Border border ? border.CornerRadius :
                element is Control control ? control.CornerRadius :
                element is Grid grid ? grid.CornerRadius :
                element is StackPanel panel ? panel.CornerRadius :
                (CornerRadius?)null;
            if (radius is { } corners &&
                (!RadiusOk(element, corners.TopLeft) || !RadiusOk(element, corners.TopRight) || !RadiusOk(element, corners.BottomRight) || !RadiusOk(element, corners.BottomLeft)))
                Off(element, "corner radius", $"{corners.TopLeft:0.#},{corners.TopRight:0.#},{corners.BottomRight:0.#},{corners.BottomLeft:0.#}");


            // Only what the markup named matters: a brush the template supplies to
            // its own part is the control's business, not ours.
            foreach (var (key, prop) in BrushRoles(element))
            {
                // Inherited and styled values are ignored because ReadLocalValue returns only a
                // value set on the element itself. Fully transparent colours and colours in the
                // token set both pass.
                if (element.ReadLocalValue(prop) is not SolidColorBrush brush || brush.Color.A == 0 || tokens.Contains(brush.Color)) continue;
                Off(element, "brush", $"{key} #{brush.Color.A:X2}{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}");
            }
        }


        // A return of zero means nothing off-token was found.
        return seen.Count;
    }
    private static IEnumerable<FrameworkElement> PageCode(DependencyObject scope)
    {
        // Walk only what is on screen: a collapsed element, a scroll bar or a
        // progress indicator is skipped together with everything inside it.
        var pending = new Stack<(DependencyObject node, bool inTemplate)>();
        pending.Push((scope, false));
        // Children are pushed in index order, so the last child of a node is popped and yielded
        // first.
        while (pending.TryPop(out var entry))
        {
            var (current, inTemplate) = entry;
            if (current is UIElement shown && (shown.Visibility != Visibility.Visible || current is ScrollBar or ProgressBar or ProgressRing))
                continue;
            // Authored controls describe the install; what a style instantiated
            // is the template, not the product, so nothing inside a template is
            // yielded.
            if (!inTemplate && current is FrameworkElement measurable && measurable.ActualWidth > 0 && measurable.ActualHeight > 0)
                yield return measurable;
            // An editable control owns the text its template draws.
            if (current is TextBox or PasswordBox or NumberBox) continue;
            // What a content presenter shows is authored content again, so its
            // children are not counted as part of the template.
            var childInTemplate = current is not ContentPresenter && (inTemplate || current is Control);
            // For example, a Button's template parts are marked in-template, but its
            // ContentPresenter clears the mark, so a TextBlock the markup placed as the Button's
            // content is yielded again.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                pending.Push((VisualTreeHelper.GetChild(current, i), childInTemplate));
        }
    }
    /// <summary>
    /// Returns the number of TextBlock checks made across both scales, so one block counts once per
    /// scale.
    /// </summary>
    private int AuditTextScale(FrameworkElement scope, Action<string, string, object> report, Action<double>? measured = null)
    {
        int examined = 0;
        foreach (var scale in new double[] { 1.5, 2.0 })
        {
            // The preview may ask for the default text scale only.
            if (PreviewContext.OnlyDefaultTextScale) break;
            // The list is rebuilt for each scale, after the previous scale's sizes have been
            // restored.
            var visible = PageCode(scope).OfType<TextBlock>().Where(part => part.Text.Length > 0 && part.IsTextScaleFactorEnabled).ToList();
            // Keeps both the effective size and whether a local value existed, so the finally
            // block can undo exactly what was changed.
            var restore = visible.Select(part => (size: part.FontSize, own: part.ReadLocalValue(TextBlock.FontSizeProperty))).ToList();
            try
            {
                // The enlarged size is based on the saved size, not the current one. For example,
                // 14 becomes 21 at 1.5 and 28 at 2.0, never 14 × 1.5 × 2.0.
                for (var i = 0; i < visible.Count; i++) visible[i].FontSize = restore[i].size * scale;
                measured?.Invoke(scale);
                root.UpdateLayout();
                foreach (var part in visible)
                {
                    examined++;
                    // Single-line text with trimming is allowed to be cut short, so it is counted
                    // but never reported.
                    if (part.TextWrapping == TextWrapping.NoWrap && part.TextTrimming != TextTrimming.None) continue;
                    // The extra pixel absorbs rounding in layout, so text exactly as wide as its
                    // slot is not reported.
                    if (ClippedVertically(part, scope) || (part.TextWrapping == TextWrapping.NoWrap && part.ActualWidth > SlotWidth(part) + 1))
                        report("TEXT_CLIPPED", $"{part.Text} at {scale}x",
                            new
                            {
                                actualHeight = part.ActualHeight,
                                actualWidth = part.ActualWidth,
                                slotHeight = SlotHeight(part),
                                slotWidth = SlotWidth(part),
                                parent = (VisualTreeHelper.GetParent(part) as FrameworkElement)?.GetType().Name,
                                clip = ClippingElement(part, scope)?.GetType().Name,
                            });
                }
            }
            finally
            {
                // A size that came from a style or inheritance is cleared rather than written
                // back, so it does not become a fixed local value.
                for (var i = 0; i < visible.Count; i++)
                    if (restore[i].own == DependencyProperty.UnsetValue) visible[i].ClearValue(TextBlock.FontSizeProperty);
                    else visible[i].FontSize = restore[i].size;
                // Back to the scale the window is at, so that what the scale-1.0
                // snapshot sees next is the app and not the layout this method left.
                measured?.Invoke(1.0);
                root.UpdateLayout();
            }
        }
        // For example, ten scalable blocks give 20. If the preview allows only the default scale,
        // the loop breaks at once and the result is 0.
        return examined;
    }
    /// <summary>
    /// Any brush that is not a SolidColorBrush gives (0, 0, 0).
    /// </summary>
    private static (byte R, byte G, byte B) Rgb(Brush brush) =>
        brush is SolidColorBrush { Color: var c } ? (c.R, c.G, c.B) : ((byte)0, (byte)0, (byte)0);
    /// <summary>
    /// Any brush that is not a SolidColorBrush gives the default Color value.
    /// </summary>
    private static Windows.UI.Color ColourOf(Brush brush) => brush is SolidColorBrush { Color: var c } ? c : default;
}

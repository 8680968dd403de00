/*
 * Writes a JSON snapshot of the preview window's rendered visual tree to the preview's audit path.
 * It does nothing when no path is set, the window content is not a FrameworkElement, or that
 * element has no XamlRoot yet. A recursive depth-first walk records each visible element of
 * nonzero size in visual-tree order, with its accessible name, focusability and bounds relative to
 * the root, and flags naming and overflow problems as it goes. Those issues are merged with issues
 * already held by the preview context, then serialized together with display settings, coordinator
 * counters and findings from other audits.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace DallaRen.Installer;

internal static class PreviewLayoutAudit
{
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);

    public static void Write(Window window, PreviewContext preview)
    {
        if (preview.AuditPath is null || window.Content is not FrameworkElement root ||
            root.XamlRoot is null) return;
        var nodes = new List<object>();
        var issues = new List<object>();
        var focused = FocusManager.GetFocusedElement(root.XamlRoot);
        var order = 0;
        // ancestorVisible carries a Collapsed state down the tree, so one collapsed element hides
        // its whole subtree. Children are still walked, but none of them are recorded.
        void Walk(DependencyObject current, bool ancestorVisible)
        {
            var visible = ancestorVisible &&
                          current is not UIElement { Visibility: Visibility.Collapsed };
            // Elements that have not been laid out, with zero width or height, are skipped, and
            // they do not consume an order number.
            if (current is FrameworkElement element && visible &&
                element.ActualWidth > 0 && element.ActualHeight > 0)
            {
                // An existing automation peer is reused, otherwise one is created; if neither
                // yields a name, the AutomationProperties name is used instead.
                var peer = FrameworkElementAutomationPeer.FromElement(element) ??
                    FrameworkElementAutomationPeer.CreatePeerForElement(element);
                var name = peer?.GetName() ?? AutomationProperties.GetName(element);
                Windows.Foundation.Rect bounds;
                try
                {
                    // If the transform throws ArgumentException, the element's own size at the
                    // origin is used, so its recorded x and y are 0.
                    bounds = element.TransformToVisual(root)
                        .TransformBounds(new(0, 0, element.ActualWidth, element.ActualHeight));
                }
                catch (ArgumentException)
                {
                    bounds = new(0, 0, element.ActualWidth, element.ActualHeight);
                }
                // Only enabled controls with IsTabStop set count as focusable.
                var tab = element is Control { IsTabStop: true, IsEnabled: true };
                var interactive = element is Button or CheckBox or RadioButton or
                    ComboBox or TextBox or PasswordBox or NumberBox;
                // The else-if gives each unnamed tab stop exactly one issue: the specific code for
                // common input controls, the generic one for any other focusable control.
                if (interactive && tab && string.IsNullOrWhiteSpace(name))
                    issues.Add(new { code = "ACCESSIBLE_NAME_MISSING",
                        element = element.GetType().Name, elementName = element.Name });
                else if (tab && string.IsNullOrWhiteSpace(name))
                    issues.Add(new { code = "UNNAMED_TAB_STOP",
                        element = element.GetType().Name, elementName = element.Name });
                // Only buttons whose Content is a plain string are compared. Unnamed buttons are
                // skipped here because the checks above already report them.
                if (element is ButtonBase { Content: string label } &&
                    !string.IsNullOrWhiteSpace(name) && !PartsPolicy.NameCoversLabel(name, label))
                    issues.Add(new { code = "ACCESSIBLE_NAME_LABEL_MISMATCH",
                        element = element.GetType().Name, elementName = element.Name,
                        accessibleName = name, visibleLabel = label });
                // The check allows one pixel of slack. With a root width of 800, a right edge at
                // 800.6 passes and one at 801.5 is flagged.
                if (interactive && bounds.X + bounds.Width > root.ActualWidth + 1)
                    issues.Add(new { code = "HORIZONTAL_VIEWPORT_OVERFLOW",
                        element = element.GetType().Name, elementName = element.Name });
                // order counts recorded elements only, so it reflects visual-tree order rather
                // than TabIndex. Non-Control elements report a tabIndex of -1.
                nodes.Add(new { order = order++,
                    element = element.GetType().Name, elementName = element.Name,
                    accessibleName = name,
                    automationId = AutomationProperties.GetAutomationId(element),
                    controlType = peer?.GetAutomationControlType().ToString(),
                    focusable = tab,
                    tabIndex = element is Control control ? control.TabIndex : - 1,
                    focused = ReferenceEquals(element, focused),
                    x = Math.Round(bounds.X, 2), y = Math.Round(bounds.Y, 2),
                    width = Math.Round(bounds.Width, 2), height = Math.Round(bounds.Height, 2)});
            }
            for (var index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(current); index++)
                Walk(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(current, index), visible);
        }
        Walk(root, true);
        // Issues held by the context are appended after the ones found by the walk.
        issues.AddRange(preview.AuditIssues);
        var value = new
        {
            schemaVersion = 1,
            scenario = preview.Scenario,
            page = preview.Page,
            capturedAtUtc = DateTimeOffset.UtcNow,
            layoutObserved = true,
            dpi = GetDpiForWindow(WindowNative.GetWindowHandle(window)),
            rasterizationScale = root.XamlRoot.RasterizationScale,
            textScale = new UISettings().TextScaleFactor,
            highContrast = new AccessibilitySettings().HighContrast,
            theme = root.ActualTheme.ToString(),
            viewport = new { width = root.ActualWidth, height = root.ActualHeight },
            promptCalls = preview.Coordinator.Calls,
            applyCount = preview.Coordinator.ApplyCount,
            tabOrder = nodes,
            issues,
            layoutFindings = preview.LayoutFindings,
            runtimeFindings = RuntimeAudit.Findings
        };
        // A relative path resolves against the current working directory, and the parent directory
        // is created first so the write cannot fail on a missing folder.
        var output = Path.GetFullPath(preview.AuditPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The value is serialized to a JsonObject so the renders entry can be added only when
        // render counting is on. Any existing file is overwritten.
        var json = JsonSerializer.SerializeToNode(value)!.AsObject();
        if (RenderMeter.CountRenders)
            json["renders"] = JsonSerializer.SerializeToNode(RenderMeter.Snapshot());
        File.WriteAllText(output, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}

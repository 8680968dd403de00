/*
 * These members run self-checks on the installer window's visual state. AuditThemeFollow mounts
 * small probe elements, flips the root theme to the opposite and back, and counts probe colour
 * reports per step, recording a stale-theme issue for any step that got none. AuditDockedFeedback
 * forces the development tier, sizes the window to 800x520 DIPs, opens the request strip and
 * feedback, and records notice and body-height findings before restoring everything in a finally
 * block. SlotHeight, ClippingElement and ClipCheckFires detect vertical clipping by comparing
 * actual heights with layout slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Returns how many probes were judged on mount, which is four, or zero when high contrast
    /// skips the audit; theme-change notifications feed the per-step tallies but never add to the
    /// returned count.
    /// </summary>
    private async Task<int> AuditThemeFollow()
    {
        var checks = 0;
        if (InstallerTheme.SystemHighContrast)
        {
            return checks;
        }

        // Saved so that both the final step and the finally block can put the root back on the
        // theme it started with.
        var original = root.RequestedTheme;
        var surface = new Border { Width = 8, Height = 8, IsHitTestVisible = false };
        InstallerTheme.BindBrush(surface, Border.BackgroundProperty, "LabSurfaceBrush");

        var action = new Button { Width = 8, Height = 8, MinWidth = 0, MinHeight = 0, IsHitTestVisible = false, IsTabStop = false };
        InstallerTheme.Primary(action);

        var tab = InstallerLayout.Tab("", () => { });
        tab.Width = 8;
        tab.Height = 8;
        tab.IsHitTestVisible = false;
        tab.IsTabStop = false;
        InstallerLayout.SelectTab(tab, true);

        // Each probe pairs an element with a getter for its current brush colour and the resource
        // key that colour should follow; the getters cast to SolidColorBrush, so another brush
        // type would throw.
        var probes = new List<(string Name, FrameworkElement Element, Func<Windows.UI.Color> Have, string Key)>
        {
            ("surface", surface,
                () => ((SolidColorBrush)surface.Background).Color, "LabSurfaceBrush"),
            ("primary background", action,
                () => ((SolidColorBrush)action.Background).Color, "LabAccentBrush"),
            ("tab text", tab, () => ((SolidColorBrush)tab.Foreground).Color, "LabAccentBrush"),
            ("tab underline", tab, () => ((SolidColorBrush)tab.BorderBrush).Color, "LabAccentBrush"),
        };
        // Captured by the handlers and by JudgeProbe, so reassigning it before each theme change
        // labels which step a later notification belongs to.
        var when = "mounted";
        var judged = new Dictionary<string, int>();
        foreach (var (name, element, have, key) in probes)
        {
            // Each notification adds one to the current step's tally and records the probe's
            // colour at that moment.
            element.ActualThemeChanged += (_, _) =>
            {
                judged[when] = judged.GetValueOrDefault(when) + 1;
                preview.RecordAuditTheme(when, name, key, have(), 1);
            };
        }
        var host = new Grid { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        host.Children.Add(surface);
        host.Children.Add(action);
        host.Children.Add(tab);
        try
        {
            root.Children.Add(host);
            root.UpdateLayout();
            foreach (var (name, element, have, key) in probes)
            {
                JudgeProbe(name, element, have, key);
            }
            // Picks the opposite of what is showing: Dark becomes Light, anything else becomes
            // Dark.
            var next = root.ActualTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
            when = "after the theme button";
            root.RequestedTheme = next;
            root.UpdateLayout();
            await SettleAsync();
            when = "after the theme button again";
            root.RequestedTheme = original;
            root.UpdateLayout();
            await SettleAsync();
        }
        finally
        {
            // Runs even if settling throws, so the window never stays on the flipped theme or
            // keeps the probe host.
            root.RequestedTheme = original;
            root.Children.Remove(host);
            root.UpdateLayout();
        }
        // A step whose tally is still zero had no probe report in it.
        foreach (var step in new[] { "mounted", "after the theme button", "after the theme button again" })
        {
            if (judged.GetValueOrDefault(step) == 0)
            {
                preview.RecordAuditIssue(new
                {
                    code = "THEME_STALE",
                    owner = "probe",
                    where = step,
                    detail = "no probe was told about the theme in this step, so nothing was judged",
                });
            }
        }
        return checks;

        // Adds ApplyAuditTheme's result to the current step's tally, while the returned count
        // rises by one per call whatever that result is.
        void JudgeProbe(string name, FrameworkElement element, Func<Windows.UI.Color> have, string key)
        {
            judged[when] = judged.GetValueOrDefault(when) + preview.ApplyAuditTheme(when, name, key, have());
            checks++;
        }

        Task SettleAsync() => InstallerTheme.SettleAtLimitAsync(root, 2000);
    }

    /// <summary>
    /// Gives the first mounted Grid whose Tag is an InstallerLayout with a nonzero width, or null
    /// when none qualifies.
    /// </summary>
    private InstallerLayout? MountedFrame() => Mounted<Grid>(root).Select(grid => grid.Tag as InstallerLayout).FirstOrDefault(frame => frame is not null && frame.View.ActualWidth > 0);

    /// <summary>
    /// Counts one check for the tier notice, whatever MeasureFrame returns, and one more when a
    /// frame is found; on a found frame it also appends a scenario summary to the visited list.
    /// </summary>
    private async Task<int> AuditDockedFeedback(List<object> visited)
    {
        var checks = 0;
        var previousTier = InstallerLayout.Tier;
        var original = AppWindow.Size;
        // Ratio to the 96 DPI baseline; AppWindow sizes are in physical pixels, so at 144 DPI the
        // scale is 1.5 and the resize below asks for 1200x780, which is 800x520 DIPs.
        var scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
        try
        {
            InstallerLayout.PublishTier(ReleaseTier.Development, Text);
            // Built after the tier is published, so its notice should already carry text.
            var fresh = new InstallerLayout();
            checks++;
            if (string.IsNullOrEmpty(fresh.TierNotice.Text))
            {
                preview.RecordLayoutFinding(new
                {
                    code = "TIER_NOTICE_MISSING",
                    scenario = "new layout",
                    detail = "a layout built under the development tier shows no notice",
                    language = preview.Language,
                    theme = preview.Theme,
                });
            }
            AppWindow.Resize(new SizeInt32((int)(800 * scale), (int)(520 * scale)));
            await OpenPreviewPage("resources");
            workspace.PreviewRequestStrip(true);
            // The hint repeated three times gives the feedback a long message to lay out in the
            // small window.
            workspace.PreviewFeedbackOpen(
                Text("installerCoordinatorWorking"),
                string.Join(" ", Enumerable.Repeat(Text("installerWorkflowRetryHint"), 3)));
            root.UpdateLayout();
            // Layout is updated both before and after the pause so measurements see the settled
            // state.
            await Task.Delay(500);
            root.UpdateLayout();
            // Snapshot so the visited entry reports only findings added by this scenario.
            var findingsBefore = ((IReadOnlyList<object>)preview.LayoutFindings).Count;
            checks += MeasureFrame("resources@800x520");
            var frame = MountedFrame();
            if (frame is not null)
            {
                checks++;
                // A body under 159 DIPs is written both as a layout finding and as an audit issue
                // with the same detail.
                if (frame.Body.ActualHeight < 159)
                {
                    var detail = $"body {frame.Body.ActualHeight:0.#} DIP of 160";
                    preview.RecordLayoutFinding(new
                    {
                        code = "BODY_TOO_SHORT",
                        scenario = "resources@800x520",
                        detail,
                        language = preview.Language,
                        theme = preview.Theme,
                    });
                    preview.RecordAuditIssue(new
                    {
                        code = "BODY_TOO_SHORT",
                        owner = "InstallerLayout",
                        where = "resources@800x520",
                        detail,
                    });
                }
                visited.Add(new
                {
                    scenario = "resources@800x520",
                    findings = ((IReadOnlyList<object>)preview.LayoutFindings).Count - findingsBefore,
                    feedbackPlacement = frame.FeedbackPlacement.ToString(),
                    noticesShareLine = frame.NoticesShareLine,
                    bodyHeight = Math.Round(frame.Body.ActualHeight, 1),
                    window = new { width = root.ActualWidth, height = root.ActualHeight },
                });
            }
        }
        finally
        {
            // Undoes the setup: closes feedback and strip, restores the previous tier and the
            // saved window size.
            workspace.PreviewFeedbackClose();
            workspace.PreviewRequestStrip(false);
            InstallerLayout.PublishTier(previousTier, Text);
            AppWindow.Resize(original);
            root.UpdateLayout();
        }
        return checks;
    }

    /// <summary>
    /// A slot height that is zero or NaN yields infinity, so an unlaid element never counts as
    /// clipped.
    /// </summary>
    private static double SlotHeight(FrameworkElement element)
    {
        var slot = LayoutInformation.GetLayoutSlot(element);
        if (!(slot.Height > 0))
        {
            return double.PositiveInfinity;
        }
        return slot.Height - element.Margin.Top - element.Margin.Bottom;
    }

    private static bool ClippedVertically(FrameworkElement part, FrameworkElement boundary) =>
        ClippingElement(part, boundary) is not null;

    /// <summary>
    /// Walks from part up through visual parents to boundary inclusive, returning the first element
    /// taller than its margin-adjusted slot by more than 1 DIP; reaching boundary, or a parent that
    /// is not a FrameworkElement, ends the walk with null.
    /// </summary>
    private static FrameworkElement? ClippingElement(FrameworkElement part, FrameworkElement boundary)
    {
        var current = part;
        while (true)
        {
            if (current.ActualHeight > SlotHeight(current) + 1)
            {
                return current;
            }
            if (ReferenceEquals(current, boundary) || VisualTreeHelper.GetParent(current) is not FrameworkElement parent)
            {
                return null;
            }
            current = parent;
        }
    }

    /// <summary>
    /// Self-test of the clip detector: a 40-size "88" inside a fixed 20x20 border overflows, so a
    /// working check returns true; the border is invisible, ignores input, sits in row 2 and is
    /// removed in the finally block.
    /// </summary>
    private static bool ClipCheckFires(InstallerLayout layout)
    {
        var text = new TextBlock { Text = "88", FontSize = 40, TextWrapping = TextWrapping.NoWrap };
        var box = new Border
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Opacity = 0,
            Child = text,
        };
        Grid.SetRow(box, 2);
        layout.View.Children.Add(box);
        try
        {
            layout.View.UpdateLayout();
            return ClippedVertically(text, box);
        }
        finally
        {
            layout.View.Children.Remove(box);
            layout.View.UpdateLayout();
        }
    }
}

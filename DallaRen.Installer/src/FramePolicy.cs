namespace DallaRen.Installer;

// Pure layout arithmetic for the installer's window and pages, so it verifies wherever this
// project builds.
internal static class FramePolicy
{
    // The caption columns between the insets, clamped to the window, or the empty one.
    public static (int Start, int Width) CaptionInterval(int width, int leftInset, int rightInset, int start, int end)
    {
        // Example: width 1000, insets 48 and 138, span 0 to 1000 gives from 48, to 862, and the
        // result (48, 814).
        int from = Math.Clamp(leftInset, 0, Math.Max(0, width));
        // The lower bound keeps to at or past from, and a negative right inset counts as 0.
        int to = Math.Clamp(width - Math.Max(0, rightInset), from, Math.Max(from, width));
        int s = Math.Clamp(start, from, to);
        // A span ending before its start, or lying outside the insets, yields width 0.
        return (s, Math.Max(0, Math.Min(end, to) - s));
    }

    // A card's outer width: the viewport minus 40px on each side, never past 760.
    public static double ColumnWidth(double viewport) => Math.Max(0, Math.Min(760, viewport - 80));

    // The wide list region: the viewport minus 40px on each side, never past 1440.
    public static double ListWidth(double viewport) => Math.Max(0, Math.Min(1440, viewport - 80));

    // The shell: the viewport, never past 1520.
    public static double ShellWidth(double viewport) => Math.Max(0, Math.Min(1520, viewport));

    // Where the content's right edge lands: 40px in from the shell's.
    public static double ContentRight(double viewport) => Math.Max(0, ShellWidth(viewport) - 40);

    // The toolbar: the shell minus 40px on each side.
    public static double ToolbarWidth(double viewport) => Math.Max(0, ShellWidth(viewport) - 80);

    // The detail pane narrows in a split under 900px.
    public static double DetailWidth(double splitWidth) => splitWidth < 900 ? 280 : 360;

    // Below 960px the header splits into two lines.
    public static bool CompactHeader(double toolbarWidth) => toolbarWidth < 960;

    /// <summary>
    /// Example: toolbar 800 gives leading 360 and metadata 208. Under about 444 and 462 the floors
    /// of 200 and 120 win.
    /// </summary>
    public static double LeadingMaxWidth(double toolbarWidth) => Math.Max(200, toolbarWidth * 0.45);
    public static double MetadataMaxWidth(double toolbarWidth) => Math.Max(120, toolbarWidth * 0.26);

    // The footer's command width: the footer minus 40px padding on each side, the gap and 160px,
    // never under 240.
    public static double FooterCommandMaxWidth(double footerWidth, double gap) => Math.Max(240, footerWidth - 80 - gap - 160);

    // Command order by role, stable, so equal roles keep the page's own left-to-right order.
    public static IReadOnlyList<int> FooterOrder(IReadOnlyList<FooterRole> roles) =>
        Enumerable.Range(0, roles.Count).OrderBy(index => (int)roles[index]).ThenBy(index => index).ToArray();

    /// <summary>
    /// Hidden buttons are ignored, so an empty or all-hidden set passes.
    /// </summary>
    public static bool AtMostOnePrimary(IEnumerable<(FooterRole Color, bool Visible)> buttons) =>
        buttons.Count(button => button.Visible && button.Color == FooterRole.Primary) <= 1;

    // One emptiness rule both header shapes share.
    public static bool FactVisible(string? text, bool wanted = true) => wanted && !string.IsNullOrEmpty(text);

    // The compact second metadata line only renders while the page has not already written a second
    // line, and only with real text.
    public static bool MetadataInFooter(double toolbarWidth, bool pageWroteSecondLine, string? metadata) =>
        CompactHeader(toolbarWidth) && !pageWroteSecondLine && !string.IsNullOrEmpty(metadata);

    // Docked unless the bar is open and the body is under 160px; then one-line notices when the
    // saving reaches 160px, else stacked.
    public static FeedbackMode Feedback(bool barOpen, double bodyHeight, double noticeSaving)
    {
        // A body of exactly 160 stays docked.
        if (!barOpen || bodyHeight >= 160)
        {
            return FeedbackMode.Docked;
        }

        // Example: body 120 with a saving of 40 reaches 160, so notices go to one line. A saving
        // of 30 leaves them stacked.
        return bodyHeight + noticeSaving >= 160 ? FeedbackMode.NoticeOneLine : FeedbackMode.Stacked;
    }

    /// <summary>
    /// Only stacked mode can put both notices on one line.
    /// </summary>
    public static bool NoticesShareLine(FeedbackMode mode, bool bothNoticesShown, double stackedBody) =>
        mode == FeedbackMode.Stacked && bothNoticesShown && stackedBody < 160;
}

/*
 * Runs two self-checks of the installer's progress area inside a preview window. AuditHighContrast
 * mounts a scratch ProgressDisplay, forces the installer theme into high contrast, measures
 * contrast ratios of the progress fill, the track outline and the gallery tile icons, reports
 * through the caller's callbacks, then restores the theme. AuditProgress walks every
 * ProgressDisplay already mounted on the page and checks row geometry, alignment, wrapping,
 * tooltips and per-state wording. It then drives two scratch displays to confirm that a replayed
 * percent never falls and that a stopped clock stays still. Findings, counters and any exception
 * are written as JSON beside the preview's audit path.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinUiApplication = Microsoft.UI.Xaml.Application;

namespace DallaRen.Installer;

sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Returns how many checks it ran, counting each rule once whether or not it fails. A ratio
    /// below 3:1 is reported through require, while findings from AuditBar go through fail.
    /// </summary>
    async Task<int> AuditHighContrast(StackPanel page, PartsGalleryPage.Fixtures parts, Action<string, string, object?> fail, Action<bool, string, string> require)
    {
        int checks = 0;
        // The scratch display exists only for this audit; the finally block removes and disposes
        // it whatever happens.
        var display = new ProgressDisplay(Text, separatedMetrics: false);
        display.Update("preview-contrast", "installerSetupInstalling", running: true, 58);
        page.Children.Add(display);
        try
        {
            // Layout is settled and given a short pause before the theme flips. It is laid out
            // again after the refresh, so the colours read below come from the contrast theme.
            root.UpdateLayout();
            await Task.Delay(100);
            InstallerTheme.SystemHighContrast = true;
            InstallerTheme.RefreshSystemTheme(root);
            root.UpdateLayout();
            var surface = Rgb(LabBrush("LabSurfaceBrush"));
            // The track is the first mounted Border exactly 4 high, the same height AuditProgress
            // holds the bar row to. First throws if there is no such border.
            var track = Mounted<Border>(display).First(border => border.Height == 4);
            var bar = FindProgressBar(display);
            ++checks;
            // Each AuditBar string is a code, one space, then the detail, so it is split at the
            // first space. The whole AuditBar block counts as one check, however many failures it
            // returns.
            foreach (var failure in display.AuditBar()) fail(failure[..failure.IndexOf(' ')], "high contrast: " + failure[(failure.IndexOf(' ') + 1)..], null);
            checks += 2;
            require(PartsPolicy.Contrast(Rgb(bar.Foreground), Rgb(track.Background)) >= 3, "HC_PROGRESS", $"the progress fill and track are {PartsPolicy.Contrast(Rgb(bar.Foreground), Rgb(track.Background)):0.0}:1 apart in a contrast theme");
            // Outlined in the surface: the fill melds into the window at the centre.
            require(PartsPolicy.Contrast(Rgb(track.BorderBrush), surface) >= 3 && track.BorderThickness.Left >= 1, "HC_PROGRESS", "the progress track is not outlined against the surface in a contrast theme");
            // Only tiles in the default and selected states are checked. The glyph is the 24-size
            // FontIcon, and a missing, transparent or translucent glyph fails just as a
            // low-contrast one does.
            foreach (var (name, tile) in parts.Tiles.Where(item => item.State is "default" or "selected" or "location-selected"))
            {
                ++checks;
                var glyph = Mounted<FontIcon>(tile).FirstOrDefault(icon => icon.FontSize == 24);
                require(glyph is not null && glyph.Opacity > 0 && ColourOf(glyph.Foreground).A == 255 && PartsPolicy.Contrast(Rgb(glyph.Foreground), surface) >= 3, "HC_ICON", $"the {name} tile's module icon is not visible in a contrast theme");
            }
            return checks;
        }
        finally
        {
            // This runs on success and on failure, so a throwing check never leaves the window in
            // the forced contrast theme or the scratch display on the page.
            InstallerTheme.SystemHighContrast = false;
            InstallerTheme.RefreshSystemTheme(root);
            page.Children.Remove(display);
            display.Dispose();
            root.UpdateLayout();
        }
    }

    async Task AuditProgress(StackPanel page)
    {
        // This throws before the try, so no JSON is written when there is no isolated preview to
        // write beside.
        var path = preview?.AuditPath ?? throw new InvalidOperationException("Progress audit requires an isolated preview");
        // bars starts at 1 because an unbroken replay is one bar; each percent drop adds another.
        int checks = 0, displays = 0, percentDrops = 0, bars = 1, maxPercentBeforeResult = 0;
        var failures = new List<string>();
        // Every failure lands in failures, which becomes the report's failure list and decides its
        // ok flag.
        void Bug(string code, string state, string detail) => RecordProgressFailure(code, state, detail, failures);
        try
        {
            root.UpdateLayout();
            await Task.Delay(100);
            root.UpdateLayout();
            var textScale = new Windows.UI.ViewManagement.UISettings().TextScaleFactor;
            ++checks;
            // The workspace's request progress is checked once for a hit-test blocker over its
            // tooltip, before the per-display loop.
            var tip = FirstHitTestBlocker(workspace.RequestProgress, false);
            if (tip is not null) Bug("PROGRESS_TOOLTIP_UNREACHABLE", "request", tip);
            foreach (var display in Mounted<ProgressDisplay>(page).ToList())
            {
                // Tag holds the preview state name that selects the state rules below. An untagged
                // display gets an empty name and only the shared rules.
                var states = display.Tag as string ?? "";
                ++displays;
                var rows = display.Children.OfType<FrameworkElement>().ToArray();
                if (rows.Length != 3) Bug("PROGRESS_ROWS", states, $"{rows.Length} rows");
                else
                {
                    // The three rows must be 20, 4 and 20 high: a top text line, the bar, and a
                    // detail line.
                    foreach (var (row, expected) in rows.Zip([20.0, 4, 20]))
                    {
                        ++checks;
                        // Heights are exact within 0.5 at text scale 1 or below; above that a row
                        // may grow but never shrink. For example, a 24-high top row passes at
                        // scale 1.25 but fails at scale 1, and a 19-high row fails at any scale.
                        if (row.ActualHeight < expected - .5 || textScale <= 1 && Math.Abs(row.ActualHeight - expected) > .5) Bug("PROGRESS_ROW_HEIGHT", states, $"{row.ActualHeight} for {expected} at text scale {textScale}");
                    }
                    ++checks;
                    if (Math.Abs(display.Spacing - 6) > .01) Bug("PROGRESS_ROW_SPACING", states, $"{display.Spacing}");
                    var timingText = display.PreviewState().Item5[0];
                    // The timing text sits 28 to the right while the activity indicator is visible
                    // and flush left otherwise. The bar row and the text at index 2 must both
                    // start at 0.
                    var spinnerTrack = display.ActivityIndicator.Visibility == Visibility.Visible ? 28.0 : 0;
                    ++checks;
                    if (Math.Abs(OffsetX(timingText, display) - spinnerTrack) > .5) Bug("PROGRESS_PHASE_MISALIGNED", states, $"{OffsetX(timingText, display)} for {spinnerTrack}");
                    ++checks;
                    if (Math.Abs(OffsetX(rows[1], display)) > .5 || Math.Abs(OffsetX(display.PreviewState().Item5[2], display)) > .5) Bug("PROGRESS_PHASE_MISALIGNED", states, $"bar {OffsetX(rows[1], display)} detail {OffsetX(display.PreviewState().Item5[2], display)}");
                    ++checks;
                    foreach (var failure in display.AuditBar()) Bug(failure[..failure.IndexOf(' ')], states, failure[(failure.IndexOf(' ') + 1)..]);
                    ++checks;
                    var detailTip = FirstHitTestBlocker(display, true);
                    if (detailTip is not null) Bug("PROGRESS_TOOLTIP_UNREACHABLE", states, detailTip);
                    var (shown, indeterminate, position, halted, texts) = display.PreviewState();
                    foreach (var text in texts)
                    {
                        ++checks;
                        // The allowed text height grows with the text scale: 30 at scale 1, 37.5
                        // at scale 1.25.
                        if (text.TextWrapping != TextWrapping.NoWrap || text.ActualHeight > 30 * textScale) Bug("PROGRESS_TEXT_WRAPPED", states, text.Text);
                        // Texts at indices 0 and 1 sit in the top row and the rest in the detail
                        // row, and each must fit its row's height.
                        var band = Array.IndexOf(texts, text) < 2 ? rows[0] : rows[2];
                        ++checks;
                        if (text.ActualHeight > band.ActualHeight + .5) Bug("PROGRESS_TEXT_CLIPPED", states, $"{text.ActualHeight} in {band.ActualHeight}");
                        // A text whose natural width exceeds its laid-out width by more than 1
                        // counts as truncated and must carry its full text as its tooltip.
                        if (text.Text.Length > 0 && text.ActualWidth > 0 && NaturalWidth(text) > text.ActualWidth + 1 && ToolTipService.GetToolTip(text) as string != text.Text) Bug("PROGRESS_TOOLTIP_MISSING", states, text.Text);
                    }
                    ++checks;
                    if (shown.Accessible.Length == 0) Bug("PROGRESS_NAME_MISSING", states, "");
                    if (states == "confirming")
                    {
                        ++checks;
                        if (shown.Percent != "99%" || shown.Phase != Text("installerProgressConfirming")) Bug("PROGRESS_CONFIRMING", states, shown.Phase + " " + shown.Percent);
                    }
                    if (states is "cancelled" or "failed")
                    {
                        ++checks;
                        // A stopped run must show a halted, determinate bar strictly between 0 and
                        // 100.
                        if (!halted || indeterminate || position is <= 0 or >= 100) Bug("PROGRESS_FAILURE_STATE", states, $"{position} error {halted}");
                        // A failure or a cancellation reports whichever phase was
                        // running when it ended.
                        var last = ProgressPreviewPage.MultiPhase("preview-" + states).Take(states == "cancelled" ? 7 : 5).Last();
                        ++checks;
                        // The expected phase is the 7th sample of the cancelled sequence or the
                        // 5th of the failed one, or the last if the sequence is shorter. The shown
                        // phase only has to begin with that phase's label.
                        if (!shown.Phase.StartsWith(Text(ProgressText.PhaseKey(last)), StringComparison.Ordinal)) Bug("PROGRESS_STOPPED_PHASE_LOST", states, shown.Phase);
                        ++checks;
                        if (!shown.Timing.StartsWith(Text("installerProgressTotalElapsed") + " ", StringComparison.Ordinal)) Bug("PROGRESS_ELAPSED_LABEL", states, shown.Timing);
                    }
                    if (states is "recorded-stop" or "recorded-complete")
                    {
                        // The expected timing is the total-elapsed label and a fixed 03:00, then
                        // the stopped-at or finished-at template filled with the recorded end as a
                        // clock time.
                        var expected = $"{Text("installerProgressTotalElapsed")} 03:00 · " + string.Format(Text(states == "recorded-stop" ? "installerProgressStoppedAt" : "installerProgressFinishedAt"), DurationText.Clock(ProgressPreviewPage.RecordedEnd));
                        ++checks; // stated time of day, not a restarted count
                        if (shown.Timing != expected) Bug("PROGRESS_RECORDED_CLOCK", states, shown.Timing + " for " + expected);
                    }
                    if (states == "paused")
                    {
                        ++checks;
                        // The stopped-at wording is taken as the template text before its {0}
                        // placeholder. A paused display must show no percent and must not contain
                        // that wording.
                        if (shown.Percent.Length != 0 || shown.Timing.Contains(Text("installerProgressStoppedAt").Split("{0}")[0], StringComparison.Ordinal)) Bug("PROGRESS_STOPPED_CONTRADICTION", states, shown.Percent + " " + shown.Timing);
                    }
                    if (states == "rebound-failed")
                    {
                        ++checks; // the failure lands at its own point, not at 100%
                        if (!halted || indeterminate || position >= 100) Bug("PROGRESS_STALE_POSITION", states, $"{position} error {halted}");
                    }
                    if (states == "native-busy-100")
                    {
                        ++checks; // 100% on a record written while the task still ran
                        if (shown.Percent != "99%" || position >= 100) Bug("PROGRESS_COMPLETED_EARLY", states, shown.Percent);
                    }
                    if (states == "native-failed-after-100")
                    {
                        ++checks; // and one that failed does not turn into "complete" either
                        if (!halted || position >= 100 || shown.Percent == "100%") Bug("PROGRESS_FAILURE_STATE", states, $"{position} error {halted}");
                    }
                    if (states == "tool-update-download")
                    {
                        ++checks;
                        if (shown.Phase != Text("installerProgressPhaseToolUpdate") || shown.Percent.Length == 0 || !shown.Detail.Contains(" / ", StringComparison.Ordinal)) Bug("PROGRESS_TOOL_UPDATE", states, shown.Phase + " " + shown.Percent + " " + shown.Detail);
                    }
                    if (states is "tool-update-handoff" or "tool-update-handed-over")
                    {
                        // No byte figures for the helper to report there, so its
                        // bar must be INDETERMINATE — not no bar, and not a guess.
                        ++checks;
                        // The helper has no percent and no numeric value, must report
                        // indeterminate, and must show the phase matching its handoff state.
                        if (shown.Percent.Length != 0 || shown.Value is not null || !indeterminate || shown.Phase != Text(states == "tool-update-handoff" ? "installerToolUpdateHandoff" : "installerToolUpdateHandedOver")) Bug("PROGRESS_FABRICATED_PERCENT", states, shown.Phase + " " + shown.Percent);
                    }
                    if (states == "concurrent")
                    {
                        ++checks;
                        // The detail must contain the parallel-count template formatted with 16.
                        if (!shown.Detail.Contains(string.Format(Text("installerProgressParallel"), 16), StringComparison.Ordinal)) Bug("PROGRESS_PARALLEL_MISSING", states, shown.Detail);
                    }
                    if (states.StartsWith("item-", StringComparison.Ordinal))
                    {
                        ++checks;
                        if (shown.Timing.Contains(Text("installerProgressRemaining"), StringComparison.Ordinal)) Bug("PROGRESS_ITEM_STAGE_REMAINING", states, shown.Timing);
                    }
                    // Any running display at 100% fails, except in the recorded-complete state.
                    // This check is counted only when it fails.
                    if (!halted && shown.Percent == "100%" && states != "recorded-complete")
                    {
                        ++checks; // complete before the coordinator's own confirmation
                        Bug("PROGRESS_COMPLETED_EARLY", states, shown.Phase);
                    }
                }
            }
            // The restart: one display in one phase rendered at every position.
            var replay = new ProgressDisplay(Text, separatedMetrics: false) { Tag = "replay" };
            page.Children.Add(replay);
            replay.Update("preview-replay", "installerCoordinatorWorking", running: true);
            int? previousPercent = null;
            // Each sample is seeded in turn into the same display, and a percent lower than the
            // one before counts as a restart. For example, 40, 70, 30 gives one drop, bars 2 and a
            // maximum of 70. Samples with no percent are skipped and do not reset the comparison.
            foreach (var reference in ProgressPreviewPage.MultiPhase("preview-replay"))
            {
                replay.SeedPreview(preview, new PreviewReference<ProgressSample>(reference));
                // The first element of PreviewState, named texts here, carries the numeric Value
                // read as the percent.
                var (texts, _, _, _, _) = replay.PreviewState();
                ++checks;
                if (texts.Value is int value)
                {
                    if (previousPercent is int before && value < before) { ++percentDrops; ++bars; Bug("PROGRESS_RESTARTED", "replay " + reference.Artifact, $"{before} to {value}"); }
                    previousPercent = value;
                    maxPercentBeforeResult = Math.Max(maxPercentBeforeResult, value);
                }
            }
            page.Children.Remove(replay);
            replay.Dispose();
            var clock = new ProgressDisplay(Text, separatedMetrics: false) { Tag = "clock" };
            page.Children.Add(clock);
            clock.Update("preview-clock", "installerCoordinatorWorking", running: true);
            // The second Update stops the clock that the first one started.
            clock.Update("preview-clock", "installerTaskPausedTitle", running: false);
            var stoppedAt = clock.TimingText; // the started time stays; the count does not
            // More than a second passes, so a running count would change before the repeated
            // stopped Update.
            await Task.Delay(1200);
            clock.Update("preview-clock", "installerTaskPausedTitle", running: false);
            ++checks;
            if (clock.TimingText != stoppedAt) Bug("PROGRESS_CLOCK_RUNS", "stopped-clock", stoppedAt + " then " + clock.TimingText);
            page.Children.Remove(clock);
            clock.Dispose();
            ++checks;
            // The replay's highest percent must stay at 99 or below.
            if (maxPercentBeforeResult > 99) Bug("PROGRESS_COMPLETED_EARLY", "replay", $"{maxPercentBeforeResult}");
            ++checks;
            // With no mounted displays the audit throws rather than reporting, so the catch below
            // writes ok false along with the error.
            if (displays == 0) throw new InvalidOperationException("No progress area was mounted");
            // The report holds ok, the counters, the failure list and the coordinator's apply
            // count, written to the audit path plus .flow.json.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = failures.Count == 0, checks, displays, bars, percentDrops, lastGeneratedPercent = maxPercentBeforeResult, failures, applied = preview.Coordinator.ApplyCount }));
        }
        catch (Exception error)
        {
            // Writes the counters gathered so far plus the exception text, then rethrows so the
            // caller still sees the failure.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = false, error = error.ToString(), checks, displays, bars, percentDrops, lastGeneratedPercent = maxPercentBeforeResult, failures, applied = preview.Coordinator.ApplyCount }));
            throw;
        }
    }
}

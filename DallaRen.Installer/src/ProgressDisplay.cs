using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace DallaRen.Installer;

internal sealed partial class ProgressDisplay : StackPanel, IDisposable
{
    public const double LineHeight = 20;
    public const double BarHeight = 4;
    public const double RowSpacing = 6;
    public const double ActivitySize = 20;
    public const double ActivityGap = 8;
    public const double PhaseIndent = 28;

    private readonly ProgressBar bar;
    private readonly TextBlock metrics;
    private readonly TextBlock timing;
    private readonly TextBlock phase;
    private readonly TextBlock percentText;
    private readonly bool separatedMetrics;

    private readonly ProgressEstimator estimator = new();
    private readonly DispatcherQueueTimer timer;
    private readonly Func<string, string> text;
    private readonly AnnouncementGate announcements = new();
    private bool announces;

    private bool disposed;
    private string operation = "";
    private string stage = "";
    private string? stageText = "";
    private bool active;
    private bool failed;
    private int? percent;
    private long lastPaint;
    private DateTimeOffset? endedAt;

    /// <summary>A live progress display for a request that cannot move backward.</summary>
    public static ProgressDisplay Request(Func<string, string> text) =>
        new(text, separatedMetrics: false)
        { Margin = new Thickness(0, 16, 0, 0), announces = false };

    /// <summary>
    /// A row display stacks its phase line (ring, phase, percent), the 4 DIP bar and its detail
    /// line. A separated one (the setup card) draws a 6 DIP bar over its metrics and timing lines
    /// and leaves PercentageLabel and ActivityIndicator for the caller to place.
    /// </summary>
    public ProgressDisplay(Func<string, string> text, bool separatedMetrics = false)
    {
        this.text = text;
        this.separatedMetrics = separatedMetrics;
        announces = true;
        Spacing = RowSpacing;
        phase = Line(false);
        percentText = Line(true);
        metrics = Line(true);
        timing = Line(true);
        PercentageLabel = Line(false);
        ActivityIndicator = new ProgressRing
        {
            Width = ActivitySize,
            Height = ActivitySize,
            IsActive = false,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The track is drawn once, by the border under the bar; the bar's own background stays clear.
        bar = new ProgressBar { Minimum = 0, Maximum = 100, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        InstallerTheme.BindBrush(bar, Control.ForegroundProperty, "LabAccentBrush");
        double height = separatedMetrics ? 6 : BarHeight;
        FitBar(height);
        Border track = new() { Height = height, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(height / 2) };
        InstallerTheme.BindBrush(track, Border.BackgroundProperty, "LabProgressTrackBrush");
        InstallerTheme.BindBrush(track, Border.BorderBrushProperty, "LabProgressTrackBorderBrush");
        Grid barRow = new() { Height = height };
        barRow.Children.Add(track);
        barRow.Children.Add(bar);
        if (separatedMetrics)
        {
            Children.Add(barRow);
            Children.Add(Row(metrics));
            Children.Add(Row(timing));
        }
        else
        {
            // The ring's column is 28 wide while it shows (20 plus the 8 gap) and empty otherwise.
            ActivityIndicator.Margin = new Thickness(0, 0, ActivityGap, 0);
            Children.Add(Row(ActivityIndicator, phase, percentText));
            Children.Add(barRow);
            Children.Add(Row(metrics, timing));
        }
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(500);
        timer.Tick += (_, _) => Paint();
        Loaded += (_, _) => Run(active && Visibility == Visibility.Visible);
        Unloaded += (_, _) => Run(false);
    }

    private static TextBlock Line(bool secondary)
    {
        TextBlock line = InstallerTheme.Text("", secondary);
        line.TextWrapping = TextWrapping.NoWrap;
        line.TextTrimming = TextTrimming.CharacterEllipsis;
        line.VerticalAlignment = VerticalAlignment.Center;
        return line;
    }

    /// <summary>One line of at least LineHeight: the last element before a trailing one takes the
    /// spare width, the others keep their own.</summary>
    private static Grid Row(params FrameworkElement[] parts)
    {
        Grid row = new() { MinHeight = LineHeight };
        int stretch = parts.Length > 1 ? parts.Length - 2 : 0;
        for (int index = 0; index < parts.Length; index++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = index == stretch ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            if (index > stretch) parts[index].Margin = new Thickness(ActivityGap, 0, 0, 0);
            Grid.SetColumn(parts[index], index);
            row.Children.Add(parts[index]);
        }
        return row;
    }

    public TextBlock PercentageLabel { get; }
    public string StagePosition { get; set; } = "";

    public ProgressRing ActivityIndicator { get; }

    /// <summary>Lets a window hold the bar still (for example while its text reloads).</summary>
    public bool IsIndeterminate
    {
        get => bar.IsIndeterminate;
        set => bar.IsIndeterminate = value;
    }

    /// <summary>Raised when the display changes state, so window code may repaint the taskbar.</summary>
    internal static event Action<ProgressDisplay>? Changed;

    /// <summary>Operation, activity and percentage, for the taskbar.</summary>
    internal (bool Running, bool Uncertain, int? Percent, bool Failed) TaskbarFacts =>
        (IsRunning, bar.IsIndeterminate, bar.IsIndeterminate ? null : (int)Math.Round(bar.Value), failed);

    private bool Live()
    {
        if (disposed)
        {
            return false;
        }
        try
        {
            // Reading these from an element whose native object is gone can throw COMException.
            // That case counts as not live.
            return IsLoaded && XamlRoot != null;
        }
        catch (COMException)
        {
            return false;
        }
    }

    private void Run(bool wanted)
    {
        // The dispatcher is asked on a loaded panel.  A hidden window must not be asked, because the
        // request races the closing window and can crash it.
        if (wanted && Live())
        {
            if (!timer.IsRunning)
            {
                timer.Start();
            }
            return;
        }
        // Also stops the timer when the panel is not live, even if it is wanted.
        timer.Stop();
    }

    /// <summary>
    /// The custom-drawn bar's geometry.
    /// </summary>
    private void FitBar(double height)
    {
        // The template sizes its parts from these resource keys as well as from the bar's own
        // height. Setting all of them keeps track and fill the same height.
        bar.Height = bar.MinHeight = height;
        bar.Resources["ProgressBarMinHeight"] = height;
        bar.Resources["ProgressBarTrackHeight"] = height;
    }

    /// <summary>
    /// Updates the display from the measured byte counters.  <paramref name="running"/> is the activity state.
    /// </summary>
    public void Update(
        string id,
        string stageKey,
        bool running,
        int? percentage = null,
        ProgressSample? sample = null,
        bool visible = true,
        DateTimeOffset? createdAt = null,
        bool failed = false,
        DateTimeOffset? endedAt = null)
    {
        Apply(id, stageKey, null, running, percentage, sample, visible, createdAt, failed, endedAt);
    }

    /// <summary>
    /// Updates the display and shows the current step's title above the bar, announcing it when it changes.
    /// </summary>
    public void Update(
        string id,
        string stageKey,
        string phaseText,
        bool running,
        int? percentage = null,
        ProgressSample? sample = null,
        bool visible = true,
        DateTimeOffset? createdAt = null,
        bool failed = false,
        DateTimeOffset? endedAt = null)
    {
        Apply(id, stageKey, phaseText, running, percentage, sample, visible, createdAt, failed, endedAt);
    }

    private void Apply(
        string id,
        string stageKey,
        string? phaseText,
        bool running,
        int? percentage,
        ProgressSample? sample,
        bool visible,
        DateTimeOffset? createdAt,
        bool failed,
        DateTimeOffset? endedAt)
    {
        if (disposed)
        {
            return;
        }
        // An outcome announcement belongs to the operation it spoke about.  A new operation spends it.
        if (operation != id)
        {
            // Runs before operation is reassigned below, while the old id can still be told apart.
            announcements.Reset();
        }
        // Every term compares the stored state with the incoming arguments, so this must run
        // before the assignments below and before Visibility is set. Moving it later would make it
        // always false and delay the repaint by the 500 ms throttle.
        bool wasDisplayed = operation != id
            || stage != stageKey
            || stageText != phaseText
            || active != running
            || visible != (Visibility == Visibility.Visible)
            || this.failed != failed;
        // The display may be sitting partway along from an earlier pause.  Starting again resumes at the
        // rate it measured before and lets new measurements reshape the number.
        bool resuming = operation == id && !active && running && Visibility == Visibility.Visible;
        // A new operation starts at 0%.
        if (operation != id || (Visibility != Visibility.Visible && !active && running))
        {
            operation = id;
            estimator.Reset(id, createdAt);
            bar.Value = 0;
        }
        if (resuming)
        {
            estimator.ResetWindow();
        }
        // Skipped when resuming, so a restart keeps the measurements of the stage it paused in.
        if (stage != stageKey && sample is null && running && !resuming)
        {
            // A stage without a reading of its own is measured under its own name, never carried on
            // from the stage before it (see ProgressEstimator.ClearStage).
            estimator.ClearStage();
        }
        stage = stageKey;
        stageText = phaseText;
        active = running;
        // A failure is kept only on a stopped update. Any running update clears it.
        this.failed = failed && !running;
        // The end time is kept only while stopped, so a running display never shows a finished
        // duration.
        this.endedAt = running ? null : endedAt;
        if (running) estimator.Resume(); else estimator.Stop(endedAt);
        // A failure never reports complete progress.
        this.percent = this.failed && percentage >= 100 ? null : percentage;
        if (sample is not null)
        {
            estimator.Accept(sample);
        }
        Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Run(active && visible);
        // While running and nothing displayed has changed, repaints are throttled to one per 500
        // ms of the monotonic tick count. A stopped display always repaints, so its final state is
        // never held back.
        if (wasDisplayed || !active || Environment.TickCount64 - lastPaint >= 500)
        {
            Paint();
        }
        // Raised on every update, painted or not, so taskbar state follows even throttled updates.
        Changed?.Invoke(this);
        AnnounceChange();
    }

    private void AnnounceChange()
    {
        // An empty phase line has nothing to speak, and a separated display never announces.
        if (!announces || separatedMetrics || disposed || Visibility != Visibility.Visible || !Live() || phase.Text.Length == 0)
        {
            return;
        }
        bool stageChanged = announcements.Changed("phase", stage, false);
        // Completed only when stopped at exactly 100. Any other stopped state gives an empty
        // outcome.
        string outcome = failed ? "stopped" : !active && percent == 100 ? "completed" : "";
        bool outcomeChanged = announcements.Changed("outcome", outcome, false);
        // A repaint of an unchanged label would announce it again, so announce only a real transition.
        if (stageChanged || outcomeChanged)
        {
            // A stage change is announced as polite text; an operation outcome is announced as an alert.
            InstallerTheme.Announce(phase, phase.Text, outcomeChanged, "progress-phase");
        }
    }

    /// <summary>The operation the display is currently showing, or empty when it shows none.</summary>
    internal string OperationId => operation;
    /// <summary>The line the display uses for elapsed, remaining and rate, for an audit prompt.</summary>
    internal string TimingText => timing.Text;
    /// <summary>The detail line the display gives as metrics, for an audit prompt.</summary>
    internal string MetricsText => metrics.Text;
    public bool IsRunning => active && Visibility == Visibility.Visible;
    internal bool TimerRunning => timer.IsRunning;

    /// <summary>
    /// Shows or collapses the display.  The repaint timer runs only while an active display is shown.
    /// </summary>
    public void SetVisible(bool visible)
    {
        Visibility wanted = visible ? Visibility.Visible : Visibility.Collapsed;
        // An unchanged visibility returns early without raising Changed.
        if (Visibility == wanted)
        {
            return;
        }
        Visibility = wanted;
        Run(active && visible);
        if (active && visible && !disposed)
        {
            Paint();
        }
        Changed?.Invoke(this);
    }

    /// <summary>Adds a measurement the worker took while the work was happening.</summary>
    public void Sample(ProgressSample sample) => estimator.Accept(sample);

    /// <summary>Adds a progress report from the operation this display is showing.</summary>
    public void Report(ProgressSample sample) => Report(operation, sample);

    /// <summary>
    /// Adds a progress report bound to the run <paramref name="operationId"/>. Once the display
    /// shows another operation, the estimator refuses it instead of counting it toward that one.
    /// </summary>
    public void Report(string operationId, ProgressSample sample) =>
        Sample(sample with { OperationId = operationId, Source = sample.Producer });

    /// <summary>
    /// Shows a mode's worked example through the display's own path: <see cref="ProgressText"/>
    /// composes the rows and <see cref="ProgressEstimator"/> does the arithmetic.  The caller
    /// supplies only the measurements a real operation would have gathered.
    /// </summary>
    internal void SeedPreview(PreviewContext preview, IEnumerable<ProgressSample> samples)
    {
        ArgumentNullException.ThrowIfNull(preview);
        foreach (ProgressSample sample in samples)
        {
            estimator.Accept(sample);
        }
        Paint();
    }

    /// <summary>
    /// The rows <see cref="Paint"/> gives the display, together with the state of the bar and which
    /// lines it fits in, for an audit to forbid.  Computed from the same <see cref="ProgressText"/>
    /// and <see cref="ProgressReading"/> the painter uses, so a forbidden stage or figure cannot
    /// appear in the audit while being absent from the display.
    /// </summary>
    internal (ProgressRows Rows, bool Uncertain, double Value, bool Failed, TextBlock[] Lines) PreviewState() =>
        (ProgressText.Compose(estimator.Read(active), active, percent, stage, text, endedAt, failed, stageText),
            bar.IsIndeterminate, bar.Value, bar.ShowError, [phase, percentText, metrics, timing]);

    /// <summary>The accessible name the bar is announced with, for an audit.</summary>
    internal string BarName => AutomationProperties.GetName(bar);

    /// <summary>
    /// Properties of the rendered progress bar that <see cref="Paint"/> cannot keep correct by setting
    /// the bar itself.  Empty means the painted state is sound.
    /// </summary>
    internal IReadOnlyList<string> AuditBar()
    {
        var failures = new List<string>();
        // A collapsed display has no layout to audit, so it reports no failures.
        if (Visibility != Visibility.Visible)
        {
            return failures;
        }
        // Without layout every later measurement would be zero, so nothing further is checked.
        if (bar.ActualHeight <= 0 || bar.ActualWidth <= 0)
        {
            failures.Add(
                $"PROGRESS_NOT_MEASURED the bar has no layout (loaded {IsLoaded}, {bar.ActualWidth} x {bar.ActualHeight})");
            return failures;
        }
        // Determined by the caller: a card draws a 6 DIP track, a row the 4 DIP bar.
        double expected = separatedMetrics ? 6 : BarHeight;

        // A painted background on the bar doubles the track.
        if (IsPainted(bar.Background))
        {
            failures.Add("PROGRESS_TRACK_DOUBLED the bar paints its own background");
        }
        // Half a DIP of tolerance absorbs layout rounding.
        if (Math.Abs(bar.ActualHeight - expected) > 0.5)
        {
            failures.Add($"PROGRESS_FILL_HEIGHT the bar is {bar.ActualHeight} for a track of {expected}");
        }

        // The bar's template parts are collected by name; only shown elements with a width are
        // measured against the track.
        var named = new Dictionary<string, FrameworkElement>(System.StringComparer.Ordinal);
        // A stack, so the walk is depth-first. When a name repeats, the last element visited wins.
        var queue = new Stack<DependencyObject>();
        queue.Push(bar);
        while (queue.TryPop(out var current))
        {
            if (current is FrameworkElement element && element.Name is { Length: > 0 })
            {
                named[element.Name] = element;
            }
            int children = VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < children; i++)
            {
                queue.Push(VisualTreeHelper.GetChild(current, i));
            }
        }
        if (named.TryGetValue("ProgressBarTrack", out FrameworkElement? track) && track is Shape shape && IsPainted(shape.Fill))
        {
            failures.Add("PROGRESS_TRACK_DOUBLED the template track is painted");
        }
        // Which indicator the template paints is the bar's own indeterminacy, the same fact Paint()
        // sets.
        string[] indicators = bar.IsIndeterminate
            ? ["IndeterminateProgressBarIndicator", "IndeterminateProgressBarIndicator2"]
            : ["DeterminateProgressBarIndicator"];
        if (!indicators.Any(named.ContainsKey))
        {
            failures.Add(
                $"PROGRESS_TEMPLATE_PARTS the bar's indicator was not found in its template");
        }
        foreach (string part in indicators)
        {
            // A hidden indicator or one with zero width, such as the determinate fill at 0%, has
            // no height worth checking.
            if (named.TryGetValue(part, out FrameworkElement? indicator)
                && indicator.Visibility == Visibility.Visible
                && indicator.ActualWidth > 0
                && Math.Abs(indicator.ActualHeight - expected) > 0.5)
            {
                failures.Add($"PROGRESS_FILL_HEIGHT {part} is {indicator.ActualHeight} for a track of {expected}");
            }
        }
        return failures;
    }

    private void Paint()
    {
        lastPaint = Environment.TickCount64;
        ProgressReading reading = estimator.Read(active);
        ActivityIndicator.IsActive = active;
        ActivityIndicator.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (separatedMetrics)
        {
            PaintSeparated(reading);
            return;
        }
        ProgressRows rows = ProgressText.Compose(reading, active, percent, stage, text, endedAt, failed, stageText);
        // Only a running display with no value is indeterminate. A stopped one stays determinate
        // at its last value, because a null value leaves bar.Value untouched below.
        bool uncertain = active && rows.Value is null;
        if (bar.IsIndeterminate != uncertain)
        {
            bar.IsIndeterminate = uncertain;
        }
        if (rows.Value is int value && bar.Value != value)
        {
            bar.Value = value;
        }
        if (bar.ShowError != failed)
        {
            bar.ShowError = failed;
        }
        Show(phase, rows.Phase);
        Show(percentText, rows.Percent);
        Show(metrics, rows.Detail);
        Show(timing, rows.Timing);
        AutomationProperties.SetName(bar, rows.Accessible);
    }

    private static void Show(TextBlock line, string value)
    {
        if (line.Text == value)
        {
            return;
        }
        line.Text = value;
        // An empty line clears the tooltip rather than showing an empty one.
        ToolTipService.SetToolTip(line, value.Length > 0 ? value : null);
    }

    /// <summary>Paints the three separated lines rather than the inline synthesis the rows use.</summary>
    private void PaintSeparated(ProgressReading reading)
    {
        ProgressSample? sample = reading.Sample;
        int? number = ProgressEstimator.Percentage(active, percent, sample);
        // A count that has not started says nothing about how far through the step the operation is;
        // the step's own mark above says which one is running.
        if (active && sample is { Scope: "phase", Unit: "items", Completed: 0 })
        {
            number = null;
        }
        // A reading from a step that has since ended describes work that is no longer being done.
        if (!active && percent == 100)
        {
            sample = null;
        }
        bool uncertain = active && number is null;
        if (bar.IsIndeterminate != uncertain)
        {
            bar.IsIndeterminate = uncertain;
        }
        if (number is int value && bar.Value != value)
        {
            bar.Value = value;
        }
        var headline = new List<string>
        {
            (StagePosition.Length > 0 ? StagePosition + " · " : "")
            + text(ProgressText.StageKey(active && sample?.State == "running" ? sample.Stage : stage))
        };
        if (number is int steps)
        {
            headline.Add($"{steps}%");
        }
        // Metadata readings carry no amount worth naming.
        if (sample is not null && sample.Stage != "metadata")
        {
            headline.Add(Amount(sample));
        }
        if (reading.Rate is double rate)
        {
            // Item rates use the invariant one-decimal format: 3.0 gives "3" and 2.46 gives "2.5".
            headline.Add(sample?.Unit == "items"
                ? FormattableString.Invariant($"{rate:0.#} ") + text("installerProgressItemsPerSecond")
                : ByteSize.Format(rate) + "/s");
        }
        headline.Add(text("installerProgressTotalElapsed") + " " + DurationText.Format(reading.Elapsed));
        if (active && reading.Stale && sample is not null)
        {
            headline.Add(text("installerProgressWaiting"));
        }
        string accessible = string.Join(" · ", headline);
        PercentageLabel.Text = number is int shown ? $"{shown}%" : "";
        // The percentage label shows only while running with a known number.
        PercentageLabel.Visibility = active && number is not null ? Visibility.Visible : Visibility.Collapsed;
        metrics.Text = sample is null ? "" : Amount(sample);
        // A transfer being verified or acquired names what its figure is measured in.
        if (sample is { Scope: "phase", Unit: "bytes" } && sample.Stage is "verify" or "prepare-tool" && !ProgressText.ResourcesReady(sample))
        {
            metrics.Text = text(sample.Stage == "verify" ? "installerSetupVerifiedBytes" : "installerSetupAcquiredBytes") + " " + metrics.Text;
        }
        var timingSegments = new List<string>();
        if (sample?.Unit == "bytes" && reading.Rate is double ratedBytes)
        {
            timingSegments.Add(ByteSize.Format(ratedBytes) + "/s");
        }
        timingSegments.Add(text("installerProgressTotalElapsed") + " " + DurationText.Format(reading.Elapsed));
        // Waiting is shown only for a running byte transfer. The headline above shows it for any
        // stale sample.
        if (active && reading.Stale && sample is { State: "running", Unit: "bytes" })
        {
            timingSegments.Add(text("installerProgressWaiting"));
        }
        timing.Text = string.Join(" · ", timingSegments);
        AutomationProperties.SetName(bar, accessible);
    }

    private string Amount(ProgressSample sample)
    {
        // The total is known and everything fits: the amount is not shown again as a pair of figures.
        if (ProgressText.ResourcesReady(sample))
        {
            // Formatted in the current culture, unlike the invariant rate figure.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, text("installerProgressResourcesReady"), sample.ItemsTotal);
        }
        string shown = ProgressText.Amount(sample, text);
        // The items pair follows a byte amount only when more than one item is counted. A single
        // file adds nothing.
        return sample.Unit == "bytes" && sample.ItemsTotal > 1
            ? shown + " · " + string.Format(text("installerProgressItemsOf"), sample.ItemsDone, sample.ItemsTotal)
            : shown;
    }

    public void Dispose()
    {
        // Set first, so any later update, announcement or liveness check returns at once.
        disposed = true;
        timer.Stop();
    }

    /// <summary>
    /// Null or a fully transparent solid brush counts as unpainted. Any other brush, including
    /// gradients, counts as painted.
    /// </summary>
    internal static bool IsPainted(Brush? brush) => brush is not null && brush is not SolidColorBrush { Color.A: 0 };
}

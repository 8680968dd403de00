/*
 * Shows the Setup preparation as a fixed-size window. The whole layout is built in code, and every
 * visible state is derived again from the controller's current snapshot plus a few local flags.
 * Controller events can arrive off the UI thread, so they are queued on the DispatcherQueue before
 * the step tracker observes the snapshot and Render runs. The primary button, the cancel or close
 * buttons, Escape and the window's own close all go through Continue or RequestClose, which call
 * back into the controller. When a preview context is given, the window also runs layout, focus,
 * contrast, text-scale and lifecycle audits on itself and records what fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;

namespace DallaRen.Installer;

/// <summary>
/// A non-resizable window whose state belongs to the controller. The controls are built once in the
/// constructor and only change their properties afterwards, mostly inside Render.
/// </summary>
sealed class PreparationWindow : Window {
  /// <summary>
  /// The source of every snapshot the window shows. Its three events are unsubscribed in the Closed
  /// handler.
  /// </summary>
  readonly IPreparationController controller;
  /// <summary>
  /// Null in a normal run. When set, it selects the theme, adds the footer hint, turns on the
  /// audits and capture, and stops both the automatic Continue and the foreground activation.
  /// </summary>
  readonly PreviewContext? preview;

  readonly Microsoft.Windows.ApplicationModel.Resources.ResourceManager resources;
  readonly Grid root;
  readonly InstallerParts.StateHeaderPart stateHeader;
  TextBlock status => stateHeader.TitleBlock;
  readonly TextBlock hint;
  readonly TextBox details;
  readonly ScrollViewer bodyScroll;
  readonly TextBlock progressCaption;
  readonly TextBlock versionLine;
  readonly InstallerParts.StepperPart stepper;
  /// <summary>
  /// Observes the first snapshot in the constructor and every later one in Changed, so it can
  /// report which stages have finished. Continue resets it before each new install attempt.
  /// </summary>
  readonly SetupStepTracker steps = new();
  /// <summary>
  /// The statuses the stepper shows now. FitStepper uses them for accessible names, and the audits
  /// compare them with expectedSteps.
  /// </summary>
  List<SetupStepStatus> stepStatuses = [];
  /// <summary>
  /// The "status:label" string of the stepper as last rendered. An equal signature lets
  /// RenderStepper skip the rebuild.
  /// </summary>
  string stepperSignature = "";
  readonly ProgressDisplay progress;
  readonly StackPanel progressBlock;
  readonly InstallerParts.StatusLinePart devNotice;
  Grid? headerRow;
  Grid? summary;
  Grid? activity;
  Border? footerRow;
  Border? failureBand;
  StackPanel? actions;
  Grid? footerContent;
  StackPanel? body;
  readonly Expander disclosure;
  readonly StackPanel channelPanel;
  readonly RadioButton stableChannel;
  readonly RadioButton betaChannel;
  /// <summary>
  /// True only while Render writes the radio states, so the Checked handlers do not report that
  /// programmatic change to the controller as a user choice.
  /// </summary>
  bool settingChannel;
  readonly Button primary;
  readonly Button secondary;
  readonly Button close;
  ThemeSettings? systemTheme;
  /// <summary>
  /// Set only by CloseWindow. It lets AppWindow.Closing go through, and it makes queued callbacks
  /// return without touching a closed window.
  /// </summary>
  bool closing;
  /// <summary>
  /// True during the awaited OpenMaintenance in Continue. Render counts it as busy, and it blocks a
  /// second Continue.
  /// </summary>
  bool opening;
  /// <summary>
  /// The DPI ratio that FitWindow last applied. It starts at 0, so the first call always resizes.
  /// </summary>
  double scale;
  /// <summary>
  /// Makes Render's automatic Continue happen at most once per window.
  /// </summary>
  bool autoOpened;
  /// <summary>
  /// Set when a cancel has been sent to the controller. It keeps Close and Cancel disabled until
  /// Render sees an idle phase or an uncancellable switch.
  /// </summary>
  bool cancelRequested;
  /// <summary>
  /// Set by the first Continue. It lets the stepper stay visible on a Completed phase that this
  /// window started.
  /// </summary>
  bool started;
  /// <summary>
  /// Starts at 0 and rises by one for each install start, so every attempt gets its own progress
  /// id. The first retry moves the id from ProgressId(0) to ProgressId(1).
  /// </summary>
  int attempt;
  /// <summary>
  /// Counts the activation requests that were handled. The lifecycle audit reads it.
  /// </summary>
  int activations;
  /// <summary>
  /// Holds the result of the last Focus call. The lifecycle audit accepts it when the
  /// focused-element query does not return the primary button.
  /// </summary>
  bool? primaryFocusGranted;
  readonly StackPanel captionTools;
  readonly DiagnosticsExportUi diagnostics;
  /// <summary>
  /// The passthrough rectangle over the caption tools, in physical pixels, as last set. It is
  /// handed to the diagnostics audit.
  /// </summary>
  RectInt32[] passthrough = [];
  /// <summary>
  /// The "message|detail" key of the last failure written to the journal. It becomes empty when not
  /// failed, so the same failure is journaled again if it returns later.
  /// </summary>
  string journaledFailure = "";
  /// <summary>
  /// Holds "code|name" pairs already reported, so repeated audit passes report each issue only
  /// once.
  /// </summary>
  readonly HashSet<string> recordedIssues = [];
  /// <summary>
  /// Allows only one close-while-exporting confirmation at a time.
  /// </summary>
  bool closeAsking;
  Grid? channelRow;
  TextBlock? channelLabel;
  StackPanel? channels;
  bool firstFrameLogged;
  /// <summary>Lets the status be announced once per message rather than on every progress write.</summary>
  readonly AnnouncementGate announcements = new();
  /// <summary>
  /// The contrast, text-scale and focus audits each run once per window. The first two are cleared
  /// before a capture so they run again against the captured state.
  /// </summary>
  bool contrastAudited;
  bool textScaleAudited;
  bool focusAudited;

  /// <summary>
  /// Changes whenever attempt changes, so a retry starts a fresh progress lifetime.
  /// </summary>
  string ProgressId => PreparationStages.ProgressId(attempt);

  /// <summary>
  /// Short aliases, so each entry of the table below reads as one row of statuses.
  /// </summary>
  const SetupStepStatus Pend = SetupStepStatus.Pending;
  const SetupStepStatus Curr = SetupStepStatus.Current;
  const SetupStepStatus Done = SetupStepStatus.Completed;
  const SetupStepStatus Fail = SetupStepStatus.Failed;
  const SetupStepStatus Stop = SetupStepStatus.Stopped;

  /// <summary>The stepper each audited scene must show. Audit-only.</summary>
  static readonly Dictionary<string, SetupStepStatus[]> expectedSteps = new() {
    ["setup-checking"] = [Curr, Pend, Pend],
    ["setup-preparing"] = [Done, Curr, Pend],
    ["setup-installing"] = [Done, Done, Curr],
    ["setup-opening"] = [Done, Done, Curr],
    ["uncancellable-busy"] = [Done, Done, Curr],
    ["setup-elevating"] = [Done, Done, Curr],
    ["executing"] = [Done, Done, Curr],
    ["error"] = [Done, Done, Fail],
    ["setup-tool-running"] = [Done, Done, Fail],
    ["setup-launch-blocked"] = [Done, Done, Fail],
    ["setup-error-elevation-declined"] = [Done, Done, Fail],
    ["setup-error-open-unconfirmed"] = [Done, Done, Fail],
    ["setup-error-details-open"] = [Done, Done, Fail],
    ["setup-cache-busy"] = [Done, Fail, Pend],
    ["setup-error-network"] = [Fail, Pend, Pend],
    ["setup-clock-check"] = [Fail, Pend, Pend],
    ["setup-proxy-auth"] = [Fail, Pend, Pend],
    ["setup-proxy-unreachable"] = [Fail, Pend, Pend],
    ["setup-error-restart"] = [Done, Done, Stop],
  };

  /// <summary>Scenes whose title must stay on one line and whose channel row is measured at larger text.</summary>
  static readonly HashSet<string> measuredScenes = new() {
    "setup-elevating",
    "setup-error-network",
    "setup-error-elevation-declined",
    "setup-error-restart",
    "setup-error-open-unconfirmed",
    "setup-installed-welcome",
    "setup-cancelled-welcome",
  };

  /// <summary>Scenes whose channel row is measured, but not their title or details.</summary>
  static readonly HashSet<string> bodyMeasuredScenes = new() { "error", "channel-stable-unpublished" };

  /// <summary>Scenes whose body is allowed to scroll, because their text runs long on purpose.</summary>
  static readonly HashSet<string> scrollingScenes = new() {
    "setup-tool-running",
    "setup-cache-busy",
    "setup-clock-check",
    "setup-proxy-auth",
    "setup-proxy-unreachable",
    "setup-launch-blocked",
    "setup-offline-not-local",
    "setup-error-details-open",
  };

  /// <summary>Scenes that must not show the stepper.</summary>
  static readonly HashSet<string> scenesWithoutSteps = new() {
    "empty",
    "development",
    "channel-stable",
    "channel-stable-unpublished",
    "setup-installed-welcome",
    "setup-cancelled-welcome",
    "setup-source-error",
    "setup-offline-not-local",
  };

  /// <summary>
  /// Builds every control first, then sets up theme and window chrome. It then lays out the three
  /// rows (header, body, footer), overlays the caption tools and wires the events. Sizing comes
  /// last. The window's Text reads controller.Options, so it is only called after the controller
  /// field is assigned.
  /// </summary>
  public PreparationWindow(IPreparationController controller, PreviewContext? preview = null) {
    resources = new();
    root = new();
    stateHeader = new() { ShowBadge = false };
    hint = InstallerTheme.Text("", true);
    details = new() {
      IsReadOnly = true,
      AcceptsReturn = true,
      TextWrapping = TextWrapping.Wrap,
      FontSize = 14,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      BorderThickness = new(0),
      Padding = new(0),
      MinHeight = 0,
      MinWidth = 0,
      CornerRadius = new(0),
    };
    bodyScroll = new();
    progressCaption = InstallerTheme.Caption("");
    versionLine = InstallerTheme.Caption("");
    stepper = InstallerParts.Stepper();
    progressBlock = new() { Spacing = 8 };
    devNotice = InstallerParts.StatusLine(StatusKind.Notice, "");
    disclosure = new() {
      HorizontalAlignment = HorizontalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Stretch,
    };
    channelPanel = new() { Spacing = 4 };
    stableChannel = new() { GroupName = "setupChannel" };
    betaChannel = new() { GroupName = "setupChannel" };
    captionTools = new StackPanel {
      Orientation = Orientation.Horizontal,
      Spacing = 4,
      Margin = new(0, 8, 8, 0),
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Top,
    };
    this.controller = controller;
    this.preview = preview;
    // If the theme settings cannot be created, systemTheme stays null and the window does not
    // follow live theme changes. Both Closed and CloseWindow check for null.
    try {
      systemTheme = ThemeSettings.CreateForWindowId(AppWindow.Id);
      InstallerTheme.SystemHighContrast = systemTheme.HighContrast;
      systemTheme.Changed += SystemThemeChanged;
    } catch (Exception) {
      systemTheme = null;
    }
    // The progress display gets the window's Text lookup for its own strings.
    progress = new(Text, separatedMetrics: true);
    Title = Text("installerSetupTitle");
    AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.ico"));
    if (preview?.Background == true) PreviewBackground.Prepare(this);
    // No resize, minimise or maximise, and a border without a system title bar. The page draws its
    // own caption area, and UpdateDragRegions makes that area draggable.
    if (AppWindow.Presenter is OverlappedPresenter overlapped) {
      overlapped.IsResizable = false;
      overlapped.IsMaximizable = false;
      overlapped.IsMinimizable = false;
      overlapped.SetBorderAndTitleBar(true, false);
    }

    InstallerTheme.BindBrush(root, Panel.BackgroundProperty, "LabSurfaceBrush");
    // A preview forces its theme. Any value other than "dark" gives light.
    if (preview != null) root.RequestedTheme = preview.Theme == "dark" ? ElementTheme.Dark : ElementTheme.Light;
    // Header and footer keep their minimum heights.
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = SetupShell.HeaderMinHeight });
    // The body row takes whatever height the header and footer leave.
    root.RowDefinitions.Add(new RowDefinition { Height = new(1, GridUnitType.Star) });
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = SetupShell.FooterMinHeight });

    // Header 24/32/16; transparent background fills the drag region.
    headerRow = new() {
      Padding = new(32, 24, 32, 16),
      ColumnSpacing = 16,
      Background = new SolidColorBrush(Colors.Transparent),
    };
    // A fixed 48-point column, matching the icon's size.
    headerRow.ColumnDefinitions.Add(new() { Width = new(48) });
    headerRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    var icon = new Image {
      Source = new global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new(Path.Combine(AppContext.BaseDirectory, "Assets", "Installer.png"))),
      Width = 48,
      Height = 48,
    };
    // The icon is decorative. The raw view and the empty name keep it out of what screen readers
    // announce.
    AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
    AutomationProperties.SetName(icon, "");
    headerRow.Children.Add(icon);

    // The 44-point right margin equals SetupShell.ToolsClearance. It keeps the title clear of the
    // caption buttons laid over the header's top-right corner.
    var title = new StackPanel {
      Spacing = 4,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new(0, 0, 44, 0),
    };
    var titleText = InstallerTheme.Heading(Text("installerSetupTitle"), 20);
    titleText.TextWrapping = TextWrapping.Wrap;
    title.Children.Add(titleText);
    // This is only the first text. Render rewrites the line each time, adding the release tier's
    // badge when there is one.
    versionLine.Text = $"{Text("installerVersion")} {controller.Version}";
    title.Children.Add(versionLine);
    Grid.SetColumn(title, 1);
    headerRow.Children.Add(title);
    root.Children.Add(headerRow);

    body = new() { Spacing = 12 };
    hint.TextWrapping = TextWrapping.Wrap;
    // Clear every control state of the box, not only Normal.
    foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" }) {
      details.Resources["TextControlBackground" + state] = new SolidColorBrush(Colors.Transparent);
    }
    InstallerTheme.BindBrush(details, Control.ForegroundProperty, "LabSecondaryTextBrush");
    AutomationProperties.SetName(details, Text("installerSetupDetails"));
    // The stepper stays hidden until a stage is under way.
    stepper.Visibility = Visibility.Collapsed;
    body.Children.Add(stepper);
    stateHeader.Margin = new(0);

    // The status row: the title on the left, the percentage and the activity ring on the right.
    summary = new() { ColumnSpacing = 8 };
    summary.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    summary.Children.Add(stateHeader);

    // The activity group stays collapsed until Render sees a busy state.
    activity = new() { VerticalAlignment = VerticalAlignment.Center, ColumnSpacing = 8, Visibility = Visibility.Collapsed };
    // The percentage column never shrinks below 56 points. While the percentage text fits in that
    // width, the title column does not widen and narrow as the number changes length.
    activity.ColumnDefinitions.Add(new() { Width = GridLength.Auto, MinWidth = SetupShell.PercentSlotWidth });
    activity.ColumnDefinitions.Add(new() { Width = new(SetupShell.RingSlot) });
    progress.PercentageLabel.HorizontalAlignment = HorizontalAlignment.Right;
    progress.PercentageLabel.TextAlignment = TextAlignment.Right;
    progress.PercentageLabel.VerticalAlignment = VerticalAlignment.Center;
    activity.Children.Add(progress.PercentageLabel);
    progress.ActivityIndicator.HorizontalAlignment = HorizontalAlignment.Center;
    progress.ActivityIndicator.VerticalAlignment = VerticalAlignment.Center;
    Grid.SetColumn(progress.ActivityIndicator, 1);
    activity.Children.Add(progress.ActivityIndicator);
    Grid.SetColumn(activity, 1);
    summary.Children.Add(activity);
    // A failure wears the soft error band instead of a separate failure control.
    failureBand = new Border {
      CornerRadius = new(4),
      Child = summary,
    };
    // Groups the band and the hint at a 4-point spacing, tighter than the body's 12, so the hint
    // reads as part of the status.
    var failedStep = new StackPanel { Spacing = 4 };
    failedStep.Children.Add(failureBand);
    failedStep.Children.Add(hint);
    body.Children.Add(failedStep);
    progressCaption.Text = Text("installerSetupStageProgress");
    progressBlock.Children.Add(progressCaption);
    progressBlock.Children.Add(progress);
    body.Children.Add(progressBlock);

    // A two-by-two grid, so FitChannelRow can move the label from beside the choices to above them
    // without rebuilding anything.
    channelRow = new() { ColumnSpacing = 16, RowSpacing = 0 };
    channelRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    channelRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    channelRow.RowDefinitions.Add(new() { Height = GridLength.Auto });
    channelRow.RowDefinitions.Add(new() { Height = GridLength.Auto });
    channelLabel = InstallerTheme.Text(Text("installerUpdateChannel"), false);
    channelLabel.VerticalAlignment = VerticalAlignment.Center;
    channelRow.Children.Add(channelLabel);
    // Both radios get the same wiring: the localised label as content and automation name, and a
    // Checked handler that reports this channel.
    foreach (var (control, channel) in new[] { (stableChannel, "stable"), (betaChannel, "beta") }) {
      var label = Text(UpdateChannelPolicy.LabelKey(channel));
      control.Content = label;
      AutomationProperties.SetName(control, label);
      // Render sets IsChecked while settingChannel is true, so the handler returns there. Only a
      // real click journals and reaches ChooseChannel.
      control.Checked += (_, _) => {
        if (settingChannel) return;
        DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)("channel-" + channel), (DiagnosticWord)"setup", UiActionResult.Clicked));
        controller.ChooseChannel(channel);
      };
    }
    channels = InstallerParts.RadioGroup(horizontal: true, stableChannel, betaChannel);
    // The shared GroupName gives the two radios one Narrator position, so the group's own name is what says where they are.
    AutomationProperties.SetName(channels, channelLabel.Text);
    Grid.SetColumn(channels, 1);
    channelRow.Children.Add(channels);
    // Any width change of the row may change which layout fits, so the fit runs again.
    channelRow.SizeChanged += (_, _) => FitChannelRow();
    channelPanel.Children.Add(channelRow);
    // Stays collapsed until Render finds a channel choice on the welcome.
    channelPanel.Visibility = Visibility.Collapsed;
    body.Children.Add(channelPanel);
    devNotice.Visibility = Visibility.Collapsed;
    body.Children.Add(devNotice);
    disclosure.Header = Text("installerSetupDetails");
    disclosure.Content = details;
    // Scroll once the expanded details have been laid out.
    disclosure.Expanding += (_, _) => DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, ScrollDetailsIntoView);
    body.Children.Add(disclosure);
    bodyScroll.Content = body;
    // Horizontal scrolling is disabled, so the body wraps to the window width and scrolls only
    // vertically when its content is taller.
    bodyScroll.Padding = new(0, 8, 0, 8);
    body.Margin = new(32, 0, 32, 0);
    bodyScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
    bodyScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    Grid.SetRow(bodyScroll, 1);
    root.Children.Add(bodyScroll);

    // Starts as Cancel. Render switches the label to Close on failure, newer and restart states.
    secondary = InstallerTheme.Button(Text("installerCancel"), RequestClose, false);
    primary = InstallerTheme.Button(Text("installerSetupInstall"), Continue, primary: true);
    // Only the primary gets the emphasised look. The 36-point minimum height is what the
    // stacked-footer audit expects, since it flags buttons shorter than 35.5.
    foreach (var button in new[] { primary, secondary }) {
      InstallerTheme.Emphasis(button, button == primary);
      button.MinHeight = 36;
    }
    actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    actions.Children.Add(secondary);
    actions.Children.Add(primary);
    // A star column for the optional preview hint, and an Auto column that keeps the actions at
    // the right.
    footerContent = new() { ColumnSpacing = 16 };
    footerContent.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    footerContent.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
    if (preview != null) {
      // A preview marks its own window in the footer.
      var previewHint = InstallerTheme.Text(Text("installerPreviewPreparationHint"), true);
      previewHint.FontSize = 12;
      previewHint.TextWrapping = TextWrapping.Wrap;
      previewHint.MaxLines = 2;
      previewHint.TextTrimming = TextTrimming.CharacterEllipsis;
      // The hint is cut at two lines with an ellipsis, so the tooltip carries the full text. The
      // text-scale audit flags trimmed text that has no tooltip.
      ToolTipService.SetToolTip(previewHint, previewHint.Text);
      previewHint.VerticalAlignment = VerticalAlignment.Center;
      footerContent.Children.Add(previewHint);
    }
    Grid.SetColumn(actions, 1);
    footerContent.Children.Add(actions);
    footerRow = new() {
      Padding = new(32, 0, 32, 0),
      BorderThickness = new(0, 1, 0, 0),
      Child = footerContent,
    };
    InstallerTheme.BindBrush(footerRow, Border.BorderBrushProperty, "LabBorderBrush");
    Grid.SetRow(footerRow, 2);
    root.Children.Add(footerRow);

    // A fixed 32 by 32 button whose icon ignores the text scale, so the caption button keeps its
    // size at larger text.
    close = new() { Content = new FontIcon { Glyph = "\uE8BB", FontSize = 12, IsTextScaleFactorEnabled = false }, Width = 32, Height = 32, Padding = new(0), Style = (global::Microsoft.UI.Xaml.Style)Application.Current.Resources["SubtleButtonStyle"] };
    AutomationProperties.SetName(close, Text("installerClose"));
    close.Click += (_, _) => RequestClose();
    // Diagnostics precedes Close in the caption area.
    diagnostics = new(this, root, Text, DiagnosticContext, () => [], preview, false, "SetupDiagnostics", null, null);
    captionTools.Children.Add(diagnostics.Button);
    captionTools.Children.Add(close);
    // Added last and without a row, so it sits in row 0 and draws over the header.
    // UpdateDragRegions cuts its area out of the drag region.
    root.Children.Add(captionTools);
    InstallerFocus.Watch(root);
    Content = root;
    // Render resolves some brushes, such as the failure band, at the moment it runs, so a theme
    // change needs a new Render.
    root.ActualThemeChanged += (_, _) => Render();
    // A system close, such as Alt+F4, is cancelled unless CloseWindow has set closing. It then
    // goes through RequestClose, which decides whether to ignore it, refuse it, cancel or quit.
    AppWindow.Closing += (_, e) => {
      if (!closing) {
        e.Cancel = true;
        RequestClose();
      }
    };
    var escape = new KeyboardAccelerator { Key = global::Windows.System.VirtualKey.Escape };
    // The key is marked handled only when CloseOnEscape acted, so in every other state Escape is
    // left to the rest of the input chain.
    escape.Invoked += (_, e) => { if (CloseOnEscape()) e.Handled = true; };
    root.KeyboardAccelerators.Add(escape);
    // Seeds the tracker with the current snapshot before any Changed event arrives.
    steps.Observe(this.controller.Snapshot);
    this.controller.Changed += Changed;
    this.controller.CloseRequested += ClosedByController;
    this.controller.ActivationRequested += ComeForward;
    // Unhook from the controller so a late event never reaches a closed window.
    Closed += (_, _) => {
      diagnostics.Cancel();
      this.controller.Changed -= Changed;
      this.controller.CloseRequested -= ClosedByController;
      this.controller.ActivationRequested -= ComeForward;
      progress.Dispose();
      if (systemTheme != null) {
        systemTheme.Changed -= SystemThemeChanged;
        systemTheme = null;
      }
    };
    // Runs once the tree exists. It fits and renders first, then runs the preview steps in a fixed
    // order: details expansion, audit, diagnostics, lifecycle and dialog tests, then capture.
    root.Loaded += async (_, _) => {
      FitWindow();
      UpdateDragRegions();
      // Re-fit on a scale change and when the window lands on another display.
      root.XamlRoot.Changed += (_, _) => {
        FitWindow();
        UpdateDragRegions();
      };
      Render();
      LogFirstFrame();
      // The details sit past the fold at the window's minimum height;
      // expand them before the audit and before any capture.
      if (preview?.Scenario == "setup-error-details-open") {
        disclosure.IsExpanded = true;
        await Turn(DispatcherQueuePriority.Low);
      }
      // Runs after the optional expansion, so a details-open scene is measured expanded.
      AuditPreview();
      if (preview?.Page == "setup-diagnostics-test") {
        // The diagnostics audit counts controller actions through the preview controller and
        // throws with any other controller. A close request is offered only when the phase is not
        // busy.
        await PreviewDiagnosticsAudit.Run(root, diagnostics, close, () => {
          UpdateDragRegions();
          return passthrough;
        }, preview, "SetupDiagnostics", () => controller is PreviewPreparationController setup
          ? setup.StartCount + setup.CancelCount + setup.OpenMaintenanceCount
          : throw new InvalidOperationException("The Setup diagnostics audit needs the preview Setup controller"), InstallerPolicy.IsBusy(controller.Snapshot.Phase) ? null : PreviewCloseRequest);
      }
      if (preview?.Page == "setup-lifecycle-test") await AuditSetupLifecycle();
      if (preview?.Page == "setup-dialog-test") {
        await PreviewDialogAudit.Run(root, preview, Text);
      }
      if (preview?.CapturePath != null) {
        // Seed two byte advances before the capture, so the window shows an advancing readout
        // rather than the first sample it painted.
        if (controller.Snapshot.Telemetry is { Unit: "bytes" } baseline) {
          // The two samples keep the baseline and advance Completed by 400 KiB after 1 s and 800
          // KiB after 2 s, which gives a steady 409,600 bytes per second.
          progress.SeedPreview(preview, [
            baseline with { Sequence = 2, ElapsedMs = 1000, Completed = baseline.Completed + 400 * 1024 },
            baseline with { Sequence = 3, ElapsedMs = 2000, Completed = baseline.Completed + 800 * 1024 },
          ]);
        }
        // Run the contrast and text-scale audits again against the captured state.
        if (preview.AuditPath != null) {
          textScaleAudited = false;
          contrastAudited = false;
        }
        await Task.Delay(400);
        // After the capture, the audit runs again. That is the pass the cleared contrast and
        // text-scale flags are for.
        await PreviewCapture.Capture(this, preview, null);
        AuditPreview();
        if (preview.CloseAfterCapture) {
          CloseWindow();
        }
      }
    };
    // The drag regions depend on the root's width and on where the caption tools sit, so both size
    // changes rebuild them.
    root.SizeChanged += (_, _) => UpdateDragRegions();
    captionTools.SizeChanged += (_, _) => UpdateDragRegions();
    // Size the window before it is shown, so the first frame already has its real shape.
    FitWindow();
  }


  /// <summary>
  /// Builds the diagnostics context from the current snapshot on every call, so an export reflects
  /// the state at that moment.
  /// </summary>
  DiagnosticUiContext DiagnosticContext() {
    var snapshot = controller.Snapshot;
    // Uses ErrorCode when present. Otherwise it takes the text of Detail before the first ':' or
    // newline, trimmed; "abc: text" gives "abc". The candidate is passed on only if
    // DiagnosticCode.IsCode accepts it, and an empty string is passed otherwise.
    var code = snapshot.ErrorCode ?? snapshot.Detail?.Split([':', '\n'], 2)[0].Trim() ?? "";
    return new("setup", "setup", snapshot.Phase.ToString(), snapshot.MessageKey, DiagnosticCode.IsCode(code) ? code : "", snapshot.ExitCode, snapshot.Progress, controller.LogPath ?? "", DiagnosticCode.IsCode(code) ? code : "", "", "", "", "", "", controller.Version, ReleaseVersion.MaintenanceRevision, "", "", snapshot.Tier.ToString().ToLowerInvariant(), controller.ChannelChoice?.Selected ?? "", controller.Options.Language);
  }

  /// <summary>
  /// Creates a resource context on each call with the controller's language as qualifier, so every
  /// lookup follows the language in the options and reads from the "Resources" subtree.
  /// </summary>
  string Text(string key) {
    var context = resources.CreateResourceContext();
    context.QualifierValues["Language"] = controller.Options.Language;
    return resources.MainResourceMap.GetSubtree("Resources").GetValue(key, context).ValueAsString;
  }



  /// <summary>Sizes the client area to 560 by 360 points for the window's display and centres it on the work area.</summary>
  void FitWindow() {
    // Fit the client area, including DPI, for whichever monitor the window lands on.
    var dpi = WindowNative.GetWindowHandle(this);
    // Physical DPI over 96: 96 dpi gives 1.0, 144 gives 1.5.
    var current = GetDpiForWindow(dpi) / 96d;
    // An XamlRoot change that leaves the DPI as it was returns here, so the window is neither
    // resized nor moved back to the centre.
    if (current == scale) return;
    scale = current;
    // Two passes. The first sets the outer size to the target. GetClientRect then shows how much
    // the frame takes, and the second resize adds that back. At scale 1.5 the target is 840 by
    // 540; if the client comes back 8 narrower and 31 shorter, the window grows by 8 and 31.
    AppWindow.Resize(new((int)(560 * scale), (int)(360 * scale)));
    GetClientRect(WindowNative.GetWindowHandle(this), out var client);
    AppWindow.Resize(new(AppWindow.Size.Width + (int)(560 * scale) - (client.Right - client.Left), AppWindow.Size.Height + (int)(360 * scale) - (client.Bottom - client.Top)));
    // The work area of the display that holds the window, or of the primary display when none is
    // found.
    var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
    if (preview?.Background == true) {
      // The preview background places the window itself.
      PreviewBackground.Place(this);
      return;
    }
    // Centres on the work area with integer halves, using the final outer size from the second
    // resize.
    AppWindow.Move(new(work.X + (work.Width - AppWindow.Size.Width) / 2, work.Y + (work.Height - AppWindow.Size.Height) / 2));
  }


  /// <summary>Rebuilds the title bar's drag areas around the caption buttons, which stay clickable.</summary>
  void UpdateDragRegions() {
    // Needs a loaded root with a width. The scale used is the rasterization scale, physical pixels
    // per logical point.
    if (!root.IsLoaded || root.XamlRoot?.RasterizationScale is not { } scale || root.ActualWidth <= 0) return;
    var width = (int)Math.Floor(root.ActualWidth * scale);
    // The drag strip is at least the header's minimum height: 100 points at scale 1.5 gives 150
    // pixels.
    var height = (int)Math.Floor(Math.Max(SetupShell.HeaderMinHeight, headerRow?.ActualHeight ?? 0) * scale);
    // Where the caption tools start, in root coordinates.
    var group = captionTools.TransformToVisual(root).TransformPoint(new(0, 0));
    var left = (int)Math.Floor(group.X * scale);
    var buttonBottom = (int)Math.Ceiling((group.Y + captionTools.ActualHeight) * scale);
    var inputSource = Microsoft.UI.Input.InputNonClientPointerSource.GetForWindowId(AppWindow.Id);
    // Two caption rectangles leave a hole for the tools. For width 840, tools at x 760 and bottom
    // 72, with height 150, they are (0,0,760,72) and (0,72,840,78), and the passthrough is
    // (760,0,80,72).
    inputSource.SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Caption, [new(0, 0, left, buttonBottom), new(0, buttonBottom, width, height - buttonBottom)]);
    // Kept so the diagnostics audit can check the same rectangle that was applied.
    passthrough = [new(left, 0, width - left, buttonBottom)];
    inputSource.SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Passthrough, passthrough);
  }

  /// <summary>
  /// ComeForward uses it to raise the window, and falls back to flashing when it is refused.
  /// </summary>
  [DllImport("user32.dll")]
  static extern bool SetForegroundWindow(nint hwnd);

  /// <summary>Renders each controller change on the UI thread.</summary>
  void Changed(InstallSnapshot value) =>
    DispatcherQueue.TryEnqueue(() => { steps.Observe(value); Render(); AuditPreview(); });

  /// <summary>Measures the Setup page's own text and writes the preview's layout audit.</summary>
  void AuditPreview() {
    // Audits only with an audit path and a loaded root.
    if (preview?.AuditPath == null || !root.IsLoaded || root.XamlRoot == null) return;
    // Forces layout first, so the measurements reflect the Render that just ran.
    root.UpdateLayout();
    MeasureSetupText();
    PreviewLayoutAudit.Write(this, preview);
  }

  /// <summary>Measures what the layout dump cannot see: body text past the viewport, the page's own places, a channel row that no longer fits, a title that wraps, and details cut below the fold.</summary>
  void MeasureSetupText() {
    // Defined for any caller, but the measurements only apply to previews.
    if (preview == null) return;
    // Reports each code-and-name pair once, so repeated passes keep only the first detail.
    void Record(string code, string name, object detail) { if (recordedIssues.Add($"{code}|{name}")) preview.RecordAuditIssue(new { code, scene = "PreparationWindow", name, detail }); }
    // Body rows are checked only on the setup page with details collapsed. The expanded case is
    // measured against the fold further down.
    if (preview.Page == "setup" && !disclosure.IsExpanded) {
      // Measured against the body's own viewport, between header and footer.
      var viewportBottom = bodyScroll.ActualHeight - bodyScroll.Padding.Bottom;
      foreach (var (code, row) in SetupBodyAudit.Issues(BodyTextRows(), viewportBottom)) Record(code, row.Name, new { top = Math.Round(row.Top, 1), bottom = Math.Round(row.Bottom, 1), viewportBottom = Math.Round(viewportBottom, 1) });
    }
    if (preview.Page == "setup") MeasureSetupLook(Record);
    // Scenes outside both measured lists, other than details-open, end after the page-look checks.
    if (!measuredScenes.Contains(preview.Scenario) && !bodyMeasuredScenes.Contains(preview.Scenario) && preview.Scenario != "setup-error-details-open")
      return;
    if (channelPanel.Visibility == Visibility.Visible) {
      // Both choices must end inside the channel row.
      var widest = Math.Max(
        stableChannel.TransformToVisual(channelRow).TransformPoint(new(stableChannel.ActualWidth, 0)).X,
        betaChannel.TransformToVisual(channelRow).TransformPoint(new(betaChannel.ActualWidth, 0)).X);
      // One point of tolerance covers rounding in the transformed coordinates.
      if (widest > channelRow!.ActualWidth + 1) {
        Record("CHANNEL_ROW_CLIPPED", status.Text, new { x = Math.Round(widest, 1), width = Math.Round(channelRow.ActualWidth, 1) });
      }
    }
    if (channelPanel.Visibility == Visibility.Visible) {
      // The same measurement at the larger text scales, through the fit that decides the layout.
      Control[] texts = [stableChannel, betaChannel];
      // The two radios' sizes come first and the label's size last, so originalFonts[^1] is always
      // the label's.
      List<double> originalFonts = [.. texts.Select(control => control.FontSize), channelLabel!.FontSize];
      try {
        foreach (var multiplier in new[] { 1.5, 2.0 }) {
          // When only the default text scale is wanted, no enlarged pass runs, but the finally
          // block still restores and refits.
          if (PreviewContext.OnlyDefaultTextScale) break;
          for (var index = 0; index < texts.Length; index++) texts[index].FontSize = originalFonts[index] * multiplier;
          channelLabel.FontSize = originalFonts[^1] * multiplier;
          // Refits first, so the measurement sees the layout that the enlarged font actually leads
          // to, not the one chosen at normal size.
          FitChannelRow();
          root.UpdateLayout();
          var scaledWidest = Math.Max(
            stableChannel.TransformToVisual(channelRow).TransformPoint(new(stableChannel.ActualWidth, 0)).X,
            betaChannel.TransformToVisual(channelRow).TransformPoint(new(betaChannel.ActualWidth, 0)).X);
          if (scaledWidest > channelRow!.ActualWidth + 1) Record("CHANNEL_ROW_CLIPPED", status.Text + " @" + multiplier, new { x = Math.Round(scaledWidest, 1), width = Math.Round(channelRow.ActualWidth, 1), scale = multiplier });
        }
      } finally {
        // Restores sizes, fit and layout even when a measurement throws, so the page returns to
        // its real layout.
        for (var index = 0; index < texts.Length; index++) texts[index].FontSize = originalFonts[index];
        channelLabel.FontSize = originalFonts[^1];
        FitChannelRow();
        root.UpdateLayout();
      }
    }
    // Scenes in bodyMeasuredScenes only get the channel-row check above.
    if (!bodyMeasuredScenes.Contains(preview.Scenario)) {
      if (measuredScenes.Contains(preview.Scenario)) {
        // The title must stay on one line.
        var line = new TextBlock { Text = "A", FontSize = status.FontSize, FontFamily = status.FontFamily, FontWeight = status.FontWeight };
        // Measures one line of the same font. If that line is 28 points high, a title taller than
        // 42 counts as wrapped.
        line.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        if (status.ActualHeight > line.DesiredSize.Height * 1.5) Record("TEXT_CLIPPED", status.Text, new { oneLine = Math.Round(line.DesiredSize.Height, 1), height = Math.Round(status.ActualHeight, 1), width = Math.Round(status.ActualWidth, 1) });
      } else if (disclosure.IsExpanded && details.ActualHeight > 0) {
        // bodyScroll scrolls by design, so the expanded details are measured against its own viewport.
        var detailsBottom = details.TransformToVisual(bodyScroll).TransformPoint(new(0, details.ActualHeight)).Y;
        // The details count as cut when their bottom lies more than one point below the viewport.
        if (detailsBottom > bodyScroll.ActualHeight + 1) Record("DETAILS_BELOW_FOLD", details.Text, new { bottom = Math.Round(detailsBottom, 1), viewport = Math.Round(bodyScroll.ActualHeight, 1) });
      }
    }
  }

  /// <summary>Every visible text in the body, found by walking the content under the scroll viewer.</summary>
  List<SetupBodyRow> BodyTextRows() {
    // Collects the body's visible text with its top and bottom relative to bodyScroll, so text
    // past the viewport has a top beyond its height.
    var rows = new List<SetupBodyRow>();
    void Walk(DependencyObject node) {
      // A collapsed element ends the walk of its whole subtree, and so do the collapsed details.
      if (node is UIElement element && element.Visibility == Visibility.Collapsed || node == details && !disclosure.IsExpanded) return;
      // Only text that takes space, is not fully transparent and is not blank counts as a row.
      if (node is TextBlock text && text.ActualHeight > 0 && text.Opacity > 0 && !string.IsNullOrWhiteSpace(text.Text)) {
        var top = text.TransformToVisual(bodyScroll).TransformPoint(new(0, 0)).Y;
        rows.Add(new(text.Text, top, top + text.ActualHeight));
      }
      for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++) Walk(VisualTreeHelper.GetChild(node, index));
    }
    Walk((DependencyObject)bodyScroll.Content);
    return rows;
  }

  /// <summary>
  /// The controller may raise this off the UI thread, so the close is queued.
  /// </summary>
  void ClosedByController() {
    DispatcherQueue.TryEnqueue(CloseWindow);
  }

  /// <summary>
  /// Sets closing before Close, so the AppWindow.Closing handler lets this close go through instead
  /// of cancelling it.
  /// </summary>
  void CloseWindow() {
    closing = true;
    if (systemTheme != null) {
      systemTheme.Changed -= SystemThemeChanged;
      systemTheme = null;
    }
    Close();
  }

  // A live theme or contrast switch has to reach the window's own colours while it is still open.
  void SystemThemeChanged(ThemeSettings sender, object args) =>
    DispatcherQueue.TryEnqueue(() => {
      // Queued callbacks can run after CloseWindow. The closing check keeps them away from the
      // closed window.
      if (closing) return;
      // Updates the shared high-contrast flag before refreshing, so both the theme refresh and
      // Render read the new value.
      InstallerTheme.SystemHighContrast = sender.HighContrast;
      InstallerTheme.RefreshSystemTheme(root);
      Render();
    });

  /// <summary>
  /// Tries each case in order: settling states are ignored, busy steps that cannot be cancelled are
  /// refused, busy steps are cancelled, and idle windows quit. An idle quit asks first when a
  /// diagnostics export is running.
  /// </summary>
  void RequestClose() {
    var snapshot = controller.Snapshot;
    // Opening maintenance counts whether this window started it (opening) or the controller
    // reports it.
    var openingMaintenance = opening || controller.IsOpeningMaintenance;
    var terminal = snapshot.Phase is InstallPhase.Completed or InstallPhase.Deferred;
    var settling = openingMaintenance || terminal;
    if (settling) {
      DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)"setup-close", (DiagnosticWord)"setup", UiActionResult.AlreadyInProgress));
      return;
    }
    var busy = InstallerPolicy.IsBusy(snapshot.Phase);
    // A busy step that cannot be cancelled keeps the window open; nothing pretends it has ended.
    if (busy && !controller.CanCancel) {
      DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)"setup-cancel", (DiagnosticWord)"setup", UiActionResult.Redirected));
      // Renders again from the unchanged snapshot, so the page keeps showing the not-cancellable
      // state.
      Render();
      return;
    }
    DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)(busy ? "setup-cancel" : "setup-close"), (DiagnosticWord)"setup", UiActionResult.Clicked));
    if (busy) {
      // Closing and cancelling are disabled at once, without waiting for the controller's next
      // Changed. cancelRequested keeps Render from enabling them again while still busy.
      cancelRequested = true;
      controller.Cancel();
      close.IsEnabled = secondary.IsEnabled = settling = false;
    } else {
      // A running diagnostics export is confirmed before the window closes on it.
      if (diagnostics.Busy) {
        // Not awaited. The dialog decides later whether the window closes.
        _ = ConfirmCloseWhileExporting();
        return;
      }
      // Quit is sent before the window closes.
      controller.Quit();
      CloseWindow();
    }
  }

  async Task ConfirmCloseWhileExporting() {
    // Returns when a confirmation is already open or another dialog holds the gate, so a second
    // request shows nothing.
    if (closeAsking || DialogGate.IsBusy(root.XamlRoot)) return;
    closeAsking = true;
    try {
      // The primary button discards the export and closes. Any other result keeps the window and
      // the export.
      var discard = await DialogGate.ShowAsync(InstallerDialog.Create(root.XamlRoot, Text("installerHomeCloseTitle"), DialogKind.ConfirmSafe, [InstallerDialog.Paragraph(Text("installerDiagnosticsCloseExporting"))], Text("installerDiagnosticsCloseDiscard"), Text("installerDiagnosticsCloseWait"))) == ContentDialogResult.Primary;
      DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)"setup-close-export", (DiagnosticWord)"setup", discard ? UiActionResult.Clicked : UiActionResult.Cancelled));
      // The window may have closed while the dialog was open, so closing is checked again.
      if (discard && !closing) {
        controller.Quit();
        CloseWindow();
      }
    } finally { closeAsking = false; }
  }

  /// <summary>
  /// For the diagnostics audit: returns the dialog that RequestClose opens within 2 s, or null if
  /// none opens in time.
  /// </summary>
  async Task<ContentDialog?> PreviewCloseRequest() {
    var opened = new TaskCompletionSource<ContentDialog>(TaskCreationOptions.RunContinuationsAsynchronously);
    // Subscribed before RequestClose runs, so a dialog that opens during the call is not missed.
    // Continuations run asynchronously, so they do not execute inside the Opened handler.
    void Presenting(ContentDialog dialog) => dialog.Opened += (_, _) => opened.TrySetResult(dialog);
    DialogGate.Presenting += Presenting;
    try {
      RequestClose();
      await Task.WhenAny(opened.Task, Task.Delay(TimeSpan.FromSeconds(2)));
      return opened.Task.IsCompletedSuccessfully ? opened.Task.Result : null;
    } finally {
      DialogGate.Presenting -= Presenting;
    }
  }

  /// <summary>
  /// Takes one of three paths: it opens maintenance for the Open intent or a Repairable phase,
  /// detects again for the Detect intent, and otherwise starts a new install attempt.
  /// </summary>
  async void Continue() {
    // Ignored while a maintenance opening is being awaited.
    if (opening) return;
    DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)"setup-continue", (DiagnosticWord)"setup", UiActionResult.Clicked));
    // Set before any path, so a completed run that this window started keeps its stepper.
    started = true;
    if (controller.PreparationIntent == PreparationIntent.Open
        || controller.Snapshot.Phase == InstallPhase.Repairable) {
      // Render shows the busy state before the await. The finally block clears it even if
      // OpenMaintenance throws.
      opening = true;
      Render();
      try {
        await controller.OpenMaintenance();
      } finally {
        opening = false;
        Render();
      }
    } else if (controller.PreparationIntent == PreparationIntent.Detect) {
      // Check again right away instead of asking the user to relaunch.
      controller.Detect();
    } else {
      // The attempt rises and the tracker resets before Start, so the first snapshot of the new
      // run already uses the new progress id and fresh stage history.
      attempt++;
      steps.Reset();
      controller.Start(InstallOperation.Install);
    }
  }

  /// <summary>Escape cancels a running preparation through the same path as the cancel button, and closes an idle window.</summary>
  bool CloseOnEscape() {
    // Returns whether it acted, so the accelerator marks Escape handled only then.
    if (!EscapeCloses()) return false;
    RequestClose();
    return true;
  }

  /// <summary>
  /// The policy gets the phase, whether an opening or close is settling, and whether any popup is
  /// open in this window's root.
  /// </summary>
  bool EscapeCloses() =>
    SetupKeyboardPolicy.EscapeCloses(controller.Snapshot.Phase, opening || controller.IsOpeningMaintenance || closing, root.XamlRoot != null && VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).Count > 0);

  /// <summary>
  /// Queued because activation can be requested off the UI thread. The count and the journal entry
  /// happen in a preview too.
  /// </summary>
  void ComeForward() => DispatcherQueue.TryEnqueue(() => {
    if (closing) return;
    activations++;
    DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)"setup-second-launch", (DiagnosticWord)"setup", UiActionResult.Clicked));
    // A preview only counts the activation.
    if (preview != null) return;
    var handle = WindowNative.GetWindowHandle(this);
    // Shows the window before raising it, in case it was hidden.
    AppWindow.Show();
    // Refused while another application is in front, so flash the button for that case.
    if (!SetForegroundWindow(handle)) {
      // Size must be the struct's own marshalled size. A Timeout of 0 uses the default blink rate,
      // and Count 3 flashes three times.
      var flash = new FlashInfo {
        Size = (uint)Marshal.SizeOf<FlashInfo>(),
        Window = handle,
        Flags = 0xF /* FLASHW_ALL | FLASHW_TIMERNOFG */,
        Count = 3,
      };
      FlashWindowEx(ref flash);
    }
  });

  /// <summary>Waits for one turn of the UI queue at the given priority.</summary>
  Task Turn(DispatcherQueuePriority priority = DispatcherQueuePriority.Normal) {
    var turn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // If the queue refuses the item, the task completes at once, so awaiting never hangs.
    if (!DispatcherQueue.TryEnqueue(priority, () => turn.TrySetResult())) turn.TrySetResult();
    return turn.Task;
  }

  /// <summary>Brings the expanded details into the body's viewport, since a failure report ends at this control.</summary>
  void ScrollDetailsIntoView() {
    try {
      bodyScroll.UpdateLayout();
      // Scrolls to the bottom without animation. If the scroll viewer refuses, the details are
      // brought into view aligned to their bottom.
      if (!bodyScroll.ChangeView(null, bodyScroll.ScrollableHeight, null, true)) {
        details.StartBringIntoView(new() { VerticalAlignmentRatio = 1, AnimationDesired = false });
      }
    } catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
  }

  /// <summary>Puts the label beside the two choices, stacks the choices when they do not fit beside it, and moves the label above them when even that does not fit.</summary>
  void FitChannelRow() {
    // Waits until the row has a width, since every decision compares against it.
    if (channelRow!.ActualWidth <= 0) return;
    void Place(bool labelAbove) {
      Grid.SetRow(channelLabel, 0);
      Grid.SetColumn(channelLabel, 0);
      Grid.SetColumnSpan(channelLabel, labelAbove ? 2 : 1);
      Grid.SetRow(channels, labelAbove ? 1 : 0);
      Grid.SetColumn(channels, labelAbove ? 0 : 1);
      Grid.SetColumnSpan(channels, labelAbove ? 2 : 1);
      channelRow.RowSpacing = labelAbove ? 4 : 0;
    }
    // Back to label-left, side by side, before measuring anything.
    Place(labelAbove: false);
    channels!.Orientation = Orientation.Horizontal;
    channels.Spacing = 16;
    // Measured without limits, so DesiredSize is the natural width of the choices.
    channels.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
    channelLabel!.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
    // Side by side fits when the choices' width is no more than the row minus label and spacing.
    // For a 496-point row and a 110-point label, that is 370.
    if (channels.DesiredSize.Width <= channelRow.ActualWidth - channelLabel.DesiredSize.Width - channelRow.ColumnSpacing) return;
    // Otherwise the choices are stacked, which leaves only their widest label as the width.
    channels.Orientation = Orientation.Vertical;
    channels.Spacing = 8;
    channels.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
    // If even the stacked choices do not fit beside the label, the label moves above them across
    // both columns.
    if (channels.DesiredSize.Width > channelRow.ActualWidth - channelLabel.DesiredSize.Width - channelRow.ColumnSpacing) Place(labelAbove: true);
  }

  /// <summary>Lays the footer's buttons on one right-aligned line, and stacks them when the line does not fit.</summary>
  void FitFooter() {
    // Resets to one line and normal padding first, so a footer stacked earlier can return to one
    // line.
    actions!.Orientation = Orientation.Horizontal;
    footerRow!.Padding = new(32, 0, 32, 0);
    actions.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
    // The width left for the buttons. Before layout 560 is used: 560 - 64 - 16 = 480, and a
    // preview reserves another 120 for its hint, leaving 360.
    var available = (footerRow.ActualWidth > 0 ? footerRow.ActualWidth : 560) - footerRow.Padding.Left - footerRow.Padding.Right - footerContent!.ColumnSpacing - (preview != null ? 120 : 0);
    if (actions.DesiredSize.Width > available) {
      // A stacked footer gets 12 points of vertical padding, the value of
      // SetupShell.StackedFooterInset. The text-scale audit checks that inset.
      actions.Orientation = Orientation.Vertical;
      footerRow.Padding = new(32, 12, 32, 12);
    }
  }

  void LogFirstFrame() {
    // Journal the first rendered frame once, outside a preview.
    if (firstFrameLogged || preview != null) return;
    firstFrameLogged = true;
    // Errors from the subscription are ignored, and the first frame then goes unjournaled.
    try { CompositionTarget.Rendering += FirstFrameViewReady; } catch (Exception) { }
  }

  static void FirstFrameViewReady(object? sender, object args) {
    // Unsubscribes first, so the handler runs for a single frame.
    CompositionTarget.Rendering -= FirstFrameViewReady;
    // The time since the process started; left out when the start time cannot be read.
    long? total = null;
    // Clamped at zero. It stays null when the start time cannot be read.
    try { using var process = Process.GetCurrentProcess(); total = Math.Max(0, (long)(DateTime.Now - process.StartTime).TotalMilliseconds); } catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
    DiagnosticJournal.Write(new SetupFirstFrameEvent(total));
  }
  void Render() {
    var snapshot = controller.Snapshot;
    // A maintenance opening started here counts as busy even when the snapshot's phase does not.
    var busy = InstallerPolicy.IsBusy(snapshot.Phase) || opening;
    // A pending cancel ends once the phase is no longer busy.
    if (!busy) cancelRequested = false;
    // Both network and general failures count as failed, but only Failed gets the failure title
    // kind and band.
    var failed = snapshot.Phase is InstallPhase.NetworkUnavailable or InstallPhase.Failed;
    var faulted = snapshot.Phase == InstallPhase.Failed;
    // An uncancellable Applying phase is a switch that cannot be stopped. Any pending cancel is
    // dropped then, since it cannot take effect.
    var switching = busy && !opening && !controller.CanCancel && snapshot.Phase == InstallPhase.Applying;
    if (switching) cancelRequested = false;
    var retryNeedsClose = failed && !controller.CanRetry;
    var newer = controller.PreparationIntent == PreparationIntent.Newer;
    // The welcome is offered only while idle.
    var offeringWelcome = PreparationStages.IsWelcome(snapshot) && !busy;
    {
      var title = Text(snapshot.MessageKey);
      var titleKind = faulted ? StatusKind.Failure : StatusKind.Neutral;
      // The header is reset only when its kind or text differs.
      if (stateHeader.Kind != titleKind || status.Text != title) stateHeader.Set(titleKind, title);
    }
    // The band's -12 margin and 12 padding cancel out, so the title keeps its left edge and the
    // background reaches 12 points past it. The look audit expects the band at SideInset -
    // FailureInset = 20.
    failureBand!.Background = faulted ? InstallerTheme.Brush(root, "LabDangerSurfaceBrush") : null;
    failureBand.Padding = faulted ? new(12, 8, 12, 8) : new(0);
    failureBand.Margin = faulted ? new(-12, 0, -12, 0) : new(0);
    // While busy, the status row keeps the height of one activity ring.
    summary!.MinHeight = busy ? 32 : 0;
    activity!.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    // The version line carries the release tier's badge when there is one.
    versionLine.Text = $"{Text("installerVersion")} {controller.Version}{(ReleaseTierPolicy.BadgeKey(this.controller.Snapshot.Tier) is { } badge ? $" · {Text(badge)}" : "")}";
    var installed = controller.InstalledVersion;
    // While elevating or confirming the opening, the page does not say the step cannot be cancelled.
    var notCancellableElevating = busy && snapshot.NativeProgress is { } native && native.IsValid && native.Stage == "elevate";
    var notCancellableOpening = busy && snapshot.MessageKey == "installerSetupConfirmingOpened";
    // The not-cancellable wording is used only for a switch that is neither elevating nor
    // confirming the opening.
    var notCancellable = switching && !notCancellableElevating && !notCancellableOpening;
    // The first match wins: not cancellable, then busy, then failed (relaunch hint when no retry
    // is possible, except after an unfinished previous run), then restart, then newer, then the
    // welcome.
    var hintKey = notCancellable ? "installerSetupInstallNotCancellable"
      : busy ? "installerSetupWait"
      : failed ? (retryNeedsClose && snapshot.MessageKey != "installerSetupPreviousUnfinished" ? "installerSetupRelaunchHint" : SetupFailurePresentation.HintKey(snapshot.MessageKey))
      : snapshot.Phase == InstallPhase.NeedsRestart ? SetupFailurePresentation.HintKey(snapshot.MessageKey)
      : newer ? "installerSetupNewerHint"
      : SetupWelcomePresentation.HintKey(snapshot, installed != null);
    var hintText = Text(hintKey);
    // The installed hint gets the installed version in its placeholder. The installed-welcome
    // audit checks that no '{' remains.
    if (hintKey == "installerSetupInstalledHint") hintText = string.Format(hintText, installed);
    hint.Text = hintText;
    // A release tier's notice shows on the welcome only.
    var noticeKey = ReleaseTierPolicy.NoticeKey(snapshot.Tier);
    var notice = noticeKey != null ? Text(noticeKey) : null;
    var showNotice = ReleaseTierPolicy.ShowsSetupNotice(notice, offeringWelcome && !newer && !failed);
    if (showNotice && devNotice.TextBlock.Text != notice) devNotice.Set(StatusKind.Notice, notice!);
    devNotice.Visibility = showNotice ? Visibility.Visible : Visibility.Collapsed;
    // While busy, the hint shows only to say that the step cannot be cancelled.
    hint.Visibility = busy && !notCancellable ? Visibility.Collapsed : Visibility.Visible;
    // Announced only when the message itself changes.
    if (announcements.Changed("setup", snapshot.MessageKey)) {
      // The status and, when shown, the hint are read out together as one announcement.
      InstallerTheme.Announce(status,
        status.Text + (hint.Visibility == Visibility.Visible && hint.Text.Length > 0 ? " " + hint.Text : ""),
        snapshot.Phase is InstallPhase.Repairable or InstallPhase.NetworkUnavailable or InstallPhase.Failed or InstallPhase.NeedsRestart,
        activityId: "setup-status");
    }
    // The channel can be chosen on the welcome once the choice has arrived.
    var channelChoice = offeringWelcome ? controller.ChannelChoice : null;
    channelPanel.Visibility = channelChoice != null ? Visibility.Visible : Visibility.Collapsed;
    if (channelChoice != null) {
      // The finally block clears the flag even if a write throws, so later user clicks are not
      // silenced.
      settingChannel = true;
      try {
        // Without a Stable release, Stable is disabled and gets its not-yet-available label.
        stableChannel.IsEnabled = channelChoice.StableAvailable;
        stableChannel.IsChecked = channelChoice.Selected == "stable";
        betaChannel.IsChecked = channelChoice.Selected == "beta";
        var stableLabel = Text(UpdateChannelPolicy.SetupLabelKey("stable", channelChoice.StableAvailable));
        stableChannel.Content = stableLabel;
        AutomationProperties.SetName(stableChannel, stableLabel);
      } finally { settingChannel = false; }
      // The Stable label may have changed length, so the row is fitted again.
      FitChannelRow();
    }
    var activeStep = PreparationStages.Current(snapshot);
    // Needs an active stage and no welcome. Completed shows the stepper only if this window
    // started the run.
    var showStepper = activeStep != null && !offeringWelcome && (started || snapshot.Phase != InstallPhase.Completed);
    stepper.Visibility = showStepper ? Visibility.Visible : Visibility.Collapsed;
    if (showStepper) RenderStepper(snapshot);
    // Position of the active stage among all stages. Index 1 of three formats as 2 and 3. Empty
    // when no stage is active.
    progress.StagePosition = activeStep is { } step ? string.Format(Text("installerSetupStagePosition"), PreparationStages.All.ToList().IndexOf(step) + 1, PreparationStages.All.Count) : "";
    progressBlock.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    progressCaption.Text = Text(PreparationStages.CaptionKey(snapshot, opening));
    // The phase sample is tagged with the current attempt's id, so it joins the progress lifetime
    // that Continue started.
    progress.Update(ProgressId, snapshot.MessageKey, busy, PreparationStages.PhasePercentage(snapshot), PreparationStages.PhaseSample(snapshot) is { } phase ? phase with { OperationId = ProgressId } : null, busy || failed);
    // The percentage shows only while busy, and only when it has text.
    progress.PercentageLabel.Visibility = busy && progress.PercentageLabel.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    var lockedBusy = opening || controller.IsOpeningMaintenance || cancelRequested || switching;
    var ok = lockedBusy || snapshot.Phase is InstallPhase.Completed or InstallPhase.Deferred;
    // Close and Cancel are off while a step is locked or the run has ended in Completed or
    // Deferred.
    close.IsEnabled = secondary.IsEnabled = !ok;
    // The primary is hidden while busy, for a newer version, when a failure needs a relaunch, and
    // when a restart is needed.
    primary.Visibility = busy || newer || retryNeedsClose || snapshot.Phase == InstallPhase.NeedsRestart ? Visibility.Collapsed : Visibility.Visible;
    var action = snapshot.Phase == InstallPhase.Repairable ? "installerSetupReopen"
      : failed ? SetupFailurePresentation.ActionKey(controller.PreparationIntent)
      : controller.PreparationIntent switch {
        PreparationIntent.Update => "installerSetupUpdate",
        PreparationIntent.Repair => "installerSetupRepair",
        PreparationIntent.Open => "installerSetupReopen",
        _ => SetupWelcomePresentation.OffersCheckAndOpen(snapshot, controller.PreparationIntent, installed != null) ? "installerSetupCheckAndOpen" : "installerSetupInstall",
      };
    primary.Content = Text(action);
    AutomationProperties.SetName(primary, Text(action));
    // Failed, newer and restart states close the window, so the button says Close there. Every
    // other state says Cancel.
    secondary.Content = Text(failed || newer || snapshot.Phase == InstallPhase.NeedsRestart ? "installerClose" : "installerCancel");
    AutomationProperties.SetName(secondary, (string)secondary.Content);
    // One line each for the detail and the log path, leaving out empty values. The disclosure
    // appears only on failure, and only with text.
    details.Text = string.Join("\n", new[] { snapshot.Detail, controller.LogPath }.Where(value => !string.IsNullOrEmpty(value)));
    disclosure.Visibility = failed && details.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    // Each failure is journaled once.
    var failureKey = failed ? $"{snapshot.MessageKey}|{snapshot.Detail}" : "";
    if (failureKey != journaledFailure) {
      journaledFailure = failureKey;
      // Derives the code the same way DiagnosticContext does.
      var code = snapshot.ErrorCode ?? snapshot.Detail?.Split([':', '\n'], 2)[0].Trim() ?? "";
      if (failed) DiagnosticJournal.Write(new UiFeedbackEvent((DiagnosticWord)"error", (DiagnosticKey)snapshot.MessageKey, (DiagnosticKey)hintKey, (DiagnosticCode)(DiagnosticCode.IsCode(code) ? code : ""), (DiagnosticWord)"setup", true));
    }
    // Only outside a preview, and only once. The Continue is queued so it runs after this Render.
    if (preview == null && !autoOpened) {
      if (snapshot.Phase == InstallPhase.Repairable
          || (snapshot.Phase == InstallPhase.Welcome && controller.PreparationIntent == PreparationIntent.Open)) {
        autoOpened = true;
        DispatcherQueue.TryEnqueue(Continue);
      }
    }
    // The button labels may have changed width, so the footer is fitted again, and the primary
    // gets focus when nothing holds it.
    FitFooter();
    FocusPrimary();
  }

  /// <summary>
  /// A preview controller supplies its own finished stages instead of the tracker's.
  /// </summary>
  IReadOnlyCollection<PreparationStage> FinishedSteps => controller is PreviewPreparationController preview ? preview.FinishedSteps : steps.Finished;

  /// <summary>
  /// Stopped has no marker of its own and shows as Pending. The Stopped label is kept visible
  /// through KeepLabelAt instead.
  /// </summary>
  static StepState Marker(SetupStepStatus status) => status switch {
    SetupStepStatus.Completed => StepState.Done,
    SetupStepStatus.Current => StepState.Current,
    SetupStepStatus.Failed => StepState.Failed,
    _ => StepState.Pending,
  };

  /// <summary>Rebuilds the stepper only when its statuses or labels differ from what it shows.</summary>
  void RenderStepper(InstallSnapshot snapshot) {
    var finished = FinishedSteps;
    var statuses = PreparationStages.All.Select(stage => SetupStepTracker.StatusOf(stage, snapshot, finished)).ToList();
    var labels = PreparationStages.All.Select(stage => Text(PreparationStages.LabelKey(stage))).ToList();
    // Labels are part of the signature, so a language change rebuilds the stepper even when the
    // statuses are the same.
    var signature = string.Join("|", statuses.Select((status, index) => $"{status}:{labels[index]}"));
    if (signature == stepperSignature) return;
    stepperSignature = signature;
    stepStatuses = statuses;
    // -1 when no stage is stopped.
    stepper.KeepLabelAt = statuses.IndexOf(SetupStepStatus.Stopped);
    stepper.Set(statuses.Select((status, index) => (Marker(status), labels[index])).ToList(), "{2}", _ => "");
    FitStepper();
  }

  /// <summary>Fits the stepper to the body's width, letting its labels wrap when it does not fit on one line, and names every step cell for Narrator.</summary>
  /// <param name="simulatedScale">The text-scale multiplier the audit simulates on the stepper's labels.</param>
  void FitStepper(double simulatedScale = 1.0) {
    // Only the text-scale audit passes a scale. It is applied again after the second Resize, whose
    // layout the audit measures.
    void Scale() {
      if (simulatedScale != 1.0) foreach (var label in Visual<TextBlock>(stepper).Where(label => label.IsTextScaleFactorEnabled)) label.FontSize *= simulatedScale;
    }
    if (stepper.Steps.Count == 0) return;
    // Tries the one-line layout first and measures it at its natural width.
    stepper.Resize(double.PositiveInfinity);
    Scale();
    stepper.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
    // Compared with the body's inner width, or with 496 (560 minus the 64 of side margins) before
    // layout.
    if (stepper.DesiredSize.Width > (bodyScroll.ActualWidth > 0 ? bodyScroll.ActualWidth - body!.Margin.Left - body.Margin.Right : 496)) {
      // Resize(0) gives the layout whose labels wrap.
      stepper.Resize(0);
      Scale();
    }
    var cells = stepper.Children.OfType<StackPanel>().ToList();
    // Each cell is named from its status key, its position, the count and its label, for example
    // step 2 of 3.
    for (var index = 0; index < cells.Count && index < stepStatuses.Count; index++)
      AutomationProperties.SetName(cells[index], string.Format(Text(SetupStepTracker.NameKey(stepStatuses[index])), index + 1, cells.Count, stepper.Steps[index].Item2));
  }

  /// <summary>Every element of a given type in the visual tree under a node.</summary>
  static IEnumerable<T> Visual<T>(DependencyObject root) where T : DependencyObject {
    var count = VisualTreeHelper.GetChildrenCount(root);
    for (var index = 0; index < count; index++) {
      var child = VisualTreeHelper.GetChild(root, index);
      if (child is T found) yield return found;
      foreach (var nested in Visual<T>(child)) yield return nested;
    }
  }

  /// <summary>Gives the primary button focus, of the kind the last input calls for, when nothing in the window holds focus yet.</summary>
  void FocusPrimary() {
    // Gives up while closing, before loading, or when the primary is hidden or disabled.
    if (closing || !root.IsLoaded || root.XamlRoot == null || primary.Visibility != Visibility.Visible || !primary.IsEnabled) return;
    // Never takes focus from an element that already holds it.
    if (FocusManager.GetFocusedElement(root.XamlRoot) != null) return;
    // Render may have just shown the button, so it gets layout before Focus is called.
    primary.UpdateLayout();
    primaryFocusGranted = primary.Focus(InstallerFocus.Kind);
  }

  [DllImport("user32.dll")]
  static extern bool FlashWindowEx(ref FlashInfo info);

  /// <summary>
  /// Sequential layout in the field order the FlashWindowEx call expects.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct FlashInfo {
    public uint Size;
    public nint Window;
    public uint Flags;
    public uint Count;
    public uint Timeout;
  }

  [DllImport("user32.dll")]
  static extern uint GetDpiForWindow(nint hwnd);

  [DllImport("user32.dll")]
  static extern bool GetClientRect(nint hwnd, out NativeRect rect);

  /// <summary>
  /// Sequential left, top, right and bottom, matching the native client rectangle.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct NativeRect {
    public int Left, Top, Right, Bottom;
  }

  /// <summary>Drives the preview's scenario through the window's controls, asserts what each step must show, and writes the checks it passed to the flow file.</summary>
  async Task AuditSetupLifecycle() {
    var checks = 0;
    var path = preview?.AuditPath;
    // Needs both an audit path and the preview controller, whose counters every scenario reads.
    var setup = (path != null ? controller as PreviewPreparationController : null)
      ?? throw new InvalidOperationException("The Setup lifecycle audit needs the preview Setup controller");
    void Assert(bool condition, string reason) {
      if (!condition) throw new InvalidOperationException(reason + " (" + preview!.Scenario + ")");
      checks++;
    }
    // A stop shows its own heading and next step, and starts nothing.
    void Failed(string key, bool retryable) {
      Assert(status.Text == Text(key) && hint.Text == Text(SetupFailurePresentation.HintKey(key)) && hint.Text != Text("installerSetupRetryHint"), "The stop does not show its own heading and next step");
      Assert(controller.CanRetry == retryable && primary.Visibility == (retryable ? Visibility.Visible : Visibility.Collapsed), "The stop offers the wrong way on");
      Assert(setup.StartCount == 0, "A stop started a preparation");
    }
    // The first focus is checked only when the primary is shown.
    if (primary.Visibility == Visibility.Visible) Assert(FocusManager.GetFocusedElement(root.XamlRoot) == primary || primaryFocusGranted is true, "The first focus is not on the primary button");
    Assert(EscapeCloses() == !InstallerPolicy.IsBusy(controller.Snapshot.Phase), "Escape does not close exactly while the Setup is idle");
    // These checks apply to any scene whose progress display is running.
    if (progress.IsRunning) {
      root.UpdateLayout();
      foreach (var issue in progress.AuditBar()) Assert(false, issue);
      // The bar's accessible name must begin with the stage position and " · ".
      if (PreparationStages.Current(controller.Snapshot) is { } step) Assert(progress.BarName.StartsWith(string.Format(Text("installerSetupStagePosition"), PreparationStages.All.ToList().IndexOf(step) + 1, PreparationStages.All.Count) + " · ", StringComparison.Ordinal), "The progress bar's accessible name does not carry its step among the three");
      Assert(progressCaption.Visibility == Visibility.Visible && progressCaption.ActualHeight > 0 && progressCaption.Text.Length > 0, "A running step has no caption beside its bar");
      Assert(progress.TimingText.Contains(Text("installerProgressTotalElapsed") + " ", StringComparison.Ordinal) && !progress.TimingText.Contains("iB", StringComparison.Ordinal) && !progress.MetricsText.Contains("iB", StringComparison.Ordinal), "The progress timing lost its elapsed label or shows a binary unit");
      if (controller.Snapshot.MessageKey is "installerSetupCheckingResources" or "installerSetupPreparing" or "installerSetupVerifying" or "installerSetupPreparingTool" or "installerSetupVerifyingTool" or "installerSetupInstalling" or "installerSetupOpening") {
        Assert(status.Text == Text(controller.Snapshot.MessageKey) && status.Text.EndsWith('…'), "A long-running heading does not end with an ellipsis");
      }
    }
    // An unknown scenario throws, so every audited scenario needs its own case.
    switch (preview!.Scenario) {
      case "setup-preparing":
        Assert(progressCaption.Text == Text("installerSetupStageProgress") && progress.MetricsText.StartsWith(Text("installerSetupAcquiredBytes") + " ", StringComparison.Ordinal), "The download step names neither its progress nor its retrieved bytes");
        Assert(controller.CanCancel && setup.CancelCount == 0 && !closing, "The download step is not an idle, cancellable step");
        break;
      case "setup-installing":
      case "setup-opening":
      case "uncancellable-busy":
        Assert(!controller.CanCancel && controller.Snapshot.Phase == InstallPhase.Applying, "The installing step is cancellable");
        Assert(hint.Visibility == Visibility.Visible && hint.Text.EndsWith(Text("installerSetupInstallNotCancellable"), StringComparison.Ordinal), "The page does not say the step cannot be cancelled");
        Assert(!close.IsEnabled && !secondary.IsEnabled && primary.Visibility == Visibility.Collapsed, "A cancel or start control is available during the installation");
        Assert(!CloseOnEscape() && setup.CancelCount == 0 && !closing, "Escape acted during the installation");
        // A refused cancel must leave the controller untouched and must not set cancelRequested.
        RequestClose();
        Assert(setup.CancelCount == 0 && !closing && !cancelRequested && controller.Snapshot.Phase == InstallPhase.Applying, "A refused cancel reached the controller or looked pending");
        break;
      case "setup-elevating":
        Assert(status.Text == Text("installerSetupElevating") && progressCaption.Text == Text("installerSetupElevatingCaption"), "The page does not explain the administrator prompt");
        Assert(hint.Visibility == Visibility.Collapsed && !close.IsEnabled && !secondary.IsEnabled && controller.Snapshot.Progress == null, "The prompt page shows a notice, a cancel or an invented progress");
        Assert(!CloseOnEscape() && setup.CancelCount == 0 && !closing, "Escape acted while the prompt was open");
        break;
      case "setup-checking":
        Assert(progressCaption.Text == Text("installerSetupStageProgress") && progress.MetricsText.StartsWith(Text("installerSetupVerifiedBytes") + " ", StringComparison.Ordinal), "The check step names neither its progress nor its verified bytes");
        Assert(controller.CanCancel && close.IsEnabled && secondary.IsEnabled && hint.Visibility == Visibility.Collapsed, "Checking resources cannot be cancelled");
        Assert(!CloseOnEscape() && setup.CancelCount == 0 && !closing, "Escape cancelled the preparation");
        // A cancellable check returns to a cancelled welcome. Turn lets the queued Changed render
        // before the page is read.
        RequestClose();
        Assert(setup.CancelCount == 1 && controller.Snapshot is { Phase: InstallPhase.Welcome, MessageKey: "installerSetupCancelledWelcome", ExitCode: 1602 }, "A cancel before the maintenance Burn did not return to the welcome");
        await Turn();
        Assert(status.Text == Text("installerSetupCancelledWelcome") && hint.Text == Text("installerSetupCancelledHint") && primary.Visibility == Visibility.Visible && !closing && setup.StartCount == 0, "The welcome after a cancel is not shown");
        Assert(EscapeCloses(), "Escape cannot close the welcome that follows a cancel");
        break;
      case "empty":
        // The second launch queues ComeForward, and Turn awaits it.
        setup.SimulateSecondLaunch();
        await Turn();
        Assert(setup.SecondLaunchCount == 1 && activations == 1 && !closing && setup.StartCount == 0 && setup.CancelCount == 0, "A second launch was not answered by bringing this window forward, or did something else");
        break;
      case "setup-source-error" or "setup-offline-not-local":
        Assert(!controller.CanRetry && primary.Visibility == Visibility.Collapsed && hint.Text == Text("installerSetupRelaunchHint") && status.Text == Text(controller.Snapshot.MessageKey), "A startup error offers a retry");
        Assert(setup.StartCount == 0, "A startup error started a preparation");
        break;
      case "setup-launch-blocked":
        Assert(controller.CanRetry && primary.Visibility == Visibility.Visible && hint.Text == Text("installerSetupRetryShortHint") && status.Text == Text("installerSetupLaunchBlocked"), "A refused launch is not named or offers no retry");
        Assert(setup.StartCount == 0, "A refused launch started a preparation");
        break;
      case "channel-stable-unpublished":
        // With no Stable release, the welcome preselects Beta and Stable says it is not released yet.
        Assert(betaChannel.IsChecked == true && stableChannel.IsChecked != true && !stableChannel.IsEnabled, "The welcome does not preselect Beta before the first click");
        Assert(stableChannel.Content as string == Text("installerChannelStableUnavailable") && AutomationProperties.GetName(stableChannel) == Text("installerChannelStableUnavailable"), "Stable is not labelled as not released yet");
        // The Install path of Continue calls Start synchronously, so the counters can be read at
        // once.
        Continue();
        Assert(setup.StartCount == 1 && setup.CancelCount == 0 && controller.ChannelChoice is { Selected: "beta", StableAvailable: false }, "The first click did not start with Beta");
        break;
      case "setup-error-network":
        Failed("installerSetupNetworkFailed", true);
        // The failed attempt used ProgressId(0). The retry's Continue raises attempt to 1, and the
        // timing must restart.
        var before = progress.OperationId;
        Continue();
        await Turn();
        Assert(setup.StartCount == 1 && before == PreparationStages.ProgressId(0) && progress.OperationId == PreparationStages.ProgressId(1) && progress.IsRunning, "A retry kept the progress lifetime of the failed attempt");
        Assert(progress.TimingText.Contains(Text("installerProgressTotalElapsed") + " 00:0", StringComparison.Ordinal), "A retry did not restart the elapsed time");
        break;
      case "setup-error-elevation-declined":
        Failed("installerSetupElevationDeclined", true);
        Assert(disclosure.Visibility == Visibility.Visible && details.Text.Contains("1223", StringComparison.Ordinal), "The declined prompt does not keep its code in the details");
        break;
      case "setup-error-open-unconfirmed":
        Failed("installerSetupOpenUnconfirmed", true);
        Assert((string)primary.Content == Text(SetupFailurePresentation.ActionKey(controller.PreparationIntent)) && (string)primary.Content == Text("installerSetupRetry"), "An unconfirmed opening is offered as something it is not");
        Assert(hint.Text == Text("installerSetupOpenUnconfirmedHint") && !hint.Text.Contains(Text("installerSetupReopen"), StringComparison.Ordinal), "The unconfirmed opening names a button that is not shown");
        break;
      case "setup-error-restart":
        Assert(status.Text == Text("installerSetupRestartRequired") && hint.Text == Text("installerSetupRestartHint"), "The restart state does not say what to do");
        Assert(controller.Snapshot is { Phase: InstallPhase.NeedsRestart, ExitCode: 3010 } && primary.Visibility == Visibility.Collapsed && (string)secondary.Content == Text("installerClose") && setup.StartCount == 0, "The restart state offers more than Close");
        break;
      case "setup-installed-welcome":
        Assert(status.Text == Text("installerSetupWelcome") && hint.Text.Contains(ReleaseVersion.Installer, StringComparison.Ordinal) && !hint.Text.Contains('{'), "The welcome does not say that the tool is installed");
        Assert((string)primary.Content == Text("installerSetupCheckAndOpen") && channelPanel.Visibility == Visibility.Visible && setup.StartCount == 0, "The installed welcome has the wrong primary or lost its channel row");
        break;
      case "setup-cancelled-welcome":
        Assert(status.Text == Text("installerSetupCancelledWelcome") && hint.Text == Text("installerSetupCancelledHint"), "The welcome after a cancel is not named");
        Assert(channelPanel.Visibility == Visibility.Visible && primary.Visibility == Visibility.Visible && controller.Snapshot.ExitCode == 1602, "The welcome after a cancel lost its channel row or its way on");
        break;
      case "setup-error-details-open":
        // Let the scroll that followed the expansion settle before reading where it landed.
        await Turn(DispatcherQueuePriority.Low);
        root.UpdateLayout();
        Assert(disclosure.IsExpanded && controller.LogPath is { } logPath && details.Text.Contains(logPath, StringComparison.Ordinal), "The details do not carry the log paths");
        var bottom = details.TransformToVisual(bodyScroll).TransformPoint(new(0, details.ActualHeight)).Y;
        // The viewport must show the details' bottom and must be scrolled to within one point of
        // its end.
        Assert(bottom <= bodyScroll.ActualHeight + 1 && bodyScroll.ScrollableHeight - bodyScroll.VerticalOffset <= 1, "The expanded details are cut below the fold");
        Assert(details.IsTabStop && details.IsReadOnly && !string.IsNullOrWhiteSpace(AutomationProperties.GetName(details)), "The details are not reachable by the keyboard");
        break;
      default:
        throw new InvalidOperationException("The Setup lifecycle audit has no step for scenario " + preview.Scenario);
    }
    root.UpdateLayout();
    // The slots are measured after a final layout pass, so the flow file records the settled
    // positions.
    var (busy, indicatorX, progressY, hintShown, summaryHeight) = SetupSlots();
    File.WriteAllText(path + ".flow.json", System.Text.Json.JsonSerializer.Serialize(new { ok = true, checks, applied = preview.Coordinator.ApplyCount, started = setup.StartCount, cancelled = setup.CancelCount, secondLaunches = setup.SecondLaunchCount, activations, attempt, busy, indicatorX, progressY, hintShown, summaryHeight }));
  }

  /// <summary>The places this window keeps, in logical points: the indicator's horizontal position, the progress area's vertical one, whether the hint occupies a row, and the status row's height.</summary>
  (bool Busy, double IndicatorX, double ProgressY, bool HintShown, double SummaryHeight) SetupSlots() {
    double At(FrameworkElement element, bool horizontal) { var point = element.TransformToVisual(root).TransformPoint(new(0, 0)); return Math.Round(horizontal ? point.X : point.Y, 1); }
    var busy = InstallerPolicy.IsBusy(controller.Snapshot.Phase) || opening;
    // Both positions are taken in the root's coordinates and rounded to one decimal.
    return (busy, busy ? At(progress.ActivityIndicator, true) : -1, busy ? At(progress, false) : -1, hint.Visibility == Visibility.Visible, Math.Round(summary!.ActualHeight, 1));
  }

  /// <summary>Setup's own page marks: a body that fits, the failure badge and band, the version line, the left edges, the development notice, the stepper's states and the status row.</summary>
  void MeasureSetupLook(Action<string, string, object> record) {
    // The page checks run in this order: body fit, failure marks, version line, left edges,
    // notice, stepper, status row. Then the one-time focus, contrast and text-scale audits follow.
    var snapshot = controller.Snapshot;
    var scene = preview!.Scenario;
    var sceneStatus = status.Text;
    var failed = snapshot.Phase == InstallPhase.Failed;
    var (busy, indicatorX, progressY, hintShown, summaryHeight) = SetupSlots();
    // 180 is the body viewport: 360 - 100 header - 64 footer - 16 of scroll padding.
    if (!disclosure.IsExpanded && !scrollingScenes.Contains(scene) && body!.ActualHeight > 180.5) record("SETUP_BODY_OVERFLOW", sceneStatus, new { overflow = Math.Round(body.ActualHeight, 1), viewport = 180 });
    // Counts visible failure icons in the body. Exactly one is expected, the stepper's, when
    // failed with a Failed stage, and none otherwise.
    var failureBadges = Visual<FontIcon>(body!).Count(icon => (icon.Glyph == "\uF13D" || icon.Glyph == PartsPolicy.StepGlyph(StepState.Failed)) && icon.ActualWidth > 0);
    var stepperFailure = failed && stepper.Visibility == Visibility.Visible && stepStatuses.Contains(SetupStepStatus.Failed) ? 1 : 0;
    // The title must show no icon of its own.
    var titleBadge = Visual<FontIcon>(stateHeader).Any(icon => icon.ActualWidth > 0);
    double LeftOf(FrameworkElement element) => Math.Round(element.TransformToVisual(root).TransformPoint(new(0, 0)).X, 1);
    if (failureBadges != stepperFailure || titleBadge || (stateHeader.Kind == StatusKind.Failure) != failed) record("SETUP_FAILURE_BADGE", sceneStatus, new { header = failureBadges, stepper = stepperFailure, headerBadge = titleBadge, onError = snapshot.Phase.ToString() });
    if ((failureBand!.Background != null) != failed) record("SETUP_PANEL", sceneStatus, new { shown = failureBand.Background != null, onError = snapshot.Phase.ToString() });
    // The line must begin with the version word and the installer version. Anything longer must
    // contain the " · " badge separator.
    if (!versionLine.Text.StartsWith($"{Text("installerVersion")} " + ReleaseVersion.Installer, StringComparison.Ordinal) || (versionLine.Text.Length > (Text("installerVersion") + " " + ReleaseVersion.Installer).Length && !versionLine.Text.Contains(" · ", StringComparison.Ordinal))) record("SETUP_VERSION_LINE", sceneStatus, new { text = versionLine.Text });
    foreach (var (element, name) in new[] { ((FrameworkElement)stateHeader, "title"), ((FrameworkElement)hint, "hint"), ((FrameworkElement)stepper, "stepper"), ((FrameworkElement)progressBlock, "progress") }
      .Where(entry => entry.Item1.Visibility == Visibility.Visible && entry.Item1.ActualWidth > 0)) {
      // Visible title, hint, stepper and progress must start at the 32-point side inset, within
      // 0.6.
      if (Math.Abs(LeftOf(element) - SetupShell.SideInset) > 0.6) record("SETUP_LEFT_EDGE", $"{sceneStatus} {name}", new { x = LeftOf(element), padding = SetupShell.SideInset });
    }
    if (failed && Math.Abs(LeftOf(failureBand) - (SetupShell.SideInset - SetupShell.FailureInset)) > 0.6) record("SETUP_LEFT_EDGE", $"{sceneStatus} ground", new { x = LeftOf(failureBand), padding = SetupShell.SideInset - SetupShell.FailureInset });
    var normal = PreparationStages.IsWelcome(snapshot) && !busy && controller.PreparationIntent != PreparationIntent.Newer;
    // The development notice is expected only on an idle welcome for a development build that is
    // not the newer-version case.
    var devExpected = snapshot.Tier == ReleaseTier.Development && normal;
    if ((devNotice.Visibility == Visibility.Visible != devExpected) || (devExpected && (devNotice.Kind != StatusKind.Notice || devNotice.TextBlock.Text != Text("installerDevelopmentNotice") || hint.Text.Contains(devNotice.TextBlock.Text, StringComparison.Ordinal))))
      record("SETUP_DEV_NOTICE", sceneStatus, new { visible = devNotice.Visibility == Visibility.Visible, shouldShow = devExpected });
    if (expectedSteps.TryGetValue(scene, out var expected)) {
      var cells = stepper.Children.OfType<StackPanel>().ToList();
      var stepsOk = stepper.Visibility == Visibility.Visible && stepStatuses.SequenceEqual(expected) && stepper.Steps.Count == expected.Length && cells.Count == expected.Length
        && Enumerable.Range(0, expected.Length).All(index => stepper.Steps[index].Item1 == Marker(expected[index]) && AutomationProperties.GetName(cells[index]) == string.Format(Text(SetupStepTracker.NameKey(expected[index])), index + 1, expected.Length, stepper.Steps[index].Item2));
      if (!stepsOk) record("SETUP_STEPPER_STATE", sceneStatus, new { want = string.Join(",", expected), have = string.Join(",", stepStatuses), visibility = stepper.Visibility.ToString() });
    } else if (scenesWithoutSteps.Contains(scene) && stepper.Visibility == Visibility.Visible) {
      record("SETUP_STEPPER_STATE", sceneStatus, new { want = "none", have = string.Join(",", stepStatuses) });
    }
    if (busy) {
      // The ring sits at the status row's right end, measured off the window's real width.
      var available = root.ActualWidth - SetupShell.SideInset - SetupShell.RingSlot;
      // The ring sits at width - 32 - 20. A 560-point root puts it at 508.
      if (Math.Abs(indicatorX - available) > 0.6) record("SETUP_STATUS_ROW", sceneStatus, new { x = indicatorX, right = Math.Round(available, 1) });
      var percent = progress.PercentageLabel;
      if (percent.Visibility == Visibility.Visible && percent.ActualWidth > 0) {
        var percentRight = percent.TransformToVisual(root).TransformPoint(new(0, 0)).X + percent.ActualWidth;
        // The percentage must end 8 points left of the ring, the activity grid's column spacing.
        if (Math.Abs(percentRight - (indicatorX - 8)) > 0.6) record("SETUP_STATUS_ROW", $"{sceneStatus} percentage", new { x = Math.Round(percentRight, 1), anchor = indicatorX });
      }
      // A one-line title keeps the status row at its minimum height.
      var line = new TextBlock { Text = "A", FontSize = status.FontSize, FontFamily = status.FontFamily, FontWeight = status.FontWeight };
      line.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
      // When the title is one line, the status row must keep the 32-point minimum Render gives it
      // while busy.
      if (status.ActualHeight < line.DesiredSize.Height * 1.5 && Math.Abs(summaryHeight - 32) > 0.6) record("SETUP_STATUS_ROW", $"{sceneStatus} height", new { height = summaryHeight, minimum = 32 });
    }
    AuditSetupFocus(record);
    AuditSetupContrast(record);
    SimulateSetupTextScale(record);
  }

  /// <summary>No control shows keyboard focus while no key was pressed, and the kind of focus follows the last input.</summary>
  void AuditSetupFocus(Action<string, string, object> record) {
    var scene = preview!.Scenario;
    // Until a key has been pressed, no control may show keyboard or programmatic focus.
    if (!InstallerFocus.KeyboardUsed) {
      foreach (var control in Visual<Control>(root).Where(control => control.FocusState is FocusState.Keyboard or FocusState.Programmatic))
        record("SETUP_FOCUS_VISUAL", "no key was pressed, yet " + control.GetType().Name + " " + AutomationProperties.GetAutomationId(control) + control.Name + " holds " + control.FocusState + " focus", new { scene, focusState = control.FocusState.ToString() });
    }
    if (focusAudited) return;
    focusAudited = true;
    // Simulates a key and then a pointer, reads the focus kind after each, and finally restores
    // the real keyboard flag.
    var keyboardUsed = InstallerFocus.KeyboardUsed;
    InstallerFocus.Note(true);
    var afterKey = InstallerFocus.Kind;
    InstallerFocus.Note(false);
    var afterPointer = InstallerFocus.Kind;
    InstallerFocus.Note(keyboardUsed);
    if (afterKey != FocusState.Keyboard || afterPointer != FocusState.Pointer)
      record("SETUP_FOCUS_VISUAL", "the kind of focus does not follow the last input", new { scene, keyboard = afterKey.ToString(), pointer = afterPointer.ToString() });
  }

  /// <summary>Switches the page to the high-contrast theme and reports every brush the page's own elements set by hand that the high-contrast theme does not define.</summary>
  void AuditSetupContrast(Action<string, string, object> record) {
    // Runs once per window unless a capture clears the flag.
    if (contrastAudited) return;
    contrastAudited = true;
    var enabled = InstallerTheme.SystemHighContrast;
    try {
      // Stays empty until high contrast is applied, then holds every colour of the high-contrast
      // theme dictionary.
      HashSet<global::Windows.UI.Color> allowed = [];
      // The hand-set brushes of an element whose colour is neither transparent nor one the high-contrast theme defines.
      IEnumerable<(string, global::Windows.UI.Color)> SetBrushes(FrameworkElement element) {
        (string Property, DependencyProperty Dependency)[] properties = element switch {
          TextBlock => [("Foreground", TextBlock.ForegroundProperty)],
          Border => [("Background", Border.BackgroundProperty), ("BorderBrush", Border.BorderBrushProperty)],
          Control => [("Foreground", Control.ForegroundProperty), ("Background", Control.BackgroundProperty), ("BorderBrush", Control.BorderBrushProperty)],
          Microsoft.UI.Xaml.Shapes.Shape => [("Stroke", Microsoft.UI.Xaml.Shapes.Shape.StrokeProperty), ("Fill", Microsoft.UI.Xaml.Shapes.Shape.FillProperty)],
          Panel => [("Background", Panel.BackgroundProperty)],
          IconElement => [("Foreground", IconElement.ForegroundProperty)],
          _ => [],
        };
        // Only locally set solid brushes are judged. Theme or style values and fully transparent
        // colours are skipped.
        foreach (var (name, dependency) in properties)
          if (element.ReadLocalValue(dependency) is SolidColorBrush brush && brush.Color.A != 0 && !allowed.Contains(brush.Color)) yield return (name, brush.Color);
      }
      // Forces high contrast and renders again, so the brushes Render chooses are the
      // high-contrast ones.
      InstallerTheme.SystemHighContrast = true;
      InstallerTheme.RefreshSystemTheme(root);
      Render();
      root.UpdateLayout();
      allowed = ((ResourceDictionary)Application.Current.Resources.ThemeDictionaries["HighContrast"]).Values.OfType<SolidColorBrush>().Select(brush => brush.Color).ToHashSet();
      // A self-test: a locally set brush on a probe must be reported, or the audit records that it
      // cannot see.
      var probe = new TextBlock { Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 0x11, 0x22, 0x33)) };
      if (!SetBrushes(probe).Any()) record("SETUP_HIGH_CONTRAST", "audit blind: a non-system brush on a probe was not reported", new { scene = preview!.Scenario });
      var ours = Visual<FrameworkElement>(root).Where(CodeOwned).ToList();
      // The judged set must include the hint and the primary button and no template parts such as
      // thumbs.
      if (!ours.Contains(hint) || !ours.Contains(primary) || ours.Any(element => element is global::Microsoft.UI.Xaml.Controls.Primitives.Thumb)) record("SETUP_HIGH_CONTRAST", "audit blind: the code's own elements are not what was judged", new { scene = preview!.Scenario, elements = ours.Count });
      foreach (var element in ours)
        foreach (var (name, color) in SetBrushes(element)) record("SETUP_HIGH_CONTRAST", $"{element.GetType().Name} {element.Name} {name}" + (element is TextBlock text ? $" \"{text.Text}\"" : ""), new { brush = color.ToString(), scene = preview!.Scenario });
    } finally {
      // Restores the real contrast setting and renders again, even if the audit throws.
      InstallerTheme.SystemHighContrast = enabled;
      InstallerTheme.RefreshSystemTheme(root);
      Render();
      root.UpdateLayout();
    }

    // An element the page's code placed, rather than one a control's template generated.
    static bool CodeOwned(FrameworkElement element) {
      DependencyObject node = element;
      for (var parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent)) {
        if (parent is ScrollContentPresenter || parent is ContentPresenter presenter && presenter.Content is UIElement content && content == node) return true;
        if (parent is Control) return false;
        node = parent;
      }
      return true;
    }
  }

  /// <summary>The page's fixed insets and sizes, in logical points.</summary>
  static class SetupShell {
    public const double SideInset = 32;
    public const double IconSize = 48;
    public const double HeaderMinHeight = 100;
    public const double FooterMinHeight = 64;
    public const double ToolsClearance = 44;
    public const double PercentSlotWidth = 56;
    public const double RingSlot = 20;
    public const double StackedFooterInset = 12;
    public const double FailureInset = 12;
  }

  static bool Within(DependencyObject node, DependencyObject ancestor) {
    // Returns true for the ancestor itself too.
    for (var current = node; current != null; current = VisualTreeHelper.GetParent(current)) if (current == ancestor) return true;
    return false;
  }

  /// <summary>Enlarges the page's text to 1.5× and 2× and reports what no longer fits the window, its header, its footer or its body.</summary>
  void SimulateSetupTextScale(Action<string, string, object> record) {
    if (textScaleAudited) return;
    textScaleAudited = true;
    var height = root.ActualHeight;
    // The stepper's labels are left out, because FitStepper scales them itself.
    var texts = Visual<TextBlock>(root).Where(text => text.IsTextScaleFactorEnabled && text.ActualWidth > 0 && text.Text.Length > 0 && !Within(text, stepper)).ToList();
    // Keeps the local value too, so sizes that came from a style can be cleared instead of pinned.
    var originals = texts.Select(text => (text.FontSize, text.ReadLocalValue(TextBlock.FontSizeProperty))).ToList();
    try {
      foreach (var multiplier in new[] { 1.5, 2.0 }) {
        // Returning here still runs the finally block, which restores and refits the page.
        if (PreviewContext.OnlyDefaultTextScale) return;
        for (var index = 0; index < texts.Count; index++) texts[index].FontSize = originals[index].FontSize * multiplier;
        // The stepper, channel row and footer are fitted again at each multiplier, so the
        // measurements see the layouts those fits choose.
        FitStepper(multiplier);
        FitChannelRow();
        FitFooter();
        root.UpdateLayout();
        var suffix = " @" + multiplier;
        var scene = preview!.Scenario;
        // Larger text must not change the window's height, and the footer must still end inside
        // it.
        if (Math.Abs(root.ActualHeight - height) > 0.5 || Bounds(footerRow!).Bottom > root.ActualHeight + 0.5)
          record("TEXT_CLIPPED", "window" + suffix, new { gridHeight = Math.Round(root.ActualHeight, 1), baseline = Math.Round(height, 1), footerBottom = Math.Round(Bounds(footerRow!).Bottom, 1), headerHeight = Math.Round(headerRow!.ActualHeight, 1), bodyHeight = Math.Round(bodyScroll.ActualHeight, 1), footerHeight = Math.Round(footerRow!.ActualHeight, 1), stacked = actions!.Orientation == Orientation.Vertical, buttonHeight = Math.Round(footerContent!.Children.OfType<TextBlock>().FirstOrDefault()?.ActualHeight ?? 0, 1), scene });
        foreach (var (element, area) in new[] { ((FrameworkElement)headerRow!, "header"), (footerRow!, "footer") }) {
          var frame = Bounds(element);
          foreach (var text in Visual<TextBlock>(element).Where(text => text.ActualWidth > 0 && text.Text.Length > 0)) {
            var bounds = Bounds(text);
            if (bounds.Y < frame.Y - 0.5 || bounds.Bottom > frame.Bottom + 0.5 || bounds.X < frame.X - 0.5 || bounds.Right > frame.Right + 0.5)
              record("TEXT_CLIPPED", area + " " + text.Text + suffix, new { top = Math.Round(bounds.Y, 1), bottom = Math.Round(bounds.Bottom, 1), areaTop = Math.Round(frame.Y, 1), areaBottom = Math.Round(frame.Bottom, 1), scene });
          }
        }
        foreach (var button in new[] { primary, secondary }.Where(button => button.Visibility == Visibility.Visible && button.ActualWidth > 0)) {
          var bounds = Bounds(button);
          var area = Bounds(footerRow!);
          if (bounds.Y < area.Y - 0.5 || bounds.Bottom > area.Bottom + 0.5 || bounds.Right > area.Right + 0.5)
            record("TEXT_CLIPPED", "button " + button.Content + suffix, new { top = Math.Round(bounds.Y, 1), bottom = Math.Round(bounds.Bottom, 1), right = Math.Round(bounds.Right, 1), scene });
          // A stacked footer keeps 8pt between its border and its buttons.
          if (actions!.Orientation == Orientation.Vertical && (bounds.Y < area.Y + 1 + 8 - 0.5 || bounds.Bottom > area.Bottom - 8 + 0.5 || button.ActualHeight < 35.5))
            record("SETUP_FOOTER_INSET", "button " + button.Content + suffix, new { inset = Math.Round(bounds.Y - area.Y, 1), bottom = Math.Round(area.Bottom - bounds.Bottom, 1), height = Math.Round(button.ActualHeight, 1), scene });
        }
        // One point of tolerance past the body's right edge.
        var bodyRight = Bounds(body!).Right + 1;
        foreach (var element in Visual<FrameworkElement>(body!).Where(element => element.ActualWidth > 0 && element.ActualHeight > 0 && (element is TextBlock or Button or RadioButton || element == stepper)))
          if (Bounds(element).Right > bodyRight) record("TEXT_CLIPPED", element.GetType().Name + " " + (element as TextBlock)?.Text + suffix, new { right = Math.Round(Bounds(element).Right, 1), bodyRight = Math.Round(bodyRight, 1), scene });
        // A failed or stopped step keeps its label visible.
        if (stepper.Visibility == Visibility.Visible) {
          var cells = stepper.Children.OfType<StackPanel>().ToList();
          for (var index = 0; index < cells.Count && index < stepStatuses.Count; index++) {
            if (stepStatuses[index] is SetupStepStatus.Failed or SetupStepStatus.Stopped && !Visual<TextBlock>(cells[index]).Any(text => text.Visibility == Visibility.Visible && text.ActualWidth > 0 && text.Text == stepper.Steps[index].Item2))
              record("SETUP_STEPPER_STATE", "stopped step label" + suffix, new { step = index + 1, status = stepStatuses[index].ToString(), scene });
          }
        }
        if (stepper.Visibility == Visibility.Visible) {
          stepper.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
          var stepperWidth = stepper.DesiredSize.Width;
          if (stepperWidth > Bounds(body!).Width + 1) record("TEXT_CLIPPED", "stepper" + suffix, new { width = Math.Round(stepperWidth, 1), bodyWidth = Math.Round(Bounds(body!).Width, 1), scene });
          root.UpdateLayout();
        }
        // A trimmed text without a tooltip would drop words with nothing saying which.
        foreach (var text in Visual<TextBlock>(body!).Where(text => text.ActualWidth > 0 && text.IsTextTrimmed && ToolTipService.GetToolTip(text) == null))
          record("TEXT_CLIPPED", "trimmed " + text.Text + suffix, new { scene });
        // A body taller than its viewport must be able to scroll.
        if (body!.ActualHeight > bodyScroll.ViewportHeight + 1 && bodyScroll.ScrollableHeight < 1)
          record("TEXT_CLIPPED", "body cut without a scroll" + suffix, new { height = Math.Round(body.ActualHeight, 1), viewport = Math.Round(bodyScroll.ViewportHeight, 1), scene });
        // Restored between multipliers, so each pass starts from the page's own sizes.
        RestoreFonts();
        root.UpdateLayout();
      }
    } finally {
      RestoreFonts();
      FitStepper();
      FitChannelRow();
      root.UpdateLayout();
      FitFooter();
      root.UpdateLayout();
    }
    // Bounds in the root's coordinates, so the header, footer and body boxes can be compared
    // directly.
    Rect Bounds(FrameworkElement element) => element.TransformToVisual(root).TransformBounds(new(0, 0, element.ActualWidth, element.ActualHeight));
    // A font size that was never set locally is cleared again rather than pinned.
    void RestoreFonts() { for (var index = 0; index < texts.Count; index++) { if (originals[index].Item2 == DependencyProperty.UnsetValue) texts[index].ClearValue(TextBlock.FontSizeProperty); else texts[index].FontSize = originals[index].FontSize; } }
  }
}

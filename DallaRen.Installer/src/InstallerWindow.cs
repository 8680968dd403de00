/*
 * Builds and runs the installer's maintenance window. It assembles a custom title bar with
 * diagnostics, theme and language buttons, and switches its content between a home overview and a
 * maintenance workspace. Both are wired to an installer controller and a coordinator client that
 * talks to dallaren-deploy.exe. With a preview context, the coordinator, environment catalog,
 * native snapshot, theme and taskbar come from the preview, so nothing here reaches the machine.
 * Controller snapshots arrive through Changed, are queued onto the dispatcher and may trigger a
 * fresh read of the native installation. They then drive startup handling, Render, taskbar
 * flashing and the home overview. Each navigation bumps a revision counter, and async work started
 * for an earlier page compares that counter and drops its result once it has changed.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;
using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Latest native installation snapshot, kept by a background reader. The constructor seeds it
    /// with the preview snapshot or an immediate InstallationCatalog.Read(), and passes Read as the
    /// function used for later refreshes.
    /// </summary>
    private readonly BackgroundSnapshot<NativeInstallationSnapshot> nativeObservation;
    private readonly IInstallerController controller;
    private readonly PreviewContext? preview;
    private readonly SetupLaunchOptions setupOptions;
    private readonly ResourceManager resources;
    /// <summary>
    /// Outer grid of the window. BuildShell gives it a fixed 32-pixel header row for the title bar
    /// and a second row for the page content.
    /// </summary>
    private readonly Grid root = new()
    {
    };
    private readonly ContentControl content = new();
    private readonly InstallerComboBox language = new();
    /// <summary>
    /// Detail text is capped both by height and by line count, and overflow ends in an ellipsis, so
    /// long error text cannot push the layout down.
    /// </summary>
    private readonly TextBlock detail = new()
    {
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
        Foreground = InstallerTheme.WeakTextBrush(),
        MaxHeight = InstallerLayout.DetailHeight,
        MaxLines = (int)InstallerLayout.DetailLines,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly TextBlock selection = new();
    private readonly TextBox folder;
    private readonly CheckBox desktop = new();
    /// <summary>
    /// The client module starts checked and cannot be toggled here; HandleStartupSnapshot may still
    /// overwrite IsChecked from the controller's startup options.
    /// </summary>
    private readonly CheckBox clientModule = new()
    {
        IsChecked = true,
        IsEnabled = false,
    };
    private readonly CheckBox deviceModule = new();
    private readonly ProgressDisplay progress;
    private readonly Button browse = new() { Width = 120 };
    private readonly Button log = new();
    private readonly Expander diagnostic;
    private readonly InstallerComboBox deviceMode = new();
    private readonly TextBox deviceConfig;
    private readonly TextBox deviceState;
    private readonly TextBlock modeNotice;
    private readonly Button recoverMode;
    private readonly MaintenanceWorkspace workspace;
    private readonly EnvironmentCatalog catalog;
    private readonly OverviewPage overview;
    /// <summary>
    /// Operation the user or the startup arguments asked for. A language change resets it to None,
    /// and HandleStartupSnapshot sets it from the startup operation.
    /// </summary>
    private InstallOperation requested = InstallOperation.None;
    private bool waitingRequest;
    private bool engineClosing;
    private bool closeDialog;
    private bool initialized;
    private bool startupHandled;
    private bool refreshing;
    /// <summary>
    /// Marked volatile so a read on the UI thread sees the latest value written from another
    /// thread; NativePending combines it with the controller's snapshot.
    /// </summary>
    private volatile bool submittingNative;
    private volatile bool purgingCache;
    /// <summary>
    /// A preview always reports its fixed snapshot; a live window returns whatever the background
    /// reader last produced, without waiting for a new read.
    /// </summary>
    private NativeInstallationSnapshot NativeObserved => preview?.NativeSnapshot ?? nativeObservation.Current;
    /// <summary>
    /// In preview this returns the fixed snapshot without reading anything. Otherwise it awaits the
    /// background reader, and fresh is passed through so terminal phases can ask for a new read
    /// rather than a cached one.
    /// </summary>
    private async Task<NativeInstallationSnapshot> RefreshNativeObservation(bool fresh = false) =>
        preview != null ? preview.NativeSnapshot : await nativeObservation.RefreshAsync(fresh);
    private readonly NativeResultTracker nativeResults = new();
    /// <summary>
    /// Last phase class and home status key pair pushed to the overview. ObserveNative compares the
    /// new pair against it and refreshes the home page only when either part differs.
    /// </summary>
    private (string Class, string Status) observedHome = (string.Empty, string.Empty);
    private bool NativePending => NativeResultTracker.Pending(controller.Snapshot, submittingNative);
    /// <summary>
    /// Derives the home card's status in two stages: NativeCompletionPresentation picks a key from
    /// the snapshot, delivery type and observed installation, then the result tracker may replace
    /// it with a result it still holds from an earlier run.
    /// </summary>
    private string HomeNativeStatus()
    {
        var current = controller.Snapshot;
        return nativeResults.HomeStatusKey(
            current,
            NativeCompletionPresentation.StatusKey(current, controller.DeliveryType, NativeObserved));
    }
    /// <summary>
    /// Key of the page being shown: "home" for the overview, otherwise the workspace's page key,
    /// such as "installerModules" or "installerDiagnostics", which other methods compare against.
    /// </summary>
    private string page = "home";
    /// <summary>
    /// Incremented by ShowHome and ShowNativeOperation. Async methods capture it before awaiting
    /// and discard their result if it has moved, so a slow read cannot repaint a page the user has
    /// already left.
    /// </summary>
    private int navigationRevision;
    /// <summary>
    /// HandleStartupSnapshot applies the startup action only while navigationRevision still equals
    /// this value, so a user who has already navigated is not pulled onto the startup page.
    /// </summary>
    private int startupNavigationRevision;
    private string actionLayout = string.Empty;
    private string nativeInputError = string.Empty;
    private string? nativeLaunchLine;
    /// <summary>
    /// Collects the current page, phase, message, error, exit code, progress, versions, layout
    /// tier, channel and language for diagnostic exports. The process name falls back to
    /// "maintenance" when the journal has none, and the empty strings fill slots this window does
    /// not supply.
    /// </summary>
    private DiagnosticUiContext DiagnosticContext()
    {
        var current = controller.Snapshot;
        return workspace.DiagnosticContext(new(
            DiagnosticJournal.Process is { Length: > 0 } process ? process : "maintenance",
            page, current.Phase.ToString(), current.MessageKey,
            current.ErrorCode ?? "", current.ExitCode, current.Progress,
            controller.LogPath ?? "", "", "", "", "", "", "",
            controller.Version, ReleaseVersion.MaintenanceRevision,
            controller.PackageRevision, controller.DeliveryType,
            InstallerLayout.Tier.ToString().ToLowerInvariant(),
            setupOptions.Channel, displayLanguage));
    }

    /// <summary>
    /// Writing only on a real change keeps repeated ShowHome calls on the home page out of the
    /// journal.
    /// </summary>
    private void Navigated(string from, string to)
    {
        if (from != to) DiagnosticJournal.Write(new UiNavigateEvent((DiagnosticWord)from, (DiagnosticWord)to));
    }
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting the logo from running inline inside
    /// BuildShell when TrySetResult is called at its end.
    /// </summary>
    private readonly TaskCompletionSource logoReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly global::Microsoft.UI.System.ThemeSettings systemTheme;
    private DiagnosticsExportUi? diagnostics;
    private Button? themeMoon;
    private RectInt32[] passthrough = [];
    /// <summary>
    /// Starts as a no-op because BuildShell subscribes SizeChanged before it assigns
    /// RefreshCaptionRegions here; an early event therefore does nothing rather than failing.
    /// </summary>
    private Action refreshDragRegions = () => { };
    /// <summary>
    /// Replaced in BuildShell by the caption-overlap audit; the default completes at once, so a
    /// caller needs no null check.
    /// </summary>
    private Func<Task> auditCaption = () => Task.CompletedTask;
    private string journaledInputError = string.Empty;

    /// <summary>
    /// Returns the window's DPI, which the caption audit multiplies by element bounds to get pixel
    /// edges.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    /// <summary>
    /// Runs the two reconciliation steps in order, each in its own try, so a failure in the
    /// runtime-uninstall step still lets the ownership step run. Only the listed exception types
    /// are journaled; any other exception propagates to the caller. The journal code is the
    /// coordinator's own code, "RECONCILE_TIMEOUT" for a cancellation, or "RECONCILE_FAILED" for
    /// the rest. For example, an IOException from the first step is journaled as RECONCILE_FAILED
    /// and the ownership reconcile still runs.
    /// </summary>
    private async Task ReconcileStartupAsync()
    {
        foreach (var action in new Func<Task>[]
        {
            () => catalog.ReconcileCompletedRuntimeUninstallsAsync(),
            () => catalog.ReconcileOwnershipAsync(default, false),
        })
        {
            try { await action(); }
            catch (Exception e) when (e is CoordinatorException or IOException or JsonException
                or OperationCanceledException or ObjectDisposedException or UnauthorizedAccessException)
            {
                string code = e is CoordinatorException coordinator
                    ? coordinator.Code
                    : e is OperationCanceledException ? "RECONCILE_TIMEOUT" : "RECONCILE_FAILED";
                EnvironmentCatalog.JournalFailure("reconcile-startup", code);
            }
        }
    }
    /// <summary>
    /// Builds the custom title bar, the utility buttons and the language menu. It also wires theme,
    /// size, caption-region and close handling, then puts the page content in row 1 and resolves
    /// logoReady.
    /// </summary>
    private void BuildShell()
    {
        // Icon buttons are 40 pixels wide, and their glyph ignores the system text scale, so the
        // icon keeps its size inside the 32-pixel header row.
        Button IconButton(string glyph) => new()
        {
            Style = (Style)Application.Current.Resources["InstallerTabStyle"],
            Content = new FontIcon { Glyph = glyph, FontSize = 16, IsTextScaleFactorEnabled = false },
            Width = 40,
            MinHeight = 32,
            MinWidth = 0,
            Padding = new(0),
            BorderThickness = new(0)
        };
        // With the content extended into the title bar, the header row serves as the caption. That
        // is why caption regions have to be recomputed whenever the layout or the window changes.
        ExtendsContentIntoTitleBar = true;
        InstallerTheme.BindBrush(root, Panel.BackgroundProperty, "LabSurfaceBrush");
        root.RowDefinitions.Add(new() { Height = new(32) });
        root.RowDefinitions.Add(new());
        header = new();

        // Column 0 stretches to hold the drag strip; column 1 sizes to the utility buttons on the
        // right.
        header.ColumnDefinitions.Add(new());
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // A transparent brush, unlike no brush, makes the strip hit-testable in XAML, so it can
        // receive pointer input across the empty part of the header.
        Grid dragStrip = new() { Background = new SolidColorBrush(Colors.Transparent) };
        header.Children.Add(dragStrip);
        utilities = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        Grid.SetColumn(utilities, 1);
        header.Children.Add(utilities);
        // The export UI gets the same deploy executable path the coordinator client uses, plus
        // callbacks for the live diagnostic context and the workspace's target snapshot.
        diagnostics = new(this, root, Text, DiagnosticContext, SessionSecrets, preview,
            true, "TitleBarDiagnostics",
            System.IO.Path.Combine(AppContext.BaseDirectory, "dallaren-deploy.exe"), workspace.DiagnosticTargetSnapshot);
        Button diagnostic = diagnostics.Button;
        Button theme = IconButton("\uE708");
        Button help = IconButton("\uE8C1");
        utilities.Children.Add(diagnostic);
        utilities.Children.Add(theme);
        utilities.Children.Add(help);
        // The same theme button is kept under two fields; themeMoon and themeButton both refer to
        // it.
        themeMoon = theme;
        themeButton = theme;
        languageButton = help;
        // Preview only: a scene menu is inserted at index 0, so it sits left of the diagnostics,
        // theme and help buttons.
        if (preview is not null)
        {
            MenuFlyout sceneMenu = InstallerMenu.Flyout(minWidth: 144, root);
            Button scenes = InstallerMenu.Anchor(Text("installerPreviewScenes"), sceneMenu);
            utilities.Children.Insert(0, scenes);
            // Each tuple is a label resource key, the preview scenario to load, and the page that
            // scenario opens on.
            var routes = new[]
            {
                ("installerPreviewStart", "empty", "setup"),
                ("installerPreviewHome", "empty", "home"),
                ("installerDeploymentLocation", "local-remote", "targets"),
                ("installerEditorModules", "local-remote", "resources"),
                ("installerWorkflowReviewChanges", "local-remote", "review"),
                ("installerDeploymentExecution", "executing", "tasks"),
                ("installerTaskActivationTitle", "activation", "tasks"),
                ("installerPreviewActivationError", "activation-error", "tasks"),
                ("installerTaskPausedTitle", "recovery", "tasks"),
                ("installerHomeReconnect", "disconnected", "tasks"),
                ("installerRuntimeUninstall", "local-remote", "runtime-uninstall"),
                ("installerCompleted", "completed", "tasks")
            };
            foreach (var route in routes)
            {
                string key = route.Item1;
                string scenario = route.Item2;
                string destination = route.Item3;
                MenuFlyoutItem item = new() { Text = Text(key) };
                sceneMenu.Items.Add(item);
                // Each scene opens in its own preview process, on its page.
                item.Click += OpenPreviewDestination(scenario, destination);
            }
        }
        MenuFlyout languageMenu = InstallerMenu.Flyout(minWidth: 144, root);
        chinese = new() { Text = "简体中文" };
        english = new() { Text = "English" };
        languageMenu.Items.Add(chinese);
        languageMenu.Items.Add(english);
        help.Flyout = languageMenu;
        // Picks the item tagged zh-CN. If none exists, the current item is assigned again, which
        // leaves the selection, and so the language, unchanged.
        chinese.Click += (_, _) => { language.SelectedItem = language.Items
            .Cast<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == "zh-CN") ?? language.SelectedItem; };
        english.Click += (_, _) => { language.SelectedItem = language.Items
            .Cast<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == "en-US") ?? language.SelectedItem; };
        // A preview flips its own theme first, then the window's theme is toggled and the header
        // and caption buttons are recoloured.
        theme.Click += (sender, e) => { preview?.ToggleTheme(); ToggleTheme(sender, e); ApplyTheme(); };
        language.SelectionChanged += (_, _) => ApplyTheme();
        root.ActualThemeChanged += (_, _) => ApplyTheme();
        ApplyTheme();
        // InstallerLayout.Update runs before RefreshLabels because RefreshLabels publishes
        // InstallerLayout.Tier, which should reflect the new size.
        root.SizeChanged += (_, _) =>
        {
            InstallerLayout.Update(Content.XamlRoot);
            RefreshLabels();
            refreshDragRegions();
        };
        InstallerLayout.Update(Content.XamlRoot);
        root.Children.Add(header);
        // Caption-overlap audit. For each element it takes the window DPI times the element's
        // bottom bound, rounded up, as the element's own edge. It asks the audit host for the
        // caption's bottom at the current rasterization scale and records both values as
        // "name:edge caption".
        auditCaption = async () =>
        {
            await RuntimeAudit.Match("caption-overlap", async () =>
            {
                double scale = Content.XamlRoot.RasterizationScale;
                // Here diagnostic is the title bar diagnostics button declared above, because the
                // local shadows the Expander field of the same name.
                FrameworkElement[] elements = [content, progress, log, deviceModule, deviceConfig, deviceState, deviceMode, detail, diagnostic];
                int[] ownEdges = await RuntimeAudit.Host.InvokeAsync(() => elements.Select(element =>
                    (int)Math.Ceiling(GetDpiForWindow(WindowNative.GetWindowHandle(this))
                    * InstallerLayout.BottomBounds(element, root, utilities))).ToArray());
                for (int index = 0; index < elements.Length; index++)
                {
                    int captionBottom = await RuntimeAudit.Match("caption-overlap", () => RuntimeAudit.CaptionOverlap(
                        RuntimeAudit.Host, elements[index].Name, utilities.XamlRoot,
                        _ => header.ActualHeight * scale, preview.StressSampleCount));
                    RuntimeAudit.Check("caption-overlap", $"{elements[index].Name}:{ownEdges[index]} {captionBottom}");
                }
            });
        };
        // Caption regions start empty until the first Loaded or size event computes them.
        captionRegions = [];
        refreshDragRegions = RefreshCaptionRegions;
        root.Loaded += (_, _) => refreshDragRegions();
        // On unload the regions are cleared and pushed to the window, so the detached content no
        // longer catches drags.
        root.Unloaded += (_, _) => { captionRegions = []; SyncCaption(); };
        root.SizeChanged += (_, _) => refreshDragRegions();
        utilities.SizeChanged += (_, _) => refreshDragRegions();
        root.LayoutUpdated += (_, _) => refreshDragRegions();
        // Only a size or position change needs new caption rectangles; other AppWindow changes are
        // ignored.
        AppWindow.Changed += (_, e) => { if (e.DidSizeChange || e.DidPositionChange) refreshDragRegions(); };
        // The close handler journals the page and phase and flushes the journal before anything
        // awaits. It then cancels a running export and restores normal placement, except for a
        // background preview. Engine or updater closes, and a Ready phase, have nothing to cancel
        // and return there. Otherwise the controller is asked to cancel, and if that throws one of
        // the listed types the close is marked handled and the user sees the failure dialog.
        Closed += async (_, args) =>
        {
            DiagnosticJournal.Open("maintenance", Content.XamlRoot.RasterizationScale);
            DiagnosticJournal.Write(new LifecycleEvent(DiagnosticEventKind.WindowClosed, DiagnosticLifecyclePhase.MaintenanceWindow, Stage: page, Exit: DiagnosticWord.FromIdentifier(controller.Snapshot.Phase.ToString())));
            DiagnosticJournal.Flush();
            // A running export is discarded, as the close dialog offered, so no bundle is written after the close.
            diagnostics!.Cancel();
            if (preview?.Background != true)
                RestoreWindowGeometry();
            if (engineClosing || controller.Snapshot.Phase == InstallPhase.Ready)
                return;
            try
            {
                await controller.CancelAsync();
            }
            catch (Exception e)
                when (e is IOException or OperationCanceledException or ObjectDisposedException
                    or UnauthorizedAccessException or FileNotFoundException
                    or InvalidOperationException)
            {
                args.Handled = true;
                await ShowWindowFailureDialog(e);
            }
        };

        Title = "DallaRen Installer";
        // A language change clears the requested operation and the cached action layout. It blocks
        // input by disabling the combo box and root hit-testing until the new language is applied,
        // so no click lands on half-relabelled content.
        language.SelectionChanged += async (_, _) =>
        {
            requested = InstallOperation.None;
            displayLanguage = language.Selected("zh-CN");
            actionLayout = "";
            language.IsEnabled = progress.IsIndeterminate = false;
            root.IsHitTestVisible = false;
            catalog.SetDisplayLanguage(displayLanguage);
            // A preview has no controller to call, so it relabels locally. A live window renders
            // the snapshot the controller returns for the new language, then rethemes and
            // relabels.
            if (preview is not null)
                ApplyDisplayLanguage();
            else
            {
                Render(await controller.SetDisplayLanguageAsync(displayLanguage));
                ApplyTheme();
                RefreshLabels();
            }
            language.IsEnabled = true;
            root.IsHitTestVisible = true;
        };
        language.MinWidth = 108;
        language.FontSize = 12;
        language.VerticalAlignment = VerticalAlignment.Center;
        overview.SetPreview(preview is not null);
        // Theme changes also reload the overview's themed assets.
        root.ActualThemeChanged += (_, _) => overview.RefreshAssets();
        ApplyTheme();

        Grid.SetRow(content, 1);
        root.Children.Add(content);
        Content = root;
        // The logo wait is released only after Content is set, so awaiting code finds the shell in
        // place.
        logoReady.TrySetResult();
    }

    /// <summary>
    /// Looks a key up in the "Resources" subtree for the current display language, counting every
    /// lookup and every cache miss. The language is read once, so the cache check, the resource
    /// context and the cache write all use the same value even if it changes meanwhile. Empty
    /// results are not cached and are looked up again on each call. Example:
    /// Text("installerBrowse") under en-US misses once and is then served from the (en-US,
    /// installerBrowse) entry, while zh-CN keeps its own entry.
    /// </summary>
    private string Text(string key)
    {
        RenderMeter.Increment("localizedTextLookups");
        string language = displayLanguage;
        if (CacheLocalizedText && localizedText.TryGetValue((language, key), out string? cached)) return cached;
        RenderMeter.Increment("localizedTextMisses");
        ResourceContext context = resources.CreateResourceContext();
        context.QualifierValues["Language"] = language;
        string text = resources.MainResourceMap.GetSubtree("Resources").GetValue(key, context).ValueAsString;
        if (CacheLocalizedText && text.Length > 0) localizedText[(language, key)] = text;
        return text;
    }
    private const bool CacheLocalizedText = true;
    /// <summary>
    /// Cache keyed by language and key together, so switching language never returns text from the
    /// other language.
    /// </summary>
    private readonly ConcurrentDictionary<(string Language, string Key), string> localizedText = new();
    private string displayLanguage = "zh-CN";
    /// <summary>
    /// Last operation id, state, step and error recorded to the catalog; tuple equality against it
    /// filters out repeated poll results.
    /// </summary>
    private (string Operation, string State, string Step, string Error)? lastHandledOperation;
    /// <summary>
    /// Per-row check state for the home page. ShowHome clears it when arriving from another page,
    /// unless a refresh is in progress.
    /// </summary>
    private readonly Dictionary<string, RowCheckState> rowChecks = [];
    private bool sweeping;
    private string? homeNote;
    private ClientProcess? clientProcess;
    private int clientLaunching;
    private UpdateFacts updateFacts = UpdateFacts.Unknown;
    private Task? updateCheck;
    private ICoordinatorClient? homeCoordinator;
    /// <summary>
    /// Time allowed for a home row check; a preview may supply its own, otherwise the presentation
    /// default applies.
    /// </summary>
    private TimeSpan rowDeadline;
    private string activationSecret = "";
    private PasswordBox? activationBox;
    private JsonElement? localRuntime;
    internal Func<Task<bool>>? PreviewHomeServiceConfirmation;
    private bool localShutDownSeen;
    private long localRuntimeRead;
    /// <summary>
    /// Constructed with the window handle. In preview it also gets a factory returning
    /// previewTaskbar, so requested states are recorded rather than shown.
    /// </summary>
    private TaskbarProgress taskbar;
    private readonly RecordingTaskbar previewTaskbar;
    private ProgressDisplay? taskbarSource;
    private bool nativeWasRunning;
    private bool launchFeedbackShown;
    private bool updateWork;
    private readonly List<(TextBlock, string)> nativeLabels;
    private NativePresentedPlan? nativePlan;
    private bool settingNativeDraft;
    private string nativeDraftAction;
    private string nativeDraftIdentity;
    private readonly TextBlock nativeOperationNote;
    private readonly TextBlock nativeClientState;
    private readonly TextBlock nativeDeviceState;
    private readonly InstallerLayout nativeLayout;
    private readonly InstallerParts.StateHeaderPart nativeState;
    private readonly RadioButton sessionMode;
    private readonly RadioButton serviceMode;
    private readonly Grid nativeModuleGrid;
    private readonly StackPanel nativeWorkloads;
    private readonly StackPanel nativeSettings;
    private readonly InstallerParts.SectionPart nativeModeSection;
    private FrameworkElement? nativeFolderRow;
    private InstallerFocus? nativeFocus;
    private readonly Dictionary<string, Button> nativeButtons;
    private readonly List<(Button Tab, string Key)> nativeTabs;
    /// <summary>
    /// The native editor opens on the modules tab.
    /// </summary>
    private string nativeTab;
    private readonly TreeView nativeTree;
    private readonly InstallerParts.FactRowPart nativeFolderFact;
    private readonly InstallerParts.FactRowPart nativeInstalledFact;
    private readonly TextBlock nativeInstalledNote;
    private readonly InstallerParts.FactRowPart nativeMachineFact;
    private readonly StackPanel nativeRemoval;
    private readonly TextBlock nativeRemovedHeading;
    private readonly TextBlock nativeKeptHeading;
    private readonly StackPanel nativeRemovedList;
    private readonly StackPanel nativeKeptList;
    private readonly TextBlock nativeCloseNote;
    private readonly TextBlock nativeRuntimeNote;
    private readonly TextBlock nativeCacheNote;
    private readonly CheckBox nativePurgeBox;
    private (string Display, bool Retained)? nativeCacheInfo;
    private int lastTabStops;
    private int lastOffToken;
    private readonly ICoordinatorClient coordinator;

    /// <summary>
    /// A preview brings its own coordinator, catalog and native snapshot, so nothing here reaches
    /// the machine; a live window talks to dallaren-deploy.exe beside the exe.
    /// </summary>
    public InstallerWindow(IInstallerController controller, PreviewContext? preview)
    {
        this.controller = controller;
        this.preview = preview;
        // Setup options, display language, coordinator and catalog all come from the preview when
        // there is one, and from the program's options, the controller and the real deploy client
        // otherwise.
        setupOptions = preview?.SetupOptions ?? Program.SetupOptions;
        resources = new ResourceManager();
        displayLanguage = preview?.Language ?? controller.Options.Language;
        // The initial value is read synchronously here, so NativeObserved has a snapshot before
        // the first background refresh finishes.
        nativeObservation = new(preview?.NativeSnapshot ?? InstallationCatalog.Read(), InstallationCatalog.Read);
        coordinator = (ICoordinatorClient?)preview?.Coordinator
            ?? new CoordinatorClient(System.IO.Path.Combine(AppContext.BaseDirectory, "dallaren-deploy.exe"));
        // The catalog shares the window's coordinator and needs the display language before the
        // overview first reads names from it.
        catalog = preview?.EnvironmentCatalog ?? new EnvironmentCatalog(coordinator);
        catalog.SetDisplayLanguage(displayLanguage);
        homeCoordinator = coordinator;
        rowDeadline = preview?.RowDeadline ?? HomeStatusPresentation.RowDeadline;
        folder = new();
        progress = new(Text);
        diagnostic = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        deviceConfig = new();
        deviceState = new();
        modeNotice = InstallerTheme.Text("", true);
        recoverMode = new();
        nativeLabels = [];
        nativeOperationNote = InstallerTheme.Text("", true);
        nativeClientState = InstallerTheme.Text("", true);
        nativeDeviceState = InstallerTheme.Text("", true);
        nativeLayout = new();
        nativeState = new();
        sessionMode = new() { GroupName = "nativeMode" };
        serviceMode = new() { GroupName = "nativeMode" };
        nativeModuleGrid = new() { ColumnSpacing = 12, RowSpacing = 12 };
        nativeWorkloads = new() { Spacing = 16 };
        nativeSettings = new() { Spacing = 16 };
        nativeModeSection = InstallerParts.Section("");
        nativeButtons = [];
        nativeTabs = [];
        nativeTab = "installerEditorModules";
        nativeTree = new();
        nativeFolderFact = InstallerParts.FactRow("", "");
        nativeInstalledFact = InstallerParts.FactRow("", "");
        nativeInstalledNote = InstallerTheme.Text("", true);
        nativeMachineFact = InstallerParts.FactRow("", "");
        nativeRemoval = new() { Spacing = 12 };
        nativeRemovedHeading = InstallerTheme.Text("");
        nativeKeptHeading = InstallerTheme.Text("");
        nativeRemovedList = new() { Spacing = 4 };
        nativeKeptList = new() { Spacing = 4 };
        nativeCloseNote = InstallerTheme.Text("", true);
        nativeRuntimeNote = InstallerTheme.Text("", true);
        nativeCacheNote = InstallerTheme.Text("", true);
        nativePurgeBox = new();
        // Preview records what the taskbar was asked to show instead of touching the shell.
        previewTaskbar = new();
        // The taskbar needs the window handle, which exists once the Window base constructor has
        // run.
        taskbar = new(WindowNative.GetWindowHandle(this), preview is null ? null : () => previewTaskbar);
        // System theme settings for this window; the current high-contrast flag is published to
        // InstallerTheme now and updated by SystemThemeChanged.
        systemTheme = global::Microsoft.UI.System.ThemeSettings.CreateForWindowId(AppWindow.Id);
        InstallerTheme.SystemHighContrast = systemTheme.HighContrast;
        systemTheme.Changed += SystemThemeChanged;
        // Tiles read a version change with the localized words; RefreshLabels renames them.
        InstallerParts.TileChangeWords = () => Text("installerAccessibleVersionChange");
        workspace = new(this, coordinator, Text, setupOptions);
        // The overview receives callbacks rather than the window itself: a live native snapshot
        // getter, the native action and environment navigation, a connection inspection through
        // the coordinator, close, and busy and refresh probes.
        overview = new(Text, controller, catalog, () => NativeObserved, NativeAction, NavigateEnvironment,
            url => coordinator.CallAsync("InspectConnection", new { url }), RequestClose, () => workspace.IsBusy,
            () => refreshing, HomeNativeStatus, () => workspace.LiveOperationId, ShowHomeFeedback, HomeSignals());
        // Index 0 is Chinese and 1 is English; selected before BuildShell subscribes.
        language.Items.Add(new ComboBoxItem { Content = "简体中文", Tag = "zh-CN" });
        language.Items.Add(new ComboBoxItem { Content = "English", Tag = "en-US" });
        language.SelectedIndex = displayLanguage == "en-US" ? 1 : 0;
        // A preview forces its chosen theme on the root; a live window keeps the system theme.
        if (preview is not null) root.RequestedTheme = preview.Theme == "dark" ? ElementTheme.Dark : ElementTheme.Light;
        // BuildShell runs before BuildNativeEditor, and the editor's view is handed to the
        // workspace to host as its native page.
        BuildShell();
        BuildNativeEditor();
        workspace.HostNative(nativeLayout.View);
        // initialized is set before the controller events are subscribed, so handlers never see a
        // half-built window.
        initialized = true;
        controller.Changed += Changed;
        controller.CloseRequested += CloseForEngine;
        // Once the updater has taken over, the old window closes as the engine's close does.
        workspace.CloseForHandoff = CloseForEngine;
        // The workspace reports what it shows and learns; the window navigates and keeps the catalog.
        workspace.PageChanged += key => { Navigated(page, key); page = key; content.Content = workspace.View; };
        workspace.BackRequested += ShowHome;
        workspace.InspectionChanged += (_, inspection, names) => { catalog.RememberInspection(inspection, names.Name, names.Url); CatalogChanged(); };
        workspace.TargetUnreachable += (target, code) => { catalog.MarkUnreachable(target, code); CatalogChanged(); };
        // Configured and confirmed targets are saved the same way, named from the target and the
        // workspace's environment name, with an empty name when there is none.
        Action<JsonElement> saveTarget = target => { catalog.SaveTarget(target,
            EnvironmentPresentation.NewEntryName(target, workspace.EnvironmentName ?? "", Text), workspace.ConnectionAddress); CatalogChanged(); };
        workspace.TargetConfigured += saveTarget;
        workspace.ConnectionConfirmed += saveTarget;
        workspace.OperationChanged += record =>
        {
            // Polls repeat the same record; only a changed observation is written to the index.
            if (OperationObservation(record) == lastHandledOperation) return;
            lastHandledOperation = OperationObservation(record);
            catalog.RememberOperation(workspace.CurrentTarget, record);
            CatalogChanged();
        };
        // After a runtime uninstall the startup reconciliation runs again, so the catalog's
        // ownership records follow the removal.
        workspace.RuntimeUninstalled += async (_, _, _) => await ReconcileStartupAsync();
        // The services poll waits for the window's own work and runs only while its page is shown.
        workspace.HomeCommandActive = () => refreshing;
        workspace.NativeWorkflowPending = () => NativePending;
        workspace.ServicesPageShown = () => page == "installerDiagnostics";
        // A finished task offers the home card's client install, and re-reads the machine after a
        // verified completion so Render sets LaunchClient again.
        workspace.InstallClient = () => NativeAction("install-client");
        workspace.RefreshClientLaunch = async () => { await RefreshNativeObservation(); Render(controller.Snapshot); };
        // Closing is handled separately from Closed; the Closed handler built in BuildShell does
        // the journal write and cancellation.
        AppWindow.Closing += Closing;
        // ProgressDisplay.Changed is a static event, so progress from any display reaches this
        // window's taskbar handling.
        ProgressDisplay.Changed += OnProgressChanged;
        // Any activation other than Deactivated counts as the user having seen the window for
        // taskbar purposes.
        Activated += (_, e) => { if (e.WindowActivationState != WindowActivationState.Deactivated) TaskbarSeen(); };
        // Loaded runs the startup reconciliation, then the update check and any tool-update resume.
        root.Loaded += OnLoaded;
        // The window opens on home; ShowHome also starts the first async refresh of the home
        // components.
        ShowHome();
    }
    /// <summary>
    /// Reassigns every localized label, publishes the layout tier, refreshes the overview,
    /// workspace and tile names, then renders so state-dependent text follows. deviceMode must
    /// already hold its two items, service at index 0 and session at index 1.
    /// </summary>
    private void RefreshLabels()
    {
        AutomationProperties.SetName(language, Text("installerLanguage"));
        clientModule.Content = Text("installerClientModule");
        deviceModule.Content = Text("installerHomeDeviceTitle");
        folder.Header = Text("installerFolder");
        browse.Content = Text("installerBrowse");
        desktop.Content = Text("installerDesktop");
        recoverMode.Content = Text("installerRecoverMode");
        deviceConfig.Header = Text("installerSelectedConfig");
        deviceState.Header = Text("installerSelectedState");
        ((ComboBoxItem)deviceMode.Items[0]).Content = Text("installerModeService");
        ((ComboBoxItem)deviceMode.Items[1]).Content = Text("installerModeSession");
        AutomationProperties.SetName(deviceMode, Text("installerDeviceMode"));
        modeNotice.Text = Text("installerModeSelectionNote");
        diagnostic.Header = Text("installerHomeTechnicalDetails");
        log.Content = Text("installerLog");
        InstallerLayout.PublishTier(InstallerLayout.Tier, Text);
        overview.Refresh();
        workspace.RefreshLabels();
        InstallerParts.RefreshTileNames();
        Render(controller.Snapshot);
    }
    /// <summary>
    /// Catalog events may come from workspace callbacks, so the redraw is queued onto the
    /// dispatcher, and the environment list is redrawn only while home is shown.
    /// </summary>
    private void CatalogChanged() => DispatcherQueue.TryEnqueue(() =>
    {
        if (page == "home")
            overview.RenderEnvironments();
    });
    /// <summary>
    /// Reduces a polled operation record to its plan's operation id, state, current step and error
    /// code; a record without a plan gives an empty id.
    /// </summary>
    private static (string Operation, string State, string Step, string Error) OperationObservation(JsonElement record)
    {
        return (
            record.TryGetProperty("plan", out JsonElement plan) ? MaintenancePresentation.Text(plan, "operationId") : "",
            MaintenancePresentation.Text(record, "state"),
            MaintenancePresentation.Text(record, "currentStep"),
            MaintenancePresentation.Text(record, "errorCode"));
    }
    /// <summary>
    /// Runs once, on the first snapshot past Detecting, and is consumed even when no startup action
    /// applies. With an action, it takes the startup operation or else the snapshot's own, copies
    /// the module choices from the options and opens the native page.
    /// </summary>
    private void HandleStartupSnapshot(InstallSnapshot value)
    {
        if (startupHandled || value.Phase == InstallPhase.Detecting) return;
        startupHandled = true;
        if (!controller.HasStartupAction || navigationRevision != startupNavigationRevision) return;
        requested = controller.StartupOperation ?? value.Operation;
        clientModule.IsChecked = controller.Options.Client;
        deviceModule.IsChecked = controller.Options.DeviceService;
        workspace.OpenNative();
    }
    /// <summary>
    /// Controller events can come from any thread, so each snapshot is queued onto the dispatcher
    /// before it is handled.
    /// </summary>
    private void Changed(InstallSnapshot value) => DispatcherQueue.TryEnqueue(async () => await ObserveNative(value));
    /// <summary>
    /// Drops snapshots from another workflow or with an older sequence number. Terminal phases
    /// force a fresh native read. The checks are repeated after that await because the engine may
    /// close or the workflow change while it runs, and rendering then uses the controller's latest
    /// snapshot rather than the queued one.
    /// </summary>
    private async Task ObserveNative(InstallSnapshot value)
    {
        if (engineClosing || value.Workflow != controller.Snapshot.Workflow || value.Sequence < controller.Snapshot.Sequence)
            return;
        if (value.Phase is InstallPhase.Ready or InstallPhase.Completed or InstallPhase.Cancelled
            or InstallPhase.Failed or InstallPhase.Unconfirmed)
            await RefreshNativeObservation(fresh: true);
        if (engineClosing || value.Workflow != controller.Snapshot.Workflow)
            return;
        var snapshot = controller.Snapshot;
        HandleStartupSnapshot(snapshot);
        Render(controller.Snapshot);
        // A completed install brings the window to the front, except in a background preview.
        if (value.Phase == InstallPhase.Completed
            && snapshot.Operation == InstallOperation.Install)
        {
            if (preview?.Background != true)
                Activate();
        }
        // Busy phases set nativeWasRunning. The first non-busy snapshot after them asks the flash
        // policy, which sees the phase and the foreground state, whether to flash the taskbar,
        // then the flag resets. A later idle snapshot therefore sees nativeWasRunning as false.
        if (InstallerPolicy.IsBusy(value.Phase)) nativeWasRunning = true;
        else
        {
            if (TaskbarFlashPolicy.ForNative(value.Phase, nativeWasRunning, taskbar.IsForeground))
                taskbar.FlashIfBackground();
            nativeWasRunning = false;
        }
        // The tracker is told whether the modules page is shown; the overview refreshes only when
        // the phase class or home status key changes.
        nativeResults.Observed(snapshot, page == "installerModules");
        var current = (NativeResultTracker.PhaseClass(snapshot.Phase), HomeNativeStatus());
        if (current != observedHome) { observedHome = current; overview.Refresh(); }
    }
    /// <summary>
    /// Arriving from another page clears the home note and launch line, and row checks too unless a
    /// refresh is running. The revision bump makes pending work for the old page discard its
    /// result. RefreshHomeComponents is started without awaiting, so the page shows at once and
    /// refreshes when the reads finish.
    /// </summary>
    private void ShowHome()
    {
        if (page != "home")
        {
            homeNote = null;
            nativeLaunchLine = null;
            if (!refreshing)
                rowChecks.Clear();
        }
        navigationRevision++;
        Navigated(page, "home");
        page = "home";
        workspace.DismissFeedback();
        content.Content = overview.View;
        overview.Refresh();
        InstallerFocus.FocusFirst(overview.View);
        Audit();
        RefreshHomeComponents();
    }
    private void ShowHomeFeedback(string titleKey, string hintKey, InfoBarSeverity severity) =>
        workspace.ShowHomeFeedback(overview.Frame, titleKey, Text(hintKey), severity, hintKey);
    /// <summary>
    /// Reads the native installation, client process and local runtime in sequence, then refreshes
    /// the overview only if no navigation happened meanwhile, home is still shown and the engine is
    /// not closing.
    /// </summary>
    private async Task RefreshHomeComponents()
    {
        int revision = navigationRevision;
        await RefreshNativeObservation();
        await ObserveClientProcess();
        await ReadLocalRuntime();
        if (revision == navigationRevision && page == "home" && !engineClosing)
            overview.Refresh();
    }
    /// <summary>
    /// The action is journaled as started before the review opens, so the journal holds the attempt
    /// even if opening the review fails.
    /// </summary>
    private async void NativeAction(string action)
    {
        DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)action, (DiagnosticWord)page, UiActionResult.Started));
        await OpenNativeReview(action);
    }
    /// <summary>
    /// Bumps the revision so pending home work is discarded, then opens the native page and renders
    /// the current snapshot into it.
    /// </summary>
    private void ShowNativeOperation()
    {
        navigationRevision++;
        workspace.OpenNative();
        Render(controller.Snapshot);
    }

    /// <summary>
    /// Build identity facts come first, followed by the maintenance component's version.
    /// </summary>
    internal IReadOnlyList<DialogPart> AboutParts()
    {
        List<DialogPart> parts = [];
        foreach (var (name, value) in BuildIdentityPresentation.AboutFacts(Text, controller.BuildIdentity))
            parts.Add(InstallerDialog.Fact(name, value));
        parts.Add(InstallerDialog.Fact(Text("installerMaintenanceComponentVersion"),
            ReleaseVersion.Display(controller.Version)));
        return parts;
    }

    internal Task RemovalCacheLoaded { get; private set; }

    /// <summary>
    /// The cache inspection is awaited before the revision check, so a result that arrives after
    /// navigation or during engine close is dropped rather than rendered.
    /// </summary>
    private async Task LoadRemovalCache(int revision)
    {
        JsonElement? bundle = await workspace.InspectDistributionCache();
        if (revision != navigationRevision || engineClosing) return;
        nativeCacheInfo = NativeRemovalNotice.Cache(bundle, Text);
        Render(controller.Snapshot);
    }
    /// <summary>
    /// async void cannot hand an exception to a caller, so every failure is caught here and
    /// journaled as a home-navigation error.
    /// </summary>
    private async void NavigateEnvironment(string destination, EnvironmentEntry entry)
    {
        try { await NavigateEnvironmentAsync(destination, entry); }
        catch (Exception e) { DiagnosticJournal.Write(UnhandledErrorEvent.From("home-navigation", e)); }
    }

    /// <summary>The header's theme and language buttons and the caption buttons follow the theme.</summary>
    private void ApplyTheme()
    {
        // Theme first, then the caption buttons, so the caption colours are set for the theme just
        // applied.
        UpdateTheme();
        UpdateCaptionButtons();
    }

    /// <summary>Preview has no controller round trip, so a Ready review takes the language here.</summary>
    private void ApplyDisplayLanguage()
    {
        // The preview's rows carry the preview names of the chosen language.
        preview?.ApplyLocalization(Text);
        // The draft is re-evaluated after the preview rows are renamed, then the theme and labels
        // follow.
        NativeDraftChanged();
        ApplyTheme();
        RefreshLabels();
    }

    /// <summary>
    /// Any tag other than en-US selects Chinese; changing the index raises SelectionChanged, which
    /// runs the language handler.
    /// </summary>
    private void ChooseLanguage(string tag) => language.SelectedIndex = tag == "en-US" ? 1 : 0;

    /// <summary>Pushes the current caption regions, so emptied ones stop catching drags.</summary>
    private void SyncCaption() =>
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id).SetRegionRects(NonClientRegionKind.Caption, captionRegions);

    /// <summary>Leaves a minimised or maximised window in its normal placement as it closes.</summary>
    private void RestoreWindowGeometry() => (AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Restore();

    /// <summary>The close was kept because cancelling failed; the user is told why.</summary>
    private Task ShowWindowFailureDialog(Exception exception) =>
        InstallerDialog.Show(root.XamlRoot, Text("installerFailed"), DialogKind.Info,
            [InstallerDialog.Paragraph(exception.Message)], null, Text("installerClose"));
}

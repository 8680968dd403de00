/*
 * Builds the installer's home page. It has two tabs: one shows this computer's native client card,
 * the other shows backend environments grouped into sections. Every card has a primary command,
 * optional extra commands and a "More" flyout menu. All state comes from the injected delegates,
 * the optional Signals hooks and the catalog. Refresh throws away and rebuilds every button, card
 * and row, picks one of the two homes, then restores focus by button id. The page acts on nothing
 * itself: each command passes a string verb to nativeAction or navigate, and each menu item logs a
 * UiActionEvent before its callback runs.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Tab clicks, SetPreview, ShowBackend, RefreshAssets and RenderEnvironments all end in a full
/// Refresh, so rendering never has to patch an existing view.
/// </summary>
internal sealed class OverviewPage
{
    /// <summary>
    /// Optional hooks whose defaults mean "nothing under way": no row check, no sweep, no note, no
    /// launch, no process, no local runtime and no update work.
    /// </summary>
    internal sealed class Signals
    {
        /// <summary>
        /// A row check whose StatusKey has Checking severity disables every command on that row and
        /// also disables the footer Refresh button.
        /// </summary>
        public Func<EnvironmentEntry, RowCheckState?> RowCheck = _ => null;
        public Func<bool> Sweeping = () => false;
        public Func<string?> Note = () => null;
        public Func<bool> ClientLaunching = () => false;
        public Func<ClientProcess?> ClientProcess = () => null;
        /// <summary>
        /// The default reports an upgrade as offered with an empty target release, so readable rows
        /// get a plain Upgrade menu item unless a host overrides this hook.
        /// </summary>
        public Func<EnvironmentEntry, (bool Offered, string Release)> Upgrade = _ => (true, "");
        /// <summary>
        /// Read only for readable local WSL rows; the returned JSON drives the runtime status line,
        /// the start/stop toggle, shutdown and the autostart toggle.
        /// </summary>
        public Func<JsonElement?> LocalRuntime = () => null;
        public Func<bool> UpdateWork = () => false;
    }

    private readonly Signals signals;
    private readonly Func<string, string> text;
    private readonly IInstallerController controller;
    private readonly EnvironmentCatalog catalog;
    private readonly Func<NativeInstallationSnapshot> readNative;
    private readonly Action<string> nativeAction;
    private readonly Action<string, EnvironmentEntry?> navigate;
    private readonly Func<string, Task<JsonElement>> inspectConnection;
    private readonly Action requestClose;
    private readonly Func<bool> workspaceBusy;
    private readonly Func<bool> refreshing;
    private readonly Func<string?> nativeStatus;
    private readonly Func<string?> liveOperation;
    private readonly Action<string, string, InfoBarSeverity> showFeedback;
    private readonly InstallerLayout layout = new();
    private readonly StackPanel rows = new() { Spacing = 24 };
    private readonly Button localTab, backendTab;
    private readonly InstallerFocus focus;
    /// <summary>
    /// Maps automation ids to the buttons of the current render; it is cleared at the start of each
    /// Refresh so focus restore can only land on a freshly built button.
    /// </summary>
    private readonly Dictionary<string, Button> buttonsById = [];
    /// <summary>
    /// One entry per undeployed or environment card in render order, recording the group, the
    /// primary text key and the menu keys exposed through BackendRows.
    /// </summary>
    private readonly List<RenderedRow> renderedRows = new();
    /// <summary>
    /// Every card of the current render, handed to ItemList.Arrange after rendering.
    /// </summary>
    private readonly List<InstallerParts.ItemCardPart> cards = new();
    /// <summary>
    /// False shows the "this computer" tab and true shows backend maintenance; changed only by the
    /// tabs and by ShowBackend.
    /// </summary>
    private bool backendMaintenance;
    private bool isolatedPreview;

    internal IReadOnlyList<RenderedRow> BackendRows => renderedRows;
    /// <summary>
    /// Holds the native status key read in the last Refresh; OffersView is true exactly when the
    /// footer "view" button was built.
    /// </summary>
    internal string? NativeStatusShown { get; private set; }

    public void SetPreview(bool preview) { isolatedPreview = preview; Refresh(); }
    /// <summary>
    /// Returns empty while the footer target line is collapsed, so a stale hidden text is never
    /// reported.
    /// </summary>
    internal string FooterStatusText => layout.Target.Visibility == Visibility.Collapsed ? "" : layout.Target.Text;
    internal bool OffersView => NativeStatusShown is not null;
    internal int AttentionBadge { get; private set; }
    internal string BackendTabName => AutomationProperties.GetName(backendTab);
    public FrameworkElement View => layout.View;
    internal InstallerLayout Frame => layout;
    internal IReadOnlyList<InstallerParts.ItemCardPart> Cards => cards;
    internal string? FocusedButtonId => focus.CurrentId();

    public OverviewPage(
        Func<string, string> text,
        IInstallerController controller,
        EnvironmentCatalog catalog,
        Func<NativeInstallationSnapshot> readNative,
        Action<string> nativeAction,
        Action<string, EnvironmentEntry?> navigate,
        Func<string, Task<JsonElement>> inspectConnection,
        Action requestClose,
        Func<bool> workspaceBusy,
        Func<bool> refreshing,
        Func<string?> nativeStatus,
        Func<string?> liveOperation,
        Action<string, string, InfoBarSeverity> showFeedback,
        Signals? signals = null)
    {
        // A null signals argument falls back to the all-idle defaults.
        this.signals = signals ?? new Signals();
        this.text = text;
        this.controller = controller;
        this.catalog = catalog;
        this.readNative = readNative;
        this.nativeAction = nativeAction;
        this.navigate = navigate;
        this.inspectConnection = inspectConnection;
        this.requestClose = requestClose;
        this.workspaceBusy = workspaceBusy;
        this.refreshing = refreshing;
        this.nativeStatus = nativeStatus;
        this.liveOperation = liveOperation;
        this.showFeedback = showFeedback;
        focus = new InstallerFocus(layout.View);
        // The tabs start with empty content because every Refresh sets their text, and
        // ShowAttention rewrites the backend tab's content.
        localTab = InstallerLayout.Tab("", () => { backendMaintenance = false; Refresh(); });
        backendTab = InstallerLayout.Tab("", () => { backendMaintenance = true; Refresh(); });
        layout.Tabs.Children.Add(localTab);
        layout.Tabs.Children.Add(backendTab);
        layout.UseHomeNavigation();
        layout.SetBody(BodyKind.List, rows);
        // Rendering immediately means View is populated as soon as the constructor returns.
        Refresh();
    }

    /// <summary>
    /// Sets the automation id and registers the button for focus restore; registering the same id
    /// twice in one render keeps the later button.
    /// </summary>
    private Button Identified(Button button, string id)
    {
        AutomationProperties.SetAutomationId(button, id);
        buttonsById[id] = button;
        return button;
    }

    public void Refresh()
    {
        RenderMeter.Increment("homeRefresh");
        // Focus is remembered before the buttons are cleared and rebuilt, so Restore can match the
        // old id against the new buttons.
        string? focused = focus.Remember();
        buttonsById.Clear();
        cards.Clear();
        var native = readNative();
        // Any of the three native components counts; in particular, a maintenance tool alone makes
        // hasNative true.
        bool hasNative = native.Client.Installed || native.DeviceService.Installed || native.Maintenance.Installed;
        var entries = catalog.Entries;
        localTab.Content = text("installerHomeThisComputer");
        AutomationProperties.SetName(localTab, text("installerHomeThisComputer"));
        // The attention badge is computed from every entry on each refresh, so the backend tab
        // shows it even while the local tab is selected.
        ShowAttention(UsabilityPresentation.AttentionCount(entries, liveOperation()));
        InstallerLayout.SelectTab(localTab, !backendMaintenance);
        InstallerLayout.SelectTab(backendTab, backendMaintenance);
        rows.Children.Clear();
        renderedRows.Clear();
        layout.HeaderActions.Children.Clear();
        string? nativeStatusText = nativeStatus();
        NativeStatusShown = nativeStatusText;
        // A native status takes precedence: the signal note is only asked for when no native
        // operation status exists. The status is a text key that gets translated, while the note
        // is shown exactly as returned. For example, status null and note null gives an empty,
        // collapsed footer line.
        string? note = nativeStatusText is null ? signals.Note() : null;
        layout.Target.Text = nativeStatusText is not null ? text(nativeStatusText) : note ?? "";
        layout.Target.Visibility = nativeStatusText is not null || note is not null ? Visibility.Visible : Visibility.Collapsed;
        // The "view" button exists only while a native operation status is present.
        var viewButton = nativeStatusText is null ? null : Identified(InstallerTheme.Button(
            text("installerHomeViewNativeOperation"), () => nativeAction("view"), true), "footer-view");
        layout.Resources.Text = isolatedPreview ? text("installerPreviewWindowTitle") : "";
        layout.Resources.Visibility = isolatedPreview ? Visibility.Visible : Visibility.Collapsed;
        if (isolatedPreview) layout.Resources.Name = "PreviewBanner";
        bool offering = refreshing();
        // True if any entry's row check is currently in a Checking state.
        bool rowCheck = entries.Any(e => Checking(signals.RowCheck(e)));
        var refreshButton = Identified(InstallerTheme.Button(
            text(signals.Sweeping() ? "installerHomeRefreshing" : "installerHomeRefresh"),
            () => navigate("refresh", null)), "footer-refresh");
        // Refresh is blocked while a refresh is running, while any row is checking, or while
        // update work is under way.
        refreshButton.IsEnabled = !offering && !rowCheck && !signals.UpdateWork();
        layout.SetActions(
            Identified(InstallerTheme.Button(text("installerClose"), requestClose), "footer-close"),
            [refreshButton], null, viewButton);
        // HeaderActions was cleared above, so the tool button is the only header action after each
        // render.
        layout.HeaderActions.Children.Add(ToolButton(native));
        if (backendMaintenance) RenderBackendHome(entries);
        else RenderClientHome(native, hasNative);
        if (cards.Count > 0) InstallerParts.ItemList.Arrange(cards);
        // If the remembered id has no matching button in the new render, focus falls back to
        // whichever tab is selected.
        focus.Restore(focused, id => buttonsById.GetValueOrDefault(id), () => backendMaintenance ? backendTab : localTab);
    }

    /// <summary>Build the home's nav-bar tool button. It carries the tool's
    /// name, is never icon-only, and exposes its destructive action with a
    /// destructive brush.</summary>
    private Button ToolButton(NativeInstallationSnapshot native)
    {
        // The first item, "check for updates", is disabled whenever the workspace is busy, a
        // refresh is running, a native operation status exists, or update work is under way.
        var menu = InstallerMenu.Flyout(144, layout.View);
        var aboutToolEvent = Item(menu, "installerHomeCheckUpdates", () => navigate("check-updates", null));
        aboutToolEvent.IsEnabled = !workspaceBusy() && !refreshing() && nativeStatus() is null && !signals.UpdateWork();
        Item(menu, "installerNativeToolAbout", () => nativeAction("about-maintenance"));
        // The remove entry appears only when the maintenance tool is installed. Its label reads
        // "remove all" if the client or device service is also present, but both labels send the
        // same "uninstall-all" verb.
        if (native.Maintenance.Installed)
            Item(menu, native.Client.Installed || native.DeviceService.Installed
                ? "installerNativeRemoveAll" : "installerNativeRemoveTool",
                () => nativeAction("uninstall-all"), destructive: true);
        string label = text("installerHomeToolLabel");
        var button = Identified(new Button { Content = label, Flyout = menu }, "tool-menu");
        // The automation name wraps the visible label in a format string, so screen readers hear
        // more than the bare label.
        AutomationProperties.SetName(button, string.Format(text("installerHomeToolButtonName"), label));
        ToolTipService.SetToolTip(button, text("installerNativeToolMenuTip"));
        return button;
    }

    /// <summary>
    /// Stores the count for AttentionBadge, then shows the plain tab label when the count is zero
    /// or negative, or the label plus a numbered badge when it is positive.
    /// </summary>
    private void ShowAttention(int count)
    {
        AttentionBadge = count;
        string baseName = text("installerHomeBackendMaintenance");
        if (count <= 0)
        {
            backendTab.Content = baseName;
            AutomationProperties.SetName(backendTab, baseName);
            return;
        }

        // Text scaling is turned off so the number stays inside the fixed 16-pixel pill.
        var number = new TextBlock { Text = count.ToString(), FontSize = 12,
            IsTextScaleFactorEnabled = false,
            TextWrapping = TextWrapping.NoWrap, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        InstallerTheme.BindBrush(number, TextBlock.ForegroundProperty, "LabInverseTextBrush");
        // MinWidth 16 with a corner radius of 8 makes a circle for one digit; wider counts stretch
        // it through the horizontal padding.
        var badge = new Border { MinWidth = 16, MinHeight = 16, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, Child = number };
        InstallerTheme.BindBrush(badge, Border.BackgroundProperty, "LabCautionBrush");
        // The badge is hidden from automation, so the count reaches screen readers only through
        // the tab name. For example, a count of 3 is formatted into installerHomeBackendAttention.
        AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new TextBlock
        {
            Text = baseName,
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(badge);
        backendTab.Content = content;
        AutomationProperties.SetName(backendTab,
            string.Format(text("installerHomeBackendAttention"), count));
    }

    /// <summary>
    /// Picks one case in order. No error and no client gives the install card; an error code gives
    /// a failure panel; otherwise the installed card is built. A device service or tool installed
    /// without the client still gets the install card.
    /// </summary>
    private void RenderClientHome(NativeInstallationSnapshot native, bool hasNative)
    {
        if (native.ErrorCode.Length == 0 && !native.Client.Installed) cards.Add(NotInstalledClientCard());
        else if (native.ErrorCode.Length > 0) rows.Children.Add(Failure("installerHomeNativeUnknown"));
        else if (hasNative) cards.Add(InstalledClientCard(native));
        if (!hasNative && native.ErrorCode.Length == 0 && cards.Count == 0)
            rows.Children.Add(InstallerParts.StatePanel(StatusKind.Neutral, text("installerEditorEmpty")));
        // Cards are added to rows only after the branches above, so the cards list and the visible
        // rows stay in the same order.
        foreach (var card in cards) rows.Children.Add(card.View);
    }

    private FrameworkElement Failure(string key)
    {
        // The failure's severity comes from the Device domain mapping of the same key it displays.
        var kind = UsabilityPresentation.StatusSeverity(StatusDomain.Device, key);
        return InstallerParts.StatePanel(kind, text(key));
    }

    private string LabelValue(string label, string value) =>
        string.Format(text("installerHomeLabelValue"), label, value);

    /// <summary>
    /// The preview controller shows a fixed machine name instead of the real one.
    /// </summary>
    private string Machine => controller is PreviewInstallerController ? "LAB-PC" : Environment.MachineName;

    private InstallerParts.ItemCardPart NotInstalledClientCard()
    {
        // When a bundled version is known, the second line reads "Version <display> · Windows
        // x64"; an empty version leaves just "Windows x64".
        string bundled = controller.ComponentVersion("client");
        return InstallerParts.ItemCard(
            text("installerClientModule"), InstallerLayout.Logo(28),
            [text("installerNotInstalled"),
             ((bundled.Length > 0 ? $"{text("installerVersion")} {ReleaseVersion.Display(bundled)} · " : "") + "Windows x64")],
            null,
            Identified(InstallerParts.Command(text("installerNativeInstallClient"),
                () => nativeAction("install-client"), primary: true), "client:primary"));
    }

    private InstallerParts.ItemCardPart InstalledClientCard(NativeInstallationSnapshot native)
    {
        // Repair wins over everything. Start is offered only when repair isn't needed, the device
        // service runtime state is exactly "stopped", and the start workflow allows it. Otherwise
        // the primary action is Launch.
        bool repair = UsabilityPresentation.NeedsRepair(native);
        // Stopped, and not in need of repair: present its normal Start action.
        bool start = !repair && native.DeviceService.RuntimeState == "stopped"
            && NativeServiceStartWorkflow.CanStart(native);
        string client = UsabilityPresentation.ClientStatus(native.Client, signals.ClientProcess());
        var clientLine = (LabelValue(text("installerClientModule"), text(client)),
            UsabilityPresentation.StatusSeverity(StatusDomain.Client, client));
        // A client installed without its device service gives an Attention "device missing" line.
        // A device service that isn't installed at all is shown as Neutral "not installed".
        var deviceLine = native.Client.Installed && !native.DeviceService.Installed
            ? (text("installerHomeDeviceMissing"), StatusKind.Attention)
            : (LabelValue(text("installerHomeDeviceTitle"),
                text(native.DeviceService.Installed
                    ? UsabilityPresentation.DeviceStatus(native.DeviceService)
                    : "installerNotInstalled")),
               native.DeviceService.Installed
                ? UsabilityPresentation.StatusSeverity(StatusDomain.Device,
                    UsabilityPresentation.DeviceStatus(native.DeviceService))
                : StatusKind.Neutral);
        // The more urgent line becomes the status line and the other becomes a fact. Ties keep the
        // client first; for example, client Attention (3) against device Problem (4) puts the
        // device line first.
        bool deviceFirst = Rank(deviceLine.Item2) > Rank(clientLine.Item2);
        var (primaryText, primaryKind) = deviceFirst ? deviceLine : clientLine;
        var (secondaryText, _) = deviceFirst ? clientLine : deviceLine;
        var menu = InstallerMenu.Flyout(144, layout.View);
        // When repair or start takes the primary button, Launch moves into the menu so it stays
        // reachable.
        if (repair || start) Item(menu, "installerLaunch", () => nativeAction("launch"));
        if (controller.HasNativeUpdateSource
            && new[] { native.Client, native.DeviceService }.Any(c =>
                c.Installed && Version.TryParse(c.ServicingVersion, out Version? installed)
                && Version.TryParse(ReleaseVersion.Revision(c.Id), out Version? release) && release > installed))
            Item(menu, "installerUpgrade", () => nativeAction("update-all"));
        // Repair appears in the menu only when it isn't already the primary command.
        if (!repair) Item(menu, "installerUxRepairClient", () => nativeAction("repair-all"));
        Item(menu, "installerNativeRemoveClient", () => nativeAction("remove-client"), destructive: true);
        // The label and the verb follow the same choice: repair leads to "repair-all", start to
        // "start-device", otherwise "launch". The id matches the not-installed card's primary, so
        // focus carries across an install.
        var command = Identified(InstallerParts.Command(text(repair ? "installerUxRepairClient"
                : start ? "installerNativeRetryStart" : "installerLaunch"),
            () => nativeAction(repair ? "repair-all" : start ? "start-device" : "launch"), primary: true),
            "client:primary");
        // Only a Launch primary is disabled while the client is launching; repair and start stay
        // enabled.
        if (!repair && !start && signals.ClientLaunching()) command.Button.IsEnabled = false;
        return InstallerParts.ItemCard(
            text("installerClientModule"), InstallerLayout.Logo(28),
            [$"{text("installerVersion")} {ReleaseVersion.Display(native.Client.Version)} · {Machine}",
             secondaryText],
            InstallerParts.StatusLine(primaryKind, primaryText),
            command,
            Identified(InstallerParts.Command(text("installerHomeModify"), () => nativeAction("modify")), "client:modify"),
            Identified(InstallerParts.MenuCommand(text("installerHomeMore"), menu), "client:more"));
    }

    private static bool Checking(RowCheckState? check)
    {
        // A missing check or a missing status key counts as not checking.
        string? key = check?.StatusKey;
        return key is not null && UsabilityPresentation.StatusSeverity(StatusDomain.Environment, key) == StatusKind.Checking;
    }

    /// <summary>
    /// Higher means more urgent; any status kind not listed ranks 0, like Neutral.
    /// </summary>
    private static int Rank(StatusKind kind) => kind switch
    {
        StatusKind.Problem => 4,
        StatusKind.Attention => 3,
        StatusKind.Checking => 2,
        StatusKind.Unknown => 1,
        _ => 0
    };

    /// <summary>
    /// Registers the command's button under the id and returns the command unchanged, so it can be
    /// used inline.
    /// </summary>
    private InstallerParts.ItemCommand Identified(InstallerParts.ItemCommand command, string id)
    {
        Identified(command.Button, id);
        return command;
    }

    private void RenderBackendHome(IReadOnlyList<EnvironmentEntry> entries)
    {
        // While the workspace is busy, no entry is treated as undeployed, so each one is grouped
        // as if it had been deployed.
        bool busy = workspaceBusy();
        var undeployed = entries
            .Where(e => !busy && catalog.IsUndeployedLocal(e))
            .Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
        // Only the four groups listed below are rendered, and always in that order; empty or
        // missing groups produce no section.
        var groups = entries.GroupBy(e => UsabilityPresentation.GroupOf(e, undeployed.Contains(e.Key)))
            .ToDictionary(g => g.Key, g => g.ToList());
        // The live operation is read once, so every card in this render compares against the same
        // value.
        var live = liveOperation();
        foreach (var (group, title, hint) in new[]
        {
            (HomeGroup.Managed, "installerHomeManagedBackends", "installerHomeManagedBackendsHint"),
            (HomeGroup.Unfinished, "installerHomeUnfinishedInstalls", "installerHomeUnfinishedInstallsHint"),
            (HomeGroup.Undeployed, "installerHomeNotDeployedBackends", "installerHomeNotDeployedBackendsHint"),
            (HomeGroup.Connection, "installerHomeConnectionBackends", "installerHomeConnectionBackendsHint")
        })
        {
            if (!groups.TryGetValue(group, out List<EnvironmentEntry>? groupEntries) || groupEntries.Count == 0) continue;
            var section = groupEntries.Select(entry =>
                group == HomeGroup.Undeployed ? UndeployedCard(entry) : EnvironmentCard(entry, group, live))
                .ToList();
            cards.AddRange(section);
            rows.Children.Add(InstallerParts.Section(text(title), text(hint), section.Select(card => card.View).ToArray()));
        }
        // A catalog load error shows a panel after the sections instead of replacing them, so
        // cached entries stay visible.
        if (catalog.LoadErrorCode.Length > 0) rows.Children.Add(Failure("installerHomeIndexUnavailable"));

        // The "deploy new environment" card is always the last card and row, even when there are
        // no entries.
        var deploymentEntry = DeploymentEntry();
        cards.Add(deploymentEntry);
        rows.Children.Add(deploymentEntry.View);
    }

    internal bool ServerTabShown => backendMaintenance;

    /// <summary>The card images and glyph brushes are built with the page, so a theme change rebuilds it.</summary>
    internal void RefreshAssets() => Refresh();

    /// <summary>
    /// A device change asked from home. Beside a running native operation it is refused as the
    /// coordinator refuses a composite change, so the one operation keeps the machine.
    /// </summary>
    internal void RequestDevice(DeviceAction action)
    {
        // The pending-operation gate is checked first. After it, only DeviceAction.Start sends a
        // command; any other action does nothing here.
        NativeBurnGate.RefuseWhilePending(() => nativeStatus() is not null);
        if (action == DeviceAction.Start) nativeAction("start-device");
    }

    /// <summary>An edit of the device settings from home, refused beside a running native operation.</summary>
    internal void RequestEdit(DeviceMode mode)
    {
        // Same gate as RequestDevice; only DeviceMode.Reuse sends "install-settings".
        NativeBurnGate.RefuseWhilePending(() => nativeStatus() is not null);
        if (mode == DeviceMode.Reuse) nativeAction("install-settings");
    }

    internal void ShowBackend(bool backend)
    {
        backendMaintenance = backend;
        Refresh();
    }

    private InstallerParts.ItemCardPart UndeployedCard(EnvironmentEntry entry)
    {
        // menuKeys mirrors every item added through AddMenu, so the RenderedRow records the menu's
        // text keys in order.
        var menu = InstallerMenu.Flyout(144, layout.View);
        var menuKeys = new List<string>();
        void AddMenu(string key, Action action, bool destructive = false)
        { Item(menu, key, action, destructive); menuKeys.Add(key); }
        // The details dialog is given the "not deployed" status instead of computing one from the
        // entry.
        AddMenu("installerUxEnvironmentDetails", () => ShowEnvironmentDetails(entry, "installerHomeNotDeployed"));
        AddMenu("installerHomeRename", () => navigate("rename", entry));
        AddMenu("installerHomeRemoveFromList", () => navigate("forget", entry), destructive: true);
        // The recorded primary is "continue deploy", whose command navigates to "manage" for this
        // entry.
        renderedRows.Add(new RenderedRow("not-deployed", entry.Key, "installerHomeContinueDeploy", menuKeys.ToArray()));
        return InstallerParts.ItemCard(
            EnvironmentPresentation.RowTitle(entry, text),
            InstallerParts.ObjectGlyph(Glyph(entry)),
            [text("installerEditorWSL")],
            InstallerParts.StatusLine(
                UsabilityPresentation.StatusSeverity(StatusDomain.Environment, "installerHomeNotDeployed"),
                text("installerHomeNotDeployed")),
            Identified(InstallerParts.Command(text("installerHomeContinueDeploy"),
                () => navigate("manage", entry)), RowId(entry, "primary")),
            Identified(InstallerParts.MenuCommand(text("installerHomeMore"), menu), RowId(entry, "more")));
    }

    private InstallerParts.ItemCardPart DeploymentEntry()
    {
        // Official release builds show one hint; any other tier shows the development hint.
        string hintKey = InstallerLayout.Tier == ReleaseTier.Official
            ? "installerHomeNewEnvironmentHint" : "installerHomeNewEnvironmentHintDevelopment";
        return InstallerParts.ItemCard(
            text("installerHomeNewEnvironmentTitle"),
            InstallerParts.ObjectGlyph("\uE710"),
            [text(hintKey)],
            null,
            Identified(InstallerParts.Command(
                text("installerHomeDeployNewEnvironment"),
                () => navigate("deploy", null)), "deploy:primary"));
    }

    private static string RowId(EnvironmentEntry entry, string role) => PartsPolicy.RowButtonId(entry.Key, role);

    /// <summary>
    /// Only a "wsl" transport picks the first glyph; every other or missing transport gets the
    /// second.
    /// </summary>
    private static string Glyph(EnvironmentEntry entry) =>
        MaintenancePresentation.Text(entry.Target, "transport") == "wsl"
        ? "\uE80F"
        : "\uE909";

    private InstallerParts.ItemCardPart EnvironmentCard(
        EnvironmentEntry entry, HomeGroup group, string? live)
    {
        // The pending task and its operation id, if any, drive the outstanding-operation lines and
        // block most actions below.
        var pending = PendingTask(entry);
        string? operationId = pending?.OperationId;
        bool connected = entry.ConnectionState == "connected";
        // Runtime maintenance details are read only when the state is "maintenance-active" and an
        // inspection record exists.
        var maintenance = entry.ConnectionState == "maintenance-active" && entry.LastInspection is { } inspection
            ? RuntimeMaintenancePresentation.Read(inspection) : null;
        bool conflict = UsabilityPresentation.IdentityConflict(entry.LastErrorCode);
        bool localWsl = MaintenancePresentation.Text(entry.Target, "transport") == "wsl";
        // An identity conflict makes the row unusable even if the entry is otherwise operable.
        bool usable = UsabilityPresentation.Operable(entry) && !conflict;
        var check = signals.RowCheck(entry);
        bool checking = Checking(check);
        string statusKey = UsabilityPresentation.EnvironmentStatus(entry, live);
        // A readable row is managed, usable, has no pending operation and no runtime maintenance;
        // this gates service control, diagnostics, repair, backups and the upgrade item.
        bool readable = entry.Managed && usable && operationId is null && maintenance is null;
        bool startBlocked = readable && HomeActivation.Offered(entry, live);
        // Activation is offered when start is blocked; it becomes the primary command only when
        // activation is the only fix, otherwise it goes into the menu.
        bool activate = startBlocked && HomeActivation.IsOnlyFix(entry);
        // The second argument tells the presentation whether the live operation is this row's own
        // operation.
        var outstanding = pending is not null
            ? OutstandingOperationPresentation.HomeLines(
                pending.Record, live is not null && live == operationId) : null;
        JsonElement? local = localWsl && readable ? signals.LocalRuntime() : null;
        string? runtimeLine = local is { } l ? HomeStatusPresentation.LocalRuntimeStatus(l) : null;
        // A local runtime status line replaces the status key. Otherwise, a "runtime-unavailable"
        // row whose local runtime reports registered and running shows "not checked" instead of
        // its stored state.
        if (runtimeLine is not null) statusKey = runtimeLine;
        else if (entry.ConnectionState == "runtime-unavailable" && local is { } recovering
            && RuntimeStartupPresentation.Registered(recovering)
            && RuntimeStartupPresentation.Flag(recovering, "runtimeRunning"))
            statusKey = "installerHomeNotChecked";
        // Local WSL rows always get service control when readable; remote rows need an inspection
        // that reports lifecycle support and ownership.
        bool serviceControl = readable && !activate
            && (localWsl ? true
                : entry.LastInspection is { } ri && ServiceLifecyclePresentation.Supported(ri)
                  && ServiceLifecyclePresentation.Owned(ri));
        // Remote rows pass their inspection only while connected, so a disconnected remote row
        // works from local data alone, which is null for remote rows.
        string toggle = serviceControl
            ? ServiceLifecyclePresentation.ToggleAction(local,
                connected ? entry.LastInspection : null)
            : "";
        // "stop" and "stopping" both label the button Stop. The controls are enabled only for
        // exactly "start" or "stop", so a transitional toggle such as "stopping" shows a disabled
        // Stop.
        bool running = toggle == "stop" || toggle == "stopping";
        string serviceAction = running ? "stop" : "start";
        // Precedence is runtime maintenance, then outstanding operation, then activation, then
        // unusable (Reconnect if unreachable, else Check), then unmanaged (Connect), then modify
        // modules. For example, a usable unmanaged entry with nothing pending gets Connect.
        string primaryKey = maintenance is not null ? "installerRuntimeOpenPending"
            : outstanding is not null ? outstanding.PrimaryKey
            : activate ? "installerHomeActivate"
            : !usable ? (entry.ConnectionState == "unreachable" ? "installerHomeReconnect" : "installerUxCheckEnvironment")
            : !entry.Managed ? "installerHomeConnect" : "installerHomeModifyModules";
        // The navigation target follows the same precedence as the label, so the chain always
        // yields a value and the null-forgiving use below holds.
        string? destination = maintenance is not null
            ? maintenance.Action == "uninstall" ? "uninstall-runtime" : "runtime-maintenance"
            : operationId is not null ? "operation"
            : activate ? "activate"
            : !usable ? "check"
            : !entry.Managed ? "connect"
            : "manage";
        var commands = new List<InstallerParts.ItemCommand>();
        // With service control, start/stop takes the "primary" id but not primary styling, and the
        // label-driven command moves to the "manage" id.
        if (serviceControl)
        {
            var primary = InstallerParts.Command(text(ServiceLifecyclePresentation.ActionKey(serviceAction)),
                () => navigate("service-" + serviceAction, entry),
                primary: false);
            primary.Button.IsEnabled = toggle == "start" || toggle == "stop";
            commands.Add(Identified(primary, RowId(entry, "primary")));
            commands.Add(Identified(InstallerParts.Command(text(primaryKey),
                () => navigate(destination!, entry)), RowId(entry, "manage")));
        }
        else
        {
            commands.Add(Identified(
                InstallerParts.Command(text(primaryKey), () => navigate(destination!, entry)), RowId(entry, "primary")));
        }
        var menu = InstallerMenu.Flyout(144, layout.View);
        var menuKeys = new List<string>();
        void AddMenu(string itemKey, Action action,
            bool destructive = false, string? label = null)
        { Item(menu, itemKey, action, destructive, label); menuKeys.Add(itemKey); }
        // Adds a separator only after a non-separator item, so the menu never starts with one or
        // repeats one. Details and Rename are always added after the last separator.
        void AddSeparator()
        {
            if (menu.Items.Count > 0 && menu.Items[^1] is not MenuFlyoutSeparator) menu.Items.Add(new MenuFlyoutSeparator());
        }
        if (serviceControl)
        {
            AddMenu("installerServicesRestart", () => navigate("service-restart", entry));
            // The item just added is Restart, which follows the same enablement as the start/stop
            // button.
            var powerItem = (MenuFlyoutItem)menu.Items[^1];
            powerItem.IsEnabled = toggle == "start" || toggle == "stop";
            if (localWsl && ServiceLifecyclePresentation.CanShutDown(local))
                AddMenu("installerRuntimeShutdown", () => navigate("runtime-shutdown", entry));
        }
        // The autostart toggle appears only when the local runtime reports a startup registration.
        if (serviceControl && local is { } startup && RuntimeStartupPresentation.Registered(startup))
        {
            bool enabled = RuntimeStartupPresentation.Flag(startup, "loginEnabled");
            bool applied = RuntimeStartupPresentation.Flag(startup, "settingsMatch");
            // It is added through InstallerMenu.Toggle rather than Item, so it logs its own
            // UiActionEvent and its key is added to menuKeys by hand.
            var auto = InstallerMenu.Toggle(menu, text(applied ? "installerHomeAutostart" : "installerHomeAutostartNotApplied"), enabled,
                () =>
                {
                    DiagnosticJournal.Write(new UiActionEvent("installerHomeAutostart", "home", UiActionResult.Accepted));
                    // enabled true with applied true turns autostart off; enabled false with
                    // applied true, or enabled true with applied false, turns it on; enabled false
                    // with applied false turns it off.
                    navigate(enabled == applied ? "autostart-off" : "autostart-on", entry);
                });
            auto.IsEnabled = toggle == "start" || toggle == "stop";
            menuKeys.Add("installerHomeAutostart");
        }
        if (readable) AddMenu("installerDiagnostics", () => navigate("diagnose", entry));
        AddSeparator();
        // Rows with a pending operation are never readable, so this Check item and the one below
        // can't both appear.
        if (operationId is not null && maintenance is null && !conflict)
            AddMenu("installerUxCheckEnvironment", () => navigate("check", entry));
        if (readable)
        {
            if (!connected) AddMenu("installerUxCheckEnvironment", () => navigate("check", entry));
            if (startBlocked && !activate) AddMenu("installerHomeActivate", () => navigate("activate", entry));
            // When activation is the primary command, modify modules moves into the menu.
            if (activate) AddMenu("installerHomeModifyModules", () => navigate("manage", entry));
            var (upgrade, targetRelease) = signals.Upgrade(entry);
            // A non-empty target release turns the label into "Upgrade to <version>"; the recorded
            // menu key stays installerUpgrade either way.
            if (upgrade) AddMenu("installerUpgrade", () => navigate("upgrade", entry),
                label: targetRelease.Length > 0 ? string.Format(text("installerUpgradeTo"), ReleaseVersion.Display(targetRelease)) : null);
            AddMenu("installerRepair", () => navigate("repair", entry));
        }
        // Runtime backups and runtime uninstall need a managed, non-conflicting local WSL entry,
        // but not a readable one.
        bool service = entry.Managed && !conflict && localWsl;
        AddSeparator();
        if (readable) AddMenu("installerBackupsView", () => navigate("backup", entry));
        if (service) AddMenu("installerRuntimeBackups", () => navigate("runtime-maintenance", entry));
        AddSeparator();
        AddMenu("installerUxEnvironmentDetails", () => ShowEnvironmentDetails(entry, null));
        AddMenu("installerHomeRename", () => navigate("rename", entry));
        if (UsabilityPresentation.OfferClaim(entry)) AddMenu("installerClaimTitle", () => navigate("claim", entry));
        if (pending is { } stoppable && WorkflowOperationPresentation.CanCancelPreparation(
            stoppable.Record, MaintenancePresentation.Text(stoppable.Target, "transport")))
            AddMenu("installerTaskCancelPreparation", () => navigate("cancel-preparation", entry), destructive: true);
        if (entry.Managed && !conflict && localWsl)
            AddMenu("installerRuntimeUninstall", () => navigate("uninstall-runtime", entry), destructive: true);
        // Removing from the list is offered only for connection-only entries.
        if (EnvironmentCatalog.ConnectionOnly(entry))
            AddMenu("installerHomeRemoveFromList", () => navigate("forget", entry), destructive: true);
        // Any group other than Managed or Unfinished is recorded as "connection". The recorded
        // primary is the start/stop key when service control applies.
        renderedRows.Add(new RenderedRow(
            group switch { HomeGroup.Managed => "managed", HomeGroup.Unfinished => "unfinished", _ => "connection" },
            entry.Key, serviceControl ? ServiceLifecyclePresentation.ActionKey(serviceAction) : primaryKey,
            menuKeys.ToArray()));
        commands.Add(Identified(InstallerParts.MenuCommand(
            text("installerHomeMore"), menu), RowId(entry, "more")));
        // A running row check disables every command on the row, including More.
        if (checking) foreach (var command in commands) command.Button.IsEnabled = false;

        var facts = new List<InstallerParts.ItemFact>();
        string connection = text(localWsl ? "installerEditorWSL" : "installerEditorRemote");
        // For example, a connected local WSL entry with product "2.1" and 3 modules reads "WSL ·
        // DallaRen 2.1 · " followed by the formatted module count; when disconnected, the product
        // uses the "last confirmed" format.
        if (entry.Managed && entry.LastInspection is { } inspected)
            connection += " · " + (MaintenancePresentation.Text(inspected, "productVersion") is { Length: > 0 } product
                ? connected ? "DallaRen " + product
                : string.Format(text("installerProductLastConfirmedValue"), product)
                : text("installerProductUnknown"));
        int installedModules = InstalledModuleIds(entry).Count;
        if (installedModules > 0) connection += " · " + string.Format(text("installerHomeModuleCount"), installedModules);
        facts.Add(connection);
        // The address gets a copy link except on Unfinished rows, where it is shown as plain text.
        if (entry.ConnectionUrl.Length > 0)
            facts.Add(new InstallerParts.ItemFact(entry.ConnectionUrl,
                group == HomeGroup.Unfinished ? null
                : new InstallerParts.InlineLink("\uE8C8", text("installerEditorCopy"), () => Copy(entry.ConnectionUrl), true)));
        // Modules that aren't running are listed only when the status is Attention; otherwise the
        // translated status key is the note.
        var unavailable = statusKey == "installerHomeAttention"
            ? UsabilityPresentation.UnavailableModules(entry) : [];
        string noteText = unavailable.Count > 0
            ? HomeStatusPresentation.ModulesNotRunning(text, [.. unavailable.Select(ModuleName)])
            : text(statusKey);
        // The "last checked" suffix is left out while a task is executing, when a local runtime
        // line is shown, or when the runtime is unavailable.
        if (entry.LastConfirmedAt is { } confirmed && statusKey != "installerWorkflowTaskExecuting"
            && runtimeLine is null && entry.ConnectionState != "runtime-unavailable")
            noteText += " · " + text("installerUxLastChecked") + " " + confirmed.ToLocalTime().ToString("g");
        var statusAction = statusKey == "installerHomeAttention" && readable
            ? new InstallerParts.InlineLink(text("installerHomeViewDiagnostics"),
                text("installerHomeViewDiagnosticsName"), () => navigate("diagnose", entry))
            : null;
        // A row check status replaces the whole status line, dropping the diagnostics link, the
        // module list and the last-checked time.
        string? rowCheck = check?.StatusKey;
        var note = rowCheck is not null
            ? InstallerParts.StatusLine(UsabilityPresentation.StatusSeverity(StatusDomain.Environment, rowCheck),
                text(rowCheck))
            : InstallerParts.StatusLine(UsabilityPresentation.StatusSeverity(StatusDomain.Environment, statusKey), noteText, statusAction);
        // Notes run in this order: the outstanding-operation detail, then the row check note. A
        // next-step hint is added only when there is no check note and no check is running.
        var notes = new List<string>();
        string? facing = outstanding?.DetailKey;
        if (facing is not null) notes.Add(text(facing));
        string? gap = check?.NoteKey;
        if (gap is not null) notes.Add(text(gap));
        else if (!checking)
        {
            string? next = UsabilityPresentation.NextStepKey(entry, statusKey);
            if (next is not null) notes.Add(text(next));
        }
        return InstallerParts.ItemCard(EnvironmentPresentation.RowTitle(entry, text),
            InstallerParts.ObjectGlyph(Glyph(entry)), facts, note, commands.ToArray())
            .AddNotes(notes);
    }

    private static IReadOnlyList<string> InstalledModuleIds(EnvironmentEntry entry)
    {
        // Returns the property names under environment.modules in the last inspection. A missing
        // level or any non-object value gives an empty list.
        if (entry.LastInspection is not { } record
            || !record.TryGetProperty("environment", out var environment)
            || environment.ValueKind != JsonValueKind.Object
            || !environment.TryGetProperty("modules", out var modules)
            || modules.ValueKind != JsonValueKind.Object)
            return [];
        return [.. modules.EnumerateObject().Select(m => m.Name)];
    }

    /// <summary>
    /// Builds the fact list, then awaits a modal info dialog; as an async void handler it is
    /// started from menu callbacks and nothing awaits it.
    /// </summary>
    private async void ShowEnvironmentDetails(EnvironmentEntry entry, string? statusKey = null)
    {
        var facts = new List<DialogPart>
        {
            InstallerDialog.Fact(text("installerHomeDisplayName"), EnvironmentPresentation.RowTitle(entry, text)),
            InstallerDialog.Fact(text("installerDeploymentDestination"),
                EnvironmentPresentation.TargetLabel(entry.Target, text)),
            InstallerDialog.Fact(text("installerClientConnection"), entry.ConnectionUrl),
            InstallerDialog.Paragraph(text(statusKey ?? UsabilityPresentation.EnvironmentStatus(entry, liveOperation()))),
        };
        if (entry.LastInspection is { } inspected)
        {
            // Diagnostic states keyed by module id are appended to each installed module's version
            // when a matching id exists.
            var diagnostics = MaintenancePresentation.Diagnostics(inspected)
                .ToDictionary(d => d.Id, d => d.State, StringComparer.Ordinal);
            if (entry.Managed && MaintenancePresentation.Text(inspected, "productVersion") is { Length: > 0 } serverProduct)
                facts.Add(InstallerDialog.Fact(text(entry.ConnectionState == "connected"
                        ? "installerProductCurrent" : "installerProductLastConfirmed"),
                    "DallaRen " + serverProduct));
            foreach (var (id, version) in UpdateHintPolicy.InstalledModules(entry))
                facts.Add(InstallerDialog.Fact(ModuleName(id),
                    ReleaseVersion.Display(version) + (diagnostics.TryGetValue(id, out string? s)
                        ? " · " + text(MaintenancePresentation.DiagnosticKey(s)) : "")));
        }
        if (entry.EnvironmentId.Length > 0) facts.Add(InstallerDialog.Fact(text("installerEnvironment"), entry.EnvironmentId));
        // Timestamps are converted to local time and shown in the short general date-time format.
        if (entry.OwnershipCheckedAt is { } proven)
            facts.Add(InstallerDialog.Fact(text("installerOwnershipConfirmed"), proven.ToLocalTime().ToString("g")));
        if (entry.DeploymentCheckedAt is { } deployed)
            facts.Add(InstallerDialog.Fact(text("installerHomeLastConfirmed"), deployed.ToLocalTime().ToString("g")));
        if (entry.ConnectionCheckedAt is { } connected)
            facts.Add(InstallerDialog.Fact(text("installerConnectionCheckedAt"), connected.ToLocalTime().ToString("g")));
        if (entry.LastErrorCode.Length > 0)
            facts.Add(InstallerDialog.Fact(text("installerDetails"), entry.LastErrorCode));
        await InstallerDialog.Show(layout.View.XamlRoot,
            text("installerUxEnvironmentDetails"), DialogKind.Info,
            facts, null, text("installerClose"));
    }

    /// <summary>
    /// Any exception from building or setting the clipboard package shows the copy-failed feedback
    /// instead.
    /// </summary>
    private void Copy(string address)
    {
        try
        {
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(address);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
            showFeedback("installerWorkflowAddressCopied", "installerWorkflowConnectClientHint", InfoBarSeverity.Success);
        }
        catch { showFeedback("installerWorkflowCopyFailed", "installerWorkflowCopyHint", InfoBarSeverity.Error); }
    }

    /// <summary>
    /// The optional label replaces the translated text, but the journal always logs the key, so
    /// analytics stay stable across labels.
    /// </summary>
    private MenuFlyoutItem Item(MenuFlyout menu, string key, Action callback,
        bool destructive = false, string? label = null) =>
        InstallerMenu.Item(menu, label ?? text(key), () =>
        {
            DiagnosticJournal.Write(new UiActionEvent(key, "home", UiActionResult.Accepted));
            callback();
        }, destructive);

    private string ModuleName(string id)
    {
        // An unknown module id is shown as the id itself.
        var module = MaintenancePresentation.Modules.FirstOrDefault(m => m.Id == id);
        return module is null ? id : text(module.LabelKey);
    }

    public void RenderEnvironments() => Refresh();

    /// <summary>
    /// The operation id of the entry's pending task, or null when nothing is outstanding.
    /// </summary>
    public static string? OutstandingOperation(EnvironmentEntry entry) => PendingTask(entry)?.OperationId;

    public static OutstandingTask? PendingTask(EnvironmentEntry entry) => OutstandingOperationPresentation.TaskOf(entry);
    /// <summary>
    /// Group is the section tag, Key the entry key, Primary the text key of the main command, and
    /// Menu the text keys of the More menu in order.
    /// </summary>
    internal sealed record RenderedRow(string Group, string Key, string Primary, string[] Menu);
}

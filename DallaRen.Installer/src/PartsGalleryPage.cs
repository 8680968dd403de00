/*
 * Builds a gallery page that shows the installer's shared UI parts side by side in their different
 * states, and hands back both the page and a Fixtures record that points at the controls inside
 * it. Create adds one Section per part family, in a fixed order, to a single vertical StackPanel.
 * Every visible label goes through the text lookup delegate, and only sample values such as host
 * names are literal. The local helpers ModuleTile and Button each record the control they build,
 * together with a state name, in lists that end up in Fixtures. StepWords is shared by both
 * steppers, and Glyph builds the icons used on the item cards.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;

namespace DallaRen.Installer;

/// <summary>Static DOM sheet and fixtures for isolated HiDPI tokens and parts.</summary>
internal static class PartsGalleryPage {
    /// <summary>
    /// Width passed to Resize on the second stepper, so the gallery shows the stepper both at its
    /// default width and at this narrower one.
    /// </summary>
    private const double NarrowToolbar = 480;

    /// <summary>
    /// The text delegate maps a resource key to display text and is called for every label on the
    /// page. The returned Fixtures keep direct references to the same part objects that are placed
    /// in the page.
    /// </summary>
    public static (StackPanel Root, Fixtures Fixtures) Create(
        PreviewContext preview,
        Func<string, string> text) {
        var page = new StackPanel { Spacing = 24 };
        page.Children.Add(InstallerTheme.Text(text("installerPreviewParts"), true));
        // Four headers carry the needs-activation secondary text and the Checking header passes
        // null, so the page shows the header both with and without it.
        var headers = new List<InstallerParts.StateHeaderPart> {
            InstallerParts.StateHeader(StatusKind.Running, text("installerHomeRunning"), text("installerNeedsActivation")),
            InstallerParts.StateHeader(StatusKind.Attention, text("installerHomeAttention"), text("installerNeedsActivation")),
            InstallerParts.StateHeader(StatusKind.Unreachable, text("installerHomeUnreachable"), text("installerNeedsActivation")),
            InstallerParts.StateHeader(StatusKind.Connected, text("installerHomeConnected"), text("installerNeedsActivation")),
            InstallerParts.StateHeader(StatusKind.Checking, text("installerHomeNotChecked"), null),
        };
        // The spread copies the list into the collection argument Section expects, while the list
        // itself is kept for Fixtures.
        page.Children.Add(InstallerParts.Section("StateHeader", null, [.. headers]));
        var lines = new List<InstallerParts.StatusLinePart>();
        // All seven kinds share one label, so the rendered lines differ only by status kind.
        foreach (var kind in new[] {
            StatusKind.NotChecked, StatusKind.Checking, StatusKind.Connected, StatusKind.Authenticated,
            StatusKind.Running, StatusKind.Attention, StatusKind.Unreachable,
        }) {
            lines.Add(InstallerParts.StatusLine(kind, text("installerHomeConnected"), null));
        }
        // An eighth line repeats Attention with a different string, so the same state appears with
        // a second label.
        lines.Add(InstallerParts.StatusLine(StatusKind.Attention, text("installerClaimScope"), null));
        page.Children.Add(InstallerParts.Section("StatusLine", null, [.. lines]));
        // Only the Unreachable panel gets an action. Its button has an empty handler because the
        // gallery only displays it.
        var panels = new List<InstallerParts.StatePanelPart> {
            InstallerParts.StatePanel(StatusKind.NotChecked, text("installerHomeNotChecked"), null),
            InstallerParts.StatePanel(
                StatusKind.Unreachable,
                text("installerHomeUnreachable"),
                InstallerTheme.Button(text("installerHomeRename"), () => { }, false)),
            InstallerParts.StatePanel(StatusKind.Authenticated, text("installerHomeConnected"), null),
        };
        page.Children.Add(InstallerParts.Section("StatePanel", null, [.. panels]));
        page.Children.Add(InstallerParts.Section(
            "Card",
            text("installerHomeNotChecked"),
            [InstallerParts.Card(
                InstallerTheme.Text(text("installerClaimScope"), false),
                InstallerTheme.Text(text("installerHomeConnected"), true),
                InstallerTheme.Button(text("installerClose"), () => { }, false))]));
        // This flyout is not placed in this section. It is attached to the anchor in the last
        // section and returned as Fixtures.Menu.
        var itemMenu = InstallerMenu.Flyout(minWidth: 144);
        InstallerMenu.Item(itemMenu, text("installerHomeRename"), () => { }, false);
        // The remove entry is marked destructive and rename is not, so both menu item styles
        // appear.
        InstallerMenu.Item(itemMenu, text("installerNativeRemoveClient"), () => { }, destructive: true);
        var itemCards = new List<InstallerParts.ItemCardPart>();
        // Two cards, built differently by index. Card 0 uses the local name, a Running status with
        // no link, and a Manage command flagged true. Card 1 uses the remote name, an Attention
        // status with a diagnostics link, and Manage flagged false. Each card gets its own rowMenu
        // instance rather than sharing itemMenu.
        for (var index = 0; index < 2; index++) {
            var rowMenu = InstallerMenu.Flyout(minWidth: 144);
            InstallerMenu.Item(rowMenu, text("installerHomeRename"), () => { }, false);
            itemCards.Add(InstallerParts.ItemCard(
                text(index == 0 ? "installerPreviewLocalName" : "installerPreviewRemoteName"),
                Glyph("\uE71D", "LabModuleBlueBrush"),
                [
                    new InstallerParts.ItemFact(
                        $"{text("installerHomeLocalTarget")} · 192.0.2.42",
                        new InstallerParts.InlineLink("\uE8C8", text("installerEditorCopy"), () => { }, true)),
                    text("installerClaimScope"),
                ],
                InstallerParts.StatusLine(
                    index == 0 ? StatusKind.Running : StatusKind.Attention,
                    text(index == 0 ? "installerHomeRunning" : "installerHomeAttention"),
                    index == 0
                        ? null
                        : new InstallerParts.InlineLink(
                            text("installerHomeViewDiagnostics"), text("installerHomeViewDiagnosticsName"), () => { }, false)),
                [
                    InstallerParts.Command(text("installerHomeDeployNewEnvironment"), () => { }, false),
                    InstallerParts.Command(text("installerHomeManage"), () => { }, index == 0),
                    InstallerParts.MenuCommand(text("installerHomeMore"), rowMenu),
                ]));
        }
        // Arrange receives the complete card list before the cards' views are added to the
        // section.
        InstallerParts.ItemList.Arrange(itemCards);
        page.Children.Add(InstallerParts.Section(
            "ItemCard",
            null,
            [.. itemCards.Select(card => card.View)]));
        var tiles = new List<(string State, ToggleButton Tile)>();
        var modules = MaintenancePresentation.Modules;
        var modulePanel = new List<UIElement>();
        // Builds one module tile and records it in tiles under its state name. The index wraps
        // with modulo, so with three modules index 4 uses module 1. Modules must be non-empty,
        // otherwise the modulo throws.
        UIElement ModuleTile(int index, string state, bool isChecked, bool enabled, bool hover = false) {
            var module = modules[index % modules.Count];
            var tile = InstallerParts.ModuleTile(
                text(module.LabelKey),
                InstallerModuleVisual.Glyph(module.Id),
                InstallerModuleVisual.Brush(module.Id),
                InstallerTheme.Text(text(module.DescriptionKey), true),
                InstallerTheme.Text($"{text("installerHomeNotChecked")} → 7.6.0", false));
            tile.IsChecked = isChecked;
            tile.IsEnabled = enabled;
            // A tile cannot be hovered without a pointer, so the pointer-over visual state is
            // forced instead. It is queued on the dispatcher from Loaded so that it runs after
            // loading has finished.
            if (hover) {
                tile.Loaded += (_, _) => tile.DispatcherQueue.TryEnqueue(() =>
                    VisualStateManager.GoToState(tile, "UncheckedPointerOver", false));
            }
            tiles.Add((state, tile));
            return tile;
        }
        // The five tiles cover the combinations of IsChecked and IsEnabled plus the forced hover:
        // default is unchecked and enabled, selected is checked and enabled, locked is checked and
        // disabled, and unavailable is unchecked and disabled.
        modulePanel.Add(ModuleTile(0, "default", false, true));
        modulePanel.Add(ModuleTile(1, "hover", false, true, true));
        modulePanel.Add(ModuleTile(2, "selected", true, true));
        modulePanel.Add(ModuleTile(3, "locked", true, false));
        modulePanel.Add(ModuleTile(4, "unavailable", false, false));
        var locationTile = InstallerParts.LocationTile(
            text("installerPreviewLocalName"),
            "\uE8F1",
            "LabModuleBlueBrush",
            InstallerTheme.Text(text("installerClaimScope"), true),
            InstallerTheme.Text(text("installerHomeRunning"), false),
            "parts-location");
        locationTile.IsChecked = true;
        // Stored as "location-selected" in the same list as the module tiles, so Fixtures.Tile can
        // find it too.
        tiles.Add(("location-selected", locationTile));
        modulePanel.Add(locationTile);
        page.Children.Add(InstallerParts.Section("SelectableTile", null, modulePanel.ToArray()));
        var rows = new List<Grid>();
        // Each row shows the same two strings, so only the status kind differs from row to row.
        foreach (var kind in new[] {
            StatusKind.Running, StatusKind.Attention, StatusKind.Unreachable,
            StatusKind.Checking, StatusKind.Authenticated,
        }) {
            rows.Add(InstallerParts.StatusRow(
                text("installerHomeConnected"),
                text("installerHomeNotChecked"),
                kind));
        }
        page.Children.Add(InstallerParts.Section("StatusRow", null, [.. rows]));
        var facts = new List<InstallerParts.FactRowPart> {
            InstallerParts.FactRow(text("installerHomeLocalTarget"), "LAB-PC"),
            InstallerParts.FactRow(text("installerClaimScope"), "192.0.2.42"),
        };
        // The enclosing key-value pair confines a long value, even with a copy control.
        var constrained = new Border {
            Width = 336,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = facts[1],
        };
        // facts[1] is now the Border's child, so the section receives the border in its place.
        // Fixtures still refers to both fact rows directly.
        page.Children.Add(InstallerParts.Section("FactRow", null, [facts[0], constrained]));
        // The tree is for display only: selection is off and it is skipped by Tab.
        var tree = new TreeView {
            SelectionMode = TreeViewSelectionMode.None,
            IsTabStop = false,
            MinHeight = 96,
        };
        InstallerTree.Configure(tree);
        // The last argument to Node matches each node's nesting depth (0, 1, 2) as built by the
        // Children.Add calls below.
        var treeRoot = InstallerTree.Node(tree, text("installerEditorModules"), 0);
        var treeScope = InstallerTree.Node(tree, text("installerClaimScope"), 1);
        treeRoot.Children.Add(treeScope);
        treeScope.Children.Add(InstallerTree.Node(tree, text("installerHomeConnected"), 2));
        tree.RootNodes.Add(treeRoot);
        page.Children.Add(InstallerParts.Section("InstallerTree", null, [tree]));
        var stepper = InstallerParts.Stepper();
        var stepLabels = new[] {
            "installerDeploymentLocation", "installerEditorModules",
            "installerDeploymentExecution", "installerResourcePackages",
        };
        // The Select overload with an index pairs each state with the label at the same position,
        // so the two arrays must stay the same length. For example, Failed at index 3 gets
        // installerResourcePackages.
        var steps = new[] { StepState.Done, StepState.Current, StepState.Pending, StepState.Failed }
            .Select((state, index) => (state, text(stepLabels[index])))
            .ToList();
        stepper.Set(steps, text("installerStepperName"), StepWords(text));
        var narrowStepper = InstallerParts.Stepper();
        // Receives the same steps list and name as the first stepper, so the only difference
        // between them is the Resize call.
        narrowStepper.Set(steps, text("installerStepperName"), StepWords(text));
        narrowStepper.Resize(NarrowToolbar);
        page.Children.Add(InstallerParts.Section("Stepper", null, [stepper, narrowStepper]));
        // A single item with SelectedIndex 0 makes the combo box show a value instead of being
        // empty.
        var selector = new ComboBox();
        selector.Items.Add(text("installerHomeRunning"));
        selector.SelectedIndex = 0;
        page.Children.Add(InstallerParts.Section("Field", null, [
            InstallerParts.Field(
                text("installerAuthorizationUsername"), new TextBox { Text = "admin" }, null),
            InstallerParts.Field(
                text("installerAuthorizationPassword"), new PasswordBox(), text("installerHomeNotChecked")),
            InstallerParts.Field(text("installerHomeConnected"), selector, null),
            InstallerParts.RadioGroup(
                true,
                new RadioButton { Content = text("installerHomeRunning"), IsChecked = true, GroupName = "parts-fields" },
                new RadioButton { Content = text("installerHomeAttention"), GroupName = "parts-fields" }),
        ]));
        var buttons = new List<(string State, Button Button)>();
        // Builds one button and records it in buttons under its state name. The emphasis action
        // restyles the button before IsEnabled is set, and null emphasis leaves the neutral style.
        Button Button(string state, Action<Button>? emphasis, bool enabled) {
            var built = InstallerTheme.Button(text("installerHomeRename"), () => { }, false);
            emphasis?.Invoke(built);
            built.IsEnabled = enabled;
            buttons.Add((state, built));
            return built;
        }
        var enabledRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // This row and the one below produce six recorded buttons: three emphases, each in an
        // enabled and a disabled form.
        foreach (var button in new[] {
            Button("neutral", null, true),
            Button("primary", InstallerTheme.Primary, true),
            Button("danger", InstallerTheme.Danger, true),
        }) {
            enabledRow.Children.Add(button);
        }
        var disabledRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var button in new[] {
            Button("neutral-disabled", null, false),
            Button("primary-disabled", InstallerTheme.Primary, false),
            Button("danger-disabled", InstallerTheme.Danger, false),
        }) {
            disabledRow.Children.Add(button);
        }
        page.Children.Add(InstallerParts.Section("Button", null, [enabledRow, disabledRow]));
        // The anchor is given itemMenu, the flyout built for the item-card section.
        var menuAnchor = InstallerMenu.Anchor(text("installerHomeMore"), itemMenu);
        page.Children.Add(InstallerParts.Section("InstallerMenu", null, [menuAnchor]));
        // Fixtures receives the same lists that were filled while the page was built, so each
        // entry is the control that is actually shown on the page.
        return (page, new Fixtures(
            headers, lines, panels, itemCards, tiles, rows, facts, stepper, narrowStepper,
            tree, itemMenu, menuAnchor, buttons));
    }

    /// <summary>
    /// Maps a step state to its localized word through the text delegate. Pending, and any value
    /// not listed, falls to the discard arm; for example, Failed yields
    /// text("installerStepStateFailed").
    /// </summary>
    internal static Func<StepState, string> StepWords(Func<string, string> text) => state =>
        text(state switch {
            StepState.Current => "installerStepStateCurrent",
            StepState.Done => "installerStepStateDone",
            StepState.Failed => "installerStepStateFailed",
            _ => "installerStepStatePending",
        });

    /// <summary>
    /// Builds an icon from the app's SymbolThemeFontFamily resource. The cast requires that
    /// resource to exist and be a FontFamily. FontSize 24 with text scaling disabled keeps the icon
    /// at a fixed size.
    /// </summary>
    private static FrameworkElement Glyph(string glyph, string brush) {
        var icon = new FontIcon {
            Glyph = glyph,
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["SymbolThemeFontFamily"],
            FontSize = 24,
            IsTextScaleFactorEnabled = false,
        };
        // The foreground is bound by resource key, not by a fixed brush value.
        InstallerTheme.BindBrush(icon, IconElement.ForegroundProperty, brush);
        // The Raw accessibility view keeps the decorative icon out of the automation tree's
        // control and content views.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(
            icon, AccessibilityView.Raw);
        return icon;
    }

    /// <summary>The control fixtures the capture loop invokes by exact automation name.</summary>
    internal sealed record Fixtures(
        IReadOnlyList<InstallerParts.StateHeaderPart> Headers,
        IReadOnlyList<InstallerParts.StatusLinePart> Lines,
        IReadOnlyList<InstallerParts.StatePanelPart> Panels,
        IReadOnlyList<InstallerParts.ItemCardPart> Cards,
        IReadOnlyList<(string State, ToggleButton Tile)> Tiles,
        IReadOnlyList<Grid> Rows,
        IReadOnlyList<InstallerParts.FactRowPart> Facts,
        InstallerParts.StepperPart Stepper,
        InstallerParts.StepperPart NarrowStepper,
        TreeView Tree,
        MenuFlyout Menu,
        Button MenuAnchor,
        IReadOnlyList<(string State, Button Button)> Buttons)
    {
        /// <summary>The tile captured under a state name, or null when the gallery has none.</summary>
        public ToggleButton? Tile(string state) => Tiles.FirstOrDefault(tile => tile.State == state).Tile;
    }
}

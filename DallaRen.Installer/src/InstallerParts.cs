using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Dispatching;
using Windows.UI.Popups;


namespace DallaRen.Installer;

/// <summary>
/// The installer's small parts. These are thin adapters over the shared Xaml theme.
/// </summary>
internal static partial class InstallerParts
{
    public const string CopyGlyph = "\uE8C8";

    private static Style Resource(string key) => (Style)Application.Current.Resources[key];

    private static Thickness Edge(double left = 0, double top = 0, double right = 0, double bottom = 0)
        => new(left, top, right, bottom);

    /// <summary>
    /// This multiplies the font size used by MeasureLabel. The default of 1 measures at face value,
    /// and 1.5 measures a 14 px label at 21.
    /// </summary>
    internal static double MeasureScale { get; set; } = 1;

    /// <summary>
    /// This is read again on every tile name rebuild. After replacing it, call RefreshTileNames so
    /// live tiles use the new words.
    /// </summary>
    public static Func<string> TileChangeWords { get; set; } = () => ", ";

    /// <summary>
    /// Themed state symbol. Accent-colored marks use a filled plate with a contrasting symbol.
    /// Spinner and hollow marks are neither and remain ordinary colored glyphs.
    /// </summary>
    public static FrameworkElement? Badge(StatusKind kind, double size)
    {
        // Idle returns no badge, so every caller must handle null. Busy gets a spinner, Unknown a
        // hollow ring, and every other kind a filled plate with a symbol.
        FrameworkElement? badge = kind switch
        {
            StatusKind.Idle => null,
            StatusKind.Busy => Ring(size),
            StatusKind.Unknown => Hollow(size),
            _ => Mark(kind, size)
        };
        if (badge is not null)
        {
            // The Raw view keeps the badge out of the accessibility tree, so the state has to be
            // carried by the text beside it. Turning off hit testing lets clicks reach the row
            // underneath.
            AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
            badge.IsHitTestVisible = false;
        }
        return badge;
    }

    private static FrameworkElement Ring(double size)
    {
        // Setting the minimums to the same size keeps the ring from shrinking below the requested
        // size inside tight rows.
        ProgressRing ring = new()
        {
            Width = size,
            Height = size,
            MinWidth = size,
            MinHeight = size,
            IsActive = true,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        InstallerTheme.BindBrush(ring, Control.ForegroundProperty, "LabAccentBrush");
        return ring;
    }

    private static FrameworkElement Hollow(double size)
    {
        // The grid keeps the requested size as its slot, while the ring itself stays 12 px.
        // Unknown badges therefore line up with other badges of the same size.
        Grid grid = new() { Width = size, Height = size };
        // A small hollow ring, the same shape for every unknown item.
        Ellipse ring = new()
        {
            Width = 12,
            Height = 12,
            StrokeThickness = 1.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        InstallerTheme.BindBrush(ring, Shape.StrokeProperty, "LabSecondaryTextBrush");
        grid.Children.Add(ring);
        return grid;
    }

    private static FrameworkElement Mark(StatusKind kind, double size)
    {
        Grid grid = new() { Width = size, Height = size };
        // This switch and the symbol switch below must cover the same kinds. Any kind not listed
        // falls back to the accent plate and the last symbol.
        string plate = kind switch
        {
            StatusKind.Done => "LabSuccessBrush",
            StatusKind.Attention => "LabCautionBrush",
            StatusKind.Problem => "LabCriticalBrush",
            _ => "LabAccentBrush"
        };
        string symbol = kind switch
        {
            StatusKind.Done => "\uF13E",
            StatusKind.Attention => "\uF13C",
            StatusKind.Problem => "\uF13D",
            _ => "\uF13F"
        };

        FontIcon disc = GlyphIcon("\uF136", size);
        InstallerTheme.BindBrush(disc, IconElement.ForegroundProperty, plate);
        FontIcon glyph = GlyphIcon(symbol, size);
        InstallerTheme.BindBrush(glyph, IconElement.ForegroundProperty, "LabInverseTextBrush");

        // Order matters: the disc is added first, so the symbol is drawn on top of it. Both are
        // centered at the same size, so they overlap exactly.
        grid.Children.Add(disc);
        grid.Children.Add(glyph);
        return grid;
    }

    /// <summary>
    /// Text scaling is turned off so glyphs keep the exact size asked for. This keeps the disc and
    /// symbol aligned and inside fixed slots, such as the 16 px badge column.
    /// </summary>
    private static FontIcon GlyphIcon(string glyph, double size) => new()
    {
        Glyph = glyph,
        FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"],
        FontSize = size,
        IsTextScaleFactorEnabled = false,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Page header. A symbol names the state beside the title; the meaning stays in text.
    /// </summary>
    public static StateHeaderPart StateHeader(StatusKind kind, string title, string? text = null)
    {
        StateHeaderPart part = new();
        part.Set(kind, title, text);
        return part;
    }

    /// <summary>
    /// Compact explanation rows under a header.
    /// </summary>
    public static StatusLinePart StatusLine(StatusKind kind, string text, InlineLink? link = null)
    {
        StatusLinePart line = new();
        line.Set(kind, text, link);
        return line;
    }

    /// <summary>
    /// Renders body text plus an optional trailing hyperlink into a plain TextBlock.
    /// The label carries no desktop button chrome; keyboard activation follows Hyperlink's standard behavior.
    /// </summary>
    internal static Hyperlink? WriteLine(TextBlock block, string body, InlineLink? link)
    {
        // Without a link, Text replaces the whole content, and the automation name an earlier link
        // set on the block is cleared.
        if (link is null)
        {
            block.Text = body;
            block.ClearValue(AutomationProperties.NameProperty);
            return null;
        }
        // Clearing first keeps a reused block from collecting inlines from earlier calls.
        block.Inlines.Clear();
        block.Inlines.Add(new Run { Text = body });
        // The block's spoken name is the body only. The link gets its own name below, so the label
        // is not read twice.
        AutomationProperties.SetName(block, body);
        Hyperlink hyperlink = new()
        {
            UnderlineStyle = link.Glyph ? UnderlineStyle.None : UnderlineStyle.Single
        };
        Run label = new() { Text = link.Label };
        if (link.Glyph)
        {
            // A glyph label needs the symbol face; the body face shows it as tofu.
            label.FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"];
        }
        hyperlink.Inlines.Add(label);
        // Every call builds a new Hyperlink, so handlers never stack up across calls on the same
        // block.
        hyperlink.Click += (_, _) => link.Click();
        AutomationProperties.SetName(hyperlink, link.Name);
        ToolTipService.SetToolTip(hyperlink, link.Name);
        // This run puts one space between the body text and the link.
        block.Inlines.Add(new Run { Text = " " });
        block.Inlines.Add(hyperlink);
        return hyperlink;
    }

    /// <summary>
    /// State panel that a caller can create once and update in place.
    /// Use for repeated replaceable states such as loading/empty/failed inventory lists.
    /// </summary>
    public static StatePanelPart StatePanel(StatusKind kind, string text, Button? action = null)
    {
        StatePanelPart panel = new();
        panel.Set(kind, text, action);
        return panel;
    }

    /// <summary>Standard padded card.</summary>
    public static Border Card(params UIElement[] children)
    {
        StackPanel stack = new() { Spacing = 12 };
        foreach (UIElement child in children)
        {
            stack.Children.Add(child);
        }
        return InstallerTheme.Card(stack, 16);
    }
    /// <summary>Section heading above a group of rows.</summary>
    public static SectionPart Section(string title, string? hint = null, params UIElement[] content)
        => new(title, hint, content);

    /// <summary>
    /// A status row: state symbol, label, then a value.
    /// </summary>
    public static Grid StatusRow(string label, string value, StatusKind kind)
    {
        // The glyph column keeps its 16 px even when Idle gives no badge, so labels line up across
        // rows.
        Grid row = new()
        {
            ColumnSpacing = 8,
            MinHeight = 32,
            Margin = Edge(0, 2, 0, 2)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });  // fixed glyph column
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement? badge = Badge(kind, 16);
        if (badge is not null)
        {
            badge.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(badge);
        }

        TextBlock name = InstallerTheme.Text(label, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        TextBlock readout = InstallerTheme.Text(value, true);
        // Auto columns are measured before the star label column. Capping the value at 260 px
        // leaves the rest of the width for the label.
        readout.MaxWidth = 260;
        readout.TextAlignment = TextAlignment.Right;
        readout.VerticalAlignment = VerticalAlignment.Center;
        readout.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(readout, 2);
        row.Children.Add(readout);

        // The row reads as one name, for example "Service · Running".
        AutomationProperties.SetName(row, label + " · " + value);
        return row;
    }

    /// <summary>Fact row whose label wraps above narrow values instead of pushing them off screen.</summary>
    public static FactRowPart FactRow(string label, string value) => new(label, value);

    /// <summary>Presentation-only object icon, for example a host row. It is never an action target.</summary>
    public static FontIcon ObjectGlyph(string glyph)
    {
        FontIcon icon = GlyphIcon(glyph, 24);
        InstallerTheme.BindBrush(icon, IconElement.ForegroundProperty, "LabSecondaryTextBrush");
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        return icon;
    }

    /// <summary>
    /// Labeled form field. The visible label stays above each input, while the spoken name carries the same words.
    /// </summary>
    public static FrameworkElement Field(string header, FrameworkElement input, string? description = null)
    {
        // Stretch is set before the type switch, so every kind of input fills the width.
        input.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The four controls with a built-in Header get the header and description directly and are
        // returned unwrapped. Any other input is wrapped in a stack with a text header above it.
        switch (input)
        {
            case TextBox box:
                box.Header = header;
                if (description != null)
                {
                    SetDescription(box, description);
                }
                AutomationProperties.SetName(box, header);
                return box;
            case PasswordBox box:
                box.Header = header;
                if (description != null)
                {
                    SetDescription(box, description);
                }
                AutomationProperties.SetName(box, header);
                return box;
            case ComboBox box:
                box.Header = header;
                if (description != null)
                {
                    SetDescription(box, description);
                }
                AutomationProperties.SetName(box, header);
                return box;
            case NumberBox box:
                box.Header = header;
                if (description != null)
                {
                    SetDescription(box, description);
                }
                AutomationProperties.SetName(box, header);
                return box;
            default:
                {
                    StackPanel stack = new() { Spacing = 8 };
                    stack.Children.Add(InstallerTheme.Text(header, false));
                    stack.Children.Add(input);
                    if (description is not null)
                    {
                        stack.Children.Add(InstallerTheme.Text(description, true));
                    }
                    // The name goes on the input, not the stack, so moving focus to the input
                    // reads the header.
                    AutomationProperties.SetName(input, header);
                    return stack;
                }
        }
    }

    /// <summary>Adds persistent field help without replacing a control's existing structured hint.</summary>
    public static void SetDescription(Control field, string description)
    {
        // A TextBlock description is updated in place, so repeated calls never pile up elements.
        // Controls other than the four listed are left unchanged.
        object? existing = field switch
        {
            TextBox box => box.Description,
            PasswordBox box => box.Description,
            ComboBox box => box.Description,
            NumberBox box => box.Description,
            _ => null
        };
        if (existing is TextBlock text)
        {
            text.Text = description;
            return;
        }
        TextBlock replacement = InstallerTheme.Text(description, true);
        // Wrapping keeps long help text within the field's width.
        replacement.TextWrapping = TextWrapping.Wrap;
        switch (field)
        {
            case TextBox box:
                box.Description = replacement;
                break;
            case PasswordBox box:
                box.Description = replacement;
                break;
            case ComboBox box:
                box.Description = replacement;
                break;
            case NumberBox box:
                box.Description = replacement;
                break;
        }
    }

    /// <summary>Dense field with its one action kept beside it — credentials beside Authenticate.</summary>
    public static Grid FieldRow(FrameworkElement field, Button action)
    {
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(field);
        // Bottom alignment lines the button up with the input box instead of the header above it.
        action.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(action, 1);
        row.Children.Add(action);
        return row;
    }

    /// <summary>Choice group — the receiver's credential source and inbound source.</summary>
    public static StackPanel RadioGroup(bool horizontal, params RadioButton[] choices)
    {
        StackPanel stack = new()
        {
            Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical,
            Spacing = horizontal ? 16 : 8
        };
        foreach (RadioButton choice in choices)
        {
            stack.Children.Add(choice);
        }
        return stack;
    }

    /// <summary>Numbered progress.</summary>
    public static StepperPart Stepper() => new();

    /// <summary>
    /// Text width at the default label font size.
    /// </summary>
    public static double MeasureLabel(string text) => MeasureLabel(text, 14);

    /// <summary>Text width at the given font size, scaled by <see cref="MeasureScale"/>.</summary>
    public static double MeasureLabel(string text, double fontSize)
    {
        // The block is a fresh, unparented TextBlock measured with unbounded size and NoWrap, so
        // the result is the width of a single line. With MeasureScale 1.25, the default 14 is
        // measured at 17.5.
        TextBlock block = new()
        {
            Text = text,
            FontSize = fontSize * MeasureScale,
            TextWrapping = TextWrapping.NoWrap
        };
        block.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return block.DesiredSize.Width;
    }

    /// <summary>
    /// Builds an item card: icon, name, facts, status and a column of commands.
    /// </summary>
    public static ItemCardPart ItemCard(
        string name,
        FrameworkElement icon,
        IEnumerable<ItemFact> facts,
        StatusLinePart status,
        params ItemCommand[] commands)
    {
        return new ItemCardPart(name, icon, facts, status, commands);
    }
    /// <summary>A row command that the card keeps column-aligned with its siblings.</summary>
    public static ItemCommand Command(string label, Action action, bool primary = false)
        => new(InstallerTheme.Button(label, action, primary), label, Menu: false);

    /// <summary>A command that opens a menu instead of acting directly.</summary>
    public static ItemCommand MenuCommand(string label, MenuFlyout menu)
        => new(InstallerMenu.Anchor(label, menu), label, Menu: true);

    /// <summary>
    /// A checkbox tile toggles on its own. LocationTile below uses a RadioButton, so at most one
    /// tile with the same group name can be checked.
    /// </summary>
    public static CheckBox ModuleTile(
        string title,
        string glyph,
        string iconBrush,
        TextBlock description,
        TextBlock state)
    {
        CheckBox tile = new()
        {
            Content = title,
            Style = Resource("InstallerModuleStyle"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Attach(tile, new TileVisual(glyph, iconBrush, description, state));
        return tile;
    }
    public static RadioButton LocationTile(
        string title,
        string glyph,
        string iconBrush,
        TextBlock description,
        TextBlock state,
        string group)
    {
        RadioButton tile = new()
        {
            Content = title,
            GroupName = group,
            Style = Resource("InstallerTileRadioStyle"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Attach(tile, new TileVisual(glyph, iconBrush, description, state));
        return tile;
    }
    /// <summary>
    /// Adopts a tile's presentation: keeps its spoken name current with its content, state and
    /// description, and repaints it on every enable, check and uncheck afterwards.
    /// </summary>
    public static void Attach(ToggleButton tile, TileVisual visual)
    {
        // RefreshTileName finds the TileVisual through DataContext. Replacing DataContext silences
        // all later name updates for the tile.
        tile.DataContext = visual;
        // The spoken name is rebuilt whenever the content, the state text or the description text
        // changes.
        tile.RegisterPropertyChangedCallback(ContentControl.ContentProperty, (_, _) => RefreshTileName(tile));
        visual.State.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => RefreshTileName(tile));
        visual.Description.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => RefreshTileName(tile));
        // Paint depends on IsEnabled and IsChecked through AvailabilityOf, so each of those
        // changes triggers a repaint.
        tile.IsEnabledChanged += (_, _) => visual.Paint(tile);
        tile.Checked += (_, _) => visual.Paint(tile);
        tile.Unchecked += (_, _) => visual.Paint(tile);
        // The list holds weak references, so registering a tile never keeps a removed tile alive.
        // Dead entries are pruned on each attach, and the lock guards the shared static list.
        lock (mounted)
        {
            mounted.RemoveAll(entry => !entry.TryGetTarget(out _));
            mounted.Add(new WeakReference<ToggleButton>(tile));
        }
        // The tile is painted and named once now, because no change event has fired yet.
        visual.Observe(tile);
        RefreshTileName(tile);
    }
    static readonly List<WeakReference<ToggleButton>> mounted = new();

    /// <summary>
    /// Builds the spoken name of every live tile again, for example after the change words switch.
    /// </summary>
    public static void RefreshTileNames()
    {
        ToggleButton[] alive;
        // Live tiles are copied under the lock, then refreshed outside it, so RefreshTileName
        // never runs while the lock is held.
        lock (mounted)
        {
            mounted.RemoveAll(entry => !entry.TryGetTarget(out _));
            alive = mounted.Select(entry => entry.TryGetTarget(out ToggleButton? tile) ? tile : null)
                .OfType<ToggleButton>().ToArray();
        }
        foreach (ToggleButton tile in alive)
        {
            RefreshTileName(tile);
        }
    }

    public static void RefreshTileName(ToggleButton tile)
    {
        // Tiles without a TileVisual are skipped without error.
        if (tile.DataContext is not TileVisual visual)
        {
            return;
        }
        AutomationProperties.SetName(tile, PartsPolicy.TileName(
            tile.Content?.ToString() ?? "",
            visual.State.Text,
            TileChangeWords()));
        AutomationProperties.SetHelpText(tile, visual.Description.Text);
    }
}

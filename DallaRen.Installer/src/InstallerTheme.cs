/*
 * Builds styled text blocks, cards and buttons for the installer and keeps their brushes matched
 * to the light, dark or high-contrast theme. Each painted element registers an update action
 * through ObserveTheme. That method runs the action at once and again on Loading, Loaded and
 * ActualThemeChanged, and keeps it per element in a weak table. When an element loads, its XAML
 * root is hooked a single time, so a root theme change queues one low-priority RefreshSystemTheme
 * pass. That pass walks the visual tree and reruns the stored actions of each element it finds.
 * Button role flags are kept per button, so every repaint reuses the last chosen role.
 */
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer;

internal static class InstallerTheme
{
    /// <summary>
    /// Weak keys mean these tables do not keep detached elements alive; the stored actions live
    /// only as long as their element.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, List<Action>> themeUpdates = new();
    /// <summary>
    /// Holds one flag per root content element; Queued merges repeated theme changes into one
    /// pending dispatcher pass, and SettleAtLimitAsync polls it.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, RootThemeRefresh> rootThemeUpdates = new();
    private static readonly ConditionalWeakTable<Button, ActionAppearance> actionAppearances = new();
    private static readonly ConditionalWeakTable<Button, TabAppearance> tabAppearances = new();

    private sealed class RootThemeRefresh { public bool Queued; }
    private sealed class ActionAppearance
    {
        public bool Primary;
        public bool Destructive;
    }

    private sealed class TabAppearance { public bool Selected; }

    /// <summary>
    /// When true, every brush lookup uses the HighContrast dictionary whatever the element theme,
    /// and primary hover and pressed brushes equal the resting background.
    /// </summary>
    public static bool SystemHighContrast { get; set; }

    public static TextBlock Text(string value, bool secondary = false)
        => new()
        {
            Text = value,
            Style = (Style)Application.Current.Resources[secondary ? "LabSecondaryTextStyle" : "LabBodyTextStyle"],
            IsTextSelectionEnabled = false
        };

    private static TextBlock Role(string value, string style, AutomationHeadingLevel? heading = null)
    {
        var text = new TextBlock { Text = value, Style = (Style)Application.Current.Resources[style], IsTextSelectionEnabled = false };
        // Only Title (level 2) and Strong with heading set (level 3) become automation headings;
        // the other roles pass null.
        if (heading is { } level) AutomationProperties.SetHeadingLevel(text, level);
        return text;
    }

    public static TextBlock Caption(string value) => Role(value, "LabCaptionTextStyle");
    public static TextBlock Strong(string value, bool heading = false) => Role(value, "LabStrongTextStyle", heading ? AutomationHeadingLevel.Level3 : null);
    public static TextBlock Item(string value) => Role(value, "LabItemTextStyle");
    public static TextBlock Title(string value) => Role(value, "LabTitleTextStyle", AutomationHeadingLevel.Level2);
    public static TextBlock Code(string value) => Role(value, "LabCodeTextStyle");

    public static TextBlock Heading(string value, double size = InstallerTokens.FontItem)
    {
        var text = Text(value);
        // Text has already applied the body style; the heading style replaces it, and FontSize is
        // set afterwards so the size argument wins over the style.
        text.Style = (Style)Application.Current.Resources["LabHeadingStyle"];
        text.FontSize = size;
        AutomationProperties.SetHeadingLevel(text, AutomationHeadingLevel.Level2);
        return text;
    }

    public static void Announce(
        FrameworkElement source,
        string message,
        bool important,
        string activityId)
    {
        // An empty message raises no notification.
        if (message.Length == 0)
            return;
        // Reuses the element's peer or creates one; if neither yields a peer, nothing is raised.
        var peer = FrameworkElementAutomationPeer.FromElement(source)
                   ?? FrameworkElementAutomationPeer.CreatePeerForElement(source);
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted,
            important ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.MostRecent,
            message,
            activityId);
    }

    public static Border Card(UIElement child, double padding = InstallerTokens.CardPadding)
        => new() { Child = child, Style = (Style)Application.Current.Resources["LabCardStyle"], Padding = new Thickness(padding) };

    public static Button Button(string label, Action action, bool primary = false)
    {
        Button button = new() { Content = label };
        if (primary) Primary(button);
        button.Click += (_, _) => action();
        return button;
    }

    public static void Primary(Button button) => Emphasis(button, true);
    /// <summary>
    /// Destructive outranks Primary, so a button passed to Danger (which sets both) reports Danger;
    /// a button never given a role reports Secondary.
    /// </summary>
    public static FooterRole RoleOf(Button button)
        => actionAppearances.TryGetValue(button, out var state)
            ? state.Destructive ? FooterRole.Danger : state.Primary ? FooterRole.Primary : FooterRole.Secondary
            : FooterRole.Secondary;
    /// <summary>
    /// Clears Destructive, so calling Emphasis after Danger turns the button back into an ordinary
    /// primary or secondary action.
    /// </summary>
    public static void Emphasis(Button button, bool primary)
    {
        button.Style = (Style)Application.Current.Resources["InstallerActionStyle"];
        var state = AppearanceOf(button);
        state.Primary = primary;
        state.Destructive = false;
        PaintAction(button, state);
    }

    public static void Danger(Button button)
    {
        // Emphasis applies the action style and clears Destructive, so Destructive must be set
        // after it, which means the button is painted twice.
        Emphasis(button, true);
        var state = AppearanceOf(button);
        state.Destructive = true;
        PaintAction(button, state);
    }

    /// <summary>
    /// The factory runs once per button and hooks theme and IsEnabled repaints to this same state
    /// object, so later flag changes reach those handlers; ObserveTheme paints once here with both
    /// flags still false.
    /// </summary>
    private static ActionAppearance AppearanceOf(Button button) => actionAppearances.GetValue(button, _ =>
    {
        ActionAppearance state = new();
        ObserveTheme(button, () => PaintAction(button, state));
        button.IsEnabledChanged += (_, _) => PaintAction(button, state);
        return state;
    });

    private static void PaintAction(Button button, ActionAppearance state)
    {
        // A disabled button ignores its role and uses the surface background with disabled text
        // for both foreground and border.
        if (!button.IsEnabled)
        {
            button.Background = Brush(button, "LabSurfaceBrush");
            button.Foreground = Brush(button, "LabDisabledTextBrush");
            button.BorderBrush = Brush(button, "LabDisabledTextBrush");
            return;
        }

        var background = Brush(button, state.Destructive ? "LabDangerBrush" : state.Primary ? "LabAccentBrush" : "LabSurfaceBrush");
        button.Background = background;
        button.Foreground = Brush(button, state.Destructive ? "LabDangerTextBrush" : state.Primary ? "LabAccentTextBrush" : "LabTextBrush");
        button.BorderBrush = Brush(button, state.Destructive ? "LabDangerBrush" : state.Primary ? "LabAccentBrush" : "LabBorderBrush");
        // Hover and pressed brushes go into the button's own resources. Example: a primary,
        // non-destructive button in Light gets AccentButtonBackgroundPointerOver; in high
        // contrast, or when destructive, it reuses the resting background, so hover shows no
        // shift.
        button.Resources["InstallerActionHoverBrush"] = state.Primary
            ? SystemHighContrast || state.Destructive ? background : Brush(button, "AccentButtonBackgroundPointerOver")
            : Brush(button, "InstallerActionHoverBrush");
        button.Resources["InstallerActionPressedBrush"] = state.Primary
            ? SystemHighContrast || state.Destructive ? background : Brush(button, "AccentButtonBackgroundPressed")
            : Brush(button, "InstallerActionPressedBrush");
    }

    public static void SelectTab(Button button, bool selected)
    {
        // Only the first call per button creates the state and hooks theme repaints; later calls
        // just flip Selected.
        var state = tabAppearances.GetValue(button, _ =>
        {
            TabAppearance appearance = new();
            ObserveTheme(button, () => PaintTab(button, appearance));
            return appearance;
        });
        state.Selected = selected;
        PaintTab(button, state);
    }

    private static void PaintTab(Button button, TabAppearance state)
    {
        // default(Color) has zero alpha, so an unselected tab's border is transparent; a new brush
        // is made on each paint.
        button.BorderBrush = state.Selected ? Brush(button, "LabAccentBrush") : new SolidColorBrush(default(Windows.UI.Color));
        button.Foreground = Brush(button, state.Selected ? "LabAccentBrush" : "LabTextBrush");
    }

    /// <summary>
    /// Prefers the root content's theme so elements follow their window; an element with no
    /// XamlRoot falls back to its own ActualTheme.
    /// </summary>
    internal static ElementTheme ThemeOf(FrameworkElement element)
        => element.XamlRoot?.Content is FrameworkElement root ? root.ActualTheme : element.ActualTheme;

    public static Brush Brush(FrameworkElement element, string key)
    {
        var themes = Application.Current.Resources.ThemeDictionaries;
        // Any theme other than Dark maps to Light; for example, a Dark root with
        // SystemHighContrast false reads the Dark dictionary.
        var theme = SystemHighContrast ? "HighContrast" : ThemeOf(element) == ElementTheme.Dark ? "Dark" : "Light";
        return (Brush)((ResourceDictionary)themes[theme])[key];
    }

    /// <summary>The secondary text brush for an element built before it has a root to take a theme from.</summary>
    public static Brush WeakTextBrush()
    {
        // Reads the application's requested theme, since no element theme is consulted here.
        var theme = SystemHighContrast ? "HighContrast" : Application.Current.RequestedTheme == ApplicationTheme.Dark ? "Dark" : "Light";
        return (Brush)((ResourceDictionary)Application.Current.Resources.ThemeDictionaries[theme])["LabSecondaryTextBrush"];
    }

    /// <summary>
    /// Gives a theme change time to reach the root's queued refresh, polling until it has run or
    /// the limit in milliseconds is spent.
    /// </summary>
    public static async Task SettleAtLimitAsync(Grid root, int limit)
    {
        // The loop body runs at least once, so the call always waits at least one 16 ms delay,
        // even with nothing queued.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        do
        {
            await Task.Delay(16);
            root.UpdateLayout();
        }
        // Stops once the limit is spent, the top element has no refresh state, or its refresh has
        // already run; a detached grid is checked as its own top.
        while (watch.ElapsedMilliseconds < limit && (root.XamlRoot?.Content ?? root) is FrameworkElement top
            && rootThemeUpdates.TryGetValue(top, out var state) && state.Queued);
    }

    /// <summary>
    /// The key is resolved again on every update, so the property follows theme changes.
    /// </summary>
    public static void BindBrush(FrameworkElement element, DependencyProperty property, string key) =>
        ObserveTheme(element, () => element.SetValue(property, Brush(element, key)));

    internal static void Observe(FrameworkElement element, Action update)
        => ObserveTheme(element, update);

    private static void ObserveTheme(FrameworkElement element, Action update)
    {
        // Each call appends, so repeated calls on one element build up actions and event handlers
        // that all run on each refresh.
        themeUpdates.GetOrCreateValue(element).Add(update);
        // Dynamic repeaters can receive controls from multiple roots. Observing at attachment avoids an
        // App-level event root; Loaded repairs controls that are preserved until the element tree attaches.
        element.Loading += (_, _) => update();
        // By Loaded the element has a XamlRoot, so the root can be hooked and a refresh queued.
        element.Loaded += (_, _) =>
        {
            ObserveRootTheme(element);
            update();
        };
        element.ActualThemeChanged += (_, _) => update();
        // Runs at once so the element is painted before it is attached to any tree.
        update();
    }

    private static void ObserveRootTheme(FrameworkElement element)
    {
        // With no root content yet, hooking is skipped; a later Loaded tries again.
        if (element.XamlRoot?.Content is not FrameworkElement root)
            return;
        var state = rootThemeUpdates.GetValue(root, value =>
        {
            RootThemeRefresh refresh = new();
            // GetValue runs this factory once per root, so the root's theme handler is attached
            // only once.
            value.ActualThemeChanged += (_, _) => QueueRootThemeRefresh(value, refresh);
            return refresh;
        });
        // Every Loaded queues a pass even without a theme change, so controls that were kept while
        // detached catch up.
        QueueRootThemeRefresh(root, state);
    }

    private static void QueueRootThemeRefresh(FrameworkElement root, RootThemeRefresh state)
    {
        if (state.Queued)
            return;
        state.Queued = true;
        // If the dispatcher refuses the work, the flag is reset so a later change can queue again.
        if (!root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // The flag is cleared before refreshing, so a theme change during the pass queues a
            // fresh one.
            state.Queued = false;
            RefreshSystemTheme(root);
        }))
            state.Queued = false;
    }

    public static void RefreshSystemTheme(DependencyObject root)
    {
        // Depth-first: an element's actions run before those of its children.
        if (root is FrameworkElement element && themeUpdates.TryGetValue(element, out var updates))
        {
            foreach (var update in updates)
                update();
        }
        int children = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < children; i++)
            RefreshSystemTheme(VisualTreeHelper.GetChild(root, i));
    }
}

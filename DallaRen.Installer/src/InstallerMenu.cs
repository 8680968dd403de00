using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;

namespace DallaRen.Installer;

// The app's one transient menu: a compact text-and-chevron control opening one configured flyout.
// Every flyout stays attached to its exact anchor, opening below it with right edges aligned.
// The theme-copied style reads the theme root at open time, so a theme change takes effect the
// next time the menu is opened.
internal static class InstallerMenu
{
    /// <summary>
    /// minWidth becomes the presenter's MinWidth on every open. Without a themeRoot, the style has
    /// no theme setter and is never rebuilt on Opening.
    /// </summary>
    public static MenuFlyout Flyout(double minWidth = 144, FrameworkElement? themeRoot = null)
    {
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // Assigned up front so the first open is styled even when no Opening handler is attached.
        menu.MenuFlyoutPresenterStyle = Style(minWidth, themeRoot);
        if (themeRoot is not null)
        {
            // copies are not inheritance, so reopening replaces the snapshot with the current theme
            menu.Opening += (_, _) => menu.MenuFlyoutPresenterStyle = Style(minWidth, themeRoot);
        }
        return menu;
    }

    /// <summary>
    /// Builds a fresh Style on each call, so every open gets its own snapshot of
    /// themeRoot.ActualTheme.
    /// </summary>
    private static Style Style(double minWidth, FrameworkElement? themeRoot)
    {
        var style = new Style(typeof(MenuFlyoutPresenter));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, minWidth));
        if (themeRoot is not null)
        {
            style.Setters.Add(new Setter(FrameworkElement.RequestedThemeProperty, themeRoot.ActualTheme));
        }
        return style;
    }

    public static MenuFlyoutItem Item(MenuFlyout menu, string label, Action click, bool destructive = false)
    {
        var item = new MenuFlyoutItem { Text = label };
        // A separator is added only when something precedes the item and it is not already a
        // separator. A destructive first item gets none, and consecutive destructive items share
        // one section.
        if (destructive)
        {
            // destructive actions are isolated by their own section, not by local color alone
            if (menu.Items.Count > 0 && menu.Items[^1] is not MenuFlyoutSeparator)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
            }
            item.Icon = new SymbolIcon(Symbol.Delete);
            InstallerTheme.BindBrush(item, Control.ForegroundProperty, "LabDangerBrush");
        }
        item.Click += (_, _) => click();
        menu.Items.Add(item);
        return item;
    }

    public static ToggleMenuFlyoutItem Toggle(MenuFlyout menu, string label, bool on, Action click)
    {
        var item = new ToggleMenuFlyoutItem { Text = label, IsChecked = on };
        item.Click += (_, _) =>
        {
            // Resets the check the click just flipped back to the captured value. The mark shows
            // the caller's state until the menu is rebuilt with a new one.
            item.IsChecked = on;
            click();
        };
        menu.Items.Add(item);
        return item;
    }

    // The empty leading column balances the chevron column, so the text center is the
    // button center and reads as centered rather than left-biased.
    public static Button Anchor(string label, MenuFlyout menu) =>
        new()
        {
            Content = label,
            ContentTemplate = (DataTemplate)XamlReader.Load("""
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                  <Grid HorizontalAlignment="Center">
                    <Grid.ColumnDefinitions><ColumnDefinition Width="16"/><ColumnDefinition Width="Auto"/><ColumnDefinition Width="16"/></Grid.ColumnDefinitions>
                    <TextBlock Grid.Column="1" Text="{Binding}" TextWrapping="NoWrap" VerticalAlignment="Center"/>
                    <FontIcon Grid.Column="2" Glyph="&#xE70D;" FontFamily="{ThemeResource SymbolThemeFontFamily}" FontSize="12" IsTextScaleFactorEnabled="False" HorizontalAlignment="Right" VerticalAlignment="Center" AutomationProperties.AccessibilityView="Raw"/>
                  </Grid>
                </DataTemplate>
                """),
            Flyout = menu,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
}

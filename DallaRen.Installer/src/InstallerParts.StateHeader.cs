/*
 * Renders a page header: a title row with an optional state badge in a leading auto column, and a
 * body line below it. Set can be called again at any time. Each call rewrites the title and body
 * and removes every child of the title row except the title. It then adds a fresh badge unless the
 * kind is Busy or ShowBadge is off.
 */
namespace DallaRen.Installer;

using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI.Popups;
using System.Collections.Generic;
using System.Linq;

partial class InstallerParts
{
    internal sealed class StateHeaderPart : StackPanel
    {
        readonly Grid line = new() { ColumnSpacing = 8 };
        readonly TextBlock title = InstallerTheme.Title("");
        readonly TextBlock text = InstallerTheme.Text("", true);

        public StatusKind Kind { get; private set; }

        public TextBlock TitleBlock => title;

        public TextBlock TextBlock => text;

        /// <summary>
        /// Only read inside Set, so changing it affects the next Set, not the badge already shown.
        /// </summary>
        public bool ShowBadge { get; set; } = true;

        public StateHeaderPart()
        {
            Spacing = 4;
            Margin = Edge(0, 0, 0, 16);
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(title, 1);
            line.Children.Add(title);
            Children.Add(line);
            Children.Add(text);
        }

        public void Set(StatusKind kind, string titleText, string? body = null)
        {
            Kind = kind;
            title.Text = titleText;
            text.Text = body ?? "";
            // A null or empty body collapses the line rather than leaving a blank gap under the
            // title.
            text.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;
            // ToList takes a snapshot first, so the children collection is not modified while it
            // is being enumerated.
            foreach (UIElement child in line.Children.Where(child => child != title).ToList())
            {
                line.Children.Remove(child);
            }
            FrameworkElement? badge = kind == StatusKind.Busy || !ShowBadge
                ? null
                : InstallerParts.Badge(kind, 20);
            // Without a badge, the leading column and the spacing both drop to zero, so the title
            // starts flush left instead of 8 pixels in.
            line.ColumnDefinitions[0].Width = badge is null ? new GridLength(0) : GridLength.Auto;
            line.ColumnSpacing = badge is null ? 0 : 8;
            if (badge is not null)
            {
                badge.VerticalAlignment = VerticalAlignment.Top;
                line.Children.Add(badge);
            }
        }
    }
}

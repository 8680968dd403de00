using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Dispatching;
using Windows.UI.Popups;


namespace DallaRen.Installer;

partial class InstallerParts
{
    /// <summary>
    /// One-line status header: a small state badge, the line of text, and an optional trailing
    /// hyperlink. The header is the lightest status surface — it explains the state in words
    /// and names the one action that leads out of a blocked page.
    /// </summary>
    internal sealed class StatusLinePart : Grid
    {
        /// <summary>
        /// The text stays in column 1 across every Set. Only the badge in column 0 is replaced.
        /// </summary>
        readonly TextBlock text = InstallerTheme.Text("", false);

        public StatusLinePart()
        {
            ColumnSpacing = 8;
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(text, 1);
            Children.Add(text);
        }

        public StatusKind Kind { get; private set; }

        /// <summary>The trailing hyperlink, when one was given, so a caller can focus it.</summary>
        public Hyperlink? Link { get; private set; }

        public TextBlock TextBlock => text;

        public void Set(StatusKind kind, string body, InlineLink? link = null)
        {
            Kind = kind;
            // Link takes WriteLine's result, so a Set without a link clears any earlier link to
            // null.
            Link = WriteLine(text, body, link);
            // Any previous badge is removed so only the new state's badge remains.
            foreach (UIElement child in Children.Where(child => child != text).ToList())
            {
                Children.Remove(child);
            }
            FrameworkElement? badge = InstallerParts.Badge(kind, 16);
            // Idle gives no badge, so the column and spacing collapse to zero and the text starts
            // at the left edge.
            ColumnDefinitions[0].Width = badge is null ? new GridLength(0) : GridLength.Auto;
            ColumnSpacing = badge is null ? 0 : 8;
            if (badge is not null)
            {
                badge.VerticalAlignment = VerticalAlignment.Top;
                // Top alignment with a 2 px drop keeps the badge beside the first line when the
                // text wraps.
                badge.Margin = InstallerParts.Edge(0, 2, 0, 0);
                Children.Add(badge);
            }
        }
    }

    /// <summary>The trailing hyperlink a status line carries: its visible words, the name a reader
    /// hears, and what it does. A Glyph label uses the symbol face.</summary>
    internal sealed record InlineLink(string Label, string Name, Action Click, bool Glyph = false);
}

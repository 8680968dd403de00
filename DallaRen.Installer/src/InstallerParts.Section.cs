/*
 * Builds a section as a vertical stack: a heading block of bold title and hint, followed by a
 * content stack that receives the given elements in order. The hint TextBlock is always created
 * but collapsed when the hint is null or empty, so TitleBlock, Hint and Content stay available for
 * callers to edit afterwards.
 */
using System.Collections.Generic;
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
    /// <summary>Section heading above a group of rows.</summary>
    internal sealed class SectionPart : StackPanel
    {
        public TextBlock TitleBlock { get; } = InstallerTheme.Strong("", true);
        public TextBlock Hint { get; } = InstallerTheme.Text("", true);
        public StackPanel Content { get; } = new() { Spacing = 12 };

        public SectionPart(string title, string? hint, IEnumerable<UIElement> content)
        {
            Spacing = 12;
            StackPanel head = new() { Spacing = 4 };
            TitleBlock.Text = title;
            head.Children.Add(TitleBlock);
            // Null becomes empty text, while visibility is decided from the original value.
            Hint.Text = hint ?? "";
            Hint.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
            head.Children.Add(Hint);
            Children.Add(head);
            Children.Add(Content);
            // Items join in enumeration order with 12 spacing. More can be added later through
            // Content.
            foreach (UIElement item in content)
            {
                Content.Children.Add(item);
            }
        }
    }
}

/*
 * Builds tree nodes whose text wraps inside the tree, capping each label's MaxWidth by the tree's
 * width less the indentation for its depth, and recomputing those caps whenever the tree resizes.
 * Configure must run first: it installs the item template, stores an identical copy under a
 * resource key for Refresh, and hooks resizing.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace DallaRen.Installer;

/// <summary>Theme-styled tree whose item text wraps to the tree's width.</summary>
internal static class InstallerTree {
    const string ItemTemplateXaml = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\r\n  <TreeViewItem IsExpanded=\"{Binding IsExpanded, Mode=TwoWay}\" ItemsSource=\"{Binding Children}\" HorizontalContentAlignment=\"Stretch\">\r\n    <TextBlock Text=\"{Binding Content.Text}\" MaxWidth=\"{Binding Content.MaxWidth}\" Style=\"{StaticResource LabBodyTextStyle}\" />\r\n  </TreeViewItem>\r\n</DataTemplate>";

    public static void Configure(TreeView tree) {
        tree.ItemTemplate = (DataTemplate)XamlReader.Load(ItemTemplateXaml);
        tree.Resources["InstallerTreeAlternateTemplate"] = (DataTemplate)XamlReader.Load(ItemTemplateXaml);
        tree.SizeChanged += (_, _) => Resize(tree);
    }
    /// <summary>
    /// Swaps the template with the stored copy, so each call gives the tree a different
    /// ItemTemplate object; it needs the resource set by Configure.
    /// </summary>
    public static void Refresh(TreeView tree) {
        var old = tree.ItemTemplate;
        tree.ItemTemplate = (DataTemplate)tree.Resources["InstallerTreeAlternateTemplate"];
        tree.Resources["InstallerTreeAlternateTemplate"] = old;
    }
    public static TreeViewNode Node(TreeView tree, string text, int depth = 0) {
        var block = InstallerTheme.Text(text, false);
        block.TextWrapping = TextWrapping.Wrap;
        block.MaxWidth = Width(tree, depth);
        return new() { Content = block, IsExpanded = true };
    }
    /// <summary>
    /// Falls back to 240 before layout and never goes below 80. For example, width 0 at depth 2
    /// gives 240-48-32=160.
    /// </summary>
    static double Width(TreeView tree, int depth) => Math.Max(80, (tree.ActualWidth > 0 ? tree.ActualWidth : 240) - 48 - depth * 16d);
    static void Resize(TreeView tree) {
        void Visit(TreeViewNode node, int depth) {
            // Only TextBlock content is resized; other content is skipped, though its children are
            // still visited.
            if (node.Content is TextBlock block) block.MaxWidth = Width(tree, depth);
            foreach (var child in node.Children) Visit(child, depth + 1);
        }
        foreach (var root in tree.RootNodes) Visit(root, 0);
    }
}

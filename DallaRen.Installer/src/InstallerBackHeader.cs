/*
 * Builds a two-column header grid: an auto-width column holds a 32px back button with a 16px
 * glyph, and the remaining column holds a one-line title that trims with an ellipsis. A caller may
 * pass its own TextBlock, which is restyled in place; otherwise a blank one is made. Back is
 * exposed for the page to attach its action.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

// A shared back action and title: a 32px back button with a 16px glyph, then a 16px title on
// one line.
internal sealed class InstallerBackHeader : Grid
{
    public Button Back { get; } = new();
    public TextBlock Label { get; }

    /// <summary>
    /// A passed-in label ends up a child of this grid, so it should not already sit in another
    /// panel.
    /// </summary>
    public InstallerBackHeader(TextBlock? label = null)
    {
        MinHeight = 40;
        ColumnSpacing = 12;
        VerticalAlignment = VerticalAlignment.Center;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition());

        Back.Style = ((Style)Application.Current.Resources["InstallerTabStyle"]);
        Back.Width = 32;
        Back.MinHeight = 32;
        // Zeroing MinWidth stops a larger minimum from the style widening the button past its 32px
        // Width.
        Back.MinWidth = 0;
        Back.Padding = new Thickness(0);
        Back.BorderThickness = new Thickness(0);
        Back.VerticalAlignment = VerticalAlignment.Center;
        Back.HorizontalContentAlignment = HorizontalAlignment.Left;
        Back.VerticalContentAlignment = VerticalAlignment.Center;
        Back.Content = new FontIcon
        {
            Glyph = "\uE72B",
            FontSize = 16,
            Width = 16,
            Height = 16,
            IsTextScaleFactorEnabled = false
        };
        Children.Add(Back);

        Label = label ?? InstallerTheme.Text("", false);
        Label.FontSize = 16;
        Label.FontWeight = FontWeights.Normal;
        Label.Margin = new Thickness(0);
        Label.Padding = new Thickness(0);
        Label.VerticalAlignment = VerticalAlignment.Center;
        Label.TextLineBounds = TextLineBounds.Tight;
        Label.TextWrapping = TextWrapping.NoWrap;
        Label.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(Label, 1);
        Children.Add(Label);
    }
}

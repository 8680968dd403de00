namespace DallaRen.Installer;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

partial class InstallerParts
{
    /// <summary>
    /// A tile's glyph and its two read-only lines, painted together for every tile state.
    /// </summary>
    internal sealed class TileVisual
    {
        readonly FontIcon glyph;
        readonly string brushKey;

        /// <summary>The one-line explanation under the tile's name.</summary>
        public TextBlock Description { get; }

        public TextBlock State { get; }
        public UIElement Icon { get; }

        public TileVisual(string glyphCode, string iconBrush, TextBlock description, TextBlock state)
        {
            Description = description;
            State = state;
            brushKey = iconBrush;
            // These sizes overwrite whatever the caller set on the two blocks.
            description.FontSize = 14;
            state.FontSize = 12;
            glyph = GlyphIcon(glyphCode, 24);
            Icon = glyph;
        }

        /// <summary>
        /// How a tile should look: a disabled tile that still holds its selection is Locked
        /// rather than Unavailable.
        /// </summary>
        public static TileAvailability AvailabilityOf(ToggleButton tile)
            => tile.IsEnabled ? TileAvailability.Available
                : tile.IsChecked == true ? TileAvailability.Locked : TileAvailability.Unavailable;

        public void Observe(ToggleButton tile)
        {
            // Repaints whenever the theme of the glyph, either line or the tile itself changes.
            void paint() => Paint(tile);
            foreach (FrameworkElement element in new FrameworkElement[] { glyph, Description, State, tile })
            {
                InstallerTheme.Observe(element, paint);
            }
        }

        public void Paint(ToggleButton tile)
        {
            // Only Unavailable tiles are greyed. A Locked tile keeps its normal colors so a fixed
            // selection still reads as chosen.
            bool disabled = AvailabilityOf(tile) == TileAvailability.Unavailable;
            string iconBrush = disabled ? "LabDisabledTextBrush" : brushKey;
            string textBrush = disabled ? "LabDisabledTextBrush" : "LabSecondaryTextBrush";
            // Brushes are assigned as values rather than bound. This is why Observe must call
            // Paint again after every theme change.
            glyph.Foreground = InstallerTheme.Brush(glyph, iconBrush);
            Description.Foreground = InstallerTheme.Brush(Description, textBrush);
            State.Foreground = InstallerTheme.Brush(State, textBrush);
            tile.Foreground = InstallerTheme.Brush(tile, disabled ? "LabDisabledTextBrush" : "LabTextBrush");
        }
    }

    internal enum TileAvailability { Available, Locked, Unavailable }
}

/*
 * Lays out a label and a selectable value either side by side or stacked, and decides again on
 * every size change. The constructor builds two auto rows, an auto column and a star column, then
 * lays out once as if the width were unbounded. Later SizeChanged events run the same Arrange with
 * the new width. The placed and above pair makes Arrange skip work unless the stacking decision
 * flips.
 */
using System;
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
    /// Read-only fact row that stacks its label above its value once the width can no longer fit
    /// both, e.g. on a narrowed window.
    /// </summary>
    internal sealed class FactRowPart : Grid
    {
        /// <summary>
        /// Last stacking decision, compared with the new one so the layout is only rebuilt when it
        /// flips.
        /// </summary>
        bool above;
        /// <summary>
        /// False until the first Arrange, so that first call always applies a layout even when the
        /// decision equals the default false.
        /// </summary>
        bool placed;

        public TextBlock Label { get; } = InstallerTheme.Text("", true);
        public TextBlock Value { get; } = InstallerTheme.Text("", false);

        public FactRowPart(string label, string value)
        {
            ColumnSpacing = 12;
            RowSpacing = 4;
            Label.Text = label;
            Value.Text = value;
            Value.IsTextSelectionEnabled = true;
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition());
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Children.Add(Label);
            Children.Add(Value);
            SizeChanged += (_, e) => Arrange(e.NewSize.Width);
            // First layout before any SizeChanged arrives. With an infinite width, the
            // side-by-side label cap falls back to 192.
            Arrange(double.PositiveInfinity);
        }

        void Arrange(double width)
        {
            bool stack = PartsPolicy.FactLabelAbove(width);
            if (placed && stack == above)
            {
                return;
            }
            placed = true;
            above = stack;
            // Stacked, the label is unbounded. Side by side, its cap is never below 40: an
            // infinite width gives 192, otherwise PartsPolicy's cap is used, so a cap of 25 still
            // yields 40.
            Label.MaxWidth = stack ? double.PositiveInfinity : Math.Max(40, double.IsInfinity(width) ? 192 : PartsPolicy.FactLabelMaxWidth(width));
            // The label always stays at row 0, column 0. Stacked, the value moves to row 1, column
            // 0 and both cells span both columns; side by side, each cell takes one column in row
            // 0.
            Grid.SetRow(Value, stack ? 1 : 0);
            Grid.SetColumn(Value, stack ? 0 : 1);
            Grid.SetColumnSpan(Value, stack ? 2 : 1);
            Grid.SetColumnSpan(Label, stack ? 2 : 1);
        }
    }
}

/*
 * Defines the fact and command records a card uses, and aligns the command columns of a set of
 * cards to one width. ItemList.Arrange measures the label of every command across all cards,
 * keeping plain commands and menu commands in separate sequences. PartsPolicy.CommandColumnWidth
 * turns those into a single width, which is pushed to each card as its minimum command width and
 * returned.
 */
namespace DallaRen.Installer;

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
using Windows.Foundation;

partial class InstallerParts
{
    internal sealed record ItemFact(string Text, InlineLink? Link = null)
    {
        /// <summary>
        /// Lets a plain string be passed wherever a fact is expected, giving a fact with no link.
        /// </summary>
        public static implicit operator ItemFact(string text) => new(text, null);
    }
    internal sealed record ItemCommand(Button Button, string Label, bool Menu);

    internal static class ItemList
    {
            /// <summary>
            /// Both label sequences are lazy and are measured when PartsPolicy enumerates them. The
            /// width applied to the cards is returned so a caller can reuse it.
            /// </summary>
            public static double Arrange(IReadOnlyCollection<ItemCardPart> cards)
            {
                double width = PartsPolicy.CommandColumnWidth(
                    cards.SelectMany(card => card.Commands).Where(command => !command.Menu).Select(command => InstallerParts.MeasureLabel(command.Label)),
                    cards.SelectMany(card => card.Commands).Where(command => command.Menu).Select(command => InstallerParts.MeasureLabel(command.Label)));
                foreach (ItemCardPart card in cards)
                {
                    card.SetCommandWidth(width);
                }
                return width;
            }
    }
}

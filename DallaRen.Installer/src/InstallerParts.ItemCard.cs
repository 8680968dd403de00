/*
 * Builds one item card: a styled border inside a one-column host grid. Inside the border are a
 * 40-pixel icon column, a text stack and a right-hand column of commands. The text stack holds the
 * name, one line per fact, an optional status line and any notes added later through AddNotes,
 * which returns the card for chaining. Every command button stretches to the column's width, so a
 * caller can line up sibling cards by giving each the same minimum through SetCommandWidth. The
 * card's automation name is the item name, and each command's help text comes from
 * PartsPolicy.CommandHelp of that name.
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
    /// <summary>
    /// Not an element itself. View is what a caller places, while Card is the styled border inside
    /// it.
    /// </summary>
    internal sealed class ItemCardPart
    {
        readonly ColumnDefinition hostColumn;
        readonly StackPanel commands;
        readonly Grid grid;
        readonly StackPanel textStack;

        public Grid View { get; }
        public Border Card { get; }
        public IReadOnlyList<ItemCommand> Commands { get; }
        public string ObjectName { get; }

        public ItemCardPart(
            string name,
            FrameworkElement icon,
            IEnumerable<ItemFact> facts,
            StatusLinePart status,
            IReadOnlyList<ItemCommand> commandList)
        {
            View = new Grid();
            Card = new Border();
            // A single star column lets the card fill whatever width the host gives View.
            hostColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            commands = new StackPanel
            {
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top
            };
            grid = new Grid { ColumnSpacing = 16 };
            textStack = new StackPanel { Spacing = 4 };
            ObjectName = name;
            Commands = commandList;
            Card.Style = Resource("LabCardStyle");
            View.ColumnDefinitions.Add(hostColumn);
            // The fixed 40 column matches the icon size set below. The third column is Auto, so it
            // grows to the commands' MinWidth.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.Width = 40;
            icon.Height = 40;
            grid.Children.Add(icon);

            textStack.Children.Add(InstallerTheme.Item(name));
            // Each fact becomes its own secondary-text line, and a fact with a Link gets a
            // trailing hyperlink through WriteLine.
            foreach (ItemFact fact in facts)
            {
                TextBlock block = InstallerTheme.Text("", true);
                InstallerParts.WriteLine(block, fact.Text, fact.Link);
                textStack.Children.Add(block);
            }

            // A null status is simply left out of the stack.
            if (status is not null)
            {
                textStack.Children.Add(status);
            }
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // Buttons join in list order. Stretching makes each one as wide as the column, so all
            // buttons in a card match the shared width.
            foreach (ItemCommand command in commandList)
            {
                command.Button.HorizontalAlignment = HorizontalAlignment.Stretch;
                AutomationProperties.SetHelpText(command.Button, PartsPolicy.CommandHelp(name));
                commands.Children.Add(command.Button);
            }
            commands.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(commands, 2);
            grid.Children.Add(commands);

            Card.Child = grid;
            View.Children.Add(Card);
            AutomationProperties.SetName(Card, name);
        }

        /// <summary>
        /// Notes are appended to the end of the text stack, so they appear after the status line.
        /// </summary>
        public ItemCardPart AddNotes(IEnumerable<string> notes)
        {
            foreach (string note in notes)
            {
                textStack.Children.Add(InstallerTheme.Text(note, true));
            }
            return this;
        }

        /// <summary>
        /// Only a minimum, so a column whose own buttons need more space still grows past it.
        /// </summary>
        public void SetCommandWidth(double width)
            => commands.MinWidth = width;
    }
}

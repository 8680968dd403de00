/*
 * Shows one replaceable state at a time: each Set clears the panel and rebuilds it from the kind,
 * the text and an optional action. Idle shows the text as plain secondary text. Every other kind
 * goes through the single reused status line, which draws the badge. An optional action button is
 * appended last, aligned left and exposed through Action.
 */
using System;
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
    /// <summary>Reusable state panel for values that replace each other.</summary>
    internal sealed class StatePanelPart : StackPanel
    {
        public StatusKind Kind { get; private set; } = StatusKind.Idle;
        public string Text { get; private set; } = "";
        /// <summary>
        /// One instance is reused across Set calls and added back after each Clear.
        /// </summary>
        public StatusLinePart Line { get; } = new();
        public Button? Action { get; private set; }

        private readonly TextBlock empty = InstallerTheme.Text("", true);

        public StatePanelPart() => Spacing = 8;

        public void Set(StatusKind kind, string text, Button? action = null)
        {
            Kind = kind;
            Text = text;
            // Clearing also drops the previous action button, and Action is then replaced by the
            // new one or by null.
            Children.Clear();
            if (kind == StatusKind.Idle)
            {
                empty.Text = text;
                Children.Add(empty);
            }
            else
            {
                Line.Set(kind, text);
                Children.Add(Line);
            }
            Action = action;
            if (action is not null)
            {
                action.HorizontalAlignment = HorizontalAlignment.Left;
                Children.Add(action);
            }
        }
    }
}

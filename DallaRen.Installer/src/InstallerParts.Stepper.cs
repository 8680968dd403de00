/*
 * Draws a horizontal step indicator: for each step a circle showing a number or glyph plus a name
 * label, with thin connectors between steps. Set replaces the steps, the spoken-name format and
 * the state-to-words function. Resize stores a new toolbar width. Both rebuild every child from
 * scratch through Render. Label visibility comes from PartsPolicy using the step's state and the
 * stored toolbar width, and KeepLabelAt can force one index to keep its label. Each step carries a
 * spoken name from PartsPolicy.StepName and a tooltip with its name, while circles and connectors
 * are raw to automation.
 */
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
    /// <summary>Numbered progress; which names are visible follows the available toolbar width.</summary>
    internal sealed class StepperPart : StackPanel
    {
        /// <summary>
        /// Set copies the given steps in, so later changes to the caller's list do not reach
        /// rendering.
        /// </summary>
        readonly List<(StepState State, string Name)> steps = new();
        /// <summary>
        /// Defaults only matter if Render ran before Set, and Set replaces both.
        /// </summary>
        string format = "{0}/{1} {2} ({3})";
        Func<StepState, string> words = state => state.ToString();
        /// <summary>
        /// Starts unbounded, so labels follow PartsPolicy's rule for an infinite width until the
        /// first Resize.
        /// </summary>
        double toolbarWidth = double.PositiveInfinity;

        public IReadOnlyList<(StepState State, string Name)> Steps => steps;
        /// <summary>
        /// Index whose label stays visible at any width. -1 matches no step, since indexes start at
        /// 0. Setting it does not re-render; the next Set or Resize applies it.
        /// </summary>
        public int KeepLabelAt { get; set; } = -1;
        /// <summary>
        /// Counts step panels that have a visible label. Connectors are Borders, so
        /// OfType&lt;StackPanel&gt; skips them.
        /// </summary>
        internal int VisibleLabels => Children.OfType<StackPanel>().Count(item => item.Children.OfType<TextBlock>().Any(label => label.Visibility == Visibility.Visible));

        public StepperPart()
        {
            Orientation = Orientation.Horizontal;
            Spacing = 8;
            VerticalAlignment = VerticalAlignment.Center;
            MinHeight = 20;
        }

        public void Set(IReadOnlyList<(StepState State, string Name)> next, string nameFormat, Func<StepState, string> stateWords)
        {
            steps.Clear();
            steps.AddRange(next);
            format = nameFormat;
            words = stateWords;
            Render();
        }
        public void Resize(double toolbar)
        {
            // Changes under half a pixel are ignored, so 640.2 after 640 returns early while 640.6
            // rebuilds. The first call always renders, because the stored width starts infinite.
            if (Math.Abs(toolbar - toolbarWidth) < 0.5)
            {
                return;
            }
            toolbarWidth = toolbar;
            Render();
        }

        void Render()
        {
            // Full rebuild: earlier labels, brushes and names are discarded with the old children.
            Children.Clear();
            for (int index = 0; index < steps.Count; index++)
            {
                (StepState state, string name) = steps[index];
                // A connector goes before every step but the first, so 3 steps give step, line,
                // step, line, step.
                if (index > 0)
                {
                    Children.Add(Connector());
                }
                StackPanel step = new()
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Center
                };
                step.Children.Add(Circle(state, index + 1));
                // Current and failed steps get strong text. Pending is then tinted secondary and
                // failed critical, while the other states keep the default foreground.
                TextBlock label = state is StepState.Current or StepState.Failed ? InstallerTheme.Strong(name, false) : InstallerTheme.Text(name, false);
                label.VerticalAlignment = VerticalAlignment.Center;
                // NoWrap keeps each name on one line; lack of room is handled by collapsing labels
                // instead.
                label.TextWrapping = TextWrapping.NoWrap;
                if (state == StepState.Pending)
                {
                    InstallerTheme.BindBrush(label, TextBlock.ForegroundProperty, "LabSecondaryTextBrush");
                }
                if (state == StepState.Failed)
                {
                    InstallerTheme.BindBrush(label, TextBlock.ForegroundProperty, "LabCriticalBrush");
                }
                // KeepLabelAt can keep a label visible even where PartsPolicy would hide it.
                label.Visibility = PartsPolicy.StepShowsLabel(state, toolbarWidth) || index == KeepLabelAt
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                step.Children.Add(label);
                // The index is passed zero-based, together with the step count and the state's
                // words.
                string accessibleName = PartsPolicy.StepName(format, index, steps.Count, name, words(state));
                AutomationProperties.SetName(step, accessibleName);
                // The tooltip still gives the name when the label is collapsed.
                ToolTipService.SetToolTip(step, name);
                Children.Add(step);
            }
        }

        /// <summary>
        /// A 24 by 1 line in the border brush, marked raw so screen readers skip it.
        /// </summary>
        static Border Connector()
        {
            Border connector = new()
            {
                Width = 24,
                Height = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            InstallerTheme.BindBrush(connector, Border.BackgroundProperty, "LabBorderBrush");
            AutomationProperties.SetAccessibilityView(connector, AccessibilityView.Raw);
            return connector;
        }

        static Border Circle(StepState state, int number)
        {
            Border circle = new()
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Only done and failed steps get a filled plate. Current differs from pending only by
            // its accent outline and accent number.
            string background = state switch
            {
                StepState.Done => "LabAccentBrush",
                StepState.Failed => "LabCriticalBrush",
                _ => "LabSurfaceBrush"
            };
            string border = state switch
            {
                StepState.Done => "LabAccentBrush",
                StepState.Failed => "LabCriticalBrush",
                StepState.Current => "LabAccentBrush",
                _ => "LabBorderBrush"
            };
            InstallerTheme.BindBrush(circle, Border.BackgroundProperty, background);
            InstallerTheme.BindBrush(circle, Border.BorderBrushProperty, border);
            // A non-empty glyph from PartsPolicy replaces the number; otherwise the circle shows
            // index + 1 as caption text.
            string? glyph = PartsPolicy.StepGlyph(state);
            if (!string.IsNullOrEmpty(glyph))
            {
                FontIcon icon = GlyphIcon(glyph, 12);
                InstallerTheme.BindBrush(icon, IconElement.ForegroundProperty, state == StepState.Failed ? "LabCriticalTextBrush" : "LabAccentTextBrush");
                circle.Child = icon;
            }
            else
            {
                TextBlock plainNumber = InstallerTheme.Caption(number.ToString());
                // Text scaling is off so the number stays inside the fixed 20-pixel circle.
                plainNumber.IsTextScaleFactorEnabled = false;
                plainNumber.HorizontalAlignment = HorizontalAlignment.Center;
                plainNumber.VerticalAlignment = VerticalAlignment.Center;
                InstallerTheme.BindBrush(plainNumber, TextBlock.ForegroundProperty, state == StepState.Current ? "LabAccentBrush" : "LabSecondaryTextBrush");
                circle.Child = plainNumber;
            }
            // The circle is raw because the step panel's spoken name already describes that step.
            AutomationProperties.SetAccessibilityView(circle, AccessibilityView.Raw);
            return circle;
        }
    }
}

using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;

using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using WindowNative = WinRT.Interop.WindowNative;

namespace DallaRen.Installer;

// ──────────────────────────────────────────────────────────────────────────────
// Parts audit
// ──────────────────────────────────────────────────────────────────────────────

internal sealed partial class InstallerWindow
{
    // Shows every installer part on one gallery page, checks each against
    // its rules and writes the result beside the audit path.
    private async Task AuditParts()
    {
        // The audit path is read before the try block so the catch block can still write its
        // report; without an isolated preview nothing is shown or written.
        var path = preview?.AuditPath
            ?? throw new InvalidOperationException("The parts audit requires an isolated preview");

        // These counters are shared by the local functions and by the catch block, so a report
        // written after an exception still holds whatever ran before it.
        var checks = 0;
        var failures = new List<string>();

        // Fail records a failure without counting a check, so a part that cannot be measured at
        // all adds to the failures but not to the check count.
        void Fail(string code, string message, object? detail)
        {
            failures.Add(detail is null ? $"{code}: {message}" : $"{code}: {message} ({detail})");
        }

        // Every call counts as one check, whether it passes or not.
        void Check(bool passed, string code, string message)
        {
            checks++;
            if (!passed)
            {
                Fail(code, message, null);
            }
        }

        try
        {
            var (page, parts) = PartsGalleryPage.Create(preview!, Text);
            content.Content = ProgressPreviewFrame(page);
            // Layout runs once, then again after a short wait, so that content which appears only
            // after the first pass has been measured before any size is read.
            root.UpdateLayout();
            await Task.Delay(250);
            root.UpdateLayout();

            // Every header reads as the page header (20) and carries a
            // 20 DIP badge.
            foreach (var header in parts.Headers)
            {
                Check(header.TitleBlock.FontSize == 20,
                    "PART_TITLE_SIZE", $"state title {header.TitleBlock.FontSize}");
                // The ActualWidth > 0 test rejects a badge that declares the width but was never
                // laid out.
                Check(Mounted<FrameworkElement>(header).Any(element => element.Width == 20 && element.ActualWidth > 0),
                    "PART_BADGE", $"the state header of {header.Kind} has no 20 DIP badge");
            }

            // Every status line but the plain one carries its glyph in a
            // 16 DIP badge. Each panel has a height of its own.
            foreach (var line in parts.Lines)
            {
                // A status line of kind None needs no badge.
                Check(line.Kind is StatusKind.None
                    || Mounted<FrameworkElement>(line).Any(element => element.Width == 16 && element.ActualWidth > 0),
                    "PART_BADGE", $"the status line of {line.Kind} has no 16 DIP badge");
            }

            foreach (var panel in parts.Panels)
            {
                Check(panel.ActualHeight > 0, "PART_MISSING", "a state panel has no height");
            }

            // Every command button is at least 144 wide, and all of them
            // share one width.
            var buttons = parts.Cards.SelectMany(card => card.Commands)
                .Select(command => command.Button).ToList();
            // The bound of 143 and the spread of 1 allow a DIP of rounding; for example, widths
            // 143.6 and 144.2 pass. The Count > 0 test comes first, so an empty list fails instead
            // of making Max and Min throw.
            Check(buttons.Count > 0 && buttons.All(button => button.ActualWidth >= 143)
                    && buttons.Max(button => button.ActualWidth) - buttons.Min(button => button.ActualWidth) <= 1,
                "PART_COMMAND_WIDTH", "the command column is not one width of at least 144: "
                    + string.Join(", ", buttons.Select(button => Math.Round(button.ActualWidth, 1))));

            // A menu command's label is centred in its button.
            foreach (var command in parts.Cards.SelectMany(card => card.Commands).Where(command => command.Menu))
            {
                var label = Mounted<TextBlock>(command.Button).FirstOrDefault(block => block.Text == command.Label);
                // A missing label or an unmeasured button is reported and skipped, so
                // TransformToVisual is never called on null.
                if (label is null || command.Button.ActualWidth <= 0)
                {
                    Fail("PART_CHEVRON", $"a menu command has no label to centre: {command.Label}", null);
                    continue;
                }
                // The label's bounds are taken in the button's own coordinates. For example, a
                // label spanning 40..100 has its centre at 70, which passes in a 140 wide button.
                var bounds = label.TransformToVisual(command.Button)
                    .TransformBounds(new Windows.Foundation.Rect(0, 0, label.ActualWidth, label.ActualHeight));
                Check(Math.Abs((bounds.Left + bounds.Right) / 2 - command.Button.ActualWidth / 2) <= 1,
                    "PART_CHEVRON", $"'{command.Label}' is centred at {(bounds.Left + bounds.Right) / 2:0.0} in a button of {command.Button.ActualWidth:0.0}");
            }

            // Every card is named by its object, every command of it names
            // the object as help text, and every menu command has a chevron.
            foreach (var card in parts.Cards)
            {
                Check(AutomationProperties.GetName(card.Card) == card.ObjectName,
                    "PART_NAME", "the card is not named by its object");
                Check(card.Commands.All(command => AutomationProperties.GetHelpText(command.Button) == card.ObjectName),
                    "PART_NAME", "a command does not name its object as help text");
                // The chevron must match both the glyph and a size of 12; either one alone does
                // not count.
                Check(card.Commands.All(command => !command.Menu
                        || Mounted<FontIcon>(command.Button).Any(icon => icon.Glyph == "\uE70D" && icon.FontSize == 12)),
                    "PART_CHEVRON", "a menu command has no 12 DIP chevron");
            }

            // Every tile's name begins with its label and its help text is
            // its description; a version change is read as words rather
            // than as the arrow. Each tile has a 24 DIP glyph and its
            // description does not end on an orphaned line.
            foreach (var (object_, toggle) in parts.Tiles)
            {
                // If a tile's DataContext is not a TileVisual, this cast throws, and the catch
                // block writes a failed report.
                var tile = (InstallerParts.TileVisual)toggle.DataContext;
                // The name is read through the automation peer, which gives what assistive
                // technology receives instead of only the attached Name property.
                var reads = FrameworkElementAutomationPeer.CreatePeerForElement(toggle)!.GetName();
                // A tile with no content compares against an empty prefix, so its name check rests
                // only on the help text.
                Check(reads.StartsWith(toggle.Content?.ToString() ?? "", StringComparison.Ordinal)
                        && AutomationProperties.GetHelpText(toggle) == tile.Description.Text,
                    "PART_NAME", $"the {object_} tile is named '{reads}'");
                // Only a tile whose state shows an arrow is required to be read with the localized
                // version-change words.
                if (tile.State.Text.Contains(" → ", StringComparison.Ordinal))
                {
                    Check(reads.Contains(Text("installerAccessibleVersionChange"), StringComparison.Ordinal)
                            && !reads.Contains('→'),
                        "PART_NAME", $"the {object_} tile's version change is not read as the localized words: '{reads}'");
                }
                Check(Mounted<FontIcon>(toggle).Any(icon => icon.FontSize == 24),
                    "PART_ICON", $"the {object_} tile has no 24 DIP glyph");
                var (cut, end) = TextLines.Of(tile.Description);
                Check(!PartsPolicy.LastLineIsOrphan(end, cut),
                    "TILE_ORPHAN_LINE", $"the {object_} tile's description ends on a line of {end} character(s) after {cut} lines");
            }

            var accent = ColourOf(LabBrush("LabAccentBrush"));
            var surface = ColourOf(LabBrush("LabSurfaceBrush"));
            var hover = ColourOf(LabBrush("LabHoverBrush"));

            // A missing hover, selected or locked tile goes through Fail, so it adds no check.
            if (parts.Tile("hover") is { } hovered)
            {
                Check(hovered.BorderThickness.Left == 1
                        && ColourOf(hovered.BorderBrush) == accent && ColourOf(hovered.Background) == hover,
                    "PART_TILE_STATES", "the hover tile is not a 1 DIP accent border on the hover fill");
            }
            else Fail("PART_TILE_STATES", "the hover tile has no border to measure", null);
            foreach (var state in new[] { "selected", "locked" })
            {
                if (parts.Tile(state) is { } marked)
                {
                    Check(marked.BorderThickness.Left == 2
                            && marked.Padding.Left == 15
                            && ColourOf(marked.BorderBrush) == accent && ColourOf(marked.Background) == surface,
                        "PART_TILE_STATES", $"the {state} tile is not a 2 DIP accent border (padding 15) on the plain surface");
                }
                else Fail("PART_TILE_STATES", $"the {state} tile has no border to measure", null);
            }
            // Locked is checked and not enabled; unavailable is neither.
            Check(parts.Tiles.Any(tile => tile.State == "locked" && tile.Tile.IsChecked == true && !tile.Tile.IsEnabled)
                && parts.Tiles.Any(tile => tile.State == "unavailable" && tile.Tile.IsChecked != true && !tile.Tile.IsEnabled),
                "PART_TILE_STATES", "the locked and unavailable tiles are not what their names say");
            // First throws if the gallery has no "unavailable" tile, and that ends the audit
            // through the catch block.
            var unavailable = parts.Tiles.First(tile => tile.State == "unavailable").Tile;
            Check(ColourOf(((InstallerParts.TileVisual)unavailable.DataContext).Description.Foreground) == ColourOf(LabBrush("LabDisabledTextBrush")),
                "DISABLED_LOOK", $"an unavailable tile's text is not the disabled colour: {ColourOf(((InstallerParts.TileVisual)unavailable.DataContext).Description.Foreground)} against {ColourOf(LabBrush("LabDisabledTextBrush"))} (enabled {unavailable.IsEnabled}, checked {unavailable.IsChecked}, secondary {ColourOf(LabBrush("LabSecondaryTextBrush"))})");

            // Every status row is named by its label joined with its value,
            // and stays a 32 DIP row.
            foreach (var row in parts.Rows)
            {
                // The bound of 31 allows a DIP of rounding below the 32 DIP design height.
                Check(row.ActualHeight >= 31
                        && (AutomationProperties.GetName(row) ?? "").Contains(" · ", StringComparison.Ordinal),
                    "PART_ROW", "a status row is not at least 32 high or not named label · value");
            }

            // The narrow form stacks the value under its label; the wide one
            // puts the value beside a label of at most 40%.
            Check(Grid.GetRow(parts.Facts[0].Value) == 0 && Grid.GetRow(parts.Facts[1].Value) == 1,
                "PART_FACT", "a fact row's label is above its value only when the row is narrower than 360");
            var wide = parts.Facts[0];
            // The label's MaxWidth may exceed 40% of the row by at most one DIP after flooring.
            // For example, a 503 wide row gives a floor of 201 and a limit of 202.
            Check(Grid.GetColumn(wide.Value) == 1 && Grid.GetColumnSpan(wide.Value) == 1
                    && wide.Label.MaxWidth <= Math.Floor(wide.ActualWidth * 0.4) + 1,
                "PART_FACT", "a wide fact row does not put its value beside a label of at most 40% of the row");
            var deviceLabel = wide.Label.TransformToVisual(wide).TransformBounds(new Windows.Foundation.Rect(0, 0, wide.Label.ActualWidth, wide.Label.ActualHeight));
            var deviceValue = wide.Value.TransformToVisual(wide).TransformBounds(new Windows.Foundation.Rect(0, 0, wide.Value.ActualWidth, wide.Value.ActualHeight));
            // Label and value are compared in the row's coordinates, and a half DIP of touching is
            // allowed.
            Check(deviceLabel.Right <= deviceValue.Left + 0.5, "PART_FACT",
                $"a wide fact row's label ({deviceLabel.Left:0}..{deviceLabel.Right:0}) overlaps its value ({deviceValue.Left:0}..{deviceValue.Right:0})");

            // Every step names its number, its title and its state, and the
            // narrow stepper shows no words but those of the current and of
            // the failed step.
            var stepName = Text("installerStepperName");
            var stepWords = PartsGalleryPage.StepWords(Text);
            for (var index = 0; index < parts.Stepper.Steps.Count; index++)
            {
                var (state, title) = parts.Stepper.Steps[index];
                var expected = PartsPolicy.StepName(stepName, index, parts.Stepper.Steps.Count, title, stepWords(state));
                Check(Mounted<StackPanel>(parts.Stepper).Any(item => AutomationProperties.GetName(item) == expected),
                    "PART_NAME", $"no step is named '{expected}'");
            }
            // Every Border in the stepper that is 20 wide counts, so the total must equal the
            // number of steps exactly.
            Check(Mounted<Border>(parts.Stepper).Count(circle => circle.Width == 20)
                    == parts.Stepper.Steps.Count, "PART_STEP", "a step has no 20 DIP circle");
            // Exactly the steps whose label is drawn are readable: the
            // current one and the failed one.
            Check(Mounted<TextBlock>(parts.NarrowStepper).Count(block => block.Foreground == LabBrush("LabPrimaryTextBrush")) == 2
                    && parts.NarrowStepper.Steps.Select((step, index) => (step, index)).All(step
                        => (step.step.State is StepState.Current or StepState.Failed)
                            == (step.step.Name != null
                                && ((TextBlock)Mounted<StackPanel>(parts.NarrowStepper).ElementAt(step.index).Children[1]).Foreground == LabBrush("LabPrimaryTextBrush"))),
                "PART_STEP", "below 960 DIP only the current and the failed step show their label");

            // Every text box, password box and selector is 32 DIP or taller.
            foreach (var field in Mounted<TextBox>(page).Cast<Control>()
                .Concat(Mounted<PasswordBox>(page)).Concat(Mounted<Microsoft.UI.Xaml.Controls.ComboBox>(page)))
            {
                // The bound of 31 again allows a DIP of rounding below 32.
                Check(field.ActualHeight >= 31, "PART_FIELD", $"{field.GetType().Name} is lower than 32 DIP");
            }

            // The anchor of the named menu is named by its label.
            Check(FrameworkElementAutomationPeer.CreatePeerForElement(parts.MenuAnchor)!.GetName() == parts.MenuAnchor.Content as string,
                "PART_NAME", "the menu anchor is not named by its label");

            // Buttons keep their emphasis fill and lose it at once when
            // they are disabled. The states are switched and given a moment
            // to settle, so the checks read the settled appearance rather
            // than racing the state's own transition.
            var surfaceColour = ColourOf(LabBrush("LabSurfaceBrush"));
            var disabledText = ColourOf(LabBrush("LabDisabledTextBrush"));
            var accentColour = ColourOf(LabBrush("LabAccentBrush"));
            var dangerColour = ColourOf(LabBrush("LabDangerBrush"));
            foreach (var (look, button) in parts.Buttons.Where(item => item.State.EndsWith("-disabled", StringComparison.Ordinal)))
            {
                // The template parts are looked up by name, and a missing part makes the check
                // fail instead of throwing; the message then prints the absent colours as empty.
                var lookFrame = InstallerLayout.FindPart(button, "ActionBorder") as Border;
                var lookContent = InstallerLayout.FindPart(button, "ActionContent") as ContentPresenter;
                Check(lookFrame is not null && lookContent is not null
                        && ColourOf(lookFrame.Background) == surfaceColour && ColourOf(lookFrame.BorderBrush) == disabledText
                        && ColourOf(lookContent.Foreground) == disabledText,
                    "DISABLED_LOOK", $"the {look} button is not drawn in the one disabled look: fill {ColourOf(lookFrame?.Background)}, border {ColourOf(lookFrame?.BorderBrush)}, text {ColourOf(lookContent?.Foreground)}");
                // The neutral button has no emphasis of its own, so only its template parts are
                // checked.
                if (look != "neutral-disabled")
                {
                    // Only primary and danger carry an emphasis of their own;
                    // disabled, they keep none of it.
                    Check(ColourOf(button.Background) == surfaceColour
                            && ColourOf(button.Foreground) == disabledText
                            && ColourOf(button.BorderBrush) == disabledText,
                        "DISABLED_LOOK", $"the {look} button kept its emphasis colours");
                }
            }
            // First throws if either disabled button is missing from the gallery.
            var primaryButton = parts.Buttons.First(item => item.State == "primary-disabled").Button;
            var dangerButton = parts.Buttons.First(item => item.State == "danger-disabled").Button;
            primaryButton.IsEnabled = true;
            dangerButton.IsEnabled = true;
            await Task.Delay(150);
            root.UpdateLayout();
            Check(ColourOf(primaryButton.Background) == accentColour && ColourOf(dangerButton.Background) == dangerColour,
                "DISABLED_LOOK", "an enabled button was not painted with its emphasis");
            // The buttons are disabled again, so the audits that follow see them in the state the
            // gallery built.
            primaryButton.IsEnabled = false;
            dangerButton.IsEnabled = false;
            await Task.Delay(150);
            root.UpdateLayout();
            Check(ColourOf(primaryButton.Background) == surfaceColour && ColourOf(dangerButton.Background) == surfaceColour,
                "DISABLED_LOOK", "a disabled button kept its emphasis fill");

            // The off-token audit reports through Fail only, so it adds nothing to the check
            // count; its own result goes into the report.
            var off = AuditOffToken(page, (code, message, detail) => Fail(code, message, detail));
            checks += AuditTextScale(page, (code, message, detail) => Fail(code, message, detail), SetTextScale) + 1;
            // The high-contrast audit receives Check and Fail as well, so its failures land in the
            // same list.
            checks += await AuditHighContrast(page, parts, Fail, Check);

            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new
            {
                passed = failures.Count == 0,
                checks,
                failures,
                offTokens = off,
                tiles = parts.Tiles.Count,
                applies = preview!.Coordinator.ApplyCount
            }));
        }
        catch (Exception ex)
        {
            // On an exception the partial report is written with passed set to false, and the
            // exception is rethrown so the caller still sees it.
            File.WriteAllText(path + ".flow.json",
                JsonSerializer.Serialize(new { passed = false, error = ex.ToString(), checks, failures, applies = preview!.Coordinator.ApplyCount }));
            throw;
        }
    }
    /// <summary>
    /// Brushes are resolved against the root, so they follow the theme that is active at that
    /// moment.
    /// </summary>
    private Brush LabBrush(string key) => InstallerTheme.Brush(root, key);

    /// <summary>
    /// Parts sized from a measured label must grow with the text the scale audit enlarges, so
    /// the measuring scale follows each pass.
    /// </summary>
    private void SetTextScale(double scale) => InstallerParts.MeasureScale = scale;
}

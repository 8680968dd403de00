/*
 * Audits the home page of an isolated installer preview. For the client tab and then the server
 * tab, it lays out the overview and checks that command columns, cards, header actions and footer
 * buttons line up with the shell's edges and that button labels fit. It then opens each enabled
 * menu to measure its item labels and to check where separators and destructive items sit. Every
 * finding goes to preview.RecordAuditIssue, and the counters and clipped labels are written to a
 * ".flow.json" file next to the preview's audit path on success and on failure alike.
 * NaturalWidth, SlotWidth, TextClipped and InIcon are the measuring helpers the audit shares.
 */
using System.Text.Json;
using static DallaRen.Installer.InstallerParts;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window {
    private async Task AuditMenuText() {
        var path = preview?.AuditPath;
        if (path is null) { throw new InvalidOperationException("Menu audit requires an isolated preview"); }
        // These counters feed the JSON report. Only menus, items, buttons and shellEdges decide
        // the final ok; alignedLists and toolButtons are only reported.
        var menus = 0;
        int items = 0;
        var buttons = 0;
        var alignedLists = 0;
        var toolButtons = 0;
        var shellEdges = 0;
        var clipped = new List<string>();
        var clippedButtons = new List<string>();
        // Collects every menu label that was measured, so the paused-first-install scenario can
        // prove its cancel item was reached.
        var measuredItems = new HashSet<string>(StringComparer.Ordinal);
        try {
            // false is the client tab and true the server tab, as the issue messages word it;
            // every check below runs once per tab.
            foreach (var backend in new[] { false, true }) {
                ShowHome();
                overview.ShowBackend(backend);
                // Forces a layout pass and waits 100 ms so positions read below reflect the tab
                // that was just shown.
                root.UpdateLayout();
                await Task.Delay(100);
                // Takes the root-relative x of each card's first command button, skipping
                // zero-width (unrendered) ones; x values 612.0 and 612.4 pass, while 612 and 614
                // differ by 2, exceed the 1 DIP tolerance and are recorded.
                var xs = overview.Cards
                    .Select(card => card.Commands[0].Button)
                    .Where(button => button.ActualWidth > 0)
                    .Select(button => button.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0)).X)
                    .ToList();
                // A single row has nothing to compare against, so only pages with two or more
                // measurable rows count as aligned lists.
                if (xs.Count > 1) {
                    alignedLists++;
                    if (xs.Max() - xs.Min() > 1) {
                        preview.RecordAuditIssue(("COMMAND_COLUMN_MISALIGNED", "Button", string.Join(", ", xs.Select(x => Math.Round(x, 1))), "adjacent rows' command columns do not start at one x"));
                    }
                }
                var cards = overview.Cards.Where(card => card.Card.ActualWidth > 0 && card.View.ActualWidth > 0).ToList();
                var frame = overview.Frame;
                var windowWidth = frame.View.ActualWidth;
                // Every right-edge check below compares an end x against this one value with a 1
                // DIP tolerance.
                var right = FramePolicy.ContentRight(windowWidth);
                var header = frame.HeaderActions;
                var footer = frame.FooterButtons
                    .Where(item => item.Visible && item.Button.ActualWidth > 0)
                    .Select(item => item.Button)
                    .ToList();
                if (header.ActualWidth > 0 && Math.Abs(header.AbsolutePosition().X + header.ActualWidth - right) > 1) {
                    preview.RecordAuditIssue(("SHELL_RIGHT_EDGE", "StackPanel", Math.Round(header.AbsolutePosition().X + header.ActualWidth, 1).ToString(), $"the header's actions end at {header.AbsolutePosition().X + header.ActualWidth:0.#}, the shell's right edge is {right:0.#} ({(backend ? "server" : "client")} tab, window {windowWidth:0.#})"));
                }
                // Only when the footer is not the bar that scrolls: a short footer is
                // one row that ends at its fixed right edge, a shrunken one's buttons
                // end at its scrolled offset.
                if (footer.Count > 0 && frame.FooterScroll.ScrollableWidth < 1 && Math.Abs(footer[^1].AbsolutePosition().X + footer[^1].ActualWidth - right) > 1) {
                    preview.RecordAuditIssue(("SHELL_RIGHT_EDGE", "Button", footer[^1].Content?.ToString() ?? "", $"the footer's buttons end at {footer[^1].AbsolutePosition().X + footer[^1].ActualWidth:0.#}, the shell's right edge is {right:0.#} ({(backend ? "server" : "client")} tab, window {windowWidth:0.#})"));
                }
                // shellEdges counts only passes that had at least one card with a real width, so a
                // page that rendered no cards cannot make the audit pass.
                if (cards.Count > 0) {
                    shellEdges++;
                    if (cards.Max(card => card.Card.ActualWidth) - cards.Min(card => card.Card.ActualWidth) > 1) {
                        preview.RecordAuditIssue(("CARD_WIDTH_DIFFERS", "ItemCard", string.Join(", ", cards.Select(card => Math.Round(card.Card.ActualWidth, 1))), "the cards of the page do not share one width"));
                    }
                    foreach (var card in cards) {
                        // cardX is measured against the card's own list view, while left and
                        // cardRight are absolute, so the card is checked both inside its list and
                        // against the shell.
                        var cardX = card.Card.TransformToVisual(card.View).TransformPoint(new Windows.Foundation.Point(0, 0)).X;
                        var left = card.Card.AbsolutePosition().X;
                        var cardRight = left + card.Card.ActualWidth;
                        if (Math.Abs(cardX) > 1) {
                            preview.RecordAuditIssue(("CARD_NOT_LEFT_ALIGNED", "ItemCard", Math.Round(cardX, 1).ToString(), "the card does not start at the left of its list"));
                        }
                        if (Math.Abs(left - 40) > 1) {
                            preview.RecordAuditIssue(("SHELL_LEFT_EDGE", "ItemCard", Math.Round(left, 1).ToString(), "the card does not start on the 40 DIP line"));
                        }
                        if (Math.Abs(cardRight - right) > 1) {
                            preview.RecordAuditIssue(("SHELL_RIGHT_EDGE", "ItemCard", card.ObjectName, $"the card ends at {cardRight:0.#}, the shell's right edge is {right:0.#} ({(backend ? "server" : "client")} tab, window {windowWidth:0.#}); the header's actions and the footer's buttons end there"));
                        }
                        // Last with a predicate throws when no command button has a width; that
                        // exception reaches the catch below and is reported as the audit's error.
                        var actions = card.Commands.Select(command => command.Button).Last(candidate => candidate.ActualWidth > 0);
                        // A card ending at 900 whose last command ends at 886 gives a gap of 14
                        // and passes; ending at 880 gives 20 and fails, and a negative gap means
                        // the commands spill past the card.
                        var gap = cardRight - (actions.AbsolutePosition().X + actions.ActualWidth);
                        if (gap is < 0 or > 18) {
                            preview.RecordAuditIssue(("CARD_NOT_AT_COMMANDS", "ItemCard", Math.Round(gap, 1).ToString(), "the command column is not the last element of its card, inside its padding"));
                        }
                    }
                }
                // The tool button is found by its automation id; a page without it skips these
                // checks and leaves toolButtons unchanged.
                var tool = Mounted<Button>(overview.View).FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "tool-menu");
                if (tool is not null) {
                    toolButtons++;
                    if (ToolTipService.GetToolTip(tool) as string != Text("installerNativeToolMenuTip")) {
                        preview.RecordAuditIssue(("TOOL_BUTTON_TIP", "Button", "tool-menu", "the tool button has no tooltip naming what its menu holds"));
                    }
                    if (tool.ContentTemplate is not null || Mounted<FontIcon>(tool).Any(icon => icon.Glyph == "\uE70D")) {
                        preview.RecordAuditIssue(("TOOL_BUTTON_DROPDOWN_STYLE", "Button", "tool-menu", "the header's More button still uses the dropdown label template or chevron"));
                    }
                    // The uninstall rule applies only when the menu holds a delete-symbol item;
                    // then the last item must be that item and the one before it a separator.
                    if (tool.Flyout is MenuFlyout toolMenu && toolMenu.Items.Any(item => item is MenuFlyoutItem { Icon: SymbolIcon { Symbol: Symbol.Delete } })) {
                        var tail = toolMenu.Items[^1] as MenuFlyoutItem;
                        if (tail?.Icon is not SymbolIcon { Symbol: Symbol.Delete } || toolMenu.Items[^2] is not MenuFlyoutSeparator) {
                            preview.RecordAuditIssue(("TOOL_MENU_UNINSTALL", "MenuFlyout", "tool-menu", "the uninstall item is not separated and marked as a deletion"));
                        }
                    }
                }
                // The rendered label of a button must fit in the width the page gave it.
                foreach (var button in Mounted<Button>(overview.View).ToList()) {
                    // A string label is matched to the first TextBlock showing that exact string,
                    // and element content yields each TextBlock not inside an icon or badge;
                    // anything else yields no parts, so the button is neither measured nor
                    // counted.
                    var parts = button.Content switch {
                        string text when text.Length > 0 => Mounted<TextBlock>(button).Where(t => t.Text == text).Take(1).ToList(),
                        FrameworkElement content => Mounted<TextBlock>(content).Where(part => !InIcon(part, content)).ToList(),
                        _ => new List<TextBlock>(),
                    };
                    // A button with several text parts still adds only one to buttons.
                    bool counted = false;
                    foreach (var part in parts.Where(t => t.ActualWidth > 0)) {
                        var natural = NaturalWidth(part);
                        if (!counted) { buttons++; counted = true; }
                        // The slot is the smaller of the button's actual width and its layout
                        // slot, minus padding and border: 120 wide in a 110 slot with 12+12
                        // padding and 1+1 border leaves 84, so a NoWrap label needing 86 exceeds
                        // 85 and is clipped.
                        var slot = Math.Min(button.ActualWidth, SlotWidth(button))
                            - button.Padding.Left - button.Padding.Right - button.BorderThickness.Left - button.BorderThickness.Right;
                        // && binds tighter than ||, so the slot test applies only to NoWrap text,
                        // while TextClipped is checked for every part.
                        if (part.TextWrapping == TextWrapping.NoWrap && natural > slot + 1 || TextClipped(part, natural, button)) {
                            clippedButtons.Add(part.Text);
                            preview.RecordAuditIssue(("BUTTON_TEXT_CLIPPED", "Button", part.Text, Math.Round(natural, 1), Math.Round(slot, 1)));
                        }
                    }
                }
                // Menu order is checked only on the server tab, once per backend row; the callback
                // records the reason whenever MenuOrder reports a failure.
                if (backend) {
                    foreach (var row in overview.BackendRows) {
                        MenuOrder(row.Menu, (ok, reason) => {
                            if (!ok) { preview.RecordAuditIssue(("MENU_ORDER", "MenuFlyout", row.Key, reason)); }
                        });
                    }
                }
                foreach (var button in Mounted<Button>(overview.View).Where(b => b.Flyout is MenuFlyout && b.IsEnabled).ToList()) {
                    var menu = (MenuFlyout)button.Flyout!;
                    // In a background preview the flyout is kept inside the window's root bounds.
                    if (preview.Background) {
                        menu.ShouldConstrainToRootBounds = true;
                    }
                    // Continuations run asynchronously so the audit does not resume inline inside
                    // the Opened handler; a 5 second timeout throws into the catch, and removing
                    // the handler in finally keeps a later ShowAt from completing this source.
                    var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    void OnOpened(object? _, object __) => opened.TrySetResult();
                    menu.Opened += OnOpened;
                    try {
                        menu.ShowAt(button);
                        await opened.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    } finally {
                        menu.Opened -= OnOpened;
                    }
                    root.UpdateLayout();
                    await Task.Delay(100);
                    menus++;
                    foreach (var item in menu.Items.OfType<MenuFlyoutItem>().Where(i => i.Visibility == Visibility.Visible)) {
                        item.UpdateLayout();
                        // Prefers the template part named TextBlock, falls back to a block showing
                        // the item's text, and otherwise throws so an unmeasured item can never
                        // count as fitting.
                        var textPart = Mounted<TextBlock>(item).FirstOrDefault(t => t.Name == nameof(TextBlock))
                            ?? Mounted<TextBlock>(item).FirstOrDefault(t => t.Text == item.Text)
                            ?? throw new InvalidOperationException("Menu item text is not mounted: " + item.Text);
                        var natural = NaturalWidth(textPart);
                        items++;
                        measuredItems.Add(textPart.Text);
                        if (TextClipped(textPart, natural, item)) {
                            clipped.Add(textPart.Text);
                            preview.RecordAuditIssue(("MENU_TEXT_CLIPPED", "MenuFlyoutItem", textPart.Text, Math.Round(natural, 1), Math.Round(textPart.ActualWidth, 1)));
                        }
                    }
                    // Items [A, separator, separator, B] are flagged at index 2 as doubled; a
                    // separator at index 0 or at the last index is flagged as well.
                    for (var index = 0; index < menu.Items.Count; index++) {
                        if (menu.Items[index] is MenuFlyoutSeparator) {
                            if (index == 0 || index == menu.Items.Count - 1 || menu.Items[index - 1] is MenuFlyoutSeparator) {
                                preview.RecordAuditIssue(("MENU_SEPARATOR_MISPLACED", "MenuFlyout", AutomationProperties.GetAutomationId(button), "a separator is first, last or doubled at " + index));
                            }
                        }
                        // A destructive item must follow a separator or another destructive item:
                        // [Open, Delete] is flagged at 1, while [Open, separator, Delete, Delete]
                        // passes; index 0 is never checked.
                        if (MenuDestructive(menu.Items[index]) && index > 0 && menu.Items[index - 1] is not MenuFlyoutSeparator && !MenuDestructive(menu.Items[index - 1])) {
                            preview.RecordAuditIssue(("MENU_DESTRUCTIVE_NOT_SEPARATED", "MenuFlyout", AutomationProperties.GetAutomationId(button), "a destructive item does not follow a separator at " + index));
                        }
                    }
                    var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    void OnClosed(object? _, object __) => closed.TrySetResult();
                    menu.Closed += OnClosed;
                    try {
                        // The wait happens only if the menu is still open, so a menu that already
                        // closed does not stall for the timeout.
                        if (menu.IsOpen) { menu.Hide(); await closed.Task.WaitAsync(TimeSpan.FromSeconds(5)); }
                    } finally {
                        menu.Closed -= OnClosed;
                    }
                }
            }
            if (preview.Scenario == "paused-first-install") {
                if (!measuredItems.Contains(Text("installerTaskCancelPreparation"))) {
                    throw new InvalidOperationException("The paused first install's cancel item was not measured");
                }
            }
            // All four counters must be above zero; one page that measured nothing leaves ok
            // false.
            var ok = menus > 0 && items > 0 && buttons > 0 && shellEdges > 0;
            // The report is written before the ok check throws, so a run that measured nothing
            // still leaves its counts on disk.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok, menus, items, buttons, alignedLists, shellEdges, toolButtons, clipped, clippedButtons, preview.Coordinator.ApplyCount }));
            if (!ok) { throw new InvalidOperationException("No home menu item or button label was measured"); }
            ShowHome();
        } catch (Exception e) {
            // The failure report carries the exception text and the counts reached so far, and the
            // exception is rethrown to the caller.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = false, error = e.ToString(), menus, items, buttons, clipped, clippedButtons, preview.Coordinator.ApplyCount }));
            throw;
        }
    }

    // The natural width a text part needs, measured against an unbounded size.
    private static double NaturalWidth(TextBlock part) {
        // An infinite size yields the width the text wants without wrapping or clipping;
        // DesiredSize includes the margins, so they are subtracted.
        part.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        var natural = part.DesiredSize.Width - part.Margin.Left - part.Margin.Right;
        // Invalidating and updating layout lets the element be measured again under its real
        // constraints after the unbounded pass.
        part.InvalidateMeasure();
        part.UpdateLayout();
        // Measured text must be real: a label with text must never pass as fitting
        // when it could not be measured.
        if (part.Text.Length > 0 && natural <= 0) {
            throw new InvalidOperationException("Text could not be measured: " + part.Text);
        }
        return natural;
    }

    // Whether a text part is part of a glyph (an IconElement's content, or an
    // InfoBadge).
    private static bool InIcon(DependencyObject part, DependencyObject content) {
        // Walks up from the text toward content and stops there, so an icon outside the button's
        // content does not count.
        for (var node = part; node is not null && node != content; node = VisualTreeHelper.GetParent(node)) {
            if (node is IconElement or InfoBadge) { return true; }
        }
        return false;
    }

    // The width the parent's arrangement actually gave this element; an element
    // without a slot counts as unbounded.
    private static double SlotWidth(FrameworkElement element) {
        var slot = LayoutInformation.GetLayoutSlot(element);
        // A slot 100 wide with margins 4 and 4 gives 92; a zero-width slot returns infinity, so
        // that element is never judged too wide.
        return slot.Width > 0 ? slot.Width - element.Margin.Left - element.Margin.Right : double.PositiveInfinity;
    }

    /// <summary>
    /// Reports clipping when NoWrap text needs more than its arranged width plus 1 DIP, or when the
    /// part or any ancestor up to the boundary is arranged wider than its slot; a part 90 wide
    /// inside a parent whose slot is only 80 returns true at that parent.
    /// </summary>
    private static bool TextClipped(TextBlock part, double natural, FrameworkElement boundary) {
        if (part.TextWrapping == TextWrapping.NoWrap && natural > part.ActualWidth + 1) { return true; }
        // Walk the measured tree: no ancestor up to the boundary may be wider than
        // its own arrangement slot.
        FrameworkElement element = part;
        while (true) {
            if (element.ActualWidth > SlotWidth(element) + 1) { return true; }
            if (element == boundary || VisualTreeHelper.GetParent(element) is not FrameworkElement parent) { return false; }
            element = parent;
        }
    }

    /// <summary>InstallerMenu marks a destructive item with the delete symbol.</summary>
    private static bool MenuDestructive(MenuFlyoutItemBase item) =>
        item is MenuFlyoutItem { Icon: SymbolIcon { Symbol: Symbol.Delete } };
}

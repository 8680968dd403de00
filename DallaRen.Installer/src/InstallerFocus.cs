using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer;

// The page's focus story. Pointer presses clear the keyboard flag and key presses set it, so
// restored focus shows a keyboard ring only after keyboard use. A restore whose button has
// vanished falls back to a per-page default, once.
internal sealed class InstallerFocus
{
    private readonly FrameworkElement scope;
    private string? wanted;

    public InstallerFocus(FrameworkElement scope) => this.scope = scope;

    /// <summary>
    /// Static, so one flag is shared by every page and window in the process.
    /// </summary>
    public static bool KeyboardUsed { get; private set; }

    internal static FocusState Kind => KeyboardUsed ? FocusState.Keyboard : FocusState.Pointer;

    // Records the latest kind of input.
    internal static void Note(bool keyboard) => KeyboardUsed = keyboard;

    // Listens for handled events too, so a press a control consumes still updates the flag.
    public static void Watch(UIElement root)
    {
        // The true argument receives events already marked handled.
        root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) => Note(true)), true);
        root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => Note(false)), true);
    }

    // Keeps the focused button's automation id, or else the one kept before.
    public string? Remember()
    {
        // Focus outside the scope, on a non-button, or on a button without an id leaves the
        // earlier plan in place.
        if (CurrentId() is string focused)
        {
            wanted = focused;
        }

        return wanted;
    }

    public string? CurrentId()
    {
        if (scope.XamlRoot is { } root
            && FocusManager.GetFocusedElement(root) is Button focused
            && Inside(focused)
            && AutomationProperties.GetAutomationId(focused) is { Length: > 0 } id)
        {
            return id;
        }

        return null;
    }

    // Restores at low priority, after layout. A missing target falls back to `fallback` and clears
    // the plan; a target that exists but is disabled, hidden or refuses focus keeps the plan.
    public void Restore(string? id, Func<string, Button?> find, Func<Control?>? fallback = null)
    {
        if (id is null)
        {
            return;
        }

        // With no dispatcher, or a refused enqueue, nothing is restored and the plan is unchanged.
        scope.DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // The lookup runs at dispatch time, so it searches the tree as redrawn.
            if (find(id) is not { } button)
            {
                wanted = null;
                // The plan is cleared whether or not the fallback takes focus, so the fallback is
                // tried only once.
                fallback?.Invoke()?.Focus(Kind);
            }
            else if (button.IsEnabled && button.Visibility == Visibility.Visible && button.Focus(Kind))
            {
                wanted = null;
            }
            else
            {
                // Kept so a later Remember returns this id while nothing in scope is focused.
                wanted = id;
            }
        });
    }

    // After keyboard use, a fresh page focuses its first focusable control, at low priority so
    // the layout has settled.
    public static void FocusFirst(FrameworkElement page)
    {
        if (!KeyboardUsed)
        {
            return;
        }

        page.DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // By the time the queue runs, the page may have left the tree.
            if (page.XamlRoot is null)
            {
                return;
            }

            if (FocusManager.FindFirstFocusableElement(page) is Control control)
            {
                control.Focus(FocusState.Keyboard);
            }
        });
    }

    private bool Inside(DependencyObject element)
    {
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, scope))
            {
                return true;
            }
        }

        return false;
    }
}

using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer;

// One gate per window: every ContentDialog the page raises awaits the same admission, so opening a
// second while one is queued simply waits its turn. A dialog whose window content is not loaded
// yields None once admitted.
internal static class DialogGate
{
    /// <summary>
    /// Keyed weakly on the root, so a closed window's semaphore goes with its root rather than
    /// being held by the table.
    /// </summary>
    private static readonly ConditionalWeakTable<XamlRoot, SemaphoreSlim> gates = new();

    // Fires only for a dialog that will really show, right before ShowAsync.
    public static event Action<ContentDialog>? Presenting;

    // True while a dialog holds the root's gate or a dialog is open on that root.
    public static bool IsBusy(XamlRoot? root) => root is not null
        && ((gates.TryGetValue(root, out SemaphoreSlim? gate) && gate.CurrentCount == 0)
            || VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Any(popup => popup.Child is ContentDialog));

    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        XamlRoot? root = dialog.XamlRoot;
        if (root is null) throw new InvalidOperationException("A dialog needs its window's XamlRoot.");
        // One admission per root; dialogs on other windows do not wait on this one.
        SemaphoreSlim gate = gates.GetValue(root, _ => new SemaphoreSlim(1, 1));

        // No timeout or cancellation: a queued dialog waits until the current one closes.
        await gate.WaitAsync();
        // The gate is released on every exit, including the unloaded-content return and a throwing
        // ShowAsync.
        try
        {
            // A root whose content is not loaded cannot show a dialog.
            if (root.Content is not FrameworkElement { IsLoaded: true }) return ContentDialogResult.None;
            Presenting?.Invoke(dialog);
            return await dialog.ShowAsync();
        }
        finally { gate.Release(); }
    }
}

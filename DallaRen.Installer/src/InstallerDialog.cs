using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace DallaRen.Installer;

// A lab-owned piece of dialog body.
internal readonly record struct DialogPart(UIElement Element);

/// <summary>
/// Dialog bodies are assembled from DialogParts. Show routes every dialog through DialogGate.
/// </summary>
internal static class InstallerDialog
{
    public static DialogPart Paragraph(string text) => new(InstallerTheme.Text(text, secondary: false));

    public static DialogPart Secondary(string text) => new(InstallerTheme.Text(text, secondary: true));

    public static DialogPart Fact(string label, string value) => new(InstallerParts.FactRow(label, value));

    public static DialogPart Field(string header, FrameworkElement input, string? description = null) =>
        new(InstallerParts.Field(header, input, description));

    // A ContentDialog that obeys the product's anatomy rules. The scrollable host makes an
    // oversized body reachable instead of letting it squeeze the actions, and the body width
    // and height are capped by the policy for the current root size.
    public static ContentDialog Create(
        XamlRoot root,
        string title,
        DialogKind kind,
        IEnumerable<DialogPart> content,
        string? primary,
        string close,
        string? secondary = null)
    {
        // The kind alone decides the button styles, whether a primary button may appear, the Enter
        // default, and the initial focus.
        DialogPlan plan = PartsPolicy.Dialog(kind);
        // Both caps are computed once from the root size at creation, so resizing an open dialog
        // does not change them.
        var stack = new StackPanel
        {
            Spacing = 12,
            MaxWidth = PartsPolicy.DialogContentWidth(root.Size.Width),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        foreach (DialogPart part in content)
        {
            stack.Children.Add(part.Element);
        }
        ScrollViewer scroll = new()
        {
            Content = stack,
            MaxHeight = PartsPolicy.DialogContentMaxHeight(root.Size.Height),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            // internal: reachable with the mouse/wheel, but no dead Tab stop between buttons
            IsTabStop = false,
        };
        // DefaultButton None leaves no button as the built-in Enter default. Enter is handled
        // below, and only for text-entry sources.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = scroll,
            CloseButtonText = close,
            CloseButtonStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources[plan.CloseStyle],
            SecondaryButtonStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources[plan.SecondaryStyle],
            // assigned before the actions exist, so the theme defaults never draw their flash
            PrimaryButtonStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources[plan.PrimaryStyle],
            DefaultButton = ContentDialogButton.None,
        };
        // The dialog's transient root does not resolve the product brushes, so they are
        // stamped on from the owner unless the system runs in high contrast.
        if (root.Content is FrameworkElement owner && !InstallerTheme.SystemHighContrast)
        {
            // In high contrast these stay unset, so the system brushes apply.
            dialog.Background = InstallerTheme.Brush(owner, "LabSurfaceBrush");
            dialog.BorderBrush = InstallerTheme.Brush(owner, "LabBorderBrush");
        }
        // ContentDialog shows a button only when its text is set. A kind without a primary
        // therefore hides it even when primary text is passed.
        if (plan.HasPrimary && primary is not null)
        {
            dialog.PrimaryButtonText = primary;
        }
        if (secondary is not null)
        {
            dialog.SecondaryButtonText = secondary;
        }
        // The dialog's transient root would otherwise resolve without the application's theme copy.
        if (root.Content is FrameworkElement owner2)
        {
            dialog.RequestedTheme = owner2.ActualTheme;
        }
        if (plan.Default == DialogDefault.Primary)
        {
            // Enter in a text field activates the action its copy names; on a button it stays there.
            void Submit(object _, KeyRoutedEventArgs key)
            {
                if (key.Key == VirtualKey.Enter && key.OriginalSource
                    is TextBox or PasswordBox or NumberBox or ComboBox)
                {
                    // a disabled PrimaryButton stays inert
                    if (InstallerLayout.FindPart(dialog, "PrimaryButton") is Button button
                        && button.IsEnabled)
                    {
                        // Handled only when the button is actually invoked, so Enter keeps routing
                        // when the primary is disabled.
                        key.Handled = true;
                        // Invoking through the peer runs the button as a click would, so the
                        // dialog's normal primary-button path and result apply.
                        new ButtonAutomationPeer(button).Invoke();
                    }
                }
            }
            // The tunneling preview sees Enter before the focused text control can consume it.
            dialog.PreviewKeyDown += Submit;
        }
        if (plan.FocusCloseOnOpen)
        {
            // Cleared per dialog, so the value reflects only this dialog's attempts.
            CloseFocusGranted = null;
            dialog.Opened += (_, _) =>
            {
                // Claiming the slot cancels any retries still pending for an earlier dialog.
                focusing = dialog;
                // One immediate try plus up to 60 retries at 50 ms each stops after roughly 3
                // seconds.
                FocusClose(dialog, attempts: 60);
            };
        }
        return dialog;
    }

    // Whether the last FocusClose attempt was granted; null until one has run.
    public static bool? CloseFocusGranted { get; private set; }

    // The Opened handler can fire before the close button accepts focus, so the request is
    // repeated on short ticks until focus actually lands, up to sixty times. Once another
    // dialog has opened and taken this slot, the pending attempts for the earlier one stop.
    private static ContentDialog? focusing;

    private static void FocusClose(ContentDialog dialog, int attempts)
    {
        if (focusing != dialog)
        {
            return;
        }
        Control? button = InstallerLayout.FindPart(dialog, "CloseButton") as Control;
        bool granted = button is not null
            && button.Focus(FocusState.Programmatic);
        // Written on every try, so an early false can later turn true.
        CloseFocusGranted = granted;
        if (granted || attempts <= 0)
        {
            return;
        }
        // Each retry schedules its own one-shot timer, and the chain ends when focus lands or
        // attempts reach zero.
        var timer = dialog.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(50);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => FocusClose(dialog, attempts - 1);
        timer.Start();
    }

    public static Task<ContentDialogResult> Show(
        XamlRoot root,
        string title,
        DialogKind kind,
        IEnumerable<DialogPart> content,
        string? primary,
        string close,
        string? secondary = null) =>
        DialogGate.ShowAsync(Create(root, title, kind, content, primary, close, secondary));

    // The visible text of a dialog, for consistency assertions on the shape.
    public static IReadOnlyList<string> Texts(ContentDialog dialog)
    {
        // Only direct TextBlocks and fact rows in the body panel are read, in body order. Fields
        // and other parts are skipped, and a body of any other shape yields an empty list.
        var texts = new List<string>();
        if (dialog.Content is ScrollViewer { Content: Panel stack })
        {
            foreach (UIElement child in stack.Children)
            {
                switch (child)
                {
                    case TextBlock block:
                        texts.Add(block.Text);
                        break;
                    case InstallerParts.FactRowPart row:
                        texts.Add(row.Label.Text);
                        texts.Add(row.Value.Text);
                        break;
                    default:
                        break;
                }
            }
        }
        return texts;
    }
}

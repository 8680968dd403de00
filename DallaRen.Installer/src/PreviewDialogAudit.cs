using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

/// <summary>
/// Opens one dialog of every kind on the window and checks it against the kind's plan: the
/// primary button only where the kind allows one, no built-in Enter default, the body within
/// its width cap, and focus on Close where the plan asks for it. The outcome is always written
/// beside the audit path, and a failure is rethrown.
/// </summary>
static class PreviewDialogAudit
{
    public static async Task Run(Grid root, PreviewContext preview, Func<string, string> text)
    {
        var path = preview.AuditPath ?? throw new InvalidOperationException("The dialog audit requires an isolated preview");
        var checks = new List<string>();
        try
        {
            foreach (var kind in Enum.GetValues<DialogKind>())
            {
                var plan = PartsPolicy.Dialog(kind);
                var body = text("installerNativeToolAbout");
                var dialog = InstallerDialog.Create(root.XamlRoot, body, kind, [InstallerDialog.Paragraph(body)],
                    text("installerAuthorizationContinue"), text("installerClose"));
                var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                dialog.Opened += (_, _) => opened.TrySetResult();
                var shown = DialogGate.ShowAsync(dialog);
                await opened.Task.WaitAsync(TimeSpan.FromSeconds(10));
                try
                {
                    Assert(dialog.PrimaryButtonText.Length > 0 == plan.HasPrimary && dialog.DefaultButton == ContentDialogButton.None,
                        $"{kind}: the primary button and the Enter default follow the plan", checks);
                    Assert(InstallerDialog.Texts(dialog).SequenceEqual([body]),
                        $"{kind}: the body shows its text", checks);
                    var content = (FrameworkElement)((ScrollViewer)dialog.Content).Content;
                    Assert(content.ActualWidth <= PartsPolicy.DialogContentWidth(root.XamlRoot.Size.Width) + 0.5,
                        $"{kind}: the body keeps within its width cap", checks);
                    if (plan.FocusCloseOnOpen)
                    {
                        // Focus is retried for about four seconds after opening.
                        for (var wait = 0; InstallerDialog.CloseFocusGranted != true && wait < 80; wait++) await Task.Delay(50);
                        Assert(InstallerDialog.CloseFocusGranted == true, $"{kind}: Close takes the focus on opening", checks);
                    }
                }
                finally
                {
                    dialog.Hide();
                    await shown;
                }
            }
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = true, checks, applies = preview.Coordinator.ApplyCount }));
        }
        catch (Exception error)
        {
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = false, error = error.ToString(), checks, applies = preview.Coordinator.ApplyCount }));
            throw;
        }
    }

    static void Assert(bool passed, string description, List<string> checks)
    {
        // Throwing keeps the list to the checks that passed, in order.
        if (!passed) throw new InvalidOperationException(description);
        checks.Add(description);
    }
}

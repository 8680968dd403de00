/*
 * Starts a new instance of the running executable that shows another preview scenario and page,
 * passing the current context's language, theme and window size as command-line arguments.
 */
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace DallaRen.Installer;

internal static class PreviewWindowNavigation
{
    public static void Open(PreviewContext current, string scenario, string page)
    {
        // Unknown names throw before any process is started.
        if (!PreviewContext.Scenarios.Contains(scenario) ||
            !PreviewContext.Pages.Contains(page)) throw new ArgumentException("Unknown preview scene");
        var start = new ProcessStartInfo(Environment.ProcessPath ??
            throw new InvalidOperationException("Preview executable missing")) { UseShellExecute = false };
        foreach (var value in new[] { "--preview=" + scenario, "--preview-page=" + page,
            "--preview-language=" + current.Language, "--preview-theme=" + current.Theme,
            "--preview-width=" + current.Width, "--preview-height=" + current.Height })
            start.ArgumentList.Add(value);
        // Disposing the Process object only releases the handle; the new instance keeps running on
        // its own.
        using var _ = Process.Start(start) ??
            throw new InvalidOperationException("Preview did not start");
    }
}

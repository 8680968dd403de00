/*
 * Drives a diagnostics export button with a three-item menu: save a ZIP to the default location,
 * save to a picked file, or open the log folder. A click runs ExportAsync on the UI thread, which
 * reads the page context, selected target and secret list first, then builds the request and runs
 * the exporter on a worker thread. The result then comes back to ShowResult for a dialog. A
 * process-wide semaphore and the running token source together allow one export at a time. A
 * non-null preview context swaps in preview exporter and machine objects, skipping the picker,
 * secrets and the coordinator.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DallaRen.Installer;

/// <summary>The single, mockup-specified export control: idle gear, busy spinner, and the explicit
/// menu. Each command delegates to the coordinator or writes the ZIP entirely on a worker thread.
/// Nothing here performs installer-engine work itself.</summary>
internal sealed class DiagnosticsExportUi
{
    private readonly Window window;
    private readonly FrameworkElement root;
    /// <summary>
    /// Maps a resource key to localized text. It is called again on every label refresh, so
    /// language changes show up.
    /// </summary>
    private readonly Func<string, string> text;
    private readonly Func<DiagnosticUiContext> context;
    /// <summary>
    /// Wrapped in the constructor so each call bumps secretReads before calling the supplied
    /// delegate.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> secrets;
    private readonly PreviewContext? preview;
    private readonly string? coordinatorExecutable;
    private readonly MenuFlyoutItem toDownloads = new();
    private readonly MenuFlyoutItem toChosen = new();
    private readonly MenuFlyoutItem openFolder = new();
    private readonly FontIcon icon;
    /// <summary>
    /// Non-null only while an export runs. It doubles as the Busy flag and as the handle that
    /// Cancel uses.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// Changed only through Interlocked.Increment and read through Volatile.Read, because the
    /// wrapper may run off the UI thread.
    /// </summary>
    private int secretReads;

    public Button Button { get; }

    public IDiagnosticsExporter Exporter { get; }

    public DiagnosticsMachine Machine { get; }

    /// <summary>How many times the process's capability set has been read — one per click that asks
    /// for it, never one per keystroke.</summary>
    public int SecretReads => Volatile.Read(ref secretReads);

    public bool Busy => running != null;

    /// <summary>Targeted-selection supplier.</summary>
    private readonly Func<DiagnosticTargetRequest?>? selectedTarget;

    /// <summary>
    /// Settable so the dialog display path can be replaced. Every dialog in this class goes through
    /// it.
    /// </summary>
    public Func<ContentDialog, Task<ContentDialogResult>> ShowDialog { get; set; } = DialogGate.ShowAsync;

    public DiagnosticsExportUi(
        Window window,
        FrameworkElement root,
        Func<string, string> text,
        Func<DiagnosticUiContext> context,
        Func<IReadOnlyList<string>> secrets,
        PreviewContext? preview,
        bool titleBar,
        string automationId,
        string? coordinatorExecutable = null,
        Func<DiagnosticTargetRequest?>? selectedTarget = null)
    {
        this.window = window;
        this.root = root;
        this.text = text;
        this.context = context;
        this.preview = preview;
        this.coordinatorExecutable = coordinatorExecutable;
        this.selectedTarget = selectedTarget;
        // Counts calls, not values. ExportAsync calls it at most once per non-preview export, and
        // never in preview.
        this.secrets = () =>
        {
            Interlocked.Increment(ref secretReads);
            return secrets();
        };
        // Preview mode pairs a preview exporter with a preview machine, so the rest of the code
        // can use the Exporter and Machine properties without checking which mode is active.
        Exporter = preview == null ? new DiagnosticBundle() : new PreviewDiagnosticsExporter();
        Machine = preview != null ? new PreviewDiagnosticsMachine() : new DiagnosticsMachine();
        icon = new FontIcon { Glyph = "\uE9D9", FontSize = 16, IsTextScaleFactorEnabled = false };
        // The title-bar variant is 40x32 with no padding, border or minimum size so it lines up
        // with the tab strip. The other variant is a 32x32 subtle button.
        Button = titleBar
            ? new Button { Style = (Style)Application.Current.Resources["InstallerTabStyle"], Content = icon, Width = 40, Height = 32, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), BorderThickness = new Thickness(0) }
            : new Button { Style = (Style)Application.Current.Resources["SubtleButtonStyle"], Content = icon, Width = 32, Height = 32, Padding = new Thickness(0) };
        AutomationProperties.SetAutomationId(Button, automationId);
        MenuFlyout flyout = InstallerMenu.Flyout(144, root);
        foreach (MenuFlyoutItem item in new[] { toDownloads, toChosen, openFolder })
        {
            flyout.Items.Add(item);
        }

        // The handlers are async void lambdas, so exceptions thrown by ExportAsync or
        // OpenLogFolderAsync are not observed by any caller.
        toDownloads.Click += async (_, _) => await ExportAsync(false);
        toChosen.Click += async (_, _) => await ExportAsync(true);
        openFolder.Click += async (_, _) => await OpenLogFolderAsync();
        Button.Flyout = flyout;
        RefreshLabels();
    }

    /// <summary>
    /// Sets the button tooltip and automation name from Busy, and resets each menu item's
    /// automation name to its new text.
    /// </summary>
    public void RefreshLabels()
    {
        string tooltip = text(Busy ? "installerDiagnosticsExporting" : "installerDiagnosticsExport");
        AutomationProperties.SetName(Button, tooltip);
        ToolTipService.SetToolTip(Button, tooltip);
        toDownloads.Text = text("installerDiagnosticsExportDownloads");
        toChosen.Text = text("installerDiagnosticsExportTo");
        openFolder.Text = text("installerDiagnosticsOpenFolder");
        foreach (MenuFlyoutItem item in new[] { toDownloads, toChosen, openFolder })
        {
            AutomationProperties.SetName(item, item.Text);
        }
    }

    /// <summary>
    /// Builds a new array on each read, always in the same order as the menu.
    /// </summary>
    public IReadOnlyList<MenuFlyoutItem> Items => new[] { toDownloads, toChosen, openFolder };

    // At most one collection at a time across the whole process: a click while another collection is
    // running is ignored, never queued (45-worker.md). The gate is process-wide on purpose — the two
    // screens each own an exporter, so a button disable alone would not serialize them.
    private static readonly SemaphoreSlim exportGate = new(1, 1);

    /// <summary>Cancels the running export, if any.</summary>
    public void Cancel()
    {
        // The token source can be disposed by the finishing export between the null check and
        // Cancel. That race is why ObjectDisposedException is swallowed.
        try
        {
            running?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The export already finished and disposed its token source.
        }
    }

    public Task ExportToDownloadsAsync() => ExportAsync(false);

    public Task ExportToChosenAsync() => ExportAsync(true);

    private async Task ExportAsync(bool chooseFile)
    {
        // Wait(0) returns at once. A second click on this instance, or a click on another instance
        // while any export runs, is dropped rather than queued.
        if (running != null || !exportGate.Wait(0))
        {
            return;
        }

        // Disposed only in the outer finally, after running has been cleared, so Cancel either
        // sees null or lands in its ObjectDisposedException catch.
        CancellationTokenSource cancellation = new();
        try
        {
            running = cancellation;
            // Logged as started before any picker or worker step, including runs the user later
            // cancels in the picker.
            DiagnosticJournal.Write(new UiActionEvent(
                chooseFile ? "diagnostics-export-to" : "diagnostics-export",
                context().Page,
                UiActionResult.Started));
            try
            {
                // The context, selected target and secrets are read here on the calling thread.
                // The worker lambda only uses these captured values.
                DiagnosticUiContext captured = context();
                DiagnosticTargetRequest? capturedTarget = preview == null ? selectedTarget?.Invoke() : null;
                // Preview exports never read secrets, so SecretReads stays unchanged in preview
                // mode.
                IReadOnlyList<string> values = preview != null ? Array.Empty<string>() : secrets();
                string? fileName = null;
                string? directory = null;
                bool pickerUnavailable = false;
                // The picker is shown before SetBusy, so the spinner appears only once a
                // destination is settled.
                if (chooseFile && preview == null)
                {
                    try
                    {
                        FileSavePicker picker = new()
                        {
                            SuggestedFileName = $"DallaRen-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}",
                        };
                        picker.FileTypeChoices.Add("ZIP", new List<string> { ".zip" });
                        // A desktop window must give its handle to the picker before
                        // PickSaveFileAsync.
                        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                        StorageFile file = await picker.PickSaveFileAsync();
                        if (file == null)
                        {
                            // The return still runs the inner finally, which clears running,
                            // resets the button and releases the gate.
                            return; // cancel: no file, no busy state left behind (45-worker.md)
                        }

                        directory = Path.GetDirectoryName(file.Path);
                        fileName = Path.GetFileName(file.Path);
                    }
                    catch (Exception exception) when (exception is COMException or InvalidOperationException or UnauthorizedAccessException)
                    {
                        // With directory and fileName still null, the worker resolves the
                        // Downloads directory instead, and the dialog later adds the
                        // picker-unavailable note.
                        pickerUnavailable = true; // fall back to the default location
                    }
                }

                SetBusy(true);
                DiagnosticExportResult result = await Task.Run(async () =>
                {
                    // A picked directory wins. Otherwise the machine's Downloads directory is
                    // used, or an empty path in preview.
                    string resolved = directory ?? (preview == null ? Machine.DownloadsDirectory() : "");
                    // Created on the worker. await using disposes the client when the lambda
                    // finishes, whether the export succeeds or throws.
                    await using CoordinatorClient? client = preview == null ? Machine.Coordinator(coordinatorExecutable) : null;
                    DiagnosticCoordinatorRead? coordinator = client is null
                        ? null
                        : new DiagnosticCoordinatorRead(
                            (method, parameters, token) => client.CallAsync(method, parameters, token));
                    // A non-preview request carries the machine's roots, probe, native reader and
                    // coordinator. A preview request passes empty roots and only the captured
                    // values.
                    DiagnosticExportRequest request = preview == null
                        ? new(
                            resolved,
                            captured,
                            values,
                            Machine.Roots(),
                            Machine.Probe(),
                            Machine.NativeReader(),
                            coordinator,
                            coordinatorExecutable,
                            FileName: fileName,
                            SelectedTarget: capturedTarget)
                        : new(resolved, captured, values, new DiagnosticRoots("", "", ""), FileName: fileName);
                    DiagnosticExportResult produced = await Exporter.ExportAsync(request, cancellation.Token);
                    // Only a picked file has a fileName, so a failed default-location export
                    // leaves nothing to remove here.
                    if (!produced.Succeeded && fileName != null)
                    {
                        Machine.RemovePlaceholder(Path.Combine(resolved, fileName));
                    }

                    return produced;
                });
                SetBusy(false);

                // Nothing is shown when Cancel was called or the root has been unloaded.
                if (cancellation.IsCancellationRequested || !root.IsLoaded)
                {
                    return;
                }

                await ShowResult(result, pickerUnavailable);
            }
            finally
            {
                // Runs on every path out of the inner try, including exceptions from the worker or
                // the dialog, so the gate is never left held.
                running = null;
                SetBusy(false);
                exportGate.Release();
            }
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Swaps the gear icon for a new 16px ProgressRing while busy and restores the same FontIcon
    /// instance afterward. It also updates the tooltip and automation name to match.
    /// </summary>
    private void SetBusy(bool busy)
    {
        Button.IsEnabled = !busy;
        ProgressRing? spinner = busy ? new ProgressRing { IsActive = true, Width = 16, Height = 16, MinWidth = 0, MinHeight = 0 } : null;
        if (spinner != null)
        {
            InstallerTheme.BindBrush(spinner, Control.ForegroundProperty, "LabAccentBrush");
        }

        Button.Content = busy ? spinner : icon;
        string tooltip = text(busy ? "installerDiagnosticsExporting" : "installerDiagnosticsExport");
        AutomationProperties.SetName(Button, tooltip);
        ToolTipService.SetToolTip(Button, tooltip);
    }

    /// <summary>
    /// Chooses the dialog for a finished export. When another dialog is already open
    /// (DialogGate.IsBusy), it opens the folder or log folder directly instead.
    /// </summary>
    private async Task ShowResult(DiagnosticExportResult result, bool pickerUnavailable)
    {
        if (result.Preview)
        {
            if (!DialogGate.IsBusy(root.XamlRoot))
            {
                await ShowDialog(PreviewDialog());
            }

            return;
        }

        // A success without a Path falls through to the failure branches below.
        if (result.Succeeded && result.Path is { } path)
        {
            if (DialogGate.IsBusy(root.XamlRoot))
            {
                Machine.ShowInFolder(path); // no dialog to trap focus -- reveal it directly (45-worker.md)
                return;
            }

            List<DialogPart> body =
            [
                InstallerDialog.Paragraph(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    text("installerDiagnosticsExportedBody"),
                    path,
                    Size(result.Bytes))),
            ];
            // The partial and picker notes are appended after the size line, in that order, before
            // the selectable path block.
            if (result.Partial)
            {
                body.Add(InstallerDialog.Paragraph(text("installerDiagnosticsPartial")));
            }

            if (pickerUnavailable)
            {
                body.Add(InstallerDialog.Paragraph(text("installerDiagnosticsPickerUnavailable")));
            }

            TextBlock pathText = InstallerTheme.Code(path);
            pathText.TextWrapping = TextWrapping.Wrap;
            pathText.IsTextSelectionEnabled = true;
            AutomationProperties.SetName(pathText, text("installerDiagnosticsExportedTitle") + " " + path);
            body.Add(new DialogPart(pathText));
            // The Primary button means show in folder, Secondary means copy the path, and the
            // Close button does nothing further.
            ContentDialogResult choice = await ShowDialog(InstallerDialog.Create(
                root.XamlRoot,
                text("installerDiagnosticsExportedTitle"),
                DialogKind.Confirm,
                body,
                text("installerDiagnosticsShowInFolder"),
                text("installerClose"),
                text("installerDiagnosticsCopyPath")));
            if (choice == ContentDialogResult.Primary)
            {
                Machine.ShowInFolder(path);
            }
            else if (choice == ContentDialogResult.Secondary)
            {
                Machine.Copy(path);
            }

            return;
        }

        // A CANCELLED code gets no dialog at all.
        if (result.Code == "CANCELLED")
        {
            return; // closing the view already announced itself
        }

        if (DialogGate.IsBusy(root.XamlRoot))
        {
            await OpenLogFolderAsync();
            return;
        }

        List<DialogPart> failure = new();
        // A code that has its own body key shows only that text. Any other code gets the generic
        // body plus a selectable line built from the code.
        if (DiagnosticExportPresentation.BodyKey(result.Code) is { } bodyKey)
        {
            failure.Add(InstallerDialog.Paragraph(text(bodyKey)));
        }
        else
        {
            failure.Add(InstallerDialog.Paragraph(text("installerDiagnosticsFailedBody")));
            TextBlock detail = InstallerTheme.Code(ErrorCodeLine.Line(result.Code, text));
            detail.TextWrapping = TextWrapping.Wrap;
            detail.IsTextSelectionEnabled = true;
            failure.Add(new DialogPart(detail));
        }

        ContentDialog dialog = InstallerDialog.Create(
            root.XamlRoot,
            text("installerDiagnosticsFailedTitle"),
            DialogKind.Confirm,
            failure,
            text("installerDiagnosticsOpenFolder"),
            text("installerClose"));
        if (await ShowDialog(dialog) == ContentDialogResult.Primary)
        {
            await OpenLogFolderAsync();
        }
    }

    private ContentDialog PreviewDialog() => InstallerDialog.Create(
        root.XamlRoot,
        text("installerDiagnosticsPreviewTitle"),
        DialogKind.Info,
        new[] { InstallerDialog.Paragraph(text("installerDiagnosticsPreviewBody")) },
        primary: null,
        close: text("installerClose"));

    /// <summary>
    /// Below 1 MiB the value is truncated to whole KB, with a floor of 1. For example, 500 bytes
    /// gives 500/1024 = 0, shown as 1 KB. At 1 MiB and above it uses one decimal in MB, so 1572864
    /// bytes shows as 1.5 MB.
    /// </summary>
    private static string Size(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024)} KB"
        : (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB";

    public async Task OpenLogFolderAsync()
    {
        DiagnosticJournal.Write(new UiActionEvent("diagnostics-open-folder", context().Page, UiActionResult.Started));
        // Preview mode shows the preview dialog instead of opening a real folder.
        if (preview != null)
        {
            await ShowDialog(PreviewDialog());
            return;
        }

        // Runs the machine's folder opening on a worker thread.
        await Task.Run(Machine.OpenLogFolder);
    }
}

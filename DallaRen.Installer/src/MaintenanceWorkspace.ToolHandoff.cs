/*
 * Verifies a prepared tool updater by size, SHA-256 and native signature, starts it with a fresh
 * token, and waits for it to report over a progress listener before closing the workspace. A saved
 * resume record is discarded on each failure path once the updater has been started or has failed
 * to start. The two pickers bind WinRT dialogs to the workspace window and return a path or null.
 * The details dialog lists the product version, per-module version changes and the first
 * recommended stack's component pins.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    private enum ActivationStage
    {
        None = 0,
        Submitting = 1,
        Resuming = 2,
    }

    private enum ProductHistoryState
    {
        NotRead = 0,
        Reading = 1,
        Read = 2,
        Unsupported = 3,
        Failed = 4,
        Cancelling = 5,
    }

    /// <summary>Starts a verified tool updater and closes the workspace once it reports that it has taken over.
    /// The executable stays open for reading until the process runs, so the checked file is the one started.</summary>
    private async Task handOffToolUpdate(PreparedToolUpdate update, string id, SetupLaunchOptions handoff, ToolUpdateResume? @record, Action<string, int?> show)
    {
        using var source = new FileStream(update.Executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Any mismatch throws before a resume record is saved or a process is started.
        if (source.Length != update.Size || Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant() != update.Sha256 || !NativeSignature.Verify(source, update.Executable))
            throw new CoordinatorException("TOOL_UPDATE_SOURCE_INVALID", null, false);

        // Substring throws if the id is shorter than eight characters; an id "a1b2c3d4e5" gives
        // "tool-a1b2c3d4".
        var launchId = "tool-" + id.Substring(0, 8);
        var log = NativeLaunchArguments.ToolUpdateLogPath(id, null);
        // The 32-hex-digit token links the updater to the listener and is journalled only as a
        // hash.
        var token = Guid.NewGuid().ToString("N");
        var arguments = NativeLaunchArguments.ToolUpdate(token, handoff, log);
        var start = new ProcessStartInfo(update.Executable) { UseShellExecute = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);

        // Continuations run asynchronously so the listener's callback thread does not run the
        // awaiting code inline; TrySetResult ignores repeated reports.
        var reported = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var listener = SetupProgressListener.TryCreate(token, _ => reported.TrySetResult());

        if (@record is not null)
            ToolUpdateResumeStore.Save(ToolUpdateDirectory, @record);
        DiagnosticJournal.Write(new NativeLaunchEvent(launchId, NativeLaunchKind.ToolUpdate, update.Executable, update.Sha256, true,
            DiagnosticArgument.Of(arguments), log, DiagnosticHash.Of(token)), launchId);
        show("installerToolUpdateHandoff", null);
        var elapsed = Stopwatch.StartNew();

        Process started;
        try
        {
            // A null process counts as a start failure, just like the caught exceptions.
            started = Process.Start(start) ?? throw new IOException("NATIVE_START_FAILED");
        }
        catch (Exception error) when (error is IOException or Win32Exception or InvalidOperationException)
        {
            // Only these three exception kinds discard the record; any other exception leaves it
            // saved and propagates.
            ToolUpdateResumeStore.Discard(ToolUpdateDirectory, id);
            throw new CoordinatorException("TOOL_UPDATE_START_FAILED", $"0x{error.HResult:X8}\n{log}", false);
        }

        using var process = started;
        source.Dispose();
        var takeOver = Task.Delay(ToolUpdateHandoffPolicy.TakeOverWait);
        // Resumes on whichever comes first: the takeover report, the updater exiting, or the wait
        // expiring.
        await Task.WhenAny(reported.Task, process.WaitForExitAsync(), takeOver);

        // When the wait expired, the exact wait length is passed instead of the stopwatch, so
        // timing jitter cannot push the value under the limit; any result other than TookOver
        // fails.
        if (ToolUpdateHandoffPolicy.Decide(reported.Task.IsCompleted, process.HasExited,
                takeOver.IsCompleted ? ToolUpdateHandoffPolicy.TakeOverWait : elapsed.Elapsed) != ToolUpdateHandoffState.TookOver)
        {
            ToolUpdateResumeStore.Discard(ToolUpdateDirectory, id);
            // The exit code is added to the message only when the updater has already exited.
            var exit = process.HasExited ? "exit " + process.ExitCode + "\n" : "";
            if (process.HasExited)
                DiagnosticJournal.Write(NativeExitEvent.Of(launchId, NativeLaunchKind.ToolUpdate, process.ExitCode, elapsed.ElapsedMilliseconds, log), launchId);
            throw new CoordinatorException("TOOL_UPDATE_START_FAILED", exit + log, false);
        }

        show("installerToolUpdateHandedOver", null);
        toolUpdateHandedOver = true;
        // Flushing is bounded to one second so closing is not held up by the journal.
        await DiagnosticJournal.FlushAsync(TimeSpan.FromSeconds(1));
        // Closing is queued on the window's dispatcher; nothing happens if no handler is attached.
        window.DispatcherQueue.TryEnqueue(() => CloseForHandoff?.Invoke());
    }

    private async Task<string?> pickFile()
    {
        // FileOpenPicker needs at least one type filter, so "*" admits every file.
        var picker = new FileOpenPicker { FileTypeFilter = { "*" } };
        // A desktop app must attach the picker to its window handle before showing it; a cancelled
        // pick yields null.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        return (await picker.PickSingleFileAsync())?.Path;
    }

    private async Task<string?> pickFolder()
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    /// <summary>Lists the chosen product version, each module's version and the components of the recommended stack.</summary>
    private async Task ShowProductDetails()
    {
        var parts = new List<DialogPart>
        {
            InstallerDialog.Paragraph("DallaRen " + (chosenProductVersion.Length > 0 ? chosenProductVersion : recommendedProductVersion))
        };
        foreach (var module in ProductPlanPresentation.Catalog(AvailableRelease, inspection.GetValueOrDefault()))
            parts.Add(InstallerDialog.Fact(ModuleName(module.Id),
                module.InstalledVersion.Length > 0 && module.Version != module.InstalledVersion ? module.InstalledVersion + " → " + module.Version : module.Version));

        // Only the first recommended stack is shown; with none, the default element is not an
        // object and the section is skipped.
        var stack = recommendedStacks.FirstOrDefault();
        if (stack.ValueKind == JsonValueKind.Object && stack.TryGetProperty("components", out var components))
        {
            foreach (var pin in components.EnumerateObject())
            {
                // Names found neither in the identity catalog nor in the two fallbacks get no
                // label and are left out.
                var label = ComponentIdentities.All.FirstOrDefault(identity => identity.CatalogId == pin.Name)?.LabelKey ?? pin.Name switch
                {
                    "license-agent" => "installerEditorLicenseService",
                    "dallaren-deployment" => "installerProductDeploymentEngine",
                    _ => null,
                };
                if (label is not null)
                    parts.Add(InstallerDialog.Fact(text(label), Value(pin.Value, "version")));
            }
        }

        await InstallerDialog.Show(workspaceRoot.XamlRoot, text("installerProductDetails"), DialogKind.Info, parts, null, text("installerClose"), null);
    }
}

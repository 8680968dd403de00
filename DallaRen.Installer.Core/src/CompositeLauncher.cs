using System.Diagnostics;

namespace DallaRen.Installer;

/// <summary>
/// Runs the reviewed Windows bundle of a composite change quietly with ApplySelection=1, so the
/// Windows half of the change lands before the server half is submitted.
/// </summary>
public static class CompositeLauncher
{
    /// <summary>
    /// Native states go to <paramref name="publish"/> as they happen; the completed state goes to
    /// <paramref name="settled"/> only when the reviewed inputs still hold after the bundle exits.
    /// </summary>
    public static async Task RunAsync(string sessionDigest, string bundle, string installFolder,
        string backendOperationId, string? setupSession, string progressId, Action<int> hostStarted,
        Action<string> publish, Func<bool> current, Func<string, Task> settled)
    {
        if (!current()) throw new CoordinatorException("PLAN_INPUT_CHANGED");
        NativeInstallSession.LinkSetup(setupSession, sessionDigest);
        var logPath = NativeLaunchArguments.CompositeLogPath(sessionDigest, Guid.NewGuid().ToString("N")[..8]);
        // A fresh pipe per launch; the listener exists before the bundle starts, so early
        // progress reaches the journal.
        var pipe = Guid.NewGuid().ToString("N");
        using var journal = new NativeProgressJournal();
        await using var listener = SetupProgressListener.TryCreate(pipe, message => journal.Progress(progressId, message));
        var start = new ProcessStartInfo(bundle) { UseShellExecute = true };
        foreach (var argument in NativeLaunchArguments.Composite(pipe, logPath, installFolder))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new CoordinatorException("NATIVE_START_FAILED");
        publish("executing");
        hostStarted(process.Id);
        await process.WaitForExitAsync();
        journal.Stop();
        // 3010 and 1641 are the Windows installer restart codes.
        if (process.ExitCode is 3010 or 1641)
        {
            publish("restart-required");
            throw new CoordinatorException("NATIVE_RESTART_REQUIRED", logPath);
        }
        if (process.ExitCode != 0)
        {
            publish("failed");
            throw new CoordinatorException(NativeFailureClassifier.Classify(logPath, process.ExitCode)?.Code
                ?? NativeInstallFailure.Code(false), $"exit {process.ExitCode}\n{logPath}");
        }
        if (!current()) throw new CoordinatorException("PLAN_INPUT_CHANGED");
        await settled("completed");
    }
}

namespace DallaRen.Installer;

/// <summary>Maintenance publication and mutually exclusive completion authorities.</summary>
public static class NativeMaintenanceExecution
{
    /// <summary>Run the helper, then publish its outcome or hand a success to completion.</summary>
    public static async System.Threading.Tasks.Task Run(
        InstallOperation operation, string deliveryType, InstallOptions options,
        Func<System.Threading.Tasks.Task<int>> execute,
        Func<NativeInstallationSnapshot> inspect, Action<InstallSnapshot> publish,
        CancellationToken cancellation,
        Func<NativeInstallationSnapshot, Action<string>, System.Threading.Tasks.Task<NativeModeConfigurationResult>>? configure = null,
        Func<int, NativeFailureClassifier.Classification?>? classify = null,
        Func<System.Threading.Tasks.Task<string?>>? explain = null,
        NativeInstallationSnapshot? before = null)
    {
        // Cancellation is checked only here. Once the helper has started, this method does not
        // observe it.
        cancellation.ThrowIfCancellationRequested();
        var removing = NativeRemovalSource.IsRemoval(operation, options);
        // No periodic phase milestone exists; progress stays unset.
        publish(new InstallSnapshot(InstallPhase.Running, removing ? "installerNativeUninstalling" : "installerInstalling",
            null, operation));

        var result = await execute();
        // 1641 and 3010 are Windows Installer's "restart initiated/required" successes. They
        // publish RestartRequired and skip completion.
        if (result is 1641 or 3010)
        {
            publish(new InstallSnapshot(InstallPhase.RestartRequired, "installerRestartRequired",
                null, operation, null, result));
        }
        else switch (result)
        {
            // Native boundary contract: success -> resumable process boundary;
            // Wix 1602 -> cancelled; any other non-zero exit -> classified failure.
            case 0:
                // Completion publishes the final state itself, so nothing more is published here.
                await NativeWorkflowCompletion.Complete(operation, deliveryType, options, inspect, configure, publish, true, false, null, explain, before);
                return;
            default:
            {
                // Only a classifiable non-zero failure other than 1602 is named from the log.
                var classification = result == 1602 ? null : classify?.Invoke(result);
                // A classification that names a cancellation is not a failure. It falls through to
                // the cancelled path.
                if (classification is not null && classification.Code != "NATIVE_INSTALL_CANCELLED")
                {
                    // The detail keeps the raw exit token ahead of the classified line, so the
                    // exit is never lost.
                    publish(new InstallSnapshot(InstallPhase.Failed, KeyOf(classification.Code), null,
                        operation, $"NATIVE_EXECUTION_EXIT_{result}\n{classification.Line}", result, false, false, false,
                        null, null, null, default, 0L, classification.Code));
                    return;
                }
                // Reaching here with a classification means it was a cancellation. A missing
                // classifier or a null result ends as a plain failure.
                var cancelled = result == 1602 || classification is not null;
                // 1602 or a classified cancellation ends as cancelled; anything else failed.
                publish(new InstallSnapshot(cancelled ? InstallPhase.Cancelled : InstallPhase.Failed,
                    cancelled ? "installerCancelled" : "installerFailed", null,
                    operation, $"NATIVE_EXECUTION_EXIT_{result}", result));
                return;
            }
        }
    }

    /// <summary>The localized title key for a failure code; an unlisted code falls back
    /// to the generic failure.</summary>
    public static string KeyOf(string code) =>
        DeviceServicePreflight.IsCode(code) ? DeviceServicePreflight.TitleKey(code)
        : CoordinatorFailurePresentation.Keys(code)?.Title ?? "installerFailed";
}

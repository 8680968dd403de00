/*
 * Confirms the result of a native install operation by reading the installation back and publishes
 * each phase through the publish callback. After publishing Verifying, the readback must match the
 * requested delivery, the device instance must be unchanged when a before snapshot is given, the
 * selected runtime mode may be applied and checked again, and for full-native delivery the service
 * is given time to settle. Each failing step publishes Failed with exit code 1603 and returns;
 * exceptions from configure and explain are caught and turned into failure codes.
 */
using System;
using System.Threading.Tasks;

namespace DallaRen.Installer
{
    public static class NativeWorkflowCompletion
    {
        public static async Task Complete(
            InstallOperation operation,
            string deliveryType,
            InstallOptions options,
            Func<NativeInstallationSnapshot> inspect,
            Func<NativeInstallationSnapshot, Action<string>, Task<NativeModeConfigurationResult>> configure,
            Action<InstallSnapshot> publish,
            bool configureSelectedMode = true,
            bool maintenanceRetained = false,
            Func<TimeSpan, Task>? delay = null,
            Func<Task<string?>>? explain = null,
            NativeInstallationSnapshot? before = null)
        {
            // Local factory for snapshots; the optional code is used both as the detail text and
            // as the error code.
            InstallSnapshot Publish(InstallPhase phase, string key, string? code = null) => new InstallSnapshot(
                phase, key, null, operation, code, 0, false, false, false, null, null, null,
                default, 0, code);
            publish(Publish(InstallPhase.Verifying, "installerNativeCheckingResult"));
            NativeInstallationSnapshot actual = await Task.Run(inspect).ConfigureAwait(true);
            if (!NativeCompletionPolicy.Matches(
                    deliveryType, operation, options, actual, maintenanceRetained))
            {
                publish(Publish(InstallPhase.Failed, "installerNativeResultUnconfirmed", "NATIVE_READBACK_MISMATCH") with
                {
                    ExitCode = 1603
                });
                return;
            }
            if (before != null && NativeCompletionPolicy.DeviceInstanceChanged(before, actual))
            {
                publish(Publish(
                    InstallPhase.Failed,
                    "installerWorkflowDeviceInstanceTitle",
                    "NATIVE_DEVICE_INSTANCE_CHANGED") with
                {
                    ExitCode = 1603,
                    Detail = NativeCompletionPolicy.DeviceInstanceDetail(before, actual)
                });
                return;
            }
            // Mode configuration applies only to full-native delivery with both client and device
            // service selected, outside uninstall and module removal, and only when the installed
            // mode differs from the requested one.
            if (configureSelectedMode && deliveryType == "full-native"
                && options.Client && options.DeviceService
                && operation is not (InstallOperation.Uninstall or InstallOperation.RemoveModules)
                && actual.DeviceService.RuntimeMode != options.DeviceRuntimeMode)
            {
                publish(Publish(InstallPhase.ConfiguringMode, "installerModeWaitingSession"));
                NativeModeConfigurationResult configured;
                try
                {
                    // A missing configure delegate is treated as a failed configuration with
                    // NATIVE_MODE_CONFIGURATION_REQUIRED.
                    configured = configure == null
                        ? new NativeModeConfigurationResult(false, "NATIVE_MODE_CONFIGURATION_REQUIRED")
                        : await configure(actual, key => publish(Publish(InstallPhase.ConfiguringMode, key))).ConfigureAwait(true);
                }
                catch
                {
                    configured = new NativeModeConfigurationResult(
                        false, "NATIVE_MODE_CONFIGURATION_FAILED");
                }
                // After configuration the readback is taken again and matched with
                // maintenanceRetained forced to false.
                actual = await Task.Run(inspect).ConfigureAwait(true);
                if (!configured.Completed
                    || !NativeCompletionPolicy.Matches(
                        deliveryType, operation, options, actual,
                        maintenanceRetained: false)
                    || actual.DeviceService.RuntimeMode != options.DeviceRuntimeMode)
                {
                    // Reuses NativeModeWorkflow's mapping, so a service left "switching" reports
                    // recovery required.
                    publish(Publish(
                        InstallPhase.Failed,
                        NativeModeWorkflow.FailureKey(configured.Code, actual),
                        NativeModeWorkflow.FailureCode(configured.Code, actual)) with
                    {
                        ExitCode = 1603,
                        Detail = configured.Detail ?? configured.Code
                    });
                    return;
                }
            }
            if (deliveryType == "full-native"
                && !NativeCompletionPolicy.ServiceSettled(
                    options, operation, actual, configureSelectedMode))
            {
                // Not settled on the first look: keep polling through SettleService, then judge
                // once more.
                actual = await NativeCompletionPolicy.SettleService(
                    inspect, actual, delay).ConfigureAwait(true);
                bool settled = NativeCompletionPolicy.ServiceSettled(
                    options, operation, actual, configureSelectedMode);
                // A readback mismatch fails here; an unsettled service that is not running is left
                // to the start diagnosis below instead.
                if (!NativeCompletionPolicy.Matches(
                        deliveryType, operation, options, actual, maintenanceRetained)
                    || !settled && !NativeCompletionPolicy.ServiceNotRunning(actual.DeviceService))
                {
                    publish(Publish(
                        InstallPhase.Failed,
                        "installerNativeResultUnconfirmed",
                        "NATIVE_READBACK_MISMATCH") with
                    {
                        ExitCode = 1603
                    });
                    return;
                }
                if (!settled)
                {
                    string? diagnostic = null;
                    if (explain != null)
                    {
                        // A failing explain is ignored and the failure is reported without a
                        // diagnostic.
                        try { diagnostic = await explain().ConfigureAwait(true); }
                        catch (Exception) { diagnostic = null; }
                    }
                    bool blocked = diagnostic?.StartsWith(
                        "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL",
                        StringComparison.Ordinal) == true;
                    string code = blocked
                        ? "DEVICE_SERVICE_BLOCKED_BY_APP_CONTROL"
                        : "DEVICE_SERVICE_START_FAILED";
                    // Detail is the code alone, or the code, a newline and the trimmed diagnostic.
                    publish(Publish(
                        InstallPhase.Failed,
                        blocked ? ApplicationControl.TitleKey(code)
                            : "installerNativeDeviceStartTitle",
                        code) with
                    {
                        ExitCode = 1603,
                        Detail = string.IsNullOrWhiteSpace(diagnostic)
                            ? code : code + "\n" + diagnostic.Trim()
                    });
                    return;
                }
            }
            // The "registration released" message is used only for a maintenance-only uninstall
            // that kept the maintenance component.
            bool releasedMaintenance = maintenanceRetained
                && deliveryType == "maintenance-only"
                && operation == InstallOperation.Uninstall;
            publish(Publish(
                InstallPhase.Completed,
                releasedMaintenance ? "installerNativeRegistrationReleased" : "installerCompleted") with
            {
                Progress = 100
            });
        }
    }
}

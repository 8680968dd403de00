namespace DallaRen.Installer;

public static class NativeCompletionPolicy
{
    /// <summary>
    /// With the one-second delay in SettleService, this allows roughly 30 seconds of extra reads.
    /// </summary>
    public const int ServiceSettleReads = 30;

    // Uninstall completion waits for its own background work, but a later
    // await does not keep installer.exe alive. Keep the repair control and
    // restart actor while the same optional maintenance server is reviewed.
    // `lab-maintenance` is a regular service that can self-update. Neither
    // the client surface nor the unclaimed health fallback implies stable
    // shutdown ownership. Bundled maintenance is explicitly retained; the
    // native launcher owns its own accepted update actor.
    public static bool RequiresRetainedMaintenance(
        InstallOperation operation, InstallOptions options) =>
        operation != InstallOperation.Uninstall;

    // An update may finish on a new observation of the same explicitly
    // configured instance. Ordinary repair keeps its earlier absence checks.
    public static bool DeviceInstanceChanged(
        NativeInstallationSnapshot before, NativeInstallationSnapshot after)
    {
        // Comparison needs two clean snapshots of an installed service. A before side with neither
        // path has no explicit instance to compare, so it never counts as changed.
        if (before.ErrorCode.Length != 0 || after.ErrorCode.Length != 0 ||
            !before.DeviceService.Installed || !after.DeviceService.Installed ||
            (before.DeviceService.ConfigPath.Length == 0 &&
             before.DeviceService.StateDirectory.Length == 0))
            return false;
        // A change in either the config path or the state directory counts as a new instance.
        return !SamePath(
                   before.DeviceService.ConfigPath,
                   after.DeviceService.ConfigPath) ||
               !SamePath(
                   before.DeviceService.StateDirectory,
                   after.DeviceService.StateDirectory);
    }

    private static bool SamePath(string a, string b)
    {
        static string Normal(string value)
        {
            try
            {
                // GetFullPath resolves relative segments and trailing separators are trimmed, so
                // C:\lab\state\ and C:\lab\state compare equal. Empty text throws here and takes
                // the literal branch, so two empty paths are equal.
                return Path.GetFullPath(value).TrimEnd('\\', '/');
            }
            catch (Exception)
            {
                // Invalid path text was already reported by the native
                // snapshot. Compare its literal value rather than converting
                // this completion-policy helper into a second parser.
                return value.TrimEnd('\\', '/');
            }
        }
        // The comparison is ordinal and ignores case.
        return string.Equals(
            Normal(a), Normal(b), StringComparison.OrdinalIgnoreCase);
    }

    // A mode switch is a new explicit service transaction, not ordinary
    // update completion. The sequential-service design explicitly chooses
    // mutual exclusion and deletes the old process. When the selected helper
    // reopens the same instance, accept the already-observed service and ask
    // the same Maintenance server to finish that change without starting a
    // second helper.
    public static bool DeviceModeChanged(
        NativeInstallationSnapshot before, NativeInstallationSnapshot after) =>
        before.ErrorCode.Length == 0 && after.ErrorCode.Length == 0 &&
        before.DeviceService.Installed && after.DeviceService.Installed &&
        before.DeviceService.RuntimeMode.Length != 0 &&
        before.DeviceService.RuntimeMode != after.DeviceService.RuntimeMode;

    /// <summary>
    /// The detail is multiline: the code, then the before and after runtime modes.
    /// </summary>
    public static string DeviceModeDetail(
        NativeInstallationSnapshot before, NativeInstallationSnapshot after) =>
        "NATIVE_DEVICE_MODE_CHANGED\n"
        + "before: " + before.DeviceService.RuntimeMode + "\n"
        + "after: " + after.DeviceService.RuntimeMode;

    // COMPATIBILITY: snapshot schema v1 collapsed this transaction into
    // `running`. While Maintenance reports an unfinished server transition,
    // do not ask that process for another StartService or let some later
    // snapshot choose one service instance. Continue only after the same
    // server reports the settled state of one explicit instance.
    public static bool UnfinishedModeSwitch(
        NativeInstallationSnapshot snapshot) =>
        snapshot.ErrorCode.Length == 0 &&
        snapshot.DeviceService.Installed &&
        snapshot.DeviceService.RuntimeMode == "session" &&
        snapshot.DeviceService.RuntimeState == "switching";

    /// <summary>
    /// Same layout as the mode detail, with each line joining config path and state directory with
    /// " | ".
    /// </summary>
    public static string DeviceInstanceDetail(
        NativeInstallationSnapshot before, NativeInstallationSnapshot after) =>
        "NATIVE_DEVICE_INSTANCE_CHANGED\n"
        + "before: " + before.DeviceService.ConfigPath + " | "
        + before.DeviceService.StateDirectory + "\n"
        + "after: " + after.DeviceService.ConfigPath + " | "
        + after.DeviceService.StateDirectory;

    // Maintenance must survive both Done and a completion failure. Failure
    // detail follows the same production update repair path; retained
    // cleanup is the only shutdown-claimed transition.
    public static NativeInstallationSnapshot WithRetainedMaintenanceHealth(
        InstallOperation operation, InstallOptions options,
        NativeInstallationSnapshot observed, bool healthy) =>
        RequiresRetainedMaintenance(operation, options) &&
        !healthy && observed.ErrorCode.Length == 0
            ? observed with
            {
                ErrorCode = "NATIVE_MAINTENANCE_UNHEALTHY"
            }
            : observed;

    // Version replacement changes versions but never changes which surfaces
    // the user selected: success must contain every selected surface. A
    // retained repair or an independent delivery type must not pass merely
    // because some other healthy surface is present. Bundled maintenance
    // retains the transition-reported maintenance deliveries here; the
    // native receipt owner supplies this typed proof without that bridge.
    public static bool Matches(
        string deliveryType,
        InstallOperation operation,
        InstallOptions options,
        NativeInstallationSnapshot observed,
        bool maintenanceRetained = false)
    {
        // Any snapshot error fails completion, whatever the delivery type.
        if (observed.ErrorCode.Length > 0) return false;
        if (deliveryType == "maintenance-only")
        {
            // A proven standalone uninstall provides a distinct Done proof even
            // while maintenance is registered. A failed previous removal keeps
            // Registration Released and its recorded ownership at retryable;
            // status alone would make a later attempt observe its own cleanup
            // marker and begin with a native refusal.
            if (operation == InstallOperation.Uninstall)
                return maintenanceRetained
                    ? observed.Maintenance.Installed &&
                      observed.Maintenance.PackageRegistered
                    : !observed.Maintenance.Installed;
            // Install, update and repair of maintenance-only need a registered package reporting
            // runtime state "installed".
            return observed.Maintenance.Installed &&
                   observed.Maintenance.PackageRegistered &&
                   observed.Maintenance.RuntimeState == "installed";
        }
        // Delivery types other than these two never complete.
        if (deliveryType != "full-native") return false;

        // Optional surface completion cannot restore maintenance that retained
        // ownership has withdrawn.
        if (RequiresRetainedMaintenance(operation, options) &&
            (!observed.Maintenance.Installed ||
             !observed.Maintenance.PackageRegistered ||
             observed.Maintenance.RuntimeState != "installed"))
            return false;

        // Client and device service must both be present exactly when the client is selected. A
        // repair or overwrite proves only the surfaces it ran: an unselected client is left
        // unchanged, so it need not be absent. The files-missing check applies only when wanted.
        var wants = options.Client;
        var unchanged = !wants && operation is InstallOperation.Repair or InstallOperation.Overwrite;
        return unchanged ||
            observed.Client.Installed == wants &&
            observed.DeviceService.Installed == wants &&
            (!wants || observed.Client.RuntimeState != "files-missing");
    }

    public static bool ServiceSettled(
        InstallOptions options, InstallOperation operation,
        NativeInstallationSnapshot actual, bool modeConfiguredHere = true)
    {
        var executes = operation is InstallOperation.Repair
            or InstallOperation.Overwrite;
        // There is no wait for repair, for overwrite, or when the client surface is not selected.
        if (executes || !options.Client) return true;
        // When the mode was set elsewhere and the requested mode differs from the observed one,
        // the observed service is not waited on.
        if (!modeConfiguredHere && options.DeviceService &&
            options.DeviceRuntimeMode != actual.DeviceService.RuntimeMode)
            return true;
        // Only a service-mode device service must be running. Any other mode counts as settled.
        return actual.DeviceService.RuntimeMode != "service" ||
               actual.DeviceService.RuntimeState == "running";
    }

    /// <summary>
    /// Only these four states count as not running. "running" and any unlisted value do not.
    /// </summary>
    public static bool ServiceNotRunning(NativeComponent device) =>
        device.RuntimeState is "stopped" or "starting" or "stopping"
            or "paused";

    public static async Task<NativeInstallationSnapshot> SettleService(
        Func<NativeInstallationSnapshot> inspect,
        NativeInstallationSnapshot actual,
        Func<TimeSpan, Task>? delay = null)
    {
        // A caller-supplied delay replaces the real one-second wait.
        delay ??= static span => Task.Delay(span);
        // Polling continues only while a clean snapshot shows a service-mode device still
        // "starting". After 30 reads the last snapshot is returned, even if it is still starting.
        for (var read = 0;
             read < ServiceSettleReads &&
             actual.ErrorCode.Length == 0 &&
             actual.DeviceService.RuntimeMode == "service" &&
             actual.DeviceService.RuntimeState == "starting";
             read++)
        {
            await delay(TimeSpan.FromSeconds(1));
            // Task.Run keeps the synchronous inspection off the awaiting thread.
            actual = await Task.Run(inspect);
        }
        return actual;
    }
}

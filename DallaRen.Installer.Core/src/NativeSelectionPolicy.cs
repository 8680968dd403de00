/*
 * Turns an operation and a component selection into per-package requests, a change check and the
 * argument list for the native installer. Arguments normalizes and validates the options before
 * building that list. BackgroundArguments reuses the list and appends the silent and no-restart
 * switches.
 */
namespace DallaRen.Installer;

/// <summary>
/// Maps a component selection to native package requests and installer arguments.
/// The Device Service always follows the client selection.
/// </summary>
public static class NativeSelectionPolicy
{
    public static string[] BackgroundArguments(
        InstallOperation operation,
        InstallOptions options)
    {
        string[] interactive = Arguments(operation, options);
        return [.. interactive, "/quiet", "/norestart"];
    }

    public static InstallOptions Normalize(InstallOptions options) =>
        options with { DeviceService = options.Client };

    /// <summary>
    /// Example: Modify with the component deselected but installed yields Absent, while deselected
    /// and not installed stays Unchanged. Any operation not listed here only installs selected
    /// components.
    /// </summary>
    public static NativePackageRequest PackageRequest(
        InstallOperation operation,
        bool selected,
        bool installed) => operation switch
        {
            InstallOperation.Uninstall => NativePackageRequest.Absent,
            InstallOperation.Modify => selected
                ? NativePackageRequest.Install
                : installed ? NativePackageRequest.Absent : NativePackageRequest.Unchanged,
            InstallOperation.RemoveModules => selected && installed
                ? NativePackageRequest.Absent : NativePackageRequest.Unchanged,
            InstallOperation.Repair => selected
                ? installed ? NativePackageRequest.Repair : NativePackageRequest.Install
                : NativePackageRequest.Unchanged,
            _ => selected ? NativePackageRequest.Install : NativePackageRequest.Unchanged
        };

    public static bool HasChanges(
        InstallOperation operation,
        InstallOptions desired,
        bool clientInstalled,
        bool deviceInstalled)
    {
        // Only desired.Client decides removal, matching the rule that the Device Service follows
        // the client. With neither package installed there is nothing to remove.
        if (operation == InstallOperation.RemoveModules)
        {
            return desired.Client && (clientInstalled || deviceInstalled);
        }
        // Operations other than modify always apply, even when both component
        // checkboxes are unchanged.
        return operation == InstallOperation.Modify
            ? desired.Client != clientInstalled || desired.Client != deviceInstalled
            : true;
    }

    /// <summary>
    /// Example: Modify emits /install with ModifyModules=1, and RemoveModules emits /install with
    /// RemoveModules=1. Only Uninstall and Repair get their own verb, and each Name=value pair is
    /// one list element.
    /// </summary>
    public static string[] Arguments(InstallOperation operation, InstallOptions options)
    {
        options = Normalize(options);
        InstallerPolicy.Validate(options);
        return
        [
            operation == InstallOperation.Uninstall ? "/uninstall" :
            operation == InstallOperation.Repair ? "/repair" : "/install",
            "ClientSelected=" + (options.Client ? "1" : "0"),
            "DeviceSelected=" + (options.DeviceService ? "1" : "0"),
            "DeviceRuntimeMode=" + options.DeviceRuntimeMode,
            "RemoveModules=" + (operation == InstallOperation.RemoveModules ? "1" : "0"),
            "ModifyModules=" + (operation == InstallOperation.Modify ? "1" : "0"),
            "Language=" + options.Language,
            "InstallFolder=" + options.InstallFolder,
            "DesktopShortcut=" + (options.DesktopShortcut ? "1" : "0"),
            "ApplySelection=1"
        ];
    }
}

using System.Security;
using Microsoft.Win32;

namespace DallaRen.Installer;

/// <summary>
/// Reads what is installed from each component's HKLM registration and its Windows Installer
/// (Uninstall) entry, so reviews, launches and read-backs all compare the same picture.
/// </summary>
public static class InstallationCatalog
{
    /// <summary>
    /// A key counts as a registration only once setup wrote its Version; a key left holding
    /// preferences is not an installation.
    /// </summary>
    public static RegistryKey? Registration(RegistryKey? key) =>
        key?.GetValue("Version") is string { Length: > 0 } ? key : null;

    public static bool AnyInstalled(NativeInstallationSnapshot snapshot) =>
        snapshot.Client.Installed || snapshot.DeviceService.Installed || snapshot.Maintenance.Installed;

    /// <summary>
    /// A registry that cannot be read gives a snapshot with an error code, never a picture of an
    /// empty machine, so callers refuse instead of acting on it.
    /// </summary>
    public static NativeInstallationSnapshot Read()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            NativeComponent Component(ComponentIdentity identity)
            {
                using var key = machine.OpenSubKey(identity.RegistryKey);
                var registration = Registration(key);
                if (registration is null) return new(identity.NativeId, false, RuntimeState: "not-installed");
                string Text(string name) => registration.GetValue(name) as string ?? "";
                var productCode = Text("ProductCode");
                // The MSI's own Uninstall entry proves the package is registered and carries its
                // version; the DallaRen key alone does not.
                using var package = productCode.Length > 0
                    ? machine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode) : null;
                var path = Text("Path");
                var device = identity == ComponentIdentities.DeviceService;
                var mode = device && Text("RuntimeMode").Length == 0 ? "service" : Text("RuntimeMode");
                string state;
                if (!device) state = File.Exists(path) ? "installed" : "files-missing";
                else if (mode != "service") state = "session-managed";
                else
                {
                    try { state = WindowsDiagnosticProbe.ReadService(NativeFailureProbe.ServiceName).State; }
                    catch (IOException) { state = "unknown"; }
                }
                return new(identity.NativeId, true, Text("Version"), path, mode, state,
                    package?.GetValue("DisplayVersion") as string ?? "", Text("NativeDeliveryRevision"),
                    productCode, Text("UpgradeCode"), package is not null, Text("ConfigPath"), Text("StateDirectory"));
            }
            return new(DateTimeOffset.Now, Component(ComponentIdentities.Client),
                Component(ComponentIdentities.DeviceService), Component(ComponentIdentities.Maintenance));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException
            or PlatformNotSupportedException)
        {
            return new(DateTimeOffset.Now, new("client", false), new("device-service", false),
                new("maintenance", false), "NATIVE_INSPECTION_UNAVAILABLE");
        }
    }
}

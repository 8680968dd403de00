/*
 * Chooses the startup operation: explicit flags win in the fixed order uninstall, repair, remove
 * modules, modify; without them detection picks Install when nothing is installed, Upgrade when
 * either component is older than its candidate revision, else Repair.
 */
namespace DallaRen.Installer
{
    public static class NativeStartupPolicy
    {
        public static InstallOperation? ExplicitOperation(bool uninstall, bool repair, bool removeModules, bool modifyModules) => uninstall
            ? InstallOperation.Uninstall
            : repair
                ? InstallOperation.Repair
                : removeModules
                    ? InstallOperation.RemoveModules
                    : modifyModules ? InstallOperation.Modify : null;

        /// <summary>
        /// A candidate older than the installed version also lands on Repair, since only IsUpgrade
        /// is consulted here.
        /// </summary>
        public static InstallOperation DetectedOperation(NativeInstallationSnapshot actual, string clientRevision, string deviceRevision) =>
            actual.Client.Installed || actual.DeviceService.Installed
                ? NativeServicingPolicy.IsUpgrade(actual.Client, clientRevision)
                  || NativeServicingPolicy.IsUpgrade(actual.DeviceService, deviceRevision)
                    ? InstallOperation.Upgrade
                    : InstallOperation.Repair
                : InstallOperation.Install;
    }
}

/*
 * Judges an update receipt against the current installation readback and maps refusal codes to
 * message keys. Judge walks the receipt's packages: a readback error, an unregistered package, a
 * different upgrade code or an unparseable version gives Mismatch; a missing component gives
 * NotInstalled; an installed version above the target gives Downgrade; any installed version below
 * its target makes the verdict Newer. Matches accepts only Current or Newer.
 */
using System;
using System.Text.Json;

namespace DallaRen.Installer
{
    public static class NativeUpdatePolicy
    {
        public static NativeUpdateVerdict Judge(JsonElement receipt, NativeInstallationSnapshot actual)
        {
            if (actual.ErrorCode.Length > 0) return NativeUpdateVerdict.Mismatch;
            bool newer = false;
            foreach (NativePackageExpectation expected in NativeReceipt.Packages(receipt))
            {
                NativeComponent installed = NativeReceipt.Component(actual, expected.ComponentId);
                // The first missing or mismatched package ends the walk, so the verdict depends on
                // the receipt's package order.
                if (!installed.Installed) return NativeUpdateVerdict.NotInstalled;
                if (!installed.PackageRegistered
                    || !StringComparer.OrdinalIgnoreCase.Equals(installed.UpgradeCode, expected.UpgradeCode))
                    return NativeUpdateVerdict.Mismatch;
                if (!Version.TryParse(installed.ServicingVersion, out Version? current)
                    || !Version.TryParse(expected.PackageRevision, out Version? target))
                    return NativeUpdateVerdict.Mismatch;
                // A positive comparison (installed 2.0, target 1.5) falls into default and means a
                // downgrade, except for the maintenance catalog component with a valid package
                // identity, which is skipped instead.
                switch (current.CompareTo(target))
                {
                    default:
                        if (expected.ComponentId == ComponentIdentities.Maintenance.CatalogId
                            && NativeRemovalSource.PackageIdentityValid(installed)) continue;
                        return NativeUpdateVerdict.Downgrade;
                    case <0: newer = true; break;
                    case 0: break;
                }
            }
            // A receipt with no packages yields Current.
            return newer ? NativeUpdateVerdict.Newer : NativeUpdateVerdict.Current;
        }

        /// <summary>
        /// Codes outside this table return null.
        /// </summary>
        public static string? RefusalKey(string code) => code switch
        {
            "NATIVE_DOWNGRADE_FORBIDDEN" => "installerNativeUpdateDowngrade",
            "NATIVE_ALREADY_CURRENT" => "installerNativeUpToDate",
            "NATIVE_DELIVERY_NOT_INSTALLED" or "NATIVE_MSI_REGISTRATION_MISMATCH" =>
                "installerNativeUpdateRepairFirst",
            "MATCHING_NATIVE_UPDATE_SOURCE_REQUIRED" => "installerNativeUpdateNoMatch",
            _ => null
        };

        public static bool Matches(JsonElement receipt, NativeInstallationSnapshot actual)
        {
            NativeUpdateVerdict verdict = Judge(receipt, actual);
            return verdict is NativeUpdateVerdict.Current or NativeUpdateVerdict.Newer;
        }
    }
}

/*
 * Compares an installed component's servicing version with a candidate revision; both checks
 * return false when the component is absent or either string fails Version.TryParse, so
 * unparseable input counts as neither upgrade nor downgrade.
 */
using System;

namespace DallaRen.Installer
{
    public static class NativeServicingPolicy
    {
        public static bool IsDowngrade(NativeComponent installed, string candidateRevision) =>
            installed.Installed
            && Version.TryParse(installed.ServicingVersion, out Version? current)
            && Version.TryParse(candidateRevision, out Version? candidate)
            && candidate < current;

        public static bool IsUpgrade(NativeComponent installed, string candidateRevision) =>
            installed.Installed
            && Version.TryParse(installed.ServicingVersion, out Version? current)
            && Version.TryParse(candidateRevision, out Version? candidate)
            && candidate > current;
    }
}

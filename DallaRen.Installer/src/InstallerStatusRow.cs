using Microsoft.UI.Xaml;

namespace DallaRen.Installer;

// A read-only readiness row: a vocabulary icon, a stretched label that truncates, one
// right-aligned status token. State names a state — never a code name.
internal static class InstallerStatusRow
{
    /// <summary>
    /// The kind string is mapped through StatusKindMap.RowOrPending before the row is built.
    /// </summary>
    public static FrameworkElement Create(string label, string state, string kind) =>
        InstallerParts.StatusRow(label, state, StatusKindMap.RowOrPending(kind));
}

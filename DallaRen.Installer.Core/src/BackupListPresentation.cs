namespace DallaRen.Installer;

/// <summary>
/// The backup tab's statement, as a function of what actually happened. Kept in
/// Core beside UsabilityPresentation so it is tested without the UI, not inline
/// in a WinForms state-change handler.
/// </summary>
public static class BackupListPresentation
{
    /// <summary>What the user is told, in the catalog's own user language.</summary>
    public static string Say(BackupListState state, int count, string failureCode,
        bool restorable, Func<string, string> text) => state switch
        {
            BackupListState.Loading => text("installerBackupLoading"),
            BackupListState.Failed => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                text("installerBackupListFailed"),
                text(UsabilityPresentation.FailureTitle(failureCode)),
                text(UsabilityPresentation.FailureHint(failureCode))),
            BackupListState.Loaded => count switch
            {
                // A definite zero is the only true statement about no backups.
                0 => text("installerBackupListEmpty"),
                1 => text("installerBackupFoundOne"),
                _ => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    text(restorable ? "installerBackupFoundMany" : "installerBackupFoundView"), count),
            },
            _ => "",
        };

    /// <summary>The notice's severity. A failure is a failure, never "not found".</summary>
    public static StatusKind Kind(BackupListState state, string failureCode = "") => state switch
    {
        BackupListState.Loading => StatusKind.Running,
        BackupListState.Failed => UsabilityPresentation.RuntimeUnavailable(failureCode) ?
            StatusKind.Info : StatusKind.Failure,
        _ => StatusKind.None,
    };

    /// <summary>
    /// Whether the controls may be used: not while the list is loading.
    /// </summary>
    public static bool ControlsEnabled(BackupListState state) =>
        state != BackupListState.Loading;

    /// <summary>
    /// Choosing the only backup is the whole task for it, so it is chosen on the
    /// user's behalf into the review-only selection. Several outcomes are never
    /// chosen — see the call site.
    /// </summary>
    public static bool AutoSelects(BackupListState state, int count) =>
        state == BackupListState.Loaded && count == 1;

    /// <summary>
    /// Whether the notice for a loaded list asks the user to restore rather than
    /// only view. Per-module recovery of an optional module that has not installed
    /// yet is restored the same way as a recovery point, so the two are stated in
    /// one model rather than agreeing by coincidence.
    /// </summary>
    public static bool Restorable(string recoveryOf, bool optionalModuleRestore = false) =>
        recoveryOf.Length > 0 || optionalModuleRestore;
}

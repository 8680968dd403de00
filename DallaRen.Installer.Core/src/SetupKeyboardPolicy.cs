namespace DallaRen.Installer;

/// Keeps the setup window's keyboard contract truthful (SETUP-15). The title offers
/// Esc, so it must be a real close path; and the ready and running surfaces need their
/// explicit buttons because those states stay open through a cancel.
public static class SetupKeyboardPolicy
{
    /// Yields to an open language popup, and to a window still opening (SETUP-77).
    /// Otherwise Escape closes only once termination is proven safe.
    public static bool EscapeCloses(
        InstallPhase phase, bool opening, bool popupOpen) =>
        !popupOpen && !opening && !InstallerPolicy.IsBusy(phase);
}

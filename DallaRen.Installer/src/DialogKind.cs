namespace DallaRen.Installer;

/// <summary>
/// What a dialog asks, which picks its button styles, default and focus (PartsPolicy.Dialog).
/// </summary>
public enum DialogKind
{
    Info,
    Confirm,
    ConfirmSafe,
    Destructive,
}

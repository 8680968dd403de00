/*
 * Holds the style of each dialog button, the default button, initial focus and whether a primary
 * button exists.
 */
namespace DallaRen.Installer;

internal sealed record DialogPlan(
    string PrimaryStyle,
    string SecondaryStyle,
    string CloseStyle,
    DialogDefault Default,
    bool FocusCloseOnOpen,
    bool HasPrimary);

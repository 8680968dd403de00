/*
 * Turns the result of removing an entry from a list into a title key, a message key and a detail
 * string. A false result yields a refusal outcome and a true result yields null, while an
 * exception is matched by type.
 */
namespace DallaRen.Installer;

public static class ListRemovalPresentation
{
    public static Outcome Describe(bool removed)
    {
        if (!removed)
        {
            return new Outcome("installerHomeRemoveFromList", "installerHomeRemoveFromListRefused", "");
        }

        // Null here means the removal succeeded, so there is no outcome to show.
        return null;
    }

    /// <summary>
    /// Arms are tried top to bottom, so the first matching type decides the keys.
    /// </summary>
    public static Outcome Describe(Exception error) => error switch
    {
        OwnershipEvidenceUnavailableException unavailable =>
            new Outcome("installerHomeRemoveFromList", "installerHomeRemoveFromListUnconfirmed", unavailable.Code),
        IOException or UnauthorizedAccessException =>
            new Outcome("installerWorkflowIndexWriteFailed", "installerWorkflowIndexWriteHint", ""),
        CoordinatorException coordinator =>
            new Outcome("installerHomeRemoveFromList", "installerHomeRemoveFromListUnconfirmed", coordinator.Code),
        _ => new Outcome("installerHomeRemoveFromList", "installerHomeRemoveFromListUnconfirmed", "")
    };

    public sealed record Outcome(string TitleKey, string MessageKey, string Detail);
}

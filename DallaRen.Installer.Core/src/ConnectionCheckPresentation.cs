/*
 * Turns connection-check outcomes into catalog keys. It maps a failure code to a title and help
 * pair, the checking and confirmed flags to a state key, and a check result to whether the backend
 * was confirmed.
 */
using System.Text.Json;

namespace DallaRen.Installer;

public static class ConnectionCheckPresentation
{
    public static (string Title, string Hint)? Failure(string code) => code switch
    {
        "INVALID_BACKEND_BASE_URL" => ("installerConnectionAddressInvalid", "installerConnectionAddressInvalidHelp"),
        "BACKEND_IDENTITY_UNAVAILABLE" => ("installerConnectionUnreachable", "installerConnectionUnreachableHelp"),
        "BACKEND_IDENTITY_HTTP_STATUS" or "BACKEND_IDENTITY_BODY_INVALID" =>
            ("installerConnectionNotDallaRen", "installerConnectionNotDallaRenHelp"),
        _ => null,
    };

    public static string StateKey(bool checking, bool confirmed) =>
        checking ? "installerConnectionChecking" :
        confirmed ? "installerWorkflowConnectionResponded" : "installerConnectionUnchecked";

    /// <summary>
    /// Confirmed only when both baseUrl and version read as non-empty text, so a result with only
    /// one of them stays unconfirmed.
    /// </summary>
    public static bool Confirmed(JsonElement result) =>
        MaintenancePresentation.Text(result, "baseUrl").Length > 0 &&
        MaintenancePresentation.Text(result, "version").Length > 0;
}

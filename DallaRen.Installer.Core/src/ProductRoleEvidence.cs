using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Reads which server roles a catalog stack covers, in the catalog's own spelling.</summary>
public static class ProductRoleEvidence
{
    public static string HostProfile(ServerRole role) =>
        role == DallaRen.Installer.ServerRole.Wsl ? "windows-wsl2" : "linux";

    /// <summary>"present" when the stack is built for the role's host profile, else "absent".</summary>
    public static string ServerRole(JsonElement stack, ServerRole role) =>
        stack.TryGetProperty("profile", out var profile)
        && MaintenancePresentation.Text(profile, "hostProfile") == HostProfile(role) ? "present" : "absent";

    /// <summary>The id a product version's release stack carries for one role.</summary>
    public static string ReleaseStackId(string productVersion, ServerRole role) =>
        $"{HostProfile(role)}-{productVersion}";
}

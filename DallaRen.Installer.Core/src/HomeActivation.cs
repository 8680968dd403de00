/*
 * Decides when Home offers activation for an environment entry and builds the activation request.
 * An offer needs a refresh that works without credentials, a needs-activation state and a known
 * environment id.
 */
using System.Text.Json;
using System.Linq;

namespace DallaRen.Installer;

/// <summary>Explicit activation presentation and fresh-code request normalization.</summary>
public static class HomeActivation
{
    public static bool Offered(EnvironmentEntry entry, string? liveOperationId = null) =>
        EnvironmentCatalog.RefreshableWithoutCredentials(entry)
        && UsabilityPresentation.NeedsActivation(entry, liveOperationId)
        && entry.EnvironmentId.Length > 0;

    /// <summary>State reported by the current Go inspection. A stored compatibility band alone cannot silently turn Home activation on for an existing environment.</summary>
    public static bool IsOnlyFix(EnvironmentEntry entry)
    {
        // Without a stored object inspection that has a moduleStatus array, activation is not the
        // only fix.
        if (!(entry.LastInspection is { ValueKind: JsonValueKind.Object } inspection
              && inspection.TryGetProperty("moduleStatus", out var statuses)
              && statuses.ValueKind == JsonValueKind.Array))
            return false;
        var states = statuses.EnumerateArray()
            .Select(s => MaintenancePresentation.Text(s, "state"))
            .Where(state => state != "healthy")
            .ToArray();
        // For example, states healthy and needs-activation give true. All healthy gives false,
        // because the filtered list is empty. A single "failed" also gives false.
        return states.Length > 0 && states.All(state => state == "needs-activation");
    }

    /// <summary>
    /// Whitespace-only codes are rejected, but Request sends the code untrimmed.
    /// </summary>
    public static bool CanSubmit(string code) => !string.IsNullOrWhiteSpace(code);

    public static object Request(EnvironmentEntry entry, string code) => new
    {
        target = entry.Target,
        environmentId = entry.EnvironmentId,
        code,
        credentials = new { password = "", sshPassword = "", githubToken = "", elasticsearchPassword = "" }
    };
}

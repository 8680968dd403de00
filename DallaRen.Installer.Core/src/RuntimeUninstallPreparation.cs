/*
 * Asks the coordinator to prepare the uninstall tools for an environment, and requests the
 * uninstall plan only after readiness is confirmed for that same environment.
 */
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Confirms the uninstall toolset is ready before requesting the runtime uninstall plan.</summary>
public static class RuntimeUninstallPreparation
{
    public static async Task<JsonElement> PreparePlanAsync(
        ICoordinatorClient coordinator,
        string environmentId)
    {
        var ready = await coordinator.CallAsync(
            "PrepareRuntimeUninstallTools",
            new { environmentId = environmentId });
        // The reply must be an object with ready as literal true and the same environmentId echoed
        // back. Anything else throws, so no plan is requested.
        if (ready.ValueKind != JsonValueKind.Object ||
            ready.TryGetProperty("ready", out var value) == false ||
            value.ValueKind != JsonValueKind.True ||
            MaintenancePresentation.Text(ready, "environmentId") != environmentId)
        {
            throw new CoordinatorException("RUNTIME_UNINSTALL_TOOLSET_NOT_CONFIRMED");
        }
        return await coordinator.CallAsync("PlanRuntimeUninstall",
            new { environmentId = environmentId });
    }
}

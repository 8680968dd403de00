using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Activation is a property of what the computer runs, not of what a plan proposes (_auth/client-admin-first-user.md). A proposal that adds the server to a machine that has none starts the installed service, and that service holds Pending until a person enters a 16-character code. So while the machine has no server and a proposal would install one, the session collects the code before anything changes, and while the computer is waiting for one it says so and stops offering installation there.</summary>
public static class ActivationGate
{
    public static bool ServerInstalled(JsonElement inspection)
        => inspection.ValueKind is JsonValueKind.Object
            && inspection.TryGetProperty("environment", out var environment) && environment.ValueKind is JsonValueKind.Object
            && environment.TryGetProperty("modules", out var modules) && modules.ValueKind is JsonValueKind.Object
            && modules.TryGetProperty("server", out _);

    public static bool NeedsCode(JsonElement inspection, string action, bool addsServer)
        => action is "install" && addsServer && !ServerInstalled(inspection);

    public static bool LicensePending(JsonElement inspection) =>
        inspection.ValueKind is JsonValueKind.Object
        && inspection.TryGetProperty("moduleStatus", out var states)
        && states.ValueKind is JsonValueKind.Array
        && states.EnumerateArray().Any(state => MaintenancePresentation.Text(state, "state") == "needs-activation");

    /// <summary>Commands that deploy or replace what the computer runs. A Pending Server keeps its service stopped so the agent cannot run unlicensed; repairing it is the same deadlock that install was, so those refuse with one sentence instead of produce a transaction that stops at Inspecting and burns a backup.</summary>
    public static bool Blocks(JsonElement inspection, string action)
        => action is "install" or "upgrade" or "repair" or "rollback" && ServerInstalled(inspection) && LicensePending(inspection);
}

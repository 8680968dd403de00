using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Holds a prepared release handoff, its recorded update plan and the offline directory.</summary>
internal sealed record PreparedRelease(JsonElement Prepared, JsonElement Plan, string OfflineDirectory);

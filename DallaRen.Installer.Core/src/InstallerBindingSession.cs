using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// The AI binding half of first-run onboarding, spoken through the coordinator. The parameters are
/// read on every call, so each request carries the workspace's current target and credentials.
/// </summary>
public sealed class InstallerBindingSession(ICoordinatorClient coordinator, OnboardingTarget target,
    Func<object> parameters, string? deploymentName = null) : IInstallerBindingSession
{
    // The callers name their fields in PascalCase; the coordinator's wire spelling is camelCase.
    private static readonly JsonSerializerOptions Wire = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public OnboardingTarget Target { get; } = target;
    public bool Authorized { get; private set; }

    public async Task<InstallerBindingStatus> InspectAsync() => Status(await Call("InspectAIBinding"));

    public async Task BeginAsync(string username, string password)
    {
        // A refused authorization leaves the session unauthorized.
        Authorized = false;
        await Call("AuthorizeAIBinding", ("administrator", new { username, password }));
        Authorized = true;
    }

    /// <summary>A missing deployment name sends an empty binding, so the service names the system.</summary>
    public async Task<InstallerBindingStatus> StartAsync() => Status(await Call("StartAIBinding",
        ("aiBinding", deploymentName is null ? new { } : new { deploymentName })));

    public async Task<InstallerBindingStatus> PollAsync() => Status(await Call("PollAIBinding"));

    public async Task CancelAsync()
    {
        await Call("CancelAIBinding");
        Authorized = false;
    }

    /// <summary>Only the local handle is dropped; the service keeps any binding already made.</summary>
    public Task ReleaseAsync()
    {
        Authorized = false;
        return Task.CompletedTask;
    }

    private Task<JsonElement> Call(string method, (string Name, object Value)? extra = null)
    {
        var request = JsonSerializer.SerializeToElement(parameters(), Wire).EnumerateObject()
            .ToDictionary(property => property.Name, property => (object?)property.Value.Clone());
        if (extra is { } field) request[field.Name] = field.Value;
        return coordinator.CallAsync(method, request);
    }

    private static InstallerBindingStatus Status(JsonElement reply) => new(
        MaintenancePresentation.Text(reply, "state"),
        MaintenancePresentation.Text(reply, "challengeUrl") is { Length: > 0 } url ? url : null,
        MaintenancePresentation.Text(reply, "aiSystemName") is { Length: > 0 } name ? name : null);
}

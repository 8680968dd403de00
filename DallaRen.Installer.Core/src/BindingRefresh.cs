using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Orders what a completed AI binding reveals: the workspace binding is read until it settles,
/// and its presentation waits until the onboarding flow has presented the binding itself.
/// </summary>
public static class BindingRefresh
{
    public static Gate RevealOrderingGate { get; } = new();

    public static Task RevealPresentationAsync() => RevealOrderingGate.WaitAsync();

    /// <summary>Observes until the binding is no longer pending, or until the pass is closed.</summary>
    public static async Task<JsonElement> FirstPassUntilVersionClosedAsync(Func<Task<bool>> open,
        Func<Task<JsonElement>> observe, Func<TimeSpan, Task> delay)
    {
        var observed = await observe();
        while (MaintenancePresentation.Text(observed, "state") == "pending" && await open())
        {
            await delay(TimeSpan.FromSeconds(2));
            observed = await observe();
        }
        return observed;
    }

    /// <summary>Any failure to read or reveal the snapshot hands over to <paramref name="failed"/>.</summary>
    public static async Task RevealBindingSnapshot(Task<JsonElement> snapshot, Func<JsonElement, Task> reveal,
        Action failed)
    {
        try
        {
            await reveal(await snapshot);
        }
        catch
        {
            failed();
        }
    }

    /// <summary>Opens once and stays open.</summary>
    public sealed class Gate
    {
        private readonly TaskCompletionSource released = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task ReleaseAsync()
        {
            released.TrySetResult();
            return Task.CompletedTask;
        }

        public Task WaitAsync() => released.Task;
    }
}

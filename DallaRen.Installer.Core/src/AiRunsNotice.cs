using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>What the confirmation may say about in-flight AI work, and what it must not say while it does not know. The installer asks a running agent for its AI run count, and the answer is -1 whenever that agent is absent, older than the query, or did not answer: unknown is never zero.</summary>
public static class AiRunsNotice
{
    public const int Unknown = -1;

    /// <summary>Inspection's aiRuns field, normalized. An absent field is not an answer at all, so it stays null; an answer that is not a count is unknown, never zero.</summary>
    public static int? Read(JsonElement description)
    {
        if (description.ValueKind != JsonValueKind.Object || !description.TryGetProperty("aiRuns", out var value) || value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var raw) ? Math.Max(Unknown, raw) : Unknown;
    }

    /// <summary>Asks the agent at the target workspace. A timeout is a timeout, and the confirmation keeps working without the count.</summary>
    public static async Task<int?> InspectAsync(ICoordinatorClient coordinator, JsonElement target, TimeSpan? timeout = null)
    {
        using var deadline = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(5));
        try { return Read(await coordinator.CallAsync("InspectAIRuns", new { target }, deadline.Token).WaitAsync(deadline.Token)); }
        catch { return Unknown; }
    }

    /// <summary>Only a discovery that names a target is asked; without one there is no answer at all.</summary>
    public static Task<int?> InspectRuntimeAsync(ICoordinatorClient coordinator, JsonElement discovery)
    {
        if (!discovery.TryGetProperty("target", out var target) || target.ValueKind != JsonValueKind.Object) return Task.FromResult<int?>(null);
        return InspectAsync(coordinator, target);
    }

    /// <summary>Whether the confirmation needs to warn, and how. Interruption without an answer is not the same as zero.</summary>
    public static AiRunsNoticeKind Classify(int? aiRuns, bool serviceInterruption)
        => !serviceInterruption || aiRuns is null ? AiRunsNoticeKind.None : aiRuns > 0 ? AiRunsNoticeKind.Running : aiRuns == Unknown ? AiRunsNoticeKind.Unknown : AiRunsNoticeKind.None;

    public static string RunningKey(int count) => count == 1 ? "installerWorkflowAiRunsOne" : "installerWorkflowAiRuns";
}

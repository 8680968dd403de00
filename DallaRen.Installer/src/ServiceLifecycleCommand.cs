/*
 * Drives a service lifecycle action through the coordinator. Review gets a plan and its digest,
 * Confirm asks the user, and Apply sends that same plan and digest back with the credentials.
 * ShutDown puts a stop review and apply in front of the runtime shutdown call.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

/// <summary>Reviews, confirms and applies service lifecycle actions through the coordinator.</summary>
internal static class ServiceLifecycleCommand
{
    /// <summary>A busy target is tried at most this many times.</summary>
    internal const int ReviewAttempts = 3;
    /// <summary>
    /// Pause between busy retries. With three attempts, a target that stays busy costs two pauses,
    /// about four seconds, before the third TARGET_BUSY error reaches the caller.
    /// </summary>
    internal static TimeSpan ReviewRetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>Obtains the reviewed plan and its digest for the action.</summary>
    public static async Task<Reviewed> Review(ICoordinatorClient coordinator, object target, object credentials, string action)
    {
        JsonElement plan = default;
        // The loop has no bound of its own. It ends on success through break, or when the
        // exception filter stops matching: any other code, or a busy error on the last attempt,
        // propagates at once.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                plan = await coordinator.CallAsync("PlanServiceLifecycle", new { target, action, privileged = credentials });
                break;
            }
            catch (CoordinatorException exception) when (exception.Code == "TARGET_BUSY" && attempt < ReviewAttempts)
            {
                await Task.Delay(ReviewRetryDelay);
            }
        }
        string digest = MaintenancePresentation.Text(plan, "digest");
        // A reply is accepted only when it has a 64-character digest and a plan property.
        // Otherwise the review fails instead of returning a partial result.
        if (digest.Length != 64 || !plan.TryGetProperty("plan", out JsonElement body))
            throw new CoordinatorException("SERVICE_LIFECYCLE_REVIEW_INVALID");
        // Cloning lets the plan element outlive the reply document it was read from.
        return new Reviewed(body.Clone(), digest);
    }

    /// <summary>Asks the user to confirm the action.</summary>
    public static async Task<bool> Confirm(Microsoft.UI.Xaml.XamlRoot root, Func<string, string> text, string action)
    {
        ContentDialogResult result = await DialogGate.ShowAsync(InstallerDialog.Create(
            root,
            text(ServiceLifecyclePresentation.ActionKey(action)),
            DialogKind.Confirm,
            [InstallerDialog.Paragraph(text(action == "shutdown"
                ? "installerRuntimeShutdownImpact"
                : "installerServicesStopImpact"))],
            text(ServiceLifecyclePresentation.ActionKey(action)),
            text("installerCancel")));
        return result == ContentDialogResult.Primary;
    }

    public static Task<JsonElement> Apply(ICoordinatorClient coordinator, object target, object credentials, Reviewed review)
        => coordinator.CallAsync("ApplyServiceLifecycle", new { target, plan = review.Plan, digest = review.Digest, privileged = credentials });

    /// <summary>When an intentional stop has already completed, the services are not stopped again.</summary>
    public static async Task<JsonElement> ShutDown(ICoordinatorClient coordinator, object target, object credentials, JsonElement runtime)
    {
        // A stop is skipped only when both conditions hold. If the intentional stop flag is set
        // but any other operationState is reported, a fresh stop is still reviewed and applied.
        bool journalComplete = RuntimeStartupPresentation.Flag(runtime, "intentionalStop")
            && MaintenancePresentation.Text(runtime, "operationState") == "completed";
        if (!journalComplete)
            await Apply(coordinator, target, credentials, await Review(coordinator, target, credentials, "stop"));
        return await coordinator.CallAsync("ShutdownRuntime", new { environmentId = MaintenancePresentation.Text(runtime, "environmentId") });
    }

    internal sealed record Reviewed(JsonElement Plan, string Digest);
}

/*
 * Turns one install snapshot, the presented plan and the observed installation into everything the
 * native setup page renders: a title key, a status key, a footer key, a busy flag and the footer
 * buttons. Create works out the busy flag from the phase and from any request the page has in
 * flight. It takes the title from SubmitKey, then builds the button list for the current phase.
 * Status and footer wording come from NativeCompletionPresentation, with a fallback hint for a
 * running transaction that cannot be cancelled.
 */
namespace DallaRen.Installer;

/// <summary>
/// What the native setup page shows for one snapshot: its title, state line, footer hint and
/// buttons. Kept free of WinUI so the page and its tests read the same answer.
/// </summary>
public sealed record NativeWorkflowViewState(
    string TitleKey, string StatusKey, string? FooterKey, bool Busy, IReadOnlyList<NativeViewAction> Actions)
{
    public static NativeWorkflowViewState Create(
        InstallSnapshot snapshot, NativePresentedPlan plan, NativeInstallationSnapshot observed,
        string deliveryType, bool canCancel, bool submitting, bool waitingRequest, string? inputError)
    {
        var phase = snapshot.Phase;
        // Settled means nothing is running on its own: Ready, WaitingForExit, RestartRequired, or
        // any phase IsTerminal accepts. Every other phase counts as running.
        var settled = phase is InstallPhase.Ready or InstallPhase.WaitingForExit or InstallPhase.RestartRequired
            || NativeWorkflowSession.IsTerminal(phase);
        // For example, Ready with submitting true is busy, which turns off Ready's Cancel and
        // Submit buttons until the request ends.
        var busy = submitting || waitingRequest || !settled;
        // One key serves as both the page title and the Submit button's label, so in every phase
        // the title names the change the plan makes.
        var label = SubmitKey(snapshot.Operation, plan, observed);
        // One Home action object is shared by the Completed, Failed, Cancelled and Unconfirmed
        // branches, and it is never disabled.
        var home = new NativeViewAction("installerEditorReturn", NativeViewCommand.Home);
        var actions = new List<NativeViewAction>();
        // Each phase builds its own button set. Cancelling and Discovery get no buttons at all.
        switch (phase)
        {
            case InstallPhase.Ready:
                // Changes that only add or repair apply directly; a removal first offers the way out.
                if (snapshot.Operation is not (InstallOperation.Install or InstallOperation.Upgrade
                    or InstallOperation.Repair or InstallOperation.Modify))
                    actions.Add(new("installerCancel", NativeViewCommand.DiscardReview, Enabled: !busy));
                // Any removal makes Submit a Danger button and not the primary one. For example,
                // Removed.Count 1 gives Primary false and Danger true. A plan without changes
                // keeps Submit off.
                actions.Add(new(label, NativeViewCommand.Submit, Primary: plan.Removed.Count == 0,
                    Danger: plan.Removed.Count > 0, Enabled: !busy && plan.HasChanges));
                break;
            case InstallPhase.WaitingForExit:
                // These three buttons depend only on waitingRequest, not on submitting or busy.
                actions.Add(new("installerCancel", NativeViewCommand.Cancel, Enabled: !waitingRequest));
                actions.Add(new("installerRetry", NativeViewCommand.RetryAfterExit, Enabled: !waitingRequest));
                actions.Add(new("installerExitAndContinue", NativeViewCommand.ExitAndContinue, Primary: true, Enabled: !waitingRequest));
                break;
            case InstallPhase.Completed or InstallPhase.RestartRequired:
                // A removed tool has no home to return to.
                if (deliveryType == "maintenance-only" && !observed.Maintenance.Installed)
                    actions.Add(new("installerClose", NativeViewCommand.Close, Primary: true));
                else
                {
                    actions.Add(home);
                    // Launch is offered only when the client is installed and the finished change
                    // was not a removal. Otherwise Home stands alone.
                    if (observed.Client.Installed && !NativeCompletionPresentation.IsRemoval(snapshot))
                        actions.Add(new("installerLaunch", NativeViewCommand.Launch, Primary: true));
                }
                break;
            case InstallPhase.Failed:
                actions.Add(home);
                // The error code picks the primary recovery. The two mode codes reopen mode
                // configuration, and the recovery code recovers mode. A device-service preflight
                // code offers to start the service. Any other code goes back to review.
                actions.Add(snapshot.ErrorCode switch
                {
                    "NATIVE_MODE_ROLLED_BACK" or "NATIVE_MODE_CONFIGURATION_FAILED" =>
                        new("installerEditorRetryMode", NativeViewCommand.ConfigureMode, Primary: true),
                    "NATIVE_MODE_RECOVERY_REQUIRED" => new("installerRecoverMode", NativeViewCommand.RecoverMode, Primary: true),
                    var code when DeviceServicePreflight.IsCode(code) =>
                        new("installerNativeRetryStart", NativeViewCommand.StartService, Primary: true),
                    _ => new("installerRetry", NativeViewCommand.RetryReview, Primary: true),
                });
                break;
            // Cancelled and Unconfirmed runs offer the same Home and Retry pair as an ordinary
            // failure.
            case InstallPhase.Cancelled or InstallPhase.Unconfirmed:
                actions.Add(home);
                actions.Add(new("installerRetry", NativeViewCommand.RetryReview, Primary: true));
                break;
            case InstallPhase.Cancelling or InstallPhase.Discovery:
                break;
            default:
                // The remaining phases are running steps. Their cancel button follows canCancel
                // alone.
                actions.Add(new("installerCancelOperation", NativeViewCommand.Cancel, Enabled: canCancel));
                break;
        }
        // A running transaction that cannot be cancelled says why its buttons are off.
        var footer = NativeCompletionPresentation.FooterKey(snapshot, deliveryType, observed)
            ?? (!settled && !canCancel ? "installerNativeTransactionRunningHint" : null);
        // The footer is null when NativeCompletionPresentation gives none and the run is settled
        // or cancellable.
        return new(label, NativeCompletionPresentation.StatusKey(snapshot, deliveryType, observed), footer, busy, actions);
    }

    /// <summary>The removal wording follows what the plan removes, the rest follows the operation.</summary>
    private static string SubmitKey(InstallOperation operation, NativePresentedPlan plan, NativeInstallationSnapshot observed) =>
        plan.RemovesOnlyMaintenance ? "installerNativeRemoveTool"
        : plan.RemovesMaintenance ? "installerNativeRemoveAll"
        : plan.Removed.Any(item => item.Id == "client") ? "installerNativeRemoveClient"
        : operation == InstallOperation.Repair ? "installerRepair"
        : operation == InstallOperation.Upgrade ? "installerUpgrade"
        : !observed.Client.Installed ? "installerNativeInstallClient"
        : "installerNativeConfigure";
}

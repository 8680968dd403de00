using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace
{
    /// <summary>
    /// The behavioural test for the deployment flow: the real page driven over the recorded contract,
    /// never over a socket, never against a server.
    /// </summary>
    async System.Threading.Tasks.Task AuditDeploymentState(
        PreviewCoordinatorClient fixture, Action<bool, string> check,
        Func<Func<System.Threading.Tasks.Task>, string, System.Threading.Tasks.Task> reject)
    {
        string action = FirstDeployment ? "install" : "upgrade";
        var unreachable = new List<string>();
        void RecordUnreachable(JsonElement unreachableTarget, string code) =>
            unreachable.Add(string.Concat(unreachableTarget.GetProperty("host").GetString(), ">", code));
        TargetUnreachable += RecordUnreachable;
        try
        {
        // ---- the deployment launches from the target and starts the work exactly once
        SetTarget(fixture.LocalTarget);
        operationId.Text = "preview-operation-001";
        operationTarget = CurrentTarget;
        operationConnected = true;
        await MutateOperation("Cancel");
        await OpenDeployment(null, "install");
        await OpenDeployment(fixture.LocalTarget, "install");
        SelectPage("installerResources");
        SetAction(action);
        if (ModuleAllowed("server") && modules.TryGetValue("server", out var audited) &&
            audited.IsChecked != true)
            audited.IsChecked = true;
        // A new deployment starts with the field empty: the code from the believed client is
        // never seeded (decided by the user, 2026-05-14) and nothing typed before survives.
        if (ActivationCodeRequired)
        {
            check(ActivationCodeMissing, "starting a new deployment cleared the previous activation code");
            AcceptUpfrontActivation("preview-state-code");
        }

        // ---- the operator's five questions, answered on the screen they are asked on
        check(SelectedModules().Length > 0, "a module is selected for the answers below");
        await Run(Plan);
        check(draft.Plan.HasValue && !planDiscardedNotice,
            "a review is ready before the edit" + (draft.Plan.HasValue ? "" :
                $" (refused with '{lastErrorCode}': {feedback.Title} {feedback.Message}; " +
                $"action {Action}, target fresh {targetInspectionFresh}, catalog {loadedCatalogKey})"));
        // a selection that stops meaning the prepared upgrade discards it (DECISIONS-0058)
        var reviewed = modules[SelectedModules()[0]];
        reviewed.IsChecked = false;
        check(!draft.Plan.HasValue && planDiscardedNotice &&
            deploymentLayout.Notice.Text == DeploymentFlowPresentation.WithLabel(
                text("installerWorkflowPlanDiscarded"), PrimaryLabel()) &&
            deploymentLayout.NoticeKind == StatusKind.Info && !feedback.IsOpen,
            "a user's edit of a ready review says in the notice band that the plan was discarded, and opens no bar");
        reviewed.IsChecked = true;
        check(FooterPrimaryText() == text(DeploymentFlowPresentation.PrimaryLabelKey(Action, false)) &&
            deploymentLayout.Notice.Text.Contains(DeploymentFlowPresentation.WithLabel(
                text("installerWorkflowPlanDiscarded"), FooterPrimaryText())),
            "the primary reverts to asking for the review and the notice names it");
        await Run(Plan);
        check(draft.Plan.HasValue && !planDiscardedNotice &&
            !deploymentLayout.Notice.Text.Contains(text("installerWorkflowPlanDiscarded").Split('{')[0]), "a new review ends the notice");
        // programmatic clamps belong to the application, not the user (they raised the server again)
        Invalidate(InvalidationReason.Other);
        check(!planDiscardedNotice && !deploymentLayout.Notice.Text.Contains(
            text("installerWorkflowPlanDiscarded").Split('{')[0]), "a programmatic invalidation says nothing");
        await Run(Plan);

        // the preview captures every process the installed product would show
        InstallPreviewProcessGuard();

        // ---- "still applying" is said when the change is asked for
        var release = new System.Threading.Tasks.TaskCompletionSource();
        var refusingClient = PreviewApplyStep;
        PreviewApplyStep = async () =>
        {
            await release.Task; // the client has not refused yet
            await refusingClient();
        };
        var applying = RunPrimary();
        check(commandActive && this.applying &&
            deploymentLayout.Target.Text == text("installerApplyChecking"),
            "the footer says the change is being applied in the same render as the click");
        // the cancel answers for the whole change at this moment, so it keeps no request and
        // holds only while an exchange with the coordinator is AWAITED; the tooltip says so
        check(deploymentCancel is { IsEnabled: false } &&
            ToolTipService.GetToolTip(deploymentCancel) as string == text("installerApplyCancelHeld"),
            "the held cancel says why in its tooltip");
        release.SetResult();
        await applying;
        check(!commandActive && !this.applying && draft.Plan.HasValue && apply.IsEnabled &&
            deploymentLayout.Target.Text == DeploymentFlowPresentation.Say(
                "installerModulePlanReady", text, PrimaryLabel()) &&
            ToolTipService.GetToolTip(deploymentCancel) is null,
            "a refused Apply keeps the review, enables Apply again and leaves no stale footer or tooltip");

        // ---- the native client is running, the refusal says so, and the bar acts
        check(feedback.IsOpen && feedback.Title == text("installerNativeClientRunningTitle") &&
            feedbackActionLabel == text("installerExitAndContinue") &&
            feedback.Message.Contains("PID 4242") &&
            feedback.Message.Contains(DeploymentFlowPresentation.WithLabel(
                text("installerWorkflowClientRunningExitHelp"), PrimaryLabel())),
            "the refusal names the process and offers to exit and continue");
        check(!fixture.Calls.Contains("Apply"), "nothing was applied by the refusal");
        feedbackActionInvoke!();
        await clientExit;
        check(previewClientExited && ProcessFind(@"C:\Program Files\DallaRen") is null,
            "the client was asked to exit and is gone");
        check(feedback.IsOpen && feedback.Severity == InfoBarSeverity.Informational &&
            feedback.Title == DeploymentFlowPresentation.WithLabel(
                text("installerWorkflowClientExited"), PrimaryLabel()),
            "the bar says the client exited and which button continues");
        check(!commandActive && draft.Plan.HasValue && apply.IsEnabled &&
            !fixture.Calls.Contains("Apply"),
            "the review is kept, Apply is enabled and nothing applied itself");

        // ---- a refusal without a confirmed blocker never offers the action: the code alone
        // says nothing stopped, and "exit it" would be a guess
        PreviewApplyStep = () => throw new CoordinatorException("NATIVE_CLIENT_RUNNING", "", false);
        await RunPrimary();
        check(feedback.IsOpen && feedback.Title == text("installerNativeClientRunningTitle") &&
            feedbackActionLabel != text("installerExitAndContinue") && !feedback.Message.Contains("4242"),
            "a client-running refusal without a fresh blocker does not offer the earlier one");
        RemovePreviewHooks();

        // ---- a new environment releases the client it holds; the bar says which one and no
        // longer offers the "exit and continue" of the one it left
        var other = JsonNode.Parse(fixture.LocalTarget.GetRawText())!.AsObject();
        other["id"] = "preview-other-local";
        other["hostKey"] = "SHA256:OTHERENVIRONMENTKEY0123456789abcdefghijklmnop";
        check(draft.Plan.HasValue, "a review is held before another environment is opened");
        SetTarget(System.Text.Json.JsonSerializer.SerializeToElement(other));
        check(!draft.Plan.HasValue && !planDiscardedNotice &&
            !deploymentLayout.Notice.Text.Contains(text("installerWorkflowPlanDiscarded").Split('{')[0]),
            "opening another environment discards the review without saying the user edited the selection");
        ShowRefusal("NATIVE_CLIENT_RUNNING");
        // the screenshot proves only that the property is empty; this closes the path that
        // would draw the bar with its pattern instead of the sentence
        check(feedback.IsOpen && !feedback.Message.Contains('{') &&
            feedback.Message.Contains(PrimaryLabel()),
            "a client-running help shown by code names the primary's label and no placeholder");
        feedback.IsOpen = false;

        // ---- a picker that breaks says so on its own button and asks again next time
        var probe = new Button();
        var statusBefore = status.Text;
        bool probeHeld = false;
        await Pick(probe, () =>
        {
            probeHeld = probe.IsEnabled; // the answering surface is not taken away while it runs
            throw new InvalidOperationException("The native browser could not start.");
        }, _ => { });
        check(probeHeld && probe.IsEnabled && !commandActive && feedback.IsOpen &&
            feedback.Message == text("installerPickerFailed") && status.Text == statusBefore,
            "a failing picker is reported once without the network's advice, holds only its own button and shows no check");
        feedback.IsOpen = false;

        // ---- a new host key is shown and trusted in one step, then the change is asked for once
        var remote = System.Text.Json.JsonSerializer.SerializeToElement(new
        {
            id = "preview-lab-linux", architecture = "linux/amd64",
            vendorId = "ssh", host = "192.168.10.42", port = 22, user = "labadmin", hostKey = ""
        });
        fixture.HostKeyToTrust = "SHA256:PREVIEWHOSTKEY0123456789abcdefghijklmnopqrs";
        SetTarget(remote);
        int inspections = fixture.Calls.Count(call => call == "Inspect");
        int asked = 0;
        PreviewHostKeyAnswer = _ =>
        {
            asked++;
            return System.Threading.Tasks.Task.FromResult(true);
        };
        await Run(Inspect);
        check(asked == 1 && fixture.Calls.Count(call => call == "Inspect") - inspections == 2 &&
            hostKey.Text == "SHA256:PREVIEWHOSTKEY0123456789abcdefghijklmnopqrs" &&
            targetInspectionFresh && unreachable.Count == 0 &&
            (!feedback.IsOpen || feedback.Severity != InfoBarSeverity.Error),
            "a trusted host key sets the key and repeats the command once, without an error or a failed row");
        // a declined change says nothing went through and leaves only the key field
        SetTarget(remote);
        hostKey.Text = "";
        TargetChanged();
        inspections = fixture.Calls.Count(call => call == "Inspect");
        asked = 0;
        PreviewHostKeyAnswer = _ =>
        {
            asked++;
            return System.Threading.Tasks.Task.FromResult(false);
        };
        await Run(Inspect);
        check(asked == 1 && fixture.Calls.Count(call => call == "Inspect") - inspections == 1 &&
            hostKey.Text.Length == 0 && !targetInspectionFresh && targetErrorCode.Length == 0 &&
            unreachable.Count == 0,
            "a declined host key contacts nothing, keeps no key and does not mark the target as failed");
        check(feedback.IsOpen && feedback.Severity == InfoBarSeverity.Informational &&
            feedback.Title == text("installerHostKeyNotTrusted") &&
            feedback.Message == text("installerHostKeyNotTrustedHint"),
            "a declined host key says the server was not contacted and where to ask again");
        // a second question after a trusted key is a real error: one repeat, never a loop
        TargetChanged();
        inspections = fixture.Calls.Count(call => call == "Inspect");
        asked = 0;
        PreviewHostKeyAnswer = _ =>
        {
            asked++;
            return System.Threading.Tasks.Task.FromResult(true);
        };
        await Run(Inspect);
        check(asked == 1 && fixture.Calls.Count(call => call == "Inspect") - inspections == 2 &&
            feedback.IsOpen && feedback.Severity == InfoBarSeverity.Error,
            "a second question after a trusted key is an error: the command repeats once and never loops");
        RemovePreviewHooks();
        fixture.HostKeyToTrust = null;
        SetTarget(fixture.LocalTarget);
        await Inspect();
        if (FirstDeployment)
            AcceptUpfrontActivation("preview-state-return-code"); // the toggle persists

        // ---- the catalog is the truth about versions; reading it and choosing a source
        // change what is beside them (official profile only: the prepared profile prepares the
        // ISO it carries, and the refusal below would be worded about a channel that is not
        // there).
        if (OfficialProfile) {
        await OpenDeployment(fixture.LocalTarget, "install");
        SelectPage("installerResources");
        SetAction(action);
        fixture.StableUnpublished = true;
        SelectChannel("beta"); // the card's own control, as it is handled by programs
        await channelLoad;

        // ---- an unpublished stable channel is the footer's line, and the review behind it is
        // not the one that was made before the switch
        SelectChannel("stable");
        await channelLoad;
        check(ActiveOutcome?.Code == "STABLE_CHANNEL_UNPUBLISHED" &&
            deploymentLayout.Target.Text == text("installerChannelStableUnpublishedTitle") &&
            !apply.IsEnabled,
            "an unpublished stable channel is the footer's line and the review is not offered again");
        check(feedback.IsOpen && feedback.Severity == InfoBarSeverity.Informational &&
            feedbackActionLabel == text("installerChannelUseBeta") && feedbackActionInvoke is not null,
            "the notice offers to use Beta");
        check(Selected(releaseChannel, "") == "stable", "nothing switched without a click");
        feedbackActionInvoke!();
        await channelLoad;
        check(Selected(releaseChannel, "") == "beta" && catalogModules is not null && ActiveOutcome is null &&
            !feedback.IsOpen && fixture.LastArguments("FetchChannel") is { } asked2 &&
            Value(asked2, "channel") == "beta",
            "choosing Beta loads its catalog and ends the refusal");
        check(releaseHint.Text == BrowseHint() && deploymentLayout.Target.Text != text("installerChannelStableUnpublishedTitle"),
            "the card and the footer follow the new channel");
        fixture.StableUnpublished = false;
        CatalogSourceChanged(false);
        // a review is built only from a catalog that can be read (decided by the user,
        // 2026-05-20): without one there is no plan and no "building the plan" line, and a
        // catalog that breaks after it was read is said as such rather than asked of again
        fixture.FailCatalog = true;
        {
            int plans = fixture.Calls.Count(call => call == "Plan");
            int resolutions = fixture.Calls.Count(call => call == "ResolveInstallation");
            await reject(Plan, "PREVIEW_CATALOG_UNAVAILABLE");
            check(fixture.Calls.Count(call => call == "Plan") == plans &&
                fixture.Calls.Count(call => call == "ResolveInstallation") == resolutions &&
                releaseHint.Text != text("installerSelectionPlanning"),
                "an official review without a catalog sends no plan and leaves no 'building the plan' line");
        }
        fixture.FailCatalog = false;
        await LoadReleaseCatalog();
        catalogModules = null;
        {
            int plans = fixture.Calls.Count(call => call == "Plan");
            await Run(Plan);
            check(fixture.Calls.Count(call => call == "Plan") == plans && feedback.IsOpen &&
                feedback.Title == text("installerCatalogUnreadable") &&
                feedback.Message == text("installerCatalogUnreadableHelp"),
                "an official review whose catalog is unusable says the versions could not be read and sends no plan");
            await LoadReleaseCatalog();
        }

        // ---- a newer build behind the channel is said in words and never becomes an upgrade
        if (!FirstDeployment)
        {
            fixture.NewerInstalled = true;
            await Inspect();          // the target now holds the preview server 9.9.1
            SetAction("upgrade");     // switches away from the prepared installers too
            SelectChannel("stable");  // the card's own control, as it is handled by programs
            await channelLoad;
            if (ModuleAllowed("server") && modules.TryGetValue("server", out audited))
            {
                audited.IsChecked = true;
                await Run(Plan);
                check(ActiveOutcome?.Code == "NEWER_BUILD_INSTALLED" &&
                    deploymentLayout.Target.Text == text("installerChannelNewerInstalledTitle") &&
                    !apply.IsEnabled && feedbackActionLabel == text("installerChannelBackToBeta"),
                    "a newer installed build is the footer's line and offers the way back to Beta");
                check(moduleStates["server"].Text.Contains(text("installerEditorNewerThanChannel")) &&
                    !moduleStates["server"].Text.Contains("→"),
                    "the card says the installed build is newer, not an upgrade");
                // a refused review says so and names no "from → to": calling a step missing
                // "no chosen version" when the user chose Stable is placeholder wording
                check(releaseHint.Text != text("installerSelectionPlanning") &&
                    releaseHint.Text != text("installerSelectionReady"),
                    "a refused review leaves no 'ready' or 'building the plan' line");
                audited.IsChecked = false;
                check(ActiveOutcome is null, "a changed tick ends the answer");
                audited.IsChecked = true;
                await Run(Plan);
                check(ActiveOutcome is not null, "the same inputs get the same answer again");
                feedbackActionInvoke!(); // the way back is one click away
                await channelLoad;
                check(Selected(releaseChannel, "") == "beta" && ActiveOutcome is null,
                    "the way back chooses Beta");
                // a rollback step goes to a build that is older and names the target it reaches
                SetAction("rollback");
                await System.Threading.Tasks.Task.Yield(); // the design re-reads the card after it
                check(!moduleStates["server"].Text.Contains(text("installerEditorNewerThanChannel")) &&
                    moduleStates["server"].Text.Contains("→"),
                    "a rollback card names the older version it goes to: " + moduleStates["server"].Text);
                SetAction(action);
            }
            fixture.NewerInstalled = false;
            await Inspect();
        }
        }

        await OpenDeployment(fixture.LocalTarget, "install");
        SelectPage("installerResources");
        SetAction(action);
        if (ModuleAllowed("server") && modules.TryGetValue("server", out audited) &&
            SelectedModules().Length == 0)
            audited.IsChecked = true;
        if (SelectedModules().Length > 0)
        {
            // the check is the check's answer, not the client's (decided by the user,
            // 2026-05-18): "no differences were found" opens no applicable change
            fixture.NoChanges = "plan";
            await Run(Plan);
            fixture.NoChanges = null;
            check(ActiveOutcome?.Code == "NO_CHANGES" && deploymentLayout.Target.Text == text("installerWorkflowNoChanges") &&
                !apply.IsEnabled && draft.Plan is null && selectedDistribution is null &&
                releaseHint.Text != text("installerSelectionReady") &&
                // a call that outlived its answerer restores this, and a held refusal still
                // carries an answer: "building the plan" under a card that can no longer act
                releaseHint.Text != text("installerSelectionPlanning"),
                "a review with no change is the footer's line and leaves no 'ready' card");
            // an edit of the user's is the way to get a proposal again and says nothing
            {
                var checkbox = modules[SelectedModules()[0]];
                checkbox.IsChecked = false;
                checkbox.IsChecked = true;
            }
            check(ActiveOutcome is null, "an edit of the user's ends the 'no change' answer");
        }
        }
        finally
        {
            TargetUnreachable -= RecordUnreachable;
            RemovePreviewHooks();
            fixture.HostKeyToTrust = null;
            fixture.StableUnpublished = fixture.NewerInstalled = false;
            fixture.NoChanges = null;
            fixture.FailCatalog = false;
        }
    }
}

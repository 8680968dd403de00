/*
 * Drives the maintenance workspace through scripted scenarios against the preview coordinator
 * fixture, asserts UI and coordinator-call state at each step, and writes the passed checks, or
 * the failure, to a JSON file. AuditSelectionFlow runs the audits in sequence on the same
 * workspace and fixture, sharing one list of check names: check throws on a false condition, and
 * reject expects a CoordinatorException. AuditInputLock probes the plan lock and the cancel
 * buttons, first while a preparation is slowed by a delay and then while a response is held by a
 * gate. AuditDelayedObservations holds single coordinator answers and checks that answers arriving
 * late cannot overwrite newer state. The remaining helpers walk the visual tree or forward single
 * preview actions.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DallaRen.Installer;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// The window's flow test: the deployment states, the locked preparation and the late answers,
    /// with the passed checks (or the failure) proved into output.
    /// </summary>
    internal async Task AuditSelectionFlow(string output)
    {
        // Any coordinator other than the preview fixture is refused, because the audits drive
        // fixture-only settings such as delays, response gates and failure codes.
        if (coordinator is not PreviewCoordinatorClient fixture)
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        // Passed check names, in order. They are written out on success and on failure, so a
        // failure report shows how far the flow got.
        var checks = new List<string>();
        // A check is recorded only when ok is true; otherwise it throws with its own text, so the
        // first failed check ends the flow and its text becomes the failure message.
        void check(bool ok, string pass)
        {
            if (!ok) throw new InvalidOperationException(pass);
            checks.Add(pass);
        }
        // A stale or refused input must end in a coordinator refusal, never in a result.
        async Task reject(Func<Task> work, string name)
        {
            // Only a CoordinatorException counts as the expected refusal; any other exception
            // propagates unchanged.
            try { await work(); }
            catch (CoordinatorException) { checks.Add(name); return; }
            // Reached only when work completes normally, which is treated as a failure under the
            // same name.
            throw new InvalidOperationException(name);
        }
        try
        {
            // The audits share the checks list, so the final list accumulates the names from all
            // three in call order.
            await AuditDeploymentState(fixture, check, reject);
            await AuditInputLock(fixture, check);
            await AuditDelayedObservations(fixture, check, reject);
            // The success record also carries the fixture's ApplyCount.
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { ok = true, checks, applies = fixture.ApplyCount }));
        }
        catch (Exception exception)
        {
            // The failure record keeps the full exception text and the checks passed so far, then
            // rethrows so the caller also sees the failure.
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { ok = false, message = exception.ToString(), checks }));
            throw;
        }
    }

    /// <summary>Locks the plan while the preparation runs, through the paths that can end and forget it.</summary>
    async Task AuditInputLock(
        PreviewCoordinatorClient fixture,
        Action<bool, string> check)
    {
        // The page, the action, a loaded catalog and a reset invalidation give the plan a known
        // starting state before the lock is probed.
        SelectPage("installerResources");
        SetAction("install");
        await LoadReleaseCatalog(false);
        Invalidate(InvalidationReason.Reset, false);
        // The first key accepted by ModuleAllowed is taken. A null result means no module is
        // allowed, and the next check catches that before the null-forgiving dereference.
        var module = modules.Keys.FirstOrDefault(ModuleAllowed);
        check(module is not null, "a module can be selected before the locked preparation");
        modules[module!].IsChecked = true;
        var selected = SelectedModules();
        check(selected.Contains(module!), "the module is selected before the locked preparation");
        // These enabled-state snapshots let the later check prove that the lock restores exactly
        // the previous states, not merely that everything is enabled.
        var inputsBefore = lockedInputs.Select(c => c.IsEnabled).ToArray();
        var tilesBefore = modules.Values.Select(c => c.IsEnabled).ToArray();
        var left = false;
        // The local handler records whether BackRequested fired; the finally block further down
        // unsubscribes it.
        void OnPreparationBack() => left = true;
        BackRequested += OnPreparationBack;
        // A 60-second preparation delay keeps the preparation in flight far longer than the test's
        // own waits; the finally block resets it to zero.
        fixture.PreparationDelayMilliseconds = 60_000;
        try
        {
            var preparing = Run(Plan);
            // Polls at most 250 times at 20 ms each, roughly five seconds, for releaseCancellation
            // to appear. The loop ends either way, and the next check fails if it never appeared.
            for (var wait = 0; wait < 250 && releaseCancellation is null; wait++)
                await Task.Delay(20);
            check(commandActive && releaseCancellation is not null, "the preparation runs inside Run");
            check(lockedInputs.All(c => !c.IsEnabled)
                && modules.Values.All(c => !c.IsEnabled) && !action.IsEnabled && !releaseChannel.IsEnabled,
                "every plan input is locked while the preparation runs");
            check(SelectedModules().SequenceEqual(selected)
                && deploymentHeaders[deploymentLayout].Back.IsEnabled == false,
                "the lock keeps the selection and holds the header back");
            check(deploymentCancel is { IsEnabled: true, Content: string footerCancel }
                && footerCancel == text("installerResourceCancelPreparation"),
                "the footer cancel offers to cancel the preparation");
            // Only the footer cancel is on screen: the channel card's own is hidden while it is held.
            workspaceRoot.UpdateLayout();
            // UpdateLayout has just run so that the tree walk sees the latest visibility. The
            // count covers buttons whose string label equals the cancel-preparation text.
            check(VisibleButtons(deploymentLayout.View).Count(l =>
                l == text("installerResourceCancelPreparation")) == 1,
                "exactly one cancel of the preparation is on screen: the channel card has none of its own");

            // The header back and the footer cancel are one action, held and pressable by the lock: neither enabling
            // nor invoking wins over it, and the cancellation is always acknowledged.
            RequestBack();
            check(targetCancel is { IsEnabled: false, Content: string targetHeld }
                && targetHeld == text("installerWorkflowCancelPending")
                && deploymentCancel is { IsEnabled: false, Content: string held }
                && held == text("installerWorkflowCancelPending")
                && releaseHint.Text == text("installerResourceCancelling")
                && commandActive,
                "a pressed cancel is acknowledged in the same render and claims nothing as stopped");
            // The repeated presses on both paths must leave the requested cancellation and the
            // cancelling hint untouched.
            RequestBack();
            RequestPreparationCancel();
            // Pressing again - on either cancel - never leaves the running command, and dismisses nothing.
            check(releaseCancellation is { IsCancellationRequested: true }
                && releaseHint.Text == text("installerResourceCancelling"),
                "a second click on a requested cancellation is ignored");

            // WaitAsync bounds the wait to 10 seconds and throws TimeoutException past that, which
            // fails the flow through the outer catch.
            await preparing.WaitAsync(TimeSpan.FromSeconds(10));
            check(!left && CurrentPage == "installerResources" && !commandActive
                && draft.Plan is null && releaseHint.Text == text("installerResourceCancelled"),
                "the footer cancel cancels the preparation and keeps the page");
            // SequenceEqual is order-sensitive, so the features sent to ResolveInstallation must
            // match the selection in the same order.
            check(fixture.LastArguments("ResolveInstallation") is { } resolved
                && resolved.GetProperty("input").GetProperty("features").EnumerateArray()
                    .Select(v => v.GetString()).SequenceEqual(selected),
                "the locked tiles still reached the resolution");
            check(lockedInputs.Select(c => c.IsEnabled).SequenceEqual(inputsBefore)
                && modules.Values.Select(c => c.IsEnabled).SequenceEqual(tilesBefore),
                "the lock is released after the command");
            check(deploymentCancel is { IsEnabled: true, Content: string plainCancel }
                && plainCancel == text("installerCancel"),
                "the footer cancel is a plain cancel again");
        }
        finally
        {
            // The reset runs even when a check throws, so later runs are not slowed.
            fixture.PreparationDelayMilliseconds = 0;
        }

        // The pressed-back window must hold only where a press can reach it: once nothing is cancellable the back
        // is enabled again, and a page change or a closed notice clears it with no cancellation left to wait for.
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // RunContinuationsAsynchronously keeps the code awaiting these tasks from running inline
        // on the thread that completes them.
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every response is held until release completes. entered signals that a response is being
        // held, so the test knows the command is in flight.
        fixture.ResponseGate = async _ => {
            entered.TrySetResult();
            await release.Task;
        };
        try
        {
            var preparing = Run(Plan);
            await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // No cancellation token exists yet at this step, so the footer cancel must be disabled
            // even though a command is running.
            check(releaseCancellation is null && deploymentCancel?.IsEnabled == false
                && lockedInputs.All(c => !c.IsEnabled),
                "a step that cannot be cancelled holds the footer cancel and the inputs");
            // The bar added by a preparation needs a pass to exist; one visible bar on the view means the previous
            // bars are gone, since only the busy bar is ever invisible while a command runs.
            workspaceRoot.UpdateLayout();
            check(RunningBars() == 1,
                "exactly one running bar is visible on the resources page while a preparation runs");
            RequestBack();
            check(!left, "a held footer cancel does not leave the running command");
            SelectPage("installerOperations");
            check(returnTask is { IsEnabled: false }, "the task page opened during a command holds its return");
            workspaceRoot.UpdateLayout();
            check(RunningBars() == 1,
                "exactly one running bar is visible on the task page while a preparation runs");
            // Only a running task speaks for the command. An earlier task observed since is not it: the bar keeps
            // saying the preparation is working, so the notice that named it is not cleared.
            var newer = operationId.Text;
            // Temporarily points operationId at a different, earlier id and feeds the progress
            // display an update for it, to show that a settled unrelated task does not take over
            // the running bar.
            operationId.Text = "preview-earlier-task";
            progress.Update(operationId.Text, "installerCompleted", false, 100, null, true);
            UpdateRequestBar();
            workspaceRoot.UpdateLayout();
            check(RunningBars() == 1 && requestProgress.IsRunning,
                "a preparation keeps its running bar on a task page showing an unrelated settled task");
            // Restores the id observed before the detour.
            operationId.Text = newer;
            ReturnFromTask();
            check(!left && CurrentPage == "installerOperations",
                "a held task-page return does not leave the running command");
            SelectPage("installerResources");
            // ShowBusy is called directly here, standing in for a home action during the command.
            ShowBusy();
            check(feedback.IsOpen && feedback.Title == text("installerWorkflowRequestBusy"),
                "a home action during a command returns to it with the busy notice");
            // Lets the held response continue, so the preparation can finish and produce
            // draft.Plan.
            release.TrySetResult();
            await preparing.WaitAsync(TimeSpan.FromSeconds(10));
            check(draft.Plan is not null && lockedInputs.Select(c => c.IsEnabled).SequenceEqual(inputsBefore),
                "the review completes and releases the lock");
            check(!feedback.IsOpen || feedback.Title != text("installerWorkflowRequestBusy"),
                "the busy notice closes when the command it named ends");
        }
        finally
        {
            // Released again so that a failed check cannot leave the run blocked; TrySetResult
            // does nothing if the task is already completed.
            release.TrySetResult();
            fixture.ResponseGate = null;
            BackRequested -= OnPreparationBack;
        }
    }

    /// <summary>Bars shown with no progress at all: the busy bar is invisible while a command runs.</summary>
    int RunningBars()
    {
        var count = 0;
        void Visit(DependencyObject node)
        {
            // The walk is depth-first from workspaceRoot. A bar counts only when IsRunning is true
            // and IsEffectivelyVisible accepts it.
            if (node is ProgressDisplay bar && bar.IsRunning && IsEffectivelyVisible(bar))
                count++;
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                Visit(VisualTreeHelper.GetChild(node, index));
        }
        Visit(workspaceRoot);
        return count;
    }

    /// <summary>
    /// Runs Plan through Run, as the audit does, under the same preview-only guard.
    /// </summary>
    internal Task PreviewPrepareReview()
    {
        if (coordinator is not PreviewCoordinatorClient)
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        return Run(Plan);
    }

    /// <summary>
    /// The code is passed through unchanged.
    /// </summary>
    internal void PreviewTypeUpfrontActivation(string code) => AcceptUpfrontActivation(code);

    /// <summary>
    /// Same preview-only guard, then the footer cancel's action is invoked without a button press.
    /// </summary>
    internal void PreviewFooterCancel()
    {
        if (coordinator is not PreviewCoordinatorClient)
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        // Direct invocation, like the ownership preview controls: the press itself is the held-lock test's concern.
        RequestBack();
    }
    /// <summary>
    /// These members forward to the ownership object's preview members.
    /// </summary>
    internal bool PreviewClaimReady => ownership.PreviewReady;
    internal Task PreviewConfirmClaim(string user, string secret) => ownership.PreviewConfirm(user, secret);
    internal bool PreviewClaimLeaveHeld => ownership.PreviewLeaveHeld;
    internal void PreviewLeaveClaim() => ownership.PreviewLeave();
    /// <summary>
    /// Falls back to an empty string whenever the apply content is not a string.
    /// </summary>
    string FooterPrimaryText() => apply.Content as string ?? "";

    /// <summary>
    /// X of the button's top-left corner in deploymentLayout.View coordinates. For example, a
    /// button 40 pixels right of the view's left edge gives 40.
    /// </summary>
    double ButtonX(FrameworkElement button)
        => button.TransformToVisual(deploymentLayout.View).TransformPoint(new Windows.Foundation.Point(0, 0)).X;

    /// <summary>
    /// A collapsed element is skipped with its whole subtree. Only Collapsed is checked, and empty
    /// TextBlock texts are not collected.
    /// </summary>
    static List<string> VisibleTexts(DependencyObject root)
    {
        var found = new List<string>();
        void Visit(DependencyObject node)
        {
            if (node is UIElement element && element.Visibility == Visibility.Collapsed) return;
            if (node is TextBlock text && text.Text.Length > 0) found.Add(text.Text);
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                Visit(VisualTreeHelper.GetChild(node, index));
        }
        Visit(root);
        return found;
    }

    /// <summary>
    /// Only buttons whose Content is a string are listed, so buttons holding other elements as
    /// content are left out.
    /// </summary>
    static List<string> VisibleButtons(DependencyObject root)
    {
        var found = new List<string>();
        void Visit(DependencyObject node)
        {
            if (node is UIElement element && element.Visibility == Visibility.Collapsed) return;
            if (node is Button button && button.Content is string label) found.Add(label);
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                Visit(VisualTreeHelper.GetChild(node, index));
        }
        Visit(root);
        return found;
    }

    /// <summary>
    /// Each item's Tag is cast to string; the null-forgiving operator only silences the compiler
    /// and does not check the value.
    /// </summary>
    string[] ChannelTags() => releaseChannel.Items.OfType<ComboBoxItem>()
        .Select(i => (string)i.Tag!).ToArray();
    /// <summary>
    /// First throws InvalidOperationException when no item carries the given tag.
    /// </summary>
    void SelectChannel(string channel) => releaseChannel.SelectedItem =
        releaseChannel.Items.OfType<ComboBoxItem>().First(i => (string)i.Tag! == channel);

    async Task AuditDelayedObservations(
        PreviewCoordinatorClient fixture,
        Action<bool, string> check,
        Func<Func<Task>, string, Task> reject)
    {
        // Each interleaving holds one coordinator answer while the page moves on, then releases it late.
        var gate = new ResponseGateScope { fixture = fixture, reject = reject, workspace = this };
        // All arguments go unchanged to HoldResponseAsync: the held method name, the work that
        // triggers it, the action run while it is held, and the two flags.
        Task Interleave(string method, Func<Task> work, Func<Task> whileHeld, bool rejectStale, bool failResponse) =>
            gate.HoldResponseAsync(method, work, whileHeld, rejectStale, failResponse);
        // Target() is evaluated when the call runs, so the command uses the target current at that
        // moment.
        Task InvokeTargeted(Func<object, Task> call) => call(Target());
        await Interleave("PrepareComposite", Plan, () => Task.CompletedTask, false, false);
        check(draft.Plan is not null
                && apply.IsEnabled
                && targetInspectionFresh
                && EnvironmentName == "Renamed",
            "a rename keeps the review in flight and takes the new name");
        // Rebinds to the local target and inspects it before holding the next inspection.
        SetTarget(fixture.LocalTarget);
        await Inspect();
        await Interleave("Inspect", Inspect, () => reject(Inspect, "owned target inspection rejection"), true, false);
        check(inspection is null && !targetInspectionFresh, "late inspection cannot bind an old target to the new editor");
        SetTarget(fixture.LocalTarget);
        // Binds the operation id to the current target, so later polls name both.
        operationId.Text = "preview-operation-001";
        operationTarget = CurrentTarget;

        // Opening a task prepares the exact target it names first: reconnect over a forgotten window must not
        // deliver operation bytes through a runner this connection never conveyed.
        var priorSetup = fixture.FirstRunSetup;
        // The previous FirstRunSetup is saved and restored after both tool scenarios.
        fixture.FirstRunSetup = true;
        fixture.TargetToolsRequired = true;
        operationConnected = false;
        // The call count marks a starting point, so only calls made by this refresh are inspected.
        var toolStart = fixture.Calls.Count;
        await RefreshOperation();
        var toolCalls = fixture.Calls.Skip(toolStart).ToList();
        // PrepareTools must appear and must come before GetOperation. If GetOperation is absent,
        // IndexOf returns -1 and the comparison fails.
        check(toolCalls.IndexOf("PrepareTools") is >= 0 and var tools
            && tools < toolCalls.IndexOf("GetOperation"),
            "task reconnect prepares the bound target tools before reading the task");
        operationConnected = false;
        fixture.TargetToolsRequired = true;
        fixture.TargetToolsFailure = "TARGET_RUNNER_VERIFICATION_FAILED";
        toolStart = fixture.Calls.Count;
        try
        {
            await RefreshOperation();
            // Reached only if the refresh succeeds despite the tool failure. The catch below
            // matches only that code, so any other error propagates.
            throw new InvalidOperationException("failed task tools were accepted");
        }
        catch (CoordinatorException error) when (error.Code == "TARGET_RUNNER_VERIFICATION_FAILED")
        {
        }
        // No GetOperation may follow the failed tool preparation.
        check(!fixture.Calls.Skip(toolStart).Contains("GetOperation"),
            "tool failure prevents reads through an unverified runner");
        // Clears the failure settings so the interleavings below run against working tools.
        fixture.TargetToolsFailure = null;
        fixture.TargetToolsRequired = false;
        fixture.FirstRunSetup = priorSetup;

        SetTarget(fixture.LocalTarget);
        operationId.Text = "preview-operation-001";
        operationTarget = CurrentTarget;
        // The same id is bound to the same local target again before each interleaving, so every
        // scenario starts from a matching operation binding.
        await Interleave("GetOperation", RefreshOperation,
            () => reject(RefreshOperation, "older targeted task poll rejection"), false, false);
        check(currentOperation is null && !operationConnected,
            "same operation ID on another target cannot accept a late poll");
        SetTarget(fixture.LocalTarget);
        operationId.Text = "preview-operation-001";
        operationTarget = CurrentTarget;
        await Interleave("GetOperation", RefreshOperation,
            () => reject(RefreshOperation, "late targeted task failure rejection"), false, true);
        check(currentOperation is null && !operationConnected,
            "late poll failure cannot disconnect or overwrite the newly selected target");

        SetTarget(fixture.LocalTarget);
        operationId.Text = "preview-operation-001";
        operationTarget = CurrentTarget;
        await Interleave("GetOperation", RefreshOperation, () => Task.CompletedTask, false, false);
        // Value reads the state property of the observation; a plain held poll must leave it
        // cancelled.
        check(currentOperation is { } cancelled && Value(cancelled, "state") == "cancelled",
            "older poll cannot regress a newer authoritative observation");
        // The Cancel acknowledgement is held and released late; afterwards the observed state must
        // still be running.
        await Interleave("Cancel",
            () => InvokeTargeted(target => coordinator.CallAsync("Cancel", new { target, operationId = operationId.Text })),
            () => Task.CompletedTask, false, false);
        check(currentOperation is { } stillCancelled && Value(stillCancelled, "state") == "running",
            "late command acknowledgement cannot overwrite a newer task observation");
    }

}

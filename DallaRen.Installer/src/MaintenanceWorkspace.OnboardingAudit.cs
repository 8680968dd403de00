/*
 * Runs two preview-only audits against a PreviewCoordinatorClient fixture: one for the first-run
 * onboarding wizard and one for product-version reads that depend on target tools. Each audit
 * drives the real workspace methods in a fixed sequence and toggles fixture flags to force the
 * approvals, rejections and failures it needs. A local check either records its description as
 * passed or throws with that description as the message. Both audits write an indented JSON report
 * to the output path, on success and on failure, and a failure report is followed by a rethrow.
 * The helpers below rebuild the onboarding flow between scenarios, so each scenario begins from a
 * fresh flow over the shared fixture state.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ComboBoxItem = Microsoft.UI.Xaml.Controls.ComboBoxItem;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using ProgressBar = Microsoft.UI.Xaml.Controls.ProgressBar;
using ProgressRing = Microsoft.UI.Xaml.Controls.ProgressRing;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Scenarios run in order and share fixture state such as call logs and counters, so each one
    /// takes its own baselines before acting and compares against them afterwards.
    /// </summary>
    public async Task AuditOnboarding(string output, Func<string, Task> capture, Func<ContentDialog, Task> captureDialog = null)
    {
        // Any coordinator that is not the preview fixture is rejected before any workspace or
        // fixture state is touched.
        if (coordinator is not PreviewCoordinatorClient fixture)
        {
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        }

        var checks = new List<string>();
        // Stands in for the browser handoff so that binding steps can reach their pending wait
        // without opening anything.
        previewBindingBrowser = _ => Task.FromResult(true);
        // The first unmet expectation aborts the audit, so the report's checks list holds exactly
        // the passes that came before it.
        void check(bool ok, string pass)
        {
            if (!ok)
            {
                throw new InvalidOperationException(pass);
            }
            checks.Add(pass);
        }
        try
        {
            // Starts a deployment without AI on a server that reports no administrator yet.
            await ShowOnboarding(false, "uninitialized");
            check(onboarding.Administrator == "absent" && !setupCreate.IsEnabled, "empty fields cannot create an administrator");
            await capture("administrator");
            // Fills both password boxes with the same value, so the next line alone makes the
            // confirmation differ.
            KeepCompletionOnlySurfaceVisible();
            setupConfirmation.Password = "mismatch";
            check(!setupCreate.IsEnabled, "password confirmation mismatch is blocked");
            setupConfirmation.Password = "Preview-only-42";
            await SubmitFirstAdministrator();
            // Without AI, the flow must complete on administrator creation alone and never ask for
            // binding authorization.
            check(onboarding.Complete && !fixture.Calls.Contains("AuthorizeAIBinding"), "non-AI installation still creates administrator and omits binding");
            check(setupPassword.Password.Length == 0 && setupConfirmation.Password.Length == 0, "creation clears both password controls");
            await capture("complete-without-ai");

            await ShowOnboarding(true, "initialized");
            // Baseline for the check at 102, which proves that binding adds no administrator
            // creation.
            int creations = fixture.Calls.Count(call => call == "CreateFirstAdministrator");
            check(setupCreate.Visibility == Visibility.Collapsed && !onboarding.Complete, "existing administrator skips creation and still needs AI verification");
            await capture("existing-administrator");
            // The fixture now refuses the credentials, so the next submit fails at authorization.
            fixture.RejectAIBindingAuthorization = true;
            KeepCompletionOnlySurfaceVisible();
            await SubmitAIBinding();
            check(!onboarding.Complete && setupError.Visibility == Visibility.Visible, "wrong credentials show failure without completion");
            await capture("authorization-failed");
            // After a plain denial nothing is pending on the server, so neither skipping nor
            // closing may add a CancelAIBinding call to this count.
            int deniedCancelCalls = fixture.Calls.Count(call => call == "CancelAIBinding");
            await onboarding.SkipAsync();
            check(onboarding.Skipped && onboarding.Complete && !onboarding.CancellationUnconfirmed && fixture.Calls.Count(call => call == "CancelAIBinding") == deniedCancelCalls, "first explicit denial skips without invoking no-operation cancel");
            await capture("authorization-denied-skipped");
            // Repeats the denial on a fresh flow to show that closing, and not only skipping,
            // settles without a cancel request.
            await ShowOnboarding(true, "initialized");
            fixture.RejectAIBindingAuthorization = true;
            KeepCompletionOnlySurfaceVisible();
            await SubmitAIBinding();
            check(await StopOnboardingAsync() && fixture.Calls.Count(call => call == "CancelAIBinding") == deniedCancelCalls, "first explicit denial closes without getting trapped by cancel 401");
            await ShowOnboarding(true, "initialized");
            fixture.RejectAIBindingAuthorization = true;
            KeepCompletionOnlySurfaceVisible();
            await SubmitAIBinding();
            // Authorization is allowed again and the credentials are retyped, so the bind button
            // should become enabled once the flow re-renders.
            fixture.RejectAIBindingAuthorization = false;
            KeepCompletionOnlySurfaceVisible();
            // Polls for at most 50 turns of 20 ms, about one second, refreshing layout each turn,
            // and stops early once the button is enabled.
            for (var turn = 0; turn < 50 && !setupBind.IsEnabled; turn++)
            {
                await Task.Delay(20);
                workspaceRoot.UpdateLayout();
            }

            await capture("authorization-retry-ready");
            // On failure the message carries a snapshot of the flow and control state, so a report
            // alone can show why the retry stayed disabled.
            check(setupBind.IsEnabled && !onboarding.CancellationUnconfirmed, $"correct-password retry remains available after first denial (busy={onboarding?.Busy}, cancellation={onboarding?.CancellationUnconfirmed}, binding={onboarding?.Binding}, enabled={setupBind.IsEnabled}, localEnabled={setupBind.ReadLocalValue(Control.IsEnabledProperty)}, usernamePresent={setupUsername.Text.Length > 0}, passwordPresent={setupPassword.Password.Length > 0}, shown={setupCard?.Visibility}, current={OnboardingCurrent}, readback={completionReadbackVerified}, connected={operationConnected}, command={commandActive})");
            // Holds this flow in a local so the checks below read the flow that was submitted,
            // whatever later happens to the onboarding field.
            var activeFlow = onboarding ?? throw new InvalidOperationException("Onboarding flow was not created");
            // Not awaited yet: the submission waits on browser confirmation, and the audit
            // inspects that wait while it is still running.
            Task pending = SubmitAIBinding();
            // Waits up to 100 turns of 10 ms for the flow to report a pending binding.
            for (var turn = 0; turn < 100 && !activeFlow.Pending; turn++)
            {
                await Task.Delay(10);
            }

            check(activeFlow.Pending && setupSkip.IsEnabled, "browser wait offers skipping");
            await capture("browser-confirmation");
            // Lets the fixture's readback report the binding, which is what allows the pending
            // submission to finish; the wait is capped at ten seconds.
            fixture.AIBindingState = "bound";
            await pending.WaitAsync(TimeSpan.FromSeconds(10));
            check(activeFlow.Complete && activeFlow.Binding == "bound" && fixture.Calls.Count(call => call == "CreateFirstAdministrator") == creations, "binding needs actual bound readback and never recreates administrator");
            // The aiBinding object sent to StartAIBinding must have no properties, so no system
            // name is chosen locally.
            check(fixture.LastArguments("StartAIBinding").Value.GetProperty("aiBinding").EnumerateObject().Count() == 0, "binding starts without a local system name");
            check(setupStatus.Text.Contains(fixture.AIBindingSystemName) && activeFlow.SystemName == fixture.AIBindingSystemName, "server-generated system name is shown as read-only status");
            check(setupFields.Children.OfType<TextBox>().Count() == 2 && setupFields.Children.OfType<PasswordBox>().Count() == 2, "onboarding has only administrator inputs and no system-name input");
            await capture("complete-bound");

            // Resets the fixture so that a new binding stays pending instead of completing.
            fixture.AIBindingState = "unbound";
            await ShowOnboarding(true, "initialized");
            KeepCompletionOnlySurfaceVisible();
            pending = SubmitAIBinding();
            for (var turn = 0; turn < 100 && !onboarding.Pending; turn++)
            {
                await Task.Delay(10);
            }
            int cancelled = fixture.AIBindingCancelCount;
            // The next cancel fails upstream, so the skip cannot be confirmed.
            fixture.AIBindingFailure = "AI_BINDING_CANCEL_PENDING";
            await onboarding.SkipAsync();
            // The submission is awaited after the skip so its outcome is settled before the state
            // is checked.
            await pending;
            check(onboarding.CancellationUnconfirmed && !onboarding.Complete && !onboarding.Skipped && setupError.Visibility == Visibility.Visible, "upstream cancellation failure remains visible and blocks completion");
            check(setupFields.Visibility == Visibility.Collapsed
                && setupStatus.Text.Contains(text("installerOnboardingCancelling"))
                && setupSkip.Content as string == text("installerOnboardingRetryCancel"),
                "unconfirmed cancellation hides credentials and renders retry cancellation instead of browser waiting");
            await capture("cancellation-unconfirmed");
            // Declining to leave must return false and leave the unconfirmed state in place.
            check(!await StopOnboardingWithExitChoice(false)
                && onboarding.CancellationUnconfirmed
                && !onboarding.Complete,
                "staying keeps cancellation uncertainty visible");
            // Agreeing to leave returns true, yet the flow must still be neither complete nor
            // skipped.
            check(await StopOnboardingWithExitChoice(true)
                && onboarding.CancellationUnconfirmed
                && !onboarding.Complete
                && !onboarding.Skipped,
                "explicit exit permission is not a cancellation or completion receipt");
            // Clears the consent recorded by the previous call so it does not carry into the
            // following scenarios.
            onboardingExitAcknowledged = false;

            // An expired challenge must send the operator back through administrator verification
            // instead of reporting a cancellation.
            fixture.AIBindingFailure = "AI_BINDING_EXPIRED";
            await onboarding.SkipAsync();
            check(onboarding.CancellationExpired && !onboarding.Complete && setupFields.Visibility == Visibility.Visible && setupBind.Visibility == Visibility.Visible, "expired cancellation requires fresh administrator verification without claiming cancelled");
            await capture("cancellation-expired");
            // With the failure cleared, this skip succeeds; the count is compared with the
            // baseline taken before the two failed attempts, so those attempts must have left it
            // unchanged and this one must raise it by exactly one.
            fixture.AIBindingFailure = null;
            await onboarding.SkipAsync();
            check(onboarding.Skipped && onboarding.Complete && fixture.AIBindingCancelCount == cancelled + 1, "skip cancels challenge before displaying completion");
            await capture("binding-skipped");

            await ShowOnboarding(true, "initialized");
            KeepCompletionOnlySurfaceVisible();
            pending = SubmitAIBinding();
            for (var turn = 0; turn < 100 && !onboarding.Pending; turn++)
            {
                await Task.Delay(10);
            }
            cancelled = fixture.AIBindingCancelCount;
            // Closing while the binding is pending must succeed by cancelling it; the submission
            // is awaited afterwards to let it finish.
            check(await StopOnboardingAsync(), "closing settles the challenge");
            await pending;
            check(fixture.AIBindingCancelCount == cancelled + 1 && setupPassword.Password.Length == 0, "close cancels once and clears credentials");

            await ShowOnboarding(false, "uninitialized");
            // Creation fails in a way that leaves unknown whether the administrator was committed.
            fixture.FirstAdministratorFailure = "FIRST_ADMIN_UNAVAILABLE";
            KeepCompletionOnlySurfaceVisible();
            await SubmitFirstAdministrator();
            check(onboarding.Administrator == "unknown" && !onboarding.Complete && setupCheck.IsEnabled, "uncertain creation offers authoritative recheck");
            await capture("administrator-unknown");
            // Baseline for the next check: the recheck must not submit the password again.
            creations = fixture.Calls.Count(call => call == "CreateFirstAdministrator");
            fixture.FirstAdministratorFailure = null;
            // The fixture now reports that an administrator exists, which is the result CheckAsync
            // has to observe.
            fixture.FirstAdministratorState = "initialized";
            await onboarding.CheckAsync();
            check(onboarding.Complete && fixture.Calls.Count(call => call == "CreateFirstAdministrator") == creations, "recheck observes committed administrator without password replacement");

            // A reopened pending binding must neither present a stale completion screen nor
            // hide the wizard. Re-enter onboarding and establish the server's authoritative
            // state before offering binding.
            await ReopenPendingOnboarding();
            check(setupFields.Visibility == Visibility.Visible
                && setupBind.Visibility == Visibility.Visible
                && !setupBind.IsEnabled
                && setupStatus.Text.Contains(text("installerOnboardingPendingVerification")),
                "reopened pending offers fresh verification instead of silently waiting");
            await capture("reopened-pending");
            cancelled = fixture.AIBindingCancelCount;
            await onboarding.SkipAsync();
            check(fixture.AIBindingCancelCount == cancelled + 1 && onboarding.Complete && onboarding.Skipped, "reopened ordinary pending skip actually cancels");

            // Reopens a pending binding, then makes the cancel request fail so that closing cannot
            // settle it.
            await ReopenPendingOnboarding();
            fixture.AIBindingFailure = "AI_BINDING_UNAVAILABLE";
            int cancelRequests = fixture.Calls.Count(call => call == "CancelAIBinding");
            // Closing returns false after exactly one cancel request, and the flow stays pending
            // with its cancellation unconfirmed.
            check(!await StopOnboardingAsync()
                && fixture.Calls.Count(call => call == "CancelAIBinding") == cancelRequests + 1
                && onboarding?.Pending == true
                && onboarding.CancellationUnconfirmed
                && !onboarding.Complete,
                "reopened ordinary pending close failure remains unknown");
            await capture("reopened-pending-cancel-failed");
            // With the failure cleared, a second close must send a new cancellation and succeed.
            fixture.AIBindingFailure = null;
            check(await StopOnboardingAsync(), "reopened pending close retries a real cancellation");

            // The fresh administrator gate for a reopened pending handoff: the browser
            // opens only once binding has been authorized again.
            await ReopenPendingOnboarding();
            // Completed when the flow invokes its browser opener, which marks the moment of
            // handoff.
            var browserOpened = new TaskCompletionSource();
            previewBindingBrowser = _ =>
            {
                browserOpened.TrySetResult();
                return Task.FromResult(true);
            };
            KeepCompletionOnlySurfaceVisible();
            pending = SubmitAIBinding();
            // At the moment of handoff, the reopened flow must already be authorized and pending.
            await browserOpened.Task.WaitAsync(TimeSpan.FromSeconds(10));
            check(
                onboarding.BindingAuthorized && onboarding.Pending,
                "reopened pending continuation verifies before opening the browser");
            fixture.AIBindingState = "bound";
            await pending.WaitAsync(TimeSpan.FromSeconds(10));
            check(
                onboarding.Complete && onboarding.Binding == "bound",
                "reopened pending continuation uses authoritative binding readback");
            // Restores the default opener for the remaining scenarios.
            previewBindingBrowser = _ => Task.FromResult(true);

            // Leaving the onboarding page is also a settling decision. The navigation guard must
            // cancel the pending challenge before returning home.
            fixture.AIBindingState = "unbound";
            await ShowOnboarding(true, "initialized");
            KeepCompletionOnlySurfaceVisible();
            pending = SubmitAIBinding();
            for (var turn = 0; turn < 100 && !onboarding.Pending; turn++)
            {
                await Task.Delay(10);
            }
            cancelled = fixture.AIBindingCancelCount;
            // Completed by the BackRequested handler, proving that navigation actually happened.
            var returned = new TaskCompletionSource();
            void Returned() => returned.TrySetResult();
            BackRequested += Returned;
            try
            {
                // Starts the return home, which passes through the navigation guard while the
                // binding is pending.
                ReturnFromTask();
                await returned.Task.WaitAsync(TimeSpan.FromSeconds(10));
                await pending;
            }
            finally
            {
                // Unsubscribes even when the ten-second waits throw.
                BackRequested -= Returned;
            }
            // After returning home the onboarding flow has been released, and exactly one cancel
            // was performed.
            check(fixture.AIBindingCancelCount == cancelled + 1 && onboarding == null, "returning home cancels the pending binding before navigating");
            // Across every scenario, the preview never applied or activated an installation.
            check(fixture.ApplyCount == 0 && !fixture.Calls.Contains("Activate"), "onboarding preview performed no installation or activation");
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { ok = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception)
        {
            // Records the exception text together with the checks that had already passed, then
            // rethrows so the caller still sees the failure.
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { ok = false, message = exception.ToString(), checks }, new JsonSerializerOptions { WriteIndented = true }));
            throw;
        }
    }

    /// <summary>
    /// Preview only: the first-run card as a fresh completed deployment with or without AI shows it,
    /// against a fixture whose first administrator is in the given state.
    /// </summary>
    private async Task ShowOnboarding(bool ai, string administratorState)
    {
        // Stops any current flow first, so each call starts a new flow and never runs two at once.
        var fixture = Fixture;
        await StopOnboardingAsync();
        fixture.FirstAdministratorState = administratorState;
        var target = fixture.LocalTarget;
        // The environment id is "preview-env-" followed by the target's id;
        // ReopenPendingOnboarding derives the same value so that it reaches the same server-side
        // binding.
        var identity = new OnboardingTarget(target, "preview-env-" + Value(target, "id"), operationId.Text, ai);
        // The payload factory runs at request time, so Credentials() reads whatever the fields
        // contain when binding is requested.
        var binding = new InstallerBindingSession(coordinator, identity, () => new
        {
            identity.EnvironmentId,
            Target = target,
            Credentials = Credentials(),
            OperationId = identity.OperationId
        }, null);
        var flow = new FirstRunOnboarding(coordinator, identity, () => new { }, binding,
            uri => previewBindingBrowser(uri));
        onboarding = flow;
        // The binding watch answers off the UI thread; the card is drawn on it.
        flow.Changed += () =>
        {
            // Renders directly on the UI thread and queues the render otherwise.
            if (window.DispatcherQueue.HasThreadAccess) RenderOnboarding();
            else window.DispatcherQueue.TryEnqueue(RenderOnboarding);
        };
        SelectPage("installerOperations");
        // Marks the connection and the completion readback as verified, so the onboarding card is
        // allowed to appear.
        operationConnected = completionReadbackVerified = true;
        // Establishes the server's administrator and binding state before the first render.
        await flow.CheckAsync();
        RenderOnboarding();
    }

    /// <summary>
    /// Preview only: keeps the card that only a verified completion shows on screen, and types the
    /// preview administrator back in as an operator would before the next submit.
    /// </summary>
    private void KeepCompletionOnlySurfaceVisible()
    {
        // Reasserts the verified flags before filling the fields, in case an earlier step cleared
        // them.
        operationConnected = completionReadbackVerified = true;
        setupUsername.Text = "preview-admin";
        // The chained assignment sets the password and its confirmation to the same value, so the
        // two match.
        setupPassword.Password = setupConfirmation.Password = "Preview-only-42";
        RenderOnboarding();
    }

    /// <summary>
    /// Preview only: a binding an earlier installer session left pending on the server, reopened by
    /// a fresh wizard whose own session has not been authorized yet.
    /// </summary>
    private async Task ReopenPendingOnboarding()
    {
        // Closes the current wizard, then authorizes and starts a binding directly through the
        // coordinator with the same identity, which leaves the server with a pending binding that
        // the fresh wizard has not authorized.
        await StopOnboardingAsync();
        var target = Fixture.LocalTarget;
        var earlier = new { target, environmentId = "preview-env-" + Value(target, "id"), operationId = operationId.Text };
        await coordinator.CallAsync("AuthorizeAIBinding", earlier);
        await coordinator.CallAsync("StartAIBinding", earlier);
        await ShowOnboarding(true, "initialized");
    }

    /// <summary>
    /// Preview only: the exit question of PrepareOnboardingExitAsync answered by the audit. Leaving
    /// is consent to go, never a receipt that the binding was cancelled.
    /// </summary>
    private async Task<bool> StopOnboardingWithExitChoice(bool exit)
    {
        // A successful stop returns true and leaves the acknowledgement untouched; only a failed
        // stop records the answer, and the answer is also returned.
        if (await StopOnboardingAsync()) return true;
        onboardingExitAcknowledged = exit;
        return exit;
    }

    /// <summary>
    /// Uses the same check and report pattern as the onboarding audit, running the target-tool
    /// checks and then product selection.
    /// </summary>
    public async Task AuditProductVersions(string output)
    {
        if (coordinator is not PreviewCoordinatorClient fixture)
        {
            throw new InvalidOperationException("the product audit requires preview fixtures");
        }

        var checks = new List<string>();
        void check(bool ok, string pass)
        {
            if (!ok)
            {
                throw new InvalidOperationException(pass);
            }
            checks.Add(pass);
        }
        try
        {
            await AuditProductTargetTools(fixture, check);
            await VerifyProductSelectionAsync(fixture, check);
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { ok = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception)
        {
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { ok = false, message = exception.ToString(), checks }, new JsonSerializerOptions { WriteIndented = true }));
            throw;
        }
    }

    async Task AuditProductTargetTools(PreviewCoordinatorClient fixture, Action<bool, string> check)
    {
        // Runs the same sequence against the remote target and then the local one.
        foreach (JsonElement targetValue in new[] { fixture.RemoteTarget, fixture.LocalTarget })
        {
            var target = targetValue;
            SetTarget(target);
            // Without required tools, the first catalog load reports the installed version 0.6.0.
            fixture.TargetToolsRequired = false;
            await Inspect();
            SetAction("upgrade");
            await LoadReleaseCatalog();
            check(productCurrentVersion == "0.6.0" && installedProduct.Text.Contains("0.6.0"), "the fixture first reads the installed product from the catalog");
            // Once tools are required, a fresh inspection has no product version, and the earlier
            // catalog version must vanish from the display.
            fixture.TargetToolsRequired = true;
            await Inspect();
            check(Value(inspection.Value, "productVersion") == "", "old target tools cannot report the installed product");
            check(installedProduct.Text.Contains(text("installerProductUnknown")) && !installedProduct.Text.Contains("0.6.0"), "a fresh inspection without a verified version clears the earlier catalog version");

            // Snapshots the call count so that only calls made by this load are examined.
            int start = fixture.Calls.Count;
            await LoadReleaseCatalog();
            var metadataCalls = fixture.Calls.Skip(start).ToList();
            // IndexOf returns -1 for a missing call: PrepareTools at 0 with ListProductReleases at
            // 2 passes, while a missing ListProductReleases gives -1 and fails the comparison.
            check(metadataCalls.IndexOf("PrepareTools") >= 0 && metadataCalls.IndexOf("PrepareTools") < metadataCalls.IndexOf("ListProductReleases"), "target tools are prepared before product reads on " + Value(target, "transport"));
            check(productSelectionValid && productCurrentVersion == "0.6.0", "fresh tool readback restores installed version and enables upgrade selection");

            start = fixture.Calls.Count;
            // A refresh once the tools are ready must not upload them again.
            await LoadReleaseCatalog(userEdit: true);
            check(!fixture.Calls.Skip(start).Contains("PrepareTools"), "ready target tools are not uploaded again on refresh");

            fixture.TargetToolsRequired = true;
            // Tool verification is made to fail, and the fresh inspection requires the tools
            // again.
            fixture.TargetToolsFailure = "TARGET_RUNNER_VERIFICATION_FAILED";
            await Inspect();
            start = fixture.Calls.Count;
            try
            {
                await LoadReleaseCatalog(userEdit: true);
                // Reached only if the load did not throw; this exception does not match the filter
                // below, so it escapes to the failure report.
                throw new InvalidOperationException("failed tool preparation was accepted");
            }
            catch (CoordinatorException exception) when (exception.Code == "TARGET_RUNNER_VERIFICATION_FAILED")
            {
            }
            check(!fixture.Calls.Skip(start).Contains("ListProductReleases") && !productSelectionValid && !draft.Plan.HasValue, "failed preparation stops product reads and clears actionable plans");
            // With the failure cleared, a refresh must prepare the tools and restore a valid
            // selection.
            fixture.TargetToolsFailure = null;
            await LoadReleaseCatalog(userEdit: true);
            check(productSelectionValid, "retry prepares the tools and recovers version selection");
        }

        // Interrupts tool preparation in two ways: false cancels the release load, and true
        // switches the target.
        foreach (bool changeTarget in new[] { false, true })
        {
            fixture.TargetToolsRequired = true;
            await Inspect();
            int start = fixture.Calls.Count;
            var entered = new TaskCompletionSource();
            var reply = new TaskCompletionSource();
            // Holds the PrepareTools reply until the audit releases it and signals when the load
            // reaches it; every other method answers immediately.
            fixture.ResponseGate = method =>
            {
                if (method != "PrepareTools")
                {
                    return Task.CompletedTask;
                }
                entered.TrySetResult();
                return reply.Task;
            };
            // Not awaited, so the audit can interrupt the load while it waits inside PrepareTools.
            Task load = LoadReleaseCatalog(userEdit: true);
            try
            {
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
                if (changeTarget)
                {
                    SetTarget(fixture.RemoteTarget);
                }
                else
                {
                    releaseCancellation.Cancel();
                }
                // Releases the held reply only after the interruption, so the load resumes already
                // cancelled or retargeted.
                reply.TrySetResult();
                // A target change may fail with PLAN_INPUT_CHANGED; any other exception, and any
                // exception in the cancel case, escapes the audit.
                try { await load.WaitAsync(TimeSpan.FromSeconds(10)); }
                catch (CoordinatorException exception) when (changeTarget && exception.Code == "PLAN_INPUT_CHANGED") { }
                check(!fixture.Calls.Skip(start).Contains("ListProductReleases") && !productSelectionValid && !draft.Plan.HasValue, "cancelled or changed-target preparation cannot continue product selection");
            }
            finally
            {
                // Clears the gate and completes the reply even on failure, so no later call is
                // held and no load is left waiting.
                fixture.ResponseGate = null;
                reply.TrySetResult();
            }
        }
    }
}

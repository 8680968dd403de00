/*
 * Drives the maintenance workspace's jobs end to end against PreviewCoordinatorClient, a
 * coordinator whose answers are set by the scenario name given to its constructor and by switches
 * set between calls, such as InspectFailure, ResponseGate, PlanRefusal or BackupCount. Each fact
 * makes the coordinator calls a page would make, then passes the JSON replies or the
 * CoordinatorException codes to the presentation and policy types and checks the state, resource
 * key or decision they return. Call order and arguments are checked through the client's Calls
 * list and LastArguments. The helpers keep requests uniform: T returns most keys unchanged so that
 * assertions can name the key that was chosen, Operation builds the standard operation request,
 * and Onboarding wires a FirstRunOnboarding to the client with a scripted browser.
 */
using System.Text.Json;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>
/// The maintenance workspace's jobs through the code it calls, with the project's preview coordinator
/// answering: the calls each job makes and the state or failure the page is drawn from.
/// </summary>
public class WorkspaceJobsTests
{
    /// <summary>
    /// The environment id that Onboarding, the activation request and the uninstall plans all
    /// carry; assertions compare the coordinator's echoed ids against it.
    /// </summary>
    const string LocalEnvironment = "preview-env-DallaRenRuntime";

    /// <summary>
    /// Most keys come back as themselves, so a message built from resources reads as the chosen
    /// keys. Only two keys get templates, so their formatting shows: "{0} / {1}" turns a title key
    /// and a hint key into "title / hint".
    /// </summary>
    static string T(string key) => key switch
    {
        "installerBackupListFailed" => "{0} / {1}",
        "installerBackupFoundMany" => "{0} backups",
        _ => key
    };

    /// <summary>
    /// Reads a field through MaintenancePresentation.Text, the same reader the pages use.
    /// </summary>
    static string Text(JsonElement value, string key) => MaintenancePresentation.Text(value, key);

    /// <summary>
    /// The default id matches the one Onboarding gives its identity, so both address the same
    /// preview task. The credentials are an empty object.
    /// </summary>
    static object Operation(PreviewCoordinatorClient coordinator, string id = "preview-operation-001") =>
        new { operationId = id, target = coordinator.LocalTarget, credentials = new { } };

    static FirstRunOnboarding Onboarding(PreviewCoordinatorClient coordinator, bool ai, Func<Uri, Task<bool>>? browser = null)
    {
        // The binding session gets a factory rather than an object, so each call it makes builds a
        // fresh request carrying the identity's environment and operation ids with the local
        // target.
        var target = coordinator.LocalTarget;
        var identity = new OnboardingTarget(target, LocalEnvironment, "preview-operation-001", ai);
        var binding = new InstallerBindingSession(coordinator, identity,
            () => new { identity.EnvironmentId, Target = target, Credentials = new { }, identity.OperationId });
        // With no browser given, the default callback reports success at once and opens nothing.
        return new FirstRunOnboarding(coordinator, identity, () => new { }, binding,
            browser ?? (_ => Task.FromResult(true)), TimeSpan.FromMilliseconds(10));
    }

    // Deploy and module changes

    [Fact]
    public async Task DeployAppliesThePlanWithApplyAndModuleChangesWarnOfRunningAIWork()
    {
        // The "empty" scenario plans a fresh install of two modules. The plan's own target is
        // reused for DescribePlan, and its operationId for GetOperation.
        await using var coordinator = new PreviewCoordinatorClient("empty");
        var plan = await coordinator.CallAsync("Plan",
            new { target = coordinator.LocalTarget, modules = new[] { "server", "alchemist" }, action = "install" });
        var description = await coordinator.CallAsync("DescribePlan", new { target = plan.GetProperty("target"), plan });
        await coordinator.CallAsync("Apply", new { plan, acceptanceToken = "", credentials = new { } });
        var record = await coordinator.CallAsync("GetOperation", Operation(coordinator, Text(plan, "operationId")));

        // The plan description in this scenario reports no AI runs, so no notice is shown.
        Assert.Equal(AiRunsNoticeKind.None, AiRunsNotice.Classify(AiRunsNotice.Read(description), true));
        // The task page: both modules are done and the last shared step runs.
        Assert.Equal([("server", "completed"), ("alchemist", "completed"), ("", "running")],
            TaskProgressPresentation.Rows(record).Select(row => (row.ModuleId, row.State)));

        // A second client on a scenario with AI work running, where upgrading the alchemist module
        // is classified as Running.
        await using var upgrade = new PreviewCoordinatorClient("resources-ai-runs");
        var upgradePlan = await upgrade.CallAsync("Plan",
            new { target = upgrade.LocalTarget, modules = new[] { "alchemist" }, action = "upgrade" });
        var upgradeDescription = await upgrade.CallAsync("DescribePlan",
            new { target = upgradePlan.GetProperty("target"), plan = upgradePlan });
        Assert.Equal(AiRunsNoticeKind.Running, AiRunsNotice.Classify(AiRunsNotice.Read(upgradeDescription), true));

        // A plan with nothing chosen is the operator's to fix, not a failure of the change.
        var empty = await Assert.ThrowsAsync<CoordinatorException>(() => upgrade.CallAsync("Plan",
            new { target = upgrade.LocalTarget, modules = Array.Empty<string>(), action = "repair" }));
        // The empty module list comes back as an exception whose code IsInputRefusal accepts.
        Assert.True(CoordinatorFailurePresentation.IsInputRefusal(empty.Code));
    }

    [Fact]
    public async Task AnAppliedPlanIsWatchedAsTheTaskApplyReturned()
    {
        await using var coordinator = new PreviewCoordinatorClient("installed");
        var plan = await coordinator.CallAsync("Plan",
            new { target = coordinator.RemoteTarget, modules = new[] { "server" }, action = "upgrade" });
        // Apply gets an empty acceptance token and empty credentials, and its reply is checked
        // against the same id and target as the later poll.
        var applied = await coordinator.CallAsync("Apply", new { plan, acceptanceToken = "", credentials = new { } });
        // The task page is bound to the plan's operation and target; Apply's reply and the poll's
        // records must name that task, or the page stops with OPERATION_IDENTITY_CHANGED.
        var (id, target) = (Text(plan, "operationId"), plan.GetProperty("target"));
        Assert.True(InstallerOperationPolicy.MatchesBoundTask(applied, id, target));
        var record = await coordinator.CallAsync("GetOperation", new { target, operationId = id, credentials = new { } });
        Assert.True(InstallerOperationPolicy.MatchesBoundTask(record, id, target));
    }

    [Fact]
    public async Task ReleaseCatalogRefusalsReachTheDialogsMessage()
    {
        await using var coordinator = new PreviewCoordinatorClient("channel-stable-unpublished");
        // Each fetch sends an empty offline directory and the installer's own version with the
        // channel.
        object Fetch(string channel) => new { channel, offlineDirectory = "", installerVersion = ReleaseVersion.Installer };

        // An unpublished channel is a failed action whose code can be copied.
        var unpublished = await Assert.ThrowsAsync<CoordinatorException>(() => coordinator.CallAsync("FetchChannel", Fetch("stable")));
        // The message is a title key and the refusal code joined by a newline, and the code is
        // kept as it came.
        Assert.Equal("installerResourceActionFailed\nCHANNEL_UNAVAILABLE", ResourcePackageFailure.Message(unpublished.Code, T));

        // A signature failure names the release unavailable and keeps its code to copy.
        coordinator.FailCatalog = true;
        coordinator.FailCatalogWith = "RELEASE_SIGNATURE_INVALID";
        var unsigned = await Assert.ThrowsAsync<CoordinatorException>(() => coordinator.CallAsync("FetchChannel", Fetch("beta")));
        Assert.Equal("installerReleaseUnavailable\nRELEASE_SIGNATURE_INVALID", ResourcePackageFailure.Message(unsigned.Code, T));
    }

    [Fact]
    public void AStaleCompositeApplyNamesEachReviewedInputThatMoved()
    {
        var draft = new MaintenanceDraft();
        var revision = draft.Revision;
        // The workspace's check stamps the page, the draft, the target and the reviewed session.
        StaleInputChange[] Check(int target, string digest)
        {
            // Each tuple holds a kind, the value seen at review and the value now. Closed and
            // Target are stamped with equal pairs (false/false, 3/3), so only Draft and Selection
            // can change.
            draft.Stamp((StaleInputChange.Closed, false, false), (StaleInputChange.Draft, revision, draft.Revision),
                (StaleInputChange.Target, 3, target), (StaleInputChange.Selection, "digest-a", digest));
            // ChangedList keeps the kinds whose two values differ under DraftSemantics.Equals.
            return StaleInput.ChangedList(draft.Stamps(), DraftSemantics.Equals);
        }

        // string.Concat builds a separate string instance equal to "digest-a", so the comparison
        // must be by value for the list to come back empty.
        Assert.Empty(Check(3, string.Concat("digest-", "a")));
        // Invalidate moves draft.Revision away from the revision captured at the start, so the
        // Draft pair now differs.
        draft.Invalidate();
        // The digest differs as well. Both changes are listed, in the order they were stamped.
        Assert.Equal([StaleInputChange.Draft, StaleInputChange.Selection], Check(3, "digest-b"));
    }

    [Fact]
    public async Task AResolvedToolOfferIsWhatTheCompositeApplyUpdatesTheToolTo()
    {
        // The workspace keeps the resolution's offer; the prepared composite's receipt then requires that revision.
        Assert.True(PreviewContext.TryParse(["--preview=tool-update-offer"], out var preview));
        var coordinator = preview!.Coordinator;
        var resolved = await coordinator.CallAsync("ResolveInstallation", new
        {
            channel = "beta", offlineSource = "",
            input = new { mode = "", channel = "beta", hostProfile = "linux", action = "deploy", features = new[] { "server" }, productVersion = "" }
        });
        var offer = MaintenanceUpdateOffer.Parse(resolved);
        // The plan digest serves as the session id for both prepare calls that follow.
        var digest = resolved.GetProperty("planDigest").GetString();
        await coordinator.CallAsync("PrepareResolvedResources", new { sessionId = digest, offlineSource = "" });
        var prepared = await coordinator.CallAsync("PrepareComposite", new { sessionId = digest, offlineSource = "" });
        // The revision the composite's native receipt needs is read from the prepared reply.
        var required = MaintenanceSelfUpdatePolicy.RequiredRevision(prepared.GetProperty("nativeReceipt"));
        // With the installed maintenance tool from the snapshot, the required revision and the
        // resolved offer, the decision is to update the tool.
        Assert.Equal(MaintenanceUpdateStep.UpdateTool, MaintenanceSelfUpdatePolicy.Decide(preview.NativeSnapshot.Maintenance, required, offer));
        // Without the offer the same change needs a new setup.
        Assert.Equal(MaintenanceUpdateStep.SetupRequired, MaintenanceSelfUpdatePolicy.Decide(preview.NativeSnapshot.Maintenance, required, null));
    }

    [Fact]
    public async Task AReleaseWithAWindowsHalfIsReviewedAsItsPreparedComposite()
    {
        // One resolution request is used for both clients, so only the scenario changes the
        // outcome.
        var resolution = new
        {
            channel = "beta", offlineSource = "",
            input = new { mode = "", channel = "beta", hostProfile = "linux", action = "upgrade", features = new[] { "server" }, productVersion = "" }
        };
        await using var coordinator = new PreviewCoordinatorClient("tool-update-offer");
        var resolved = await coordinator.CallAsync("ResolveInstallation", resolution);
        var digest = Text(resolved, "planDigest");
        // In this scenario the resources step already returns a native receipt, which is compared
        // below with the composite's.
        var prepared = await coordinator.CallAsync("PrepareResolvedResources", new { sessionId = digest, offlineSource = "" });
        // The resolution names a Windows delivery, so the review prepares the composite and names its
        // Windows half and no-rollback fact; the reviewed receipt is the one the apply prepares again.
        Assert.True(resolved.GetProperty("plan").GetProperty("deliveries").TryGetProperty("windows", out _));
        var composite = await coordinator.CallAsync("PrepareComposite", new { sessionId = digest, offlineSource = "" });
        var summary = CompositeReleaseSummary.Parse(composite);
        Assert.True(summary.HasNativeDelivery);
        // The two false flags leave only the native delivery to add the no-rollback risk key.
        Assert.Contains("installerCompositeNoRollback", DeploymentFlowPresentation.RiskKeys(false, false, summary.HasNativeDelivery));
        // DeepEquals compares the two receipts' JSON structure and values, so the reviewed receipt
        // must match the one prepared again field for field.
        Assert.True(JsonElement.DeepEquals(prepared.GetProperty("nativeReceipt"), composite.GetProperty("nativeReceipt")));

        // A release without a Windows delivery names none, and its review prepares no composite.
        await using var backend = new PreviewCoordinatorClient("installed");
        var plain = await backend.CallAsync("ResolveInstallation", resolution);
        // Here the plan's deliveries object has no properties at all.
        Assert.Empty(plain.GetProperty("plan").GetProperty("deliveries").EnumerateObject());
        var release = await backend.CallAsync("PrepareResolvedResources", new { sessionId = Text(plain, "planDigest"), offlineSource = "" });
        // So the prepared resources carry no native receipt.
        Assert.False(release.TryGetProperty("nativeReceipt", out _));
    }

    [Fact]
    public async Task AnOfferedToolUpdateIsPreparedForExactlyTheOfferedRevision()
    {
        // The home's update check reads the channel; the offer it finds is what the workspace prepares.
        await using var coordinator = new PreviewCoordinatorClient("check-updates-tool");
        var catalog = await coordinator.CallAsync("FetchChannel", new { channel = "stable" });
        // A NativeComponent with its flag false, used for all three components in the check's
        // snapshot.
        NativeComponent Absent(string id) => new(id, false);
        // With an official tier, default launch options, the fetched catalog and all three native
        // components absent, the check finds the tool update asserted below.
        var check = UpdateCheckPolicy.Decide(ReleaseTier.Official, new SetupLaunchOptions(), catalog, "",
            new(DateTimeOffset.Now, Absent("client"), Absent("device-service"), Absent("maintenance")), [], "", "0.1.0", DateTimeOffset.Now);
        var offer = check.Offer!;
        // The offer's channel and offered revision are sent as they are, the revision as
        // activeRevision.
        var prepared = await coordinator.CallAsync("PrepareMaintenanceUpdate",
            new { channel = offer.Channel, offlineSource = "", activeRevision = offer.OfferedRevision });

        // Prepared accepts the answer only for the offer it was given.
        var update = MaintenanceSelfUpdatePolicy.Prepared(prepared, offer);
        Assert.Equal((UpdateCheckOutcome.ToolUpdate, offer.OfferedRevision), (check.Outcome, update.OfferedRevision));
        // The prepared updater must be a fully qualified path with a size above zero.
        Assert.True(Path.IsPathFullyQualified(update.Executable) && update.Size > 0);
        // An answer for another revision than the one offered is not handed over.
        var other = Assert.Throws<CoordinatorException>(() => MaintenanceSelfUpdatePolicy.Prepared(prepared, offer with { OfferedRevision = "0.1.232" }));
        Assert.Equal("TOOL_UPDATE_SOURCE_INVALID", other.Code);
        // The prepared updater is started unattended.
        Assert.Equal("/quiet", NativeLaunchArguments.ToolUpdate("ready", new SetupLaunchOptions(UpdatedTo: update.OfferedRevision), "update.log")[0]);
    }

    // Monitoring and controlling a task

    [Fact]
    public async Task AStoppedTaskIsResumedThenCancelledAndItsRowsFollow()
    {
        await using var coordinator = new PreviewCoordinatorClient("recovery");
        var events = new List<string>();
        // Each pushed event's state is recorded. Three calls leave only two events, so
        // GetOperation pushes none here.
        coordinator.EventReceived += value => events.Add(Text(value, "state"));

        var stopped = await coordinator.CallAsync("GetOperation", Operation(coordinator));
        // A stopped task can be resumed but not cancelled, and its alchemist row needs attention.
        Assert.True(MaintenancePresentation.CanResume(stopped));
        Assert.False(WorkflowOperationPresentation.CanCancel(stopped));
        Assert.Contains(TaskProgressPresentation.Rows(stopped), row => row is { ModuleId: "alchemist", State: "attention" });

        var resumed = await coordinator.CallAsync("Resume", Operation(coordinator));
        // After Resume the task can be cancelled, and the alchemist row is running again.
        Assert.True(WorkflowOperationPresentation.CanCancel(resumed));
        Assert.Contains(TaskProgressPresentation.Rows(resumed), row => row is { ModuleId: "alchemist", State: "running" });

        var cancelled = await coordinator.CallAsync("Cancel", Operation(coordinator));
        // A cancelled task offers neither action.
        Assert.False(MaintenancePresentation.CanResume(cancelled) || WorkflowOperationPresentation.CanCancel(cancelled));
        Assert.Equal(["running", "cancelled"], events);
    }

    [Fact]
    public async Task ATaskIsDatedAndTimedFromItsRecordsStamps()
    {
        await using var coordinator = new PreviewCoordinatorClient("completed");
        var record = await coordinator.CallAsync("GetOperation", Operation(coordinator));
        // The date formatter keeps the first ten characters of createdAt, its date part, and the
        // row ends with a separator and that date.
        Assert.EndsWith(" · 2026-09-16", (string)TaskHistoryPresentation.Row("upgrade", "completed", Text(record, "createdAt"), T, date => date[..10]));
        // The task page pins a finished task's elapsed time between its creation and its last update.
        var estimator = new ProgressEstimator();
        // Reset starts the estimate for this operation at its creation stamp, and Stop pins the
        // end at its last update.
        estimator.Reset(Text(record, "operationId"), ProgressEstimator.CreatedAt(record));
        estimator.Stop(ProgressEstimator.UpdatedAt(record));
        // In this record the two stamps are seven minutes apart, and Elapsed reports exactly that
        // span.
        Assert.Equal(TimeSpan.FromMinutes(7), estimator.Read(false).Elapsed);
    }

    [Fact]
    public async Task LostPollsAreAbsorbedThenShownAndAMissingTaskStopsTheWatch()
    {
        await using var coordinator = new PreviewCoordinatorClient("disconnected");
        var tracker = new TaskPollPolicy.Tracker();
        var now = DateTimeOffset.UtcNow;
        // In the "disconnected" scenario the first GetOperation still answers; the two polls after
        // it fail.
        await coordinator.CallAsync("GetOperation", Operation(coordinator));
        var decisions = new List<TaskPollPolicy.Decision>();
        for (var poll = 0; poll < 2; poll++)
        {
            var lost = await Assert.ThrowsAsync<CoordinatorException>(() => coordinator.CallAsync("GetOperation", Operation(coordinator)));
            // The last argument tells the tracker whether the unreachable notice is already on
            // screen.
            decisions.Add(tracker.Failed(lost.Code, now, decisions.Contains(TaskPollPolicy.Decision.ShowUnreachable)));
        }
        // The first loss is absorbed silently and the second shows the unreachable notice.
        Assert.Equal([TaskPollPolicy.Decision.Silent, TaskPollPolicy.Decision.ShowUnreachable], decisions);
        // After two failures the poll interval has grown to four seconds.
        Assert.Equal(TimeSpan.FromSeconds(4), tracker.Interval);
        // An outage that outlasts the watch ends it.
        Assert.Equal(TaskPollPolicy.Decision.ConnectionUnsafe, tracker.Failed("SSH_CONNECT_FAILED", now.AddMinutes(5), true));

        // Reset clears the failure history, so the missing task below is judged on its own.
        tracker.Reset();
        await using var running = new PreviewCoordinatorClient("executing");
        var missing = await Assert.ThrowsAsync<CoordinatorException>(
            () => running.CallAsync("GetOperation", Operation(running, "preview-operation-404")));
        // Polling an id the coordinator does not know gives a code the tracker turns into
        // TaskMissing.
        Assert.Equal(TaskPollPolicy.Decision.TaskMissing, tracker.Failed(missing.Code, now, false));
    }

    [Fact]
    public async Task ActivationSendsTheTypedCodeAndTheTaskStillWaitsForTheLicence()
    {
        await using var coordinator = new PreviewCoordinatorClient("activation");
        // SaveTarget returns a record, and the with expression gives the copy the local
        // environment id that the activation request carries.
        var entry = new EnvironmentCatalog(coordinator).SaveTarget(coordinator.LocalTarget, "Local", "")
            with { EnvironmentId = LocalEnvironment };
        var waiting = await coordinator.CallAsync("GetOperation", Operation(coordinator));
        Assert.Contains(TaskProgressPresentation.Rows(waiting), row => row.State == "waiting-activation");

        // A code of only spaces cannot be submitted.
        Assert.False(HomeActivation.CanSubmit("   "));
        await coordinator.CallAsync("Activate", HomeActivation.Request(entry, "preview-code-1"));
        // LastArguments returns the arguments of the latest Activate call, so the test sees
        // exactly what was sent.
        var sent = coordinator.LastArguments("Activate")!.Value;
        Assert.Equal((LocalEnvironment, "preview-code-1"), (Text(sent, "environmentId"), Text(sent, "code")));
        // The answer unlocks nothing by itself: the task waits until the service holds the licence.
        Assert.Equal("needs-activation", Text(await coordinator.CallAsync("GetOperation", Operation(coordinator)), "state"));

        await using var refusing = new PreviewCoordinatorClient("activation-error");
        var refused = await Assert.ThrowsAsync<CoordinatorException>(
            () => refusing.CallAsync("Activate", HomeActivation.Request(entry, "preview-code-1")));
        // No mapped keys: Home shows the refusal's code under the generic title.
        Assert.Null(CoordinatorFailurePresentation.Keys(refused.Code, refused.SafeMessage));
    }

    // First run

    [Fact]
    public async Task FirstAdministratorIsCreatedThenConfirmedAndRefusalsReachTheCard()
    {
        await using var coordinator = new PreviewCoordinatorClient("completed");
        // With AI off, the flow makes only first-administrator calls, as the Calls list at the end
        // shows.
        var flow = Onboarding(coordinator, ai: false);
        // A code outside the card's list is never shown as it came.
        coordinator.FirstAdministratorFailure = "SSH_CONNECT_FAILED";
        await flow.CheckAsync();
        // An unlisted code is replaced by ONBOARDING_UNAVAILABLE, and the administrator state
        // becomes unknown.
        Assert.Equal(("unknown", "ONBOARDING_UNAVAILABLE"), (flow.Administrator, flow.ErrorCode));

        coordinator.FirstAdministratorFailure = null;
        await flow.CheckAsync();
        // With the failure cleared, the check finds no administrator.
        Assert.Equal("absent", flow.Administrator);
        // A taken name keeps the form open for another one.
        coordinator.FirstAdministratorFailure = "FIRST_ADMIN_USERNAME_UNAVAILABLE";
        await flow.CreateAsync("admin", "preview-password", "Admin");
        // This code passes through unchanged and the state stays absent, so the form can be sent
        // again.
        Assert.Equal(("absent", "FIRST_ADMIN_USERNAME_UNAVAILABLE"), (flow.Administrator, flow.ErrorCode));

        coordinator.FirstAdministratorFailure = null;
        await flow.CreateAsync("admin", "preview-password", "Admin");
        Assert.True(flow.Complete);
        // Each check and each create makes one call. Only the successful create is followed by an
        // inspection that confirms it, so the list ends with five calls.
        Assert.Equal(["InspectFirstAdministrator", "InspectFirstAdministrator", "CreateFirstAdministrator",
            "CreateFirstAdministrator", "InspectFirstAdministrator"], coordinator.Calls);
    }

    [Fact]
    public async Task AIBindingIsAuthorizedStartedAndConfirmedAndARefusedAuthorizationIsShown()
    {
        await using var coordinator = new PreviewCoordinatorClient("completed");
        Uri? opened = null;
        // The operator finishes the binding in the browser.
        var flow = Onboarding(coordinator, ai: true, uri =>
        {
            opened = uri;
            coordinator.AIBindingState = "bound";
            return Task.FromResult(true);
        });
        var completed = false;
        // BindingCompleted sets a local flag, so the event itself is checked, not only the flow's
        // state.
        flow.BindingCompleted += () => completed = true;
        await flow.CheckAsync();
        await flow.CreateAsync("admin", "preview-password", "Admin");
        // With AI on, creating the administrator also authorizes the binding, which remains
        // unbound until BindAsync.
        Assert.Equal(("present", "unbound", true), (flow.Administrator, flow.Binding, flow.BindingAuthorized));

        await flow.BindAsync("admin", "");
        Assert.True(completed && flow.Complete);
        Assert.Equal(Uri.UriSchemeHttps, opened!.Scheme);
        // The system name comes from the coordinator's preview answer.
        Assert.Equal("DallaRen-preview-001", flow.SystemName);
        // The binding start carries the identity's environment id.
        Assert.Equal(LocalEnvironment, Text(coordinator.LastArguments("StartAIBinding")!.Value, "environmentId"));
        // Only AIBinding calls are compared. A single PollAIBinding appears because the scripted
        // browser has already set the state to bound when polling begins.
        Assert.Equal(["AuthorizeAIBinding", "InspectAIBinding", "InspectAIBinding", "StartAIBinding", "PollAIBinding", "InspectAIBinding"],
            coordinator.Calls.Where(call => call.Contains("AIBinding")));

        // RejectAIBindingAuthorization refuses the authorization that follows the administrator's
        // creation.
        await using var refusing = new PreviewCoordinatorClient("completed") { RejectAIBindingAuthorization = true };
        var refused = Onboarding(refusing, ai: true);
        await refused.CheckAsync();
        await refused.CreateAsync("admin", "preview-password", "Admin");
        // The administrator is created, but the refusal code is kept and onboarding stays
        // incomplete.
        Assert.Equal(("present", "AI_BINDING_FORBIDDEN", false), (refused.Administrator, refused.ErrorCode, refused.Complete));
    }

    // Servers

    [Fact]
    public async Task ACheckRecordsTheAnswerOrItsFailureAndAConnectionIsConfirmedOrNamed()
    {
        await using var coordinator = new PreviewCoordinatorClient("installed");
        var catalog = new EnvironmentCatalog(coordinator);
        var entry = catalog.SaveTarget(coordinator.RemoteTarget, "lab", "");
        // RefreshAsync returns the updated row, here with a connected state.
        Assert.Equal("connected", (await catalog.RefreshAsync(entry))!.ConnectionState);

        coordinator.InspectFailure = "SSH_AUTHENTICATION_FAILED";
        // On a failed inspection RefreshAsync returns null but keeps the row.
        Assert.Null(await catalog.RefreshAsync(entry));
        var failed = Assert.Single(catalog.Entries);
        // The row stays single and records the authorization-required state with the failure code,
        // which selects the authorization title.
        Assert.Equal(("authorization-required", "SSH_AUTHENTICATION_FAILED"), (failed.ConnectionState, failed.LastErrorCode));
        Assert.Equal("installerUxAuthorizationError", UsabilityPresentation.FailureTitle(failed.LastErrorCode));

        var reading = await coordinator.CallAsync("InspectConnection", new { url = "http://lab.test:8280" });
        // A connection check by URL that answers is confirmed.
        Assert.True(ConnectionCheckPresentation.Confirmed(reading));
        await using var unreachable = new PreviewCoordinatorClient("unreachable");
        var error = await Assert.ThrowsAsync<CoordinatorException>(
            () => unreachable.CallAsync("InspectConnection", new { url = "http://lab.test:8280" }));
        // An unreachable URL maps to a title key and a help key.
        Assert.Equal(("installerConnectionUnreachable", "installerConnectionUnreachableHelp"), ConnectionCheckPresentation.Failure(error.Code));
    }

    [Fact]
    public async Task ServicesStopAfterAReviewThatRidesOutABusyTargetAndTheRuntimeShutsDown()
    {
        // ReviewRetryDelay is static, and zero removes the wait between review retries.
        ServiceLifecycleCommand.ReviewRetryDelay = TimeSpan.Zero;
        await using var coordinator = new PreviewCoordinatorClient("services-lifecycle");
        var target = coordinator.LocalTarget;
        var busy = 2;
        // The gate fails PlanServiceLifecycle while busy-- > 0 holds. Starting from 2, the checks
        // see 2 and 1 and fail, then see 0 and pass, so Review succeeds on its third plan call.
        coordinator.ResponseGate = method => method == "PlanServiceLifecycle" && busy-- > 0
            ? Task.FromException(new CoordinatorException("TARGET_BUSY")) : Task.CompletedTask;

        var review = await ServiceLifecycleCommand.Review(coordinator, target, new { }, "stop");
        var applied = await ServiceLifecycleCommand.Apply(coordinator, target, new { }, review);
        Assert.Equal("stopped", Text(applied, "runtimePolicy"));
        // Three plan calls, then one apply: the review rode out both busy answers.
        Assert.Equal(["PlanServiceLifecycle", "PlanServiceLifecycle", "PlanServiceLifecycle", "ApplyServiceLifecycle"], coordinator.Calls);

        // ShutDown is given the current runtime startup reading, and its final call is
        // ShutdownRuntime.
        await ServiceLifecycleCommand.ShutDown(coordinator, target, new { }, await coordinator.CallAsync("GetRuntimeStartup", new { }));
        Assert.Equal("ShutdownRuntime", coordinator.Calls[^1]);
        Assert.False((await coordinator.CallAsync("GetRuntimeStartup", new { })).GetProperty("runtimeRunning").GetBoolean());

        // Busy past the last attempt is the caller's to report, and nothing is applied.
        busy = 3;
        // The apply count is taken before the failed review and compared after it, to show nothing
        // was applied.
        var applies = coordinator.Calls.Count(call => call == "ApplyServiceLifecycle");
        var error = await Assert.ThrowsAsync<CoordinatorException>(() => ServiceLifecycleCommand.Review(coordinator, target, new { }, "start"));
        Assert.Equal("TARGET_BUSY", error.Code);
        Assert.Equal(applies, coordinator.Calls.Count(call => call == "ApplyServiceLifecycle"));
    }

    // Data

    [Fact]
    public async Task ModuleBackupsAreListedForRestoreAndAFailedReadSaysWhy()
    {
        await using var coordinator = new PreviewCoordinatorClient("installed");
        // Each read makes one Inspect call and lists the backups in its reply. BackupCount sets
        // how many the coordinator reports.
        async Task<IReadOnlyList<BackupSelection>> Read() => MaintenancePresentation.Backups(
            await coordinator.CallAsync("Inspect", new { target = coordinator.LocalTarget, credentials = new { } }));

        coordinator.BackupCount = 2;
        var two = await Read();
        // The count fills the "{0} backups" template, and with two backups nothing is chosen
        // automatically.
        Assert.Equal("2 backups", BackupListPresentation.Say(BackupListState.Loaded, two.Count, "", true, T));
        Assert.False(BackupListPresentation.AutoSelects(BackupListState.Loaded, two.Count));

        coordinator.BackupCount = 1;
        var one = Assert.Single(await Read());
        // A single backup is selected automatically.
        Assert.True(BackupListPresentation.AutoSelects(BackupListState.Loaded, 1));
        // A restore needs the consent and only modules the backup covers.
        Assert.True(MaintenancePresentation.CanRestore(one, ["server"], true));
        // The third argument is the consent; without it the restore is refused.
        Assert.False(MaintenancePresentation.CanRestore(one, ["server"], false));
        // A module the backup does not cover refuses the restore even with consent.
        Assert.False(MaintenancePresentation.CanRestore(one, ["alchemist"], true));

        coordinator.BackupCount = 0;
        // An empty list gives the empty key rather than "0 backups".
        Assert.Equal("installerBackupListEmpty", BackupListPresentation.Say(BackupListState.Loaded, (await Read()).Count, "", true, T));

        coordinator.InspectFailure = "SSH_AUTHENTICATION_FAILED";
        var error = await Assert.ThrowsAsync<CoordinatorException>(Read);
        // For a failed read, the error code picks a title and a hint, which fill the "{0} / {1}"
        // template.
        Assert.Equal("installerUxAuthorizationError / installerUxAuthorizationHint",
            BackupListPresentation.Say(BackupListState.Failed, 0, error.Code, false, T));
        Assert.Equal(StatusKind.Failure, BackupListPresentation.Kind(BackupListState.Failed, error.Code));
    }

    [Fact]
    public async Task RuntimeUninstallIsPlannedForReviewAndARefusedPlanIsExplained()
    {
        await using var coordinator = new PreviewCoordinatorClient("resources-ai-runs");
        var target = coordinator.LocalTarget;
        var plan = await RuntimeUninstallPreparation.PreparePlanAsync(coordinator, LocalEnvironment);
        // Preparing the plan first prepares the uninstall tools, then plans, in that order.
        Assert.Equal(["PrepareRuntimeUninstallTools", "PlanRuntimeUninstall"], coordinator.Calls);
        Assert.True(RuntimeUninstallPresentation.VerifiedPlan(plan, target, LocalEnvironment));
        // A plan is verified only for the target and environment it was made for.
        Assert.False(RuntimeUninstallPresentation.VerifiedPlan(plan, target, "preview-env-other"));
        Assert.False(RuntimeUninstallPresentation.CanStart(plan, target, LocalEnvironment, false));
        // Starting needs a verified plan and the last flag.
        Assert.True(RuntimeUninstallPresentation.CanStart(plan, target, LocalEnvironment, true));
        // A leftover line starts with its key and a newline, followed by its detail.
        Assert.Contains(RuntimeUninstallPresentation.LeftoverLines(plan, T), line => line.StartsWith("installerPurgeLeftoverRollback\n"));
        Assert.Equal(RuntimeUninstallPresentation.PageMode.Review,
            RuntimeUninstallPresentation.Page(false, false, true, true, false, "", false, false).Mode);
        // The review warns of AI work still running in the runtime.
        Assert.Equal(AiRunsNoticeKind.Running, AiRunsNotice.Classify(await AiRunsNotice.InspectAsync(coordinator, target), true));

        // PlanRefusal makes planning fail with the given code.
        coordinator.PlanRefusal = "RUNTIME_SETUP_BUSY";
        var error = await Assert.ThrowsAsync<CoordinatorException>(
            () => RuntimeUninstallPreparation.PreparePlanAsync(coordinator, LocalEnvironment));
        var refused = RuntimeUninstallPresentation.Page(false, false, true, false, false, "", false, false);
        // These flags differ from the review case only in the fourth argument, which turns Review
        // into Refused with the short blocked footer.
        Assert.Equal((RuntimeUninstallPresentation.PageMode.Refused, "installerPurgeBlockedShort"), (refused.Mode, refused.FooterKey));
        // The setup-busy refusal explains itself with the setup reason key.
        Assert.Equal("installerPurgeBlockedSetup", RuntimeUninstallPresentation.ReasonKey(error.Code, false));
    }

    [Fact]
    public async Task ARuntimeUninstallWithoutAnAdministratorStartsAndIsAdoptedByALaterPage()
    {
        await using var coordinator = new PreviewCoordinatorClient("local-remote");
        var target = coordinator.LocalTarget;
        var plan = await RuntimeUninstallPreparation.PreparePlanAsync(coordinator, LocalEnvironment);
        // The backend has no administrator yet, so no account is asked for (no dialog is built).
        var administrator = await BackendAdministratorDialog.Collect(coordinator, target, LocalEnvironment, new { }, null!, T, "uninstall");
        Assert.Empty(administrator.EnumerateObject());
        var started = await coordinator.CallAsync("StartRuntimeUninstall",
            new { planDigest = Text(plan, "planDigest"), confirmed = true, adminRevision = administrator });

        Assert.Equal(["PrepareRuntimeUninstallTools", "PlanRuntimeUninstall", "InspectAuthorization", "StartRuntimeUninstall"], coordinator.Calls);
        Assert.Equal((LocalEnvironment, "uninstall"), (Text(started.GetProperty("runtime"), "environmentId"), Text(started, "action")));
        // A started uninstall can be resumed.
        Assert.True(RuntimeUninstallPresentation.CanResume(started));
        // Reopened, the page follows the removal under way instead of planning a second one.
        var discovery = await coordinator.CallAsync("DiscoverRuntimeBackups", new { });
        Assert.Equal(Text(started, "operationId"),
            Text(RuntimeUninstallPresentation.PriorUninstall(discovery.GetProperty("jobs"), target, LocalEnvironment), "operationId"));
    }

    [Fact]
    public async Task HomeDropsARuntimeWhoseRetriedUninstallCompletedPastARowItCannotRead()
    {
        await using var coordinator = new PreviewCoordinatorClient("runtime-uninstall-pending");
        var catalog = new EnvironmentCatalog(coordinator);
        // First a row whose uninstall the coordinator no longer knows.
        catalog.RememberInspection(JsonSerializer.SerializeToElement(new
        {
            target = new { transport = "wsl", id = "Other" },
            runtimeMaintenance = new { owner = "dallaren-maintenance", operationId = "preview-runtime-uninstall-404",
                action = "uninstall", state = "needs-recovery", environmentId = "preview-env-Other", targetId = "Other" }
        }), null, null);
        var local = (await catalog.RefreshAsync(catalog.SaveTarget(coordinator.LocalTarget, "Local", "")))!;
        // The row remembers the stopped uninstall; it is retried and the retry completes.
        var stopped = RuntimeMaintenancePresentation.Read(local.LastInspection!.Value)!.OperationId;
        // The retry is planned from the stopped id and started with its own digest, and resuming
        // the child completes it.
        var retry = await coordinator.CallAsync("PlanRuntimeUninstallRetry", new { operationId = stopped });
        var child = await coordinator.CallAsync("StartRuntimeUninstall", new { planDigest = Text(retry, "planDigest"), confirmed = true });
        await coordinator.CallAsync("ResumeRuntimeBackup", new { operationId = Text(child, "operationId"), journalOnly = false });

        // The local row is dropped once its retried uninstall is complete. The unreadable row does
        // not stop this and stays in the list.
        await catalog.ReconcileCompletedRuntimeUninstallsAsync();
        Assert.Equal("Other", Assert.Single(catalog.Entries).Name);
    }

    [Fact]
    public async Task RuntimeBackupJobsAreReadWithTheirStateAndSavedLocation()
    {
        await using var coordinator = new PreviewCoordinatorClient("local-remote");
        var discovery = await coordinator.CallAsync("DiscoverRuntimeBackups", new { });
        // Jobs are keyed by action, and ToDictionary throws if two jobs share one.
        var jobs = discovery.GetProperty("jobs").EnumerateArray().ToDictionary(job => Text(job, "action"));

        Assert.Equal("installerRuntimeStateCompleted", RuntimeBackupPresentation.JobStateKey(jobs["backup"]));
        Assert.False(RuntimeBackupPresentation.CanResume(jobs["backup"]));
        // A finished backup reports where it was saved and offers no resume.
        Assert.StartsWith(@"D:\DallaRenBackups\", RuntimeBackupPresentation.SavedLocation(jobs["backup"]));
        // The stopped rebuild offers its resume at the step it stopped in.
        Assert.Equal("installerRuntimeStateStopped", RuntimeBackupPresentation.JobStateKey(jobs["rebuild"]));
        Assert.True(RuntimeBackupPresentation.CanResume(jobs["rebuild"]));
        // The rebuild's stage field maps to the importing stage key.
        Assert.Equal("installerRuntimeStageImporting", RuntimeBackupPresentation.StageKey(Text(jobs["rebuild"], "stage")));
    }

    // Ownership and the list

    [Fact]
    public async Task AClaimIsReadBackAsOwnedAndARefusalIsNamed()
    {
        await using var stranded = new PreviewCoordinatorClient("failed-first-install");
        var refusal = await Assert.ThrowsAsync<CoordinatorException>(
            () => stranded.CallAsync("PlanClaim", new { target = stranded.LocalTarget, credentials = new { } }));
        // The same refusal code gives matching claim and failure titles.
        Assert.Equal(("installerClaimNotFoundTitle", "installerClaimNotFoundHelp"), CoordinatorFailurePresentation.ClaimRefusal(refusal.Code));
        Assert.Equal("installerClaimNotFoundTitle", UsabilityPresentation.FailureTitle(refusal.Code));

        await using var coordinator = new PreviewCoordinatorClient("manual");
        var plan = await coordinator.CallAsync("PlanClaim", new { target = coordinator.LocalTarget, credentials = new { } });
        // The backend has an administrator, so the claim asks for that account.
        Assert.Equal("present", Text(plan, "administrator"));
        var result = await coordinator.CallAsync("ApplyClaim", new
        {
            target = plan.GetProperty("target"), plan, credentials = new { },
            credential = new { username = "admin", password = "preview-password" }
        });
        var owned = OwnershipPresentation.Read(result);
        // Ownership read from the claim result holds the plan's environment id and the runtime's
        // target id.
        Assert.Equal((Text(plan, "environmentId"), "DallaRenRuntime"), (owned?.EnvironmentId, owned?.TargetId));
    }

    [Fact]
    public async Task ARenamedRowKeepsItsNameAndLeavesTheListOnlyOnFreshEvidence()
    {
        await using var owned = new PreviewCoordinatorClient("managed-relaunch");
        var catalog = new EnvironmentCatalog(owned);
        var entry = catalog.SaveTarget(owned.LocalTarget, "DallaRenRuntime", "");
        // A row named the same as the runtime's target shows the default local title.
        Assert.Equal("installerHomeDefaultLocalName", EnvironmentPresentation.RowTitle(entry, T));
        // Saving the same target again renames the existing row; the Single check below shows no
        // second row was added.
        entry = catalog.SaveTarget(entry.Target, "Lab runtime", entry.ConnectionUrl);
        Assert.Equal("Lab runtime", EnvironmentPresentation.RowTitle(entry, T));

        // The runtime is confirmed as this user's, so removing the row is refused.
        await catalog.ReconcileOwnershipAsync();
        Assert.False(await catalog.ForgetUndeployedLocalAsync(entry, () => true));
        Assert.Equal("installerHomeRemoveFromListRefused", ListRemovalPresentation.Describe(false).MessageKey);
        Assert.True(Assert.Single(catalog.Entries).Managed);

        // Without an answer the removal is unconfirmed and says why.
        owned.ResponseGate = method => method == "InspectOwnership"
            ? Task.FromException(new CoordinatorException("SSH_CONNECT_FAILED")) : Task.CompletedTask;
        // Without evidence the removal throws instead of returning false, and Describe keeps the
        // code in its outcome.
        var error = await Assert.ThrowsAsync<OwnershipEvidenceUnavailableException>(() => catalog.ForgetUndeployedLocalAsync(entry, () => true));
        Assert.Equal(new ListRemovalPresentation.Outcome("installerHomeRemoveFromList", "installerHomeRemoveFromListUnconfirmed", "SSH_CONNECT_FAILED"),
            ListRemovalPresentation.Describe(error));

        await using var absent = new PreviewCoordinatorClient("failed-first-install");
        var local = new EnvironmentCatalog(absent);
        var row = local.SaveTarget(absent.LocalTarget, "Lab runtime", "");
        // Where no runtime was deployed, forgetting succeeds and the list is left empty.
        Assert.True(await local.ForgetUndeployedLocalAsync(row, () => true));
        Assert.True(local.IsUndeployedLocal(row) && local.Entries.Count == 0);
    }
}

/*
 * Answers every ICoordinatorClient call in process. Each reply is shaped by the scenario name
 * fixed at construction, by public switches a caller can set between calls, and by in-memory state
 * that earlier calls leave behind. CallAsync records the method name and rewraps local errors.
 * Answer keeps the arguments, applies switch- and scenario-driven refusals, then dispatches by
 * method name to helpers that serialize anonymous objects to JsonElement. Calls depend on each
 * other through shared fields: the prepare calls need the digest of the last ResolveInstallation,
 * Apply creates the records that GetOperation, Resume and Cancel read and change, and
 * StartRuntimeUninstall and RemovePreparedRuntime need the digest of their last plan. Failures
 * surface as CoordinatorException codes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>
/// Disposal only raises a flag that CallAsync checks. A call already inside Answer runs to its end,
/// and every call started afterwards throws ObjectDisposedException.
/// </summary>
public sealed class PreviewCoordinatorClient : ICoordinatorClient, IAsyncDisposable
{
    /// <summary>
    /// Starts at 7.6.0 and is overwritten by each ResolveInstallation. Release, PreviewModules,
    /// DescribePlan and PrepareComposite read it, so the version they report is the one the last
    /// resolution selected. ListProductReleases restores it after its own resolution.
    /// </summary>
    string selectedReleaseVersion = "7.6.0";
    string scenario;
    /// <summary>
    /// The defaults describe a fresh machine: onboarding includes the AI module, there is no first
    /// administrator, the AI binding is unbound, and Inspect lists one backup. Any of these can be
    /// changed through the setters afterwards.
    /// </summary>
    public PreviewCoordinatorClient(string scenario)
    {
        this.scenario = scenario;
        OnboardingAI = true;
        FirstAdministratorState = "uninitialized";
        AIBindingState = "unbound";
        AIBindingSystemName = "DallaRen-preview-001";
        BackupCount = 1;
        // Only "failed-first-install" starts with a claim refusal, which PlanClaim throws as its
        // code. Setting RejectClaim to null later lets claims be planned again.
        RejectClaim = scenario == "failed-first-install"
            ? "CLAIM_RUNTIME_UNAVAILABLE"
            : null;
    }
    /// <summary>
    /// When set, GetRuntimeStartup returns this element as it is, and the computed startup state,
    /// including its revision, is not consulted. SetRuntimeStartup still checks and bumps the
    /// computed revision.
    /// </summary>
    public JsonElement? RuntimeStartupOverride { get; set; }
    /// <summary>
    /// FetchChannel fails while this is true. The code is FailCatalogWith, or
    /// PREVIEW_CATALOG_UNAVAILABLE when that is null.
    /// </summary>
    public bool FailCatalog { get; set; }
    /// <summary>
    /// While true, Inspect of a managed runtime offers only the "prepare-tools" capability and no
    /// product version. ObserveServices, a ListProductReleases call that carries "input", and
    /// Diagnose in "services-lifecycle" fail with TARGET_RUNNER_VERIFICATION_FAILED. A successful
    /// PrepareTools clears it.
    /// </summary>
    public bool TargetToolsRequired { get; set; }
    /// <summary>
    /// Counts PrepareTools calls that got past TargetToolsFailure; a refused call does not count.
    /// </summary>
    public int TargetToolsPrepareCount { get; private set; }
    public string TargetToolsFailure { get; set; }
    public bool ProductVersionsAvailable { get; set; }
    public bool ServiceRecommendationsAvailable { get; set; }
    /// <summary>
    /// Makes Inspect report the runtime as managed whatever the scenario, with the server at
    /// release preview-r1. The default operation record then plans the server, plus alchemist when
    /// OnboardingAI is set, and is completed unless an earlier scenario rule in GetRecord picks its
    /// state.
    /// </summary>
    public bool FirstRunSetup { get; set; }
    public bool OnboardingAI { get; set; }
    public string FirstAdministratorState { get; set; }
    /// <summary>
    /// When not null, both first-administrator methods throw this code before reading or changing
    /// FirstAdministratorState.
    /// </summary>
    public string FirstAdministratorFailure { get; set; }
    /// <summary>
    /// When not null, every AI-binding method throws this code after the authorization reset. The
    /// value AI_BINDING_CANCEL_PENDING first marks a binding operation as known.
    /// </summary>
    public string AIBindingFailure { get; set; }
    public string AIBindingState { get; set; }
    public string AIBindingSystemName { get; set; }
    public bool AIBindingAuthorized { get; private set; }
    /// <summary>
    /// Makes AuthorizeAIBinding throw AI_BINDING_FORBIDDEN after it has already cleared
    /// AIBindingAuthorized.
    /// </summary>
    public bool RejectAIBindingAuthorization { get; set; }
    /// <summary>
    /// Counts CancelAIBinding calls that passed the known-operation check, whether or not a binding
    /// was pending.
    /// </summary>
    public int AIBindingCancelCount { get; private set; }
    /// <summary>
    /// Serves the first-administrator and AI-binding methods. The binding methods form a small
    /// state machine: AuthorizeAIBinding sets AIBindingAuthorized, and Inspect, Start and Poll need
    /// it. Cancel clears it and needs only that some operation was ever known. Example: Start
    /// before any authorization throws AI_BINDING_AUTHORIZATION_REQUIRED. Authorize, then Start
    /// with deploymentName "lab", returns state "pending" with aiSystemName "lab". Cancel then
    /// replies "cancelled" and stores "unbound", and a following Poll is refused again.
    /// </summary>
    JsonElement OnboardingReply(string method, JsonElement args)
    {
        // Inspect and Create share one reply. Create first marks the administrator initialized, so
        // its own reply already reports "present" with a non-empty key fingerprint, and later
        // InspectAuthorization calls see it too.
        if (method is "InspectFirstAdministrator" or "CreateFirstAdministrator")
        {
            if (FirstAdministratorFailure != null)
                throw new CoordinatorException(FirstAdministratorFailure);
            if (method == "CreateFirstAdministrator") FirstAdministratorState = "initialized";
            return Json(new
            {
                state = FirstAdministratorState,
                administrator = FirstAdministratorState == "initialized" ? "present" : "absent",
                adminKeyFingerprint =
                    FirstAdministratorState == "initialized" ? "preview-admin" : ""
            });
        }
        if (method == "AuthorizeAIBinding")
        {
            // Authorization is cleared before any refusal is checked. A rejected or failing
            // AuthorizeAIBinding therefore leaves the client unauthorized rather than keeping an
            // earlier grant.
            AIBindingAuthorized = false;
            if (RejectAIBindingAuthorization)
                throw new CoordinatorException("AI_BINDING_FORBIDDEN");
        }
        // Marks an operation known even though the call then fails. Once the failure is cleared, a
        // CancelAIBinding passes its check without any successful authorization.
        if (AIBindingFailure == "AI_BINDING_CANCEL_PENDING")
            aiBindingOperationKnown = true;
        if (AIBindingFailure != null)
            throw new CoordinatorException(AIBindingFailure);
        // Inspect and Poll reply with the stored state as it stands; only Authorize, Cancel and
        // Start replace it in the reply.
        var state = AIBindingState;
        if (method == "AuthorizeAIBinding")
        {
            AIBindingAuthorized = true;
            // aiBindingOperationKnown is never reset, so one successful authorization allows any
            // number of later cancels.
            aiBindingOperationKnown = true;
            state = "authorized";
        }
        else if (method == "CancelAIBinding")
        {
            if (!aiBindingOperationKnown)
                throw new CoordinatorException(
                    "AI_BINDING_AUTHORIZATION_REQUIRED");
            AIBindingAuthorized = false;
            AIBindingCancelCount++;
            // A binding already "bound" survives a cancel. Any other state, including "pending",
            // returns to "unbound", while the reply itself always says "cancelled".
            if (AIBindingState != "bound") AIBindingState = "unbound";
            state = "cancelled";
        }
        else if (!AIBindingAuthorized)
        {
            throw new CoordinatorException(
                "AI_BINDING_AUTHORIZATION_REQUIRED");
        }
        else if (method == "StartAIBinding" && state != "bound")
        {
            // Start on a state already "bound" skips this branch and replies "bound" unchanged. A
            // deploymentName replaces the system name only when it is a non-empty string, so an
            // empty or missing one keeps the previous name.
            if (args.TryGetProperty("aiBinding", out var binding) &&
                binding.ValueKind == JsonValueKind.Object)
            {
                var name = Text(binding, "deploymentName");
                if (name != null && name.Length > 0) AIBindingSystemName = name;
            }
            AIBindingState = state = "pending";
        }
        // The arguments must contain "target", since GetProperty throws KeyNotFoundException when
        // it is absent. The AI system name is shown only while pending or bound, and the challenge
        // expires five minutes after this reply.
        return Json(new
        {
            state,
            flow = "ai-binding",
            environmentId = Text(args, "environmentId"),
            targetId = Text(args.GetProperty("target"), "id"),
            operationId = Text(args, "operationId"),
            aiSystemName =
                state is "pending" or "bound" ? AIBindingSystemName : "",
            challengeUrl = "https://ai.example/bind?challenge=preview",
            challengeExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5)
        });
    }
    public bool ProductVersionRemoved { get; set; }
    public string FailCatalogWith { get; set; }
    public bool StableUnpublished { get; set; }
    public bool NewerInstalled { get; set; }
    /// <summary>
    /// "plan" makes Plan throw NO_CHANGES and "describe" makes DescribePlan report noChanges; any
    /// other value has no effect.
    /// </summary>
    public string NoChanges { get; set; }
    /// <summary>
    /// When set, Inspect on an ssh target whose hostKey differs from this value throws
    /// HOST_KEY_CONFIRMATION_REQUIRED, with the trusted key on the message's second line. Diagnose
    /// is not checked.
    /// </summary>
    public string HostKeyToTrust { get; set; }
    public bool RejectSelection { get; set; }
    /// <summary>
    /// Overrides the AI run count that InspectAIRuns and DescribePlan otherwise derive from the
    /// scenario: 3, -1 or null.
    /// </summary>
    public int? AiRuns { get; set; }
    /// <summary>
    /// Inspect lists this many backups, numbered from 1, each one day older than the previous. Zero
    /// lists none, and a negative value makes Enumerable.Range throw.
    /// </summary>
    public int BackupCount { get; set; }
    /// <summary>
    /// Refuses only the Inspect method with this code; Diagnose, PrepareTools and ObserveServices
    /// still reach Inspect(target). InspectFailure, by contrast, is thrown inside Inspect(target)
    /// and so affects all of them.
    /// </summary>
    public string InspectRefusal { get; set; }
    public string PlanRefusal { get; set; }
    /// <summary>
    /// Applied to PrepareResolvedResources and PrepareComposite before they answer. Cancelling the
    /// token during the delay throws TaskCanceledException, which CallAsync does not rewrap.
    /// </summary>
    public int PreparationDelayMilliseconds { get; set; }
    public string InspectFailure { get; set; }
    public bool OfficialEnvironment { get; set; }
    /// <summary>
    /// Makes PrepareComposite report a native half that failed with CHANNEL_UNAVAILABLE and a
    /// skipped backend, without recording prepared modules.
    /// </summary>
    public bool PartialComposite { get; set; }
    public string Scenario => scenario;
    public bool OmitReleaseSummary { get; set; }
    public string RejectClaim { get; set; }
    /// <summary>
    /// Returns the serialized arguments of the most recent call of that method that got past the
    /// early refusals in Answer, or null if none did. CreateFirstAdministrator and
    /// AuthorizeAIBinding are never kept.
    /// </summary>
    public JsonElement? LastArguments(string method) =>
        lastArguments.TryGetValue(method, out var arguments) ? arguments : null;
    /// <summary>
    /// Awaited after the reply has been computed, so the call's state changes have already happened
    /// while the caller holds it back. The call's token cancels the wait.
    /// </summary>
    public Func<string, Task> ResponseGate { get; set; }
    /// <summary>
    /// Completes when a Diagnose call in "tasks-completion-checking" reaches its hold.
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside Answer.
    /// </summary>
    public Task DiagnoseHeld => diagnoseHeld.Task;
    /// <summary>
    /// Raised synchronously by each Transition on the calling thread, before the call returns its
    /// record.
    /// </summary>
    public event Action<JsonElement> EventReceived;
    public int ApplyCount { get; private set; }
    public IReadOnlyList<string> Calls => calls;
    /// <summary>
    /// Counts every recorded call except GetRuntimeStartup, so polling the startup state does not
    /// look like work. Example: Calls of Inspect, GetRuntimeStartup and Plan give a WorkCount of 2.
    /// </summary>
    public int WorkCount => calls.Count(call => call != "GetRuntimeStartup");
    /// <summary>
    /// Each read serializes a new element, so callers can keep it. ResolveTarget leaves it
    /// unchanged because its id is already set.
    /// </summary>
    public JsonElement LocalTarget =>
        Json(new { id = "DallaRenRuntime", architecture = "linux/amd64", transport = "wsl" });
    /// <summary>
    /// The ssh target whose hostKey Inspect compares with HostKeyToTrust.
    /// </summary>
    public JsonElement RemoteTarget => Json(new
    {
        id = "preview-lab-linux",
        architecture = "linux/amd64",
        transport = "ssh",
        host = "192.168.10.42",
        port = 22,
        username = "labadmin",
        hostKey = "SHA256:PREVIEW-ONLY-NOT-A-HOST-KEY"
    });
    /// <summary>
    /// A fixed time with an offset, so reported times repeat from run to run. Backup and
    /// runtime-job times are derived from it by parsing with the invariant culture.
    /// </summary>
    public string PreviewTime => "2026-09-16T09:30:00+08:00";
    /// <summary>
    /// Reported as the backup directory of every runtime job and of the backup summary.
    /// </summary>
    const string PreviewBackupDirectory =
        @"D:\DallaRenBackups\DallaRenRuntime-20260916-093000";

    /// <summary>
    /// The disposal and cancellation checks come before the method is recorded, so a disposed or
    /// already cancelled call never appears in Calls. Any call that gets past them is recorded even
    /// if it then fails.
    /// </summary>
    public async Task<JsonElement> CallAsync(string method, object parameters,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        calls.Add(method);
        try
        {
            return await Answer(method, parameters, cancellationToken);
        }
        catch (CoordinatorException error) when (!error.Remote)
        {
            // A code thrown locally is rethrown through the three-argument constructor with the
            // same code and safe message. The filter lets exceptions whose Remote is already set
            // pass as they are, and other exception types are not caught here.
            throw new CoordinatorException(error.Code, error.SafeMessage, true);
        }
    }

    /// <summary>
    /// Startup reports registered only in "services-lifecycle", and currentRegistered follows
    /// loginEnabled.
    /// </summary>
    JsonElement PreviewRuntimeStartup() => Json(new
    {
        registered = scenario == "services-lifecycle",
        environmentId = "preview-env-" + Text(LocalTarget, "id"),
        revision = previewStartupRevision,
        loginEnabled = previewLoginEnabled,
        settingsMatch = true,
        currentRegistered = previewLoginEnabled,
        currentRunning = true,
        intentionalStop = previewServicesStopped,
        servicesRunning = !previewServicesStopped,
        runtimeRunning = !previewRuntimeShutDown,
        operationState = "completed"
    });
    /// <summary>
    /// The revision acts as an optimistic check: it starts at 0, and each accepted change adds one.
    /// Example: GetRuntimeStartup reports revision 0. SetRuntimeStartup with revision 0 and
    /// loginEnabled true stores it and reports revision 1 with currentRegistered true. A second
    /// call still sending 0 throws RUNTIME_STARTUP_CHANGED. GetUInt64 throws when the revision is
    /// not an unsigned integer.
    /// </summary>
    JsonElement SetPreviewRuntimeStartup(JsonElement args)
    {
        if (args.GetProperty("revision").GetUInt64() != previewStartupRevision)
            throw new CoordinatorException("RUNTIME_STARTUP_CHANGED");
        previewLoginEnabled = args.GetProperty("loginEnabled").GetBoolean();
        previewStartupRevision++;
        return PreviewRuntimeStartup();
    }

    /// <summary>
    /// Checks run in a fixed order: refusals that must not record arguments, argument recording,
    /// catalog and channel refusals, the host-key check, the preparation delay and target
    /// resolution. Then come dispatch, the response gate and the Diagnose hold.
    /// </summary>
    async Task<JsonElement> Answer(string method, object parameters,
        CancellationToken cancellationToken)
    {
        // Parameters of any type are serialized once, so every helper reads the same JsonElement
        // shape.
        var args = Json(parameters);
        // This refusal and the next come before argument recording, so when they fire
        // LastArguments keeps the previous arguments of Diagnose or ListProductReleases.
        if (scenario == "services-lifecycle" && method == "Diagnose" && TargetToolsRequired)
            throw new CoordinatorException("TARGET_RUNNER_VERIFICATION_FAILED");
        if (method == "ListProductReleases" && TargetToolsRequired &&
            args.TryGetProperty("input", out _))
            throw new CoordinatorException("TARGET_RUNNER_VERIFICATION_FAILED");
        if (method is not "CreateFirstAdministrator" and not "AuthorizeAIBinding")
            lastArguments[method] = args;
        // Also fires in the two update-check failure scenarios, whatever FailCatalog says.
        if (method == "FetchChannel" &&
            (FailCatalog || scenario is "home-update-failed" or "check-updates-failed"))
            throw new CoordinatorException(
                FailCatalogWith ?? "PREVIEW_CATALOG_UNAVAILABLE");
        // An empty channel counts as stable here, matching FetchChannel's own default, so both
        // spellings are refused.
        if (method is "FetchChannel" or "ResolveInstallation" &&
            (scenario == "channel-stable-unpublished" || StableUnpublished) &&
            Text(args, "channel") is "" or "stable")
            throw new CoordinatorException("CHANNEL_UNAVAILABLE");
        // Only an ssh target is checked, and only when HostKeyToTrust is non-empty. Example: with
        // HostKeyToTrust set to a key K, Inspect of a target carrying any other hostKey throws.
        // The same target sent again with hostKey K passes.
        if (method == "Inspect" && HostKeyToTrust is { Length: > 0 } trust &&
            args.TryGetProperty("target", out var probeTarget) &&
            Text(probeTarget, "transport") == "ssh" &&
            Text(probeTarget, "hostKey") != trust)
            throw new CoordinatorException(
                "HOST_KEY_CONFIRMATION_REQUIRED",
                "host key not trusted\n" + trust);
        if ((method == "PrepareResolvedResources" ||
             method == "PrepareComposite") &&
            PreparationDelayMilliseconds > 0)
            await Task.Delay(PreparationDelayMilliseconds, cancellationToken);
        // Clone detaches the target from the arguments' document; a call without a target uses the
        // local WSL target.
        var target = args.TryGetProperty("target", out var targetValue)
            ? targetValue.Clone() : LocalTarget;
        target = ResolveTarget(target);
        var operationId = Text(args, "operationId");
        // Each arm either builds its reply or throws a CoordinatorException. A name with no arm
        // throws PREVIEW_METHOD_NOT_SUPPORTED, while ReadProgress throws UNKNOWN_METHOD.
        // FetchChannel defaults the channel to stable, and Inspect and Diagnose share
        // Inspect(target). Cancel in "cancelling" returns the record unchanged; otherwise it moves
        // the record to cancelled at "verify". VerifyConnection is unverified for "unreachable"
        // and "manual" and unmanaged only for "manual". DiscoverRuntimeBackups and
        // InspectRuntimeBackup answer fully only in the four backup scenarios.
        JsonElement result = method switch
        {
            "GetReleaseCapabilities" => Json(new
            {
                deliveryProfile = OfficialEnvironment ? "official" :
                    scenario == "development" ? "development" : "official",
                host = new
                {
                    architecture = "windows/amd64",
                    lcid = 26100,
                    totalMemoryBytes = 100000000000L,
                    distributions = new[] { "wsl2" }
                }
            }),
            "InspectFirstAdministrator" or "CreateFirstAdministrator" or
            "AuthorizeAIBinding" or "InspectAIBinding" or "StartAIBinding" or
            "PollAIBinding" or "CancelAIBinding" =>
                OnboardingReply(method, args),
            "ListProductReleases" => PreviewProductReleases(args),
            "FetchChannel" => PreviewReleaseCatalog(
                Text(args, "channel") is { Length: > 0 } requestedChannel
                    ? requestedChannel : "stable"),
            "ResolveInstallation" => ResolvePreviewRelease(args),
            "ExplainResolution" => ExplainPreviewResolution(args),
            "PrepareResolvedResources" => PreparePreviewRelease(args),
            "PrepareComposite" => PrepareCompositePreview(args),
            "PrepareMaintenanceUpdate" => PreviewToolUpdate.Answer(),
            "InspectInstallSession" => InspectPreviewSession(args),
            "PreflightApply" => Json(new
            {
                status = "unchecked",
                environmentFingerprint = "PREVIEW",
                revision = 0
            }),
            "PreviewResourcePackage" or "ExportResourcePackage" or
            "ImportResourcePackage" or "DownloadResourcePackage" =>
                PreviewResourcePackage(method, args),
            "PrepareTools" => PreparePreviewTargetTools(target),
            "Inspect" or "Diagnose" => method == "Inspect" &&
                InspectRefusal is { } refusal
                ? throw new CoordinatorException(refusal)
                : Inspect(target),
            "InspectDistributionCache" => Json(new
            {
                path = DistributionCachePath,
                measured = true,
                bytes = distributionCacheBytes,
                present = distributionCacheBytes > 0
            }),
            "PurgeDistributionCache" => PurgePreviewDistributionCache(),
            "PrepareRuntimeUninstallTools" => Json(new
            {
                ready = true,
                environmentId = Text(args, "environmentId")
            }),
            "InspectRelease" => Release(),
            "Plan" => Plan(args, target),
            "DescribePlan" => DescribePlan(args.GetProperty("plan")),
            "Apply" => Apply(args),
            "GetOperation" => GetObservedRecord(operationId, target),
            "ReadEvents" => Json(Array.Empty<object>()),
            "ReadProgress" => throw new CoordinatorException(
                "UNKNOWN_METHOD"),
            "Resume" => Transition(operationId, target, "running",
                Text(GetRecord(operationId, target), "currentStep")),
            "Activate" => scenario == "activation-error"
                ? throw new CoordinatorException(
                    "PREVIEW_ACTIVATION_CODE_INVALID")
                : Json(new { noChanges = true }),
            "Cancel" or "AbandonUpgrade" => scenario == "cancelling" ? GetRecord(operationId, target) :
                Transition(operationId, target, "cancelled", "verify"),
            // A paused preparation is cancelled where it stopped.
            "CancelPreparation" => Transition(operationId, target, "cancelled",
                Text(GetRecord(operationId, target), "currentStep")),
            "InspectConnection" => InspectConnection(args),
            "VerifyConnection" => Json(new
            {
                verified = scenario is not "unreachable" and not "manual",
                managed = scenario != "manual",
                environmentId = Text(args, "environmentId"),
                version = Text(args, "candidateVersion")
            }),
            "PlanClaim" => RejectClaim == null
                ? Json(new
                {
                    target,
                    environmentId = "preview-env-" + Text(target, "id"),
                    planDigest = "preview-claim",
                    identityDigest = new string('a', 64),
                    administrator = "present",
                    expiresAt = DateTimeOffset.UtcNow.AddMinutes(5)
                })
                : throw new CoordinatorException(RejectClaim),
            "ApplyClaim" => Json(new
            {
                target,
                ownership = new
                {
                    state = "confirmed",
                    owner = "dallaren-maintenance",
                    source = "target-metadata",
                    targetId = Text(target, "id"),
                    environmentId = "preview-env-" + Text(target, "id"),
                    checkedAt = DateTimeOffset.UtcNow
                }
            }),
            "InspectOwnership" => scenario switch
            {
                "failed-first-install" => Json(new
                {
                    target = LocalTarget,
                    plannedMarkers = new[] { "ownership-v1", "runtime-absent" },
                    leases = Array.Empty<object>()
                }),
                "paused-first-install" => PausedFirstInstall(),
                "managed-relaunch" or "home-recheck" => OwnershipConfirmed(),
                _ => Json(new
                {
                    target = LocalTarget,
                    claimedMarkers = Array.Empty<string>()
                })
            },
            "InspectAuthorization" => Json(new
            {
                state = "available",
                administrator = FirstAdministratorState == "initialized" ? "present" : "absent",
                privilegedSessionState = "absent",
                environmentId = args.TryGetProperty("environmentId", out var id)
                    ? id.GetString() : ""
            }),
            "StartInstalledServices" => Json(new
            {
                startedModules = Array.Empty<string>()
            }),
            "GetRuntimeStartup" =>
                RuntimeStartupOverride ?? PreviewRuntimeStartup(),
            "SetRuntimeStartup" => SetPreviewRuntimeStartup(args),
            "ObserveServices" => TargetToolsRequired
                ? throw new CoordinatorException(
                    "TARGET_RUNNER_VERIFICATION_FAILED")
                : Inspect(args.GetProperty("target")),
            "PlanServiceLifecycle" => PreviewServiceLifecycleReview(args),
            "ApplyServiceLifecycle" => PreviewServiceLifecycleApply(args),
            "ShutdownRuntime" => PreviewShutdownRuntime(),
            "DiscoverRuntimeBackups" => scenario is "local-remote" or
                "resources-ai-runs" or "resources-ai-runs-unknown" or "runtime-job-created"
                    ? DiscoverPreviewRuntime()
                    : Json(new
                    {
                        orphanedBackupWorkers = Array.Empty<string>(),
                        jobs = RuntimeUninstallJobs(),
                        backups = Array.Empty<object>()
                    }),
            "InspectRuntimeBackup" => scenario is "local-remote" or
                "resources-ai-runs" or "resources-ai-runs-unknown" or "runtime-job-created"
                    ? PreviewRuntimeBackupSummary()
                    : throw new CoordinatorException(
                        "PREVIEW_METHOD_NOT_SUPPORTED"),
            "InspectAIRuns" => Json(new
            {
                aiRuns = AiRuns ?? (scenario == "resources-ai-runs" ? 3 :
                    scenario == "resources-ai-runs-unknown" ? -1 : (int?)null)
            }),
            "PlanRuntimeUninstall" => PlanRuntimeUninstall(args),
            "PlanRuntimeUninstallRetry" => PlanRuntimeUninstallRetry(args),
            "StartRuntimeUninstall" => StartRuntimeUninstall(args),
            "StartRuntimeBackup" => PreviewRuntimeJob("preview-runtime-backup-002",
                "backup", "running", "exporting", 0),
            "StartRuntimeRecovery" => PreviewRuntimeJob("preview-runtime-rebuild-002",
                "rebuild", "running", "import-runtime", 0),
            "GetRuntimeBackupOperation" => RuntimeUninstallOperation(args, false),
            "ResumeRuntimeBackup" => RuntimeUninstallOperation(args, true),
            "DiscardRuntimeOperation" => DiscardRuntimeJob(args),
            "PlanPreparedRuntimeRemoval" => PlanPreparedRuntimeRemoval(args),
            "RemovePreparedRuntime" => RemovePreparedRuntime(args),
            _ => throw new CoordinatorException("PREVIEW_METHOD_NOT_SUPPORTED")
        };
        // The gate is read once into a local, so a concurrent change between the null check and
        // the call cannot matter. Because it runs after dispatch, a method that threw never
        // reaches it.
        var gate = ResponseGate;
        if (gate != null) await gate(method).WaitAsync(cancellationToken);
        // Signals DiagnoseHeld and then awaits a task that nothing completes, so this Diagnose
        // call never returns and its token is not observed.
        if (scenario == "tasks-completion-checking" && method == "Diagnose")
        {
            diagnoseHeld.TrySetResult();
            await new TaskCompletionSource().Task;
        }
        return result;
    }
    /// <summary>
    /// TargetToolsFailure refuses before anything changes. A success counts the preparation, clears
    /// TargetToolsRequired and returns a fresh inspection that now shows the full capabilities.
    /// </summary>
    JsonElement PreparePreviewTargetTools(JsonElement target)
    {
        if (TargetToolsFailure is { } failure)
            throw new CoordinatorException(failure);
        TargetToolsPrepareCount++;
        TargetToolsRequired = false;
        return Inspect(target);
    }
    /// <summary>
    /// Checks run in order: the target gets an id, "unreachable" fails, then InspectFailure or a
    /// reconnect failure is thrown. Next a pending runtime uninstall answers for the WSL target,
    /// and only then is the managed or unmanaged report built.
    /// </summary>
    public JsonElement Inspect(JsonElement target)
    {
        target = ResolveTarget(target);
        if (scenario == "unreachable")
            throw new CoordinatorException("SSH_CONNECT_FAILED");
        // In "tasks-reconnect-failed" this fires only after a GetOperation call has set
        // disconnectedObserved. The code is SSH_AUTHENTICATION_FAILED unless InspectFailure names
        // another.
        if (InspectFailure != null ||
            (scenario == "tasks-reconnect-failed" && disconnectedObserved))
            throw new CoordinatorException(InspectFailure ??
                "SSH_AUTHENTICATION_FAILED");
        // Only the WSL target is affected, and the first inspection here creates the pending
        // uninstall. Until that operation is resumed to "completed", the runtime is reported as
        // under maintenance with the operation's id and state; afterwards it reports no
        // capabilities at all.
        if (scenario == "runtime-uninstall-pending" &&
            Text(target, "transport") == "wsl")
        {
            EnsurePendingRuntimeUninstall();
            var operation = runtimeUninstallOperation!.Value;
            if (Text(operation, "state") == "completed")
                return Json(new
                {
                    target = LocalTarget,
                    initialized = false,
                    capabilities = Array.Empty<string>()
                });
            return Json(new
            {
                target = LocalTarget,
                initialized = false,
                capabilities = new[] { "runtime-maintenance-active" },
                runtimeMaintenance = new
                {
                    owner = "dallaren-maintenance",
                    operationId = Text(operation, "operationId"),
                    action = "uninstall",
                    state = Text(operation, "state"),
                    environmentId = Text(operation.GetProperty("runtime"),
                        "environmentId"),
                    targetId = Text(LocalTarget, "id")
                }
            });
        }
        // FirstRunSetup overrides the four scenarios that otherwise show an unmanaged runtime.
        var managed = FirstRunSetup ||
            scenario is not ("empty" or "manual" or "failed-first-install" or
                "paused-first-install");
        // ResolveTarget has given the target a non-empty id, from which the environment id and the
        // backups' environment ids are built.
        var targetId = Text(target, "id");
        // Capabilities are chosen in order: none when unmanaged, only "prepare-tools" while tools
        // are required, a lifecycle set in "services-lifecycle", a set with
        // start-installed-services in "module-stopped", otherwise the full maintenance set. Module
        // states put "error" first, then the stopped alchemist, the server needing activation, and
        // an alchemist needing configuration unless FirstRunSetup. The environment shows revision
        // 2 and a last operation only after a first run or in "completed".
        return Json(new
        {
            target,
            initialized = managed,
            maintenanceAvailable = scenario == "manual",
            lastChangeUtc = PreviewTime,
            productVersion = ProductVersionsAvailable && managed &&
                !TargetToolsRequired ? "0.6.0" : "",
            capabilities = managed
                ? TargetToolsRequired
                    ? new[] { "prepare-tools" }
                    : scenario == "services-lifecycle"
                    ? new[] { "inspect", "diagnose", "service-lifecycle-v1" }
                    : scenario == "module-stopped"
                    ? new[] { "inspect", "plan", "apply", "resume",
                              "diagnose", "rollback", "recovery-plan",
                              "start-installed-services-v1" }
                    : new[] { "inspect", "plan", "apply", "resume",
                              "diagnose", "rollback", "recovery-plan" }
                : Array.Empty<string>(),
            networkDiagnosis = scenario == "services-lifecycle"
                ? new
                {
                    state = "checked",
                    checkedAt = PreviewTime,
                    issues = Array.Empty<object>()
                } : null,
            serviceLifecycle = scenario == "services-lifecycle"
                ? new
                {
                    environmentId = "preview-env-" + targetId,
                    targetRevision = 1,
                    observedState = previewServicesStopped ? "stopped" : "running",
                    desiredState = previewServicesStopped ? "stopped" : "running",
                    intentionalStop = previewServicesStopped,
                    operationState = "completed",
                    updatedAtUtc = PreviewTime
                } : null,
            environment = managed ? new
            {
                schemaVersion = 1,
                owner = "dallaren-maintenance",
                id = "preview-env-" + targetId,
                targetId,
                revision = FirstRunSetup || scenario == "completed" ? 2 : 1,
                lastOperationId = FirstRunSetup || scenario == "completed"
                    ? "preview-operation-001" : "",
                releaseTier = OfficialEnvironment ? "official" : "development",
                observedAtUtc = PreviewTime,
                modules = InstalledModules()
            } : null,
            moduleStatus = !managed ? Array.Empty<object>() :
                InstalledModules().Keys.Select(id => new
                {
                    id,
                    version = InstalledVersion,
                    state = scenario == "error" ? "unavailable" :
                        (scenario == "module-stopped" && id == "alchemist")
                            ? "unavailable"
                        : (scenario == "home-needs-activation" && id == "server")
                            ? "needs-activation"
                            : (id == "alchemist" && !FirstRunSetup
                                ? "configuration-required" : "healthy"),
                    code = scenario == "error" ? "PREVIEW_HEALTH_FAILED" :
                        (scenario == "module-stopped" && id == "alchemist")
                            ? "CONTAINER_NOT_READY"
                        : "",
                    detail = scenario == "module-stopped" && id == "alchemist"
                        ? "alchemist/chemical-registry-gateway exited (exit 128)"
                        : ""
                }).ToArray(),
            operations = scenario is "recovery" or "undone" or "error" or
                "activation" or "cancelling" or "activation-error" or
                "activation-disconnected" or "home-running-task" or
                "tasks-cancel-dialog" or "tasks-reconnect-failed"
                ? new[] { GetRecord("preview-operation-001", target) }
                : Array.Empty<JsonElement>(),
            backups = Enumerable.Range(1, BackupCount).Select(number =>
            {
                // Example: with BackupCount 3, backups 001, 002 and 003 are created at
                // PreviewTime, one day before it and two days before it. The id is a plain
                // concatenation, so backup 10 becomes "preview-backup-0010".
                var id = "preview-backup-00" + number;
                var created = DateTimeOffset.Parse(PreviewTime,
                    CultureInfo.InvariantCulture).AddDays(1 - number);
                return new
                {
                    id,
                    createdAt = created.ToString("o"),
                    environmentId = "preview-env-" + targetId,
                    coveredModules = new[] { "server" },
                    modules = new Dictionary<string, object>
                    {
                        ["server"] = new
                        {
                            id = "server",
                            version = "7.6.0",
                            schema = 49,
                            releaseId = "preview-r0"
                        }
                    }
                };
            }).ToArray()
        });
    }
    /// <summary>
    /// Refused outside "services-lifecycle". A start, stop or restart action yields a plan plus the
    /// fixed digest that ApplyServiceLifecycle requires.
    /// </summary>
    JsonElement PreviewServiceLifecycleReview(JsonElement args)
    {
        if (scenario != "services-lifecycle")
            throw new CoordinatorException("PREVIEW_METHOD_NOT_SUPPORTED");
        var action = Text(args, "action");
        if (action is not ("start" or "stop" or "restart"))
            throw new CoordinatorException(
                "INVALID_SERVICE_LIFECYCLE_ACTION");
        return Json(new
        {
            plan = new
            {
                action,
                environmentId = "preview-env-" +
                    Text(args.GetProperty("target"), "id")
            },
            digest = new string('a', 64)
        });
    }
    /// <summary>
    /// Shutdown needs the services stopped first; the reply is the startup state, now with
    /// runtimeRunning false.
    /// </summary>
    JsonElement PreviewShutdownRuntime()
    {
        if (scenario != "services-lifecycle")
            throw new CoordinatorException("PREVIEW_METHOD_NOT_SUPPORTED");
        if (!previewServicesStopped)
            throw new CoordinatorException("RUNTIME_SHUTDOWN_REQUIRES_STOP");
        previewRuntimeShutDown = true;
        return PreviewRuntimeStartup();
    }
    /// <summary>
    /// Example: applying "stop" sets the services stopped, after which ShutdownRuntime succeeds.
    /// Applying "start" or "restart" then marks them running and brings the runtime back. The new
    /// state follows the action inside the plan sent here.
    /// </summary>
    JsonElement PreviewServiceLifecycleApply(JsonElement args)
    {
        if (scenario != "services-lifecycle" ||
            Text(args, "digest") != new string('a', 64))
            throw new CoordinatorException("SERVICE_LIFECYCLE_REVIEW_REQUIRED");
        previewServicesStopped =
            Text(args.GetProperty("plan"), "action") == "stop";
        if (!previewServicesStopped) previewRuntimeShutDown = false;
        return Json(new
        {
            state = "completed",
            runtimePolicy = previewServicesStopped ? "stopped" : "running"
        });
    }
    /// <summary>
    /// Used by InspectOwnership in "paused-first-install": a single lease, paused during staging,
    /// for the install operation preview-operation-001 on the local target.
    /// </summary>
    public JsonElement PausedFirstInstall() => Json(new
    {
        target = LocalTarget,
        plannedMarkers = new[] { "ownership-v1" },
        leases = new object[]
        {
            new
            {
                state = "transfer-paused",
                phase = "stage",
                target = new
                {
                    operationId = "preview-operation-001",
                    environmentId = "preview-env-" + Text(LocalTarget, "id"),
                    action = "install",
                    target = LocalTarget
                }
            }
        }
    });
    /// <summary>
    /// Used by InspectOwnership in "managed-relaunch" and "home-recheck". Ownership of the local
    /// target is confirmed from its runtime registration, with exact recovery and no leases or
    /// conflicts.
    /// </summary>
    public JsonElement OwnershipConfirmed() => Json(new
    {
        target = LocalTarget,
        observedIdentity = (object)null,
        exactRecovery = true,
        confirmedMarkers = new[] { "ownership-v1" },
        conflicted = false,
        leases = Array.Empty<object>(),
        ownership = new
        {
            state = "confirmed",
            owner = "dallaren-maintenance",
            source = "runtime-registration",
            targetId = Text(LocalTarget, "id"),
            environmentId = "preview-env-" + Text(LocalTarget, "id"),
            checkedAt = PreviewTime
        }
    });
    /// <summary>
    /// An ownership reply for the given target that confirms nothing and offers no exact recovery.
    /// </summary>
    public JsonElement Unchecked(JsonElement target) => Json(new
    {
        target,
        observedIdentity = (object)null,
        exactRecovery = false,
        confirmedMarkers = Array.Empty<string>(),
        conflicted = false,
        leases = Array.Empty<object>()
    });
    /// <summary>
    /// Fills in a missing id from the transport. Example: { transport: "wsl" } gets the local
    /// runtime's id, and any other transport, including none, gets "preview-lab-linux". A target
    /// that already has an id is returned as it is.
    /// </summary>
    static JsonElement ResolveTarget(JsonElement target)
    {
        if (Text(target, "id").Length != 0) return target;
        // Values are cloned so the copy does not depend on the source's document. ToDictionary
        // throws if the target repeats a property name.
        var copy = target.EnumerateObject().ToDictionary(p => p.Name,
            p => p.Value.Clone(), StringComparer.Ordinal);
        copy["id"] = Json(Text(target, "transport") == "wsl"
            ? "DallaRenRuntime" : "preview-lab-linux");
        return Json(copy);
    }
    /// <summary>
    /// A newer installed beta wins over the update scenarios, which report an older server; every
    /// other case reports 7.6.0.
    /// </summary>
    string InstalledVersion => scenario == "channel-newer-installed" ||
        NewerInstalled ? "7.7.0-beta.2"
        : scenario is "home-update-available" or "home-update-mixed" or
            "check-updates-server" ? "7.5.0" : "7.6.0";
    /// <summary>
    /// The server is always installed. After a first run, alchemist is added only if onboarding
    /// included AI. Otherwise alchemist is added only in "completed", "module-stopped" and
    /// "home-update-mixed", and in the last it is newer than the server.
    /// </summary>
    Dictionary<string, object> InstalledModules()
    {
        var modules = new Dictionary<string, object>
        {
            ["server"] = new
            {
                id = "server",
                version = InstalledVersion,
                schema = 49,
                releaseId = FirstRunSetup ? "preview-r1" : "preview-r0"
            }
        };
        if (FirstRunSetup
            ? OnboardingAI
            : scenario == "completed" || scenario == "module-stopped" ||
                scenario == "home-update-mixed")
        {
            modules["alchemist"] = new
            {
                id = "alchemist",
                version = scenario == "home-update-mixed" ? "7.7.0" : "7.6.0",
                schema = 49,
                releaseId = "preview-r1"
            };
        }
        return modules;
    }
    public JsonElement Release() => Json(new
    {
        schemaVersion = 1,
        releaseId = "preview-r1",
        version = selectedReleaseVersion,
        releaseTier = "development",
        modules = PreviewModules()
    });
    /// <summary>
    /// Before any preparation every known module is listed; after PrepareResolvedResources or
    /// PrepareComposite, only the prepared ones are. Every module except the server names the
    /// server as its restart target.
    /// </summary>
    object[] PreviewModules() =>
        MaintenancePresentation.Modules
            .Where(m => preparedModules == null || preparedModules.Contains(m.Id))
            .Select(m => new
            {
                id = m.Id,
                version = selectedReleaseVersion,
                platforms = new[] { "linux/amd64" },
                restartTargets = m.Id == "server"
                    ? Array.Empty<string>() : new[] { "server" },
                schema = new
                {
                    minReadable = 49,
                    maxReadable = 49,
                    version = 49
                }
            }).ToArray();
    /// <summary>
    /// OmitReleaseSummary makes PrepareComposite report a null release summary.
    /// </summary>
    object PreviewReleaseSummary(string directory)
    {
        if (OmitReleaseSummary) return null;
        return new
        {
            revision = "preview-r1",
            productVersion = selectedReleaseVersion,
            deploymentTrust = "development",
            modules = PreviewModules(),
            runnerSupportedArchitectures = Array.Empty<string>(),
            signerIdentitySha256 = new string('d', 64),
            directory
        };
    }
    /// <summary>
    /// Every module but the server requires the server. With recommendations on, alchemist
    /// recommends web-search and web-search requires alchemist. Example: web-search yields server
    /// required and alchemist required.
    /// </summary>
    object[] PreviewServiceRelationships(string id)
    {
        var relationships = new List<object>();
        if (id != "server")
            relationships.Add(new { id = "server", relationship = "required" });
        if (ServiceRecommendationsAvailable && id == "alchemist")
            relationships.Add(new { id = "web-search",
                relationship = "recommended" });
        if (ServiceRecommendationsAvailable && id == "web-search")
            relationships.Add(new { id = "alchemist",
                relationship = "required" });
        return relationships.ToArray();
    }
    /// <summary>
    /// Builds one stack for each host profile and release, newest first. The product version swaps
    /// the leading "7." for "0.", so 7.6.1 becomes 0.6.1. Each profile's recommended stack is the
    /// newest release: 7.6.1 with product versions available, else 7.6.0. Components list every
    /// module at every release with its relationships.
    /// </summary>
    JsonElement PreviewReleaseCatalog(string channelName) =>
        Json(new
        {
            stacks = new[] { "windows-wsl2", "linux" }
                .SelectMany(hostProfile => (ProductVersionsAvailable
                    ? new[] { "7.6.1", "7.6.0", "7.5.9" }
                    : new[] { "7.6.0", "7.5.9" })
                    .Select(version => new
                {
                    id = $"preview-stack-{hostProfile}-{version}",
                    publishedAt = version == "7.6.0"
                        ? PreviewTime : "2026-09-01T09:30:00+08:00",
                    productVersion = version == "7.5.9" ? "0.5.9" :
                        version.Replace("7.", "0."),
                    profile = new
                    {
                        id = "preview-compatible",
                        target = "linux/amd64",
                        hostProfile,
                        selectedFeatures = MaintenancePresentation.Modules
                            .Select(m => m.Id).ToArray()
                    },
                    components = MaintenancePresentation.Modules.ToDictionary(m => m.Id,
                        m => (object)new { version })
                })).ToArray(),
            channel = new
            {
                channel = channelName,
                recommended = new Dictionary<string, string[]>
                {
                    ["preview-compatible/windows/amd64/windows-wsl2"] =
                        new[] { "preview-stack-windows-wsl2-" +
                            (ProductVersionsAvailable ? "7.6.1" : "7.6.0") },
                    ["preview-compatible/windows/amd64/linux"] =
                        new[] { "preview-stack-linux-" +
                            (ProductVersionsAvailable ? "7.6.1" : "7.6.0") }
                }
            },
            components = (ProductVersionsAvailable
                ? new[] { "7.6.1", "7.6.0", "7.5.9" }
                : new[] { "7.6.0", "7.5.9" })
                .SelectMany(version => MaintenancePresentation.Modules.Select(m => new
                {
                    componentId = m.Id,
                    version,
                    execution = new { moduleId = m.Id },
                    requirements = new
                    {
                        components = PreviewServiceRelationships(m.Id)
                    }
                })).ToArray(),
            maintenanceTool = PreviewMaintenanceTool(channelName),
            windowsPackages = PreviewWindowsPackages()
        });
    /// <summary>
    /// Only "check-updates-tool" offers a newer tool. Otherwise the installed revision is also
    /// reported as the offered one.
    /// </summary>
    object PreviewMaintenanceTool(string channel)
    {
        var offer = PreviewToolUpdate.Offer;
        if (scenario != "check-updates-tool")
            return new
            {
                channel,
                installedRevision = offer.InstalledRevision,
                offeredRevision = offer.InstalledRevision
            };
        return new
        {
            channel,
            installedRevision = offer.InstalledRevision,
            offeredRevision = offer.OfferedRevision,
            update = new
            {
                channel,
                installedRevision = offer.InstalledRevision,
                requiredRevision = offer.RequiredRevision,
                offeredRevision = offer.OfferedRevision,
                installer = new
                {
                    version = offer.InstallerVersion,
                    targetArchitecture = "windows/amd64"
                }
            }
        };
    }
    /// <summary>
    /// The client and device service host move from 0.1.0 to 0.1.1 only in "check-updates-client";
    /// the installer always reports its installed revision.
    /// </summary>
    Dictionary<string, string> PreviewWindowsPackages() => new()
    {
        ["dallaren-installer"] = PreviewToolUpdate.Offer.InstalledRevision,
        ["dallaren-client"] = scenario == "check-updates-client" ? "0.1.1" : "0.1.0",
        ["device-service-host"] = scenario == "check-updates-client" ? "0.1.1" : "0.1.0"
    };
    /// <summary>
    /// Gives three kinds of answer. It is unsupported when product versions are off, and lists
    /// releases when the input names no product version. Otherwise it returns that version's
    /// availability, checked for removal, then downgrade, then through ResolvePreviewRelease.
    /// </summary>
    JsonElement PreviewProductReleases(JsonElement args)
    {
        if (!ProductVersionsAvailable)
            return Json(new
            {
                supported = false,
                releases = Array.Empty<object>(),
                pages = 0,
                totalCount = 0
            });
        var channel = Text(args, "channel");
        // Without "input" the search is empty, which selects the listing.
        var search = args.TryGetProperty("input", out var input) ?
            Text(input, "productVersion") : "";
        var catalog = PreviewReleaseCatalog(channel.Length > 0 ? channel : "stable");
        // The listing marks 0.4.0 as lacking resources, matching the refusal below for that
        // version.
        if (search.Length == 0)
            return Json(new
            {
                supported = true,
                page = 0,
                pages = 1,
                currentProductVersion = scenario == "empty" ? "" : "0.6.0",
                resourcesAvailable = scenario != "empty",
                catalog,
                releases = new[] { "0.6.1", "0.6.0", "0.5.9", "0.4.0" }
                    .Select(v => new
                    {
                        productVersion = v,
                        publishedAt = PreviewTime,
                        unavailableReason = v == "0.4.0" ?
                            "PRODUCT_RELEASE_RESOURCES_UNAVAILABLE" : ""
                    })
            });
        if (ProductVersionRemoved || search == "0.4.0")
            throw new CoordinatorException("PRODUCT_VERSION_UNAVAILABLE");
        // Only an upgrade is checked, and only outside "empty"; when SemanticVersion.Compare
        // yields no value the branch is skipped. Example: upgrading to 0.6.0 or 0.5.9 is rejected
        // with DOWNGRADE_FORBIDDEN, while 0.6.1 goes on to resolution.
        if (scenario != "empty" &&
            Text(input, "action") == "upgrade" &&
            SemanticVersion.Compare(search, "0.6.0") is { } comparison &&
            comparison <= 0)
            return Json(new
            {
                supported = true,
                catalog,
                currentProductVersion = "0.6.0",
                availability = new
                {
                    code = "NO_EXECUTABLE_COMBINATION",
                    rejected = new[]
                    {
                        new
                        {
                            stackId = "preview",
                            violations = new[]
                            {
                                new
                                {
                                    code = "DOWNGRADE_FORBIDDEN",
                                    subject = "productVersion",
                                    required = ">0.6.0",
                                    actual = search
                                }
                            }
                        }
                    }
                }
            });
        // ListProductReleases reuses ResolvePreviewRelease to fill "availability", and that overwrites
        // the stored resolution and the selected version. Both are restored in finally, so a
        // release lookup never replaces the plan that PrepareResolvedResources and
        // PrepareComposite match by session id.
        var saved = previewResolution;
        var selectedVersion = selectedReleaseVersion;
        try
        {
            return Json(new
            {
                supported = true,
                catalog,
                currentProductVersion = scenario == "empty" ? "" : "0.6.0",
                availability = ResolvePreviewRelease(args)
            });
        }
        finally
        {
            previewResolution = saved;
            selectedReleaseVersion = selectedVersion;
        }
    }
    /// <summary>
    /// Refusals come first in a fixed order: RejectSelection, the tool-update and preflight
    /// scenarios, then the rejection scenarios. Only after them is the feature selection read, so
    /// an empty selection still gets a scenario's rejection. A successful resolution selects the
    /// release version and replaces the stored resolution.
    /// </summary>
    JsonElement ResolvePreviewRelease(JsonElement args)
    {
        // The arguments must contain "input", or GetProperty throws before any switch is
        // considered.
        var input = args.GetProperty("input");
        if (RejectSelection)
            return Json(new
            {
                code = "NO_VERIFIED_COMBINATION",
                rejected = Array.Empty<object>()
            });
        if (scenario == "tool-update-unavailable")
            throw new CoordinatorException(
                "INSTALLER_CHANNEL_UPDATE_UNAVAILABLE");
        // Every preflight refusal but the disk one is raised here, with the reason on the second
        // line; TrimEnd drops the line break when the reason is empty. The disk refusal is raised
        // later by PrepareComposite.
        if (PreviewContext.PreflightRefusal(scenario) is { } refusal)
        {
            var (code, reason) = refusal;
            if (scenario != "preflight-disk")
                throw new CoordinatorException(code, (code + "\n" + reason).TrimEnd(), true);
        }
        if (scenario == "tool-update-required")
            throw new CoordinatorException("INSTALLER_UPDATE_REQUIRED");
        // Rejects the stack for the requested host profile with two violations, one for disk space
        // and one for the installer version.
        if (scenario == "resources-no-compatible")
            return Json(new
            {
                code = "NO_VERIFIED_COMBINATION",
                rejected = new[]
                {
                    new
                    {
                        stackId = "preview-stack-" +
                            Text(input, "hostProfile") + "-7.6.0",
                        violations = new object[]
                        {
                            new
                            {
                                code = "INSUFFICIENT_DISK_SPACE",
                                subject = "preview-stack-" +
                                    Text(input, "hostProfile") + "-7.6.0",
                                required = "42949672960",
                                actual = "21474836480"
                            },
                            new
                            {
                                code = "INSTALLER_UPDATE_REQUIRED",
                                stackId = "preview-stack-" +
                                    Text(input, "hostProfile") + "-7.6.0",
                                component = "dallaren-installer",
                                minimumProductVersion = "0.7.0",
                                installerProductVersion = "0.6.0"
                            }
                        }
                    }
                }
            });
        // Only the repair action is refused; install and upgrade resolve normally in this
        // scenario.
        if (scenario == "repair-requires-update" &&
            Text(input, "action") == "repair")
        {
            return Json(new
            {
                code = "REPAIR_REQUIRES_UPDATE",
                rejected = Array.Empty<object>()
            });
        }
        // With a newer beta installed, a stable upgrade would lower the product version, so it is
        // rejected.
        if ((scenario == "channel-newer-installed" || NewerInstalled) &&
            Text(args, "channel") is "" or "stable" &&
            Text(input, "action") == "upgrade")
            return Json(new
            {
                code = "NO_VERIFIED_COMBINATION",
                rejected = new[]
                {
                    new
                    {
                        stackId = "preview-stack-" +
                            Text(input, "hostProfile") + "-7.6.0",
                        violations = new object[]
                        {
                            new
                            {
                                code = "DOWNGRADE_FORBIDDEN",
                                stackId = "preview-installed-beta-stack",
                                required = ">=0.6.1",
                                actual = "0.6.0",
                                constraintSource = "installed-receipt"
                            }
                        }
                    }
                }
            });
        // Here alchemist is installed at 7.7.0, so a stable upgrade that offers it at 7.6.0 is
        // rejected for that module.
        if (scenario == "home-update-mixed" &&
            Text(args, "channel") is "" or "stable" &&
            Text(input, "action") == "upgrade")
            return Json(new
            {
                code = "NO_VERIFIED_COMBINATION",
                rejected = new[]
                {
                    new
                    {
                        stackId = "preview-stack-" +
                            Text(input, "hostProfile") + "-7.6.0",
                        violations = new object[]
                        {
                            new
                            {
                                code = "DOWNGRADE_FORBIDDEN",
                                subject = "alchemist",
                                required = ">=7.7.0",
                                actual = "7.6.0"
                            }
                        }
                    }
                }
            });
        // With recommendations on, choosing web-search adds its required alchemist: ["web-search"]
        // becomes ["web-search", "alchemist"].
        var features = input.GetProperty("features").EnumerateArray()
            .Select(v => v.GetString()).ToArray();
        if (features.Length == 0)
            throw new CoordinatorException("EMPTY_SELECTION");
        if (ServiceRecommendationsAvailable && features.Contains("web-search"))
            features = features.Append("alchemist").Distinct().ToArray();
        // A requested product version maps back to a release version, so "0.6.1" becomes "7.6.1".
        // Without one, the value of the first pin is used, and with no pins, 7.6.0.
        selectedReleaseVersion = Text(input, "productVersion") is
            { Length: > 0 } requested ? requested.Replace("0.", "7.") :
            input.TryGetProperty("pins", out var pins) &&
                pins.EnumerateObject().Any() ?
                pins.EnumerateObject().First().Value.GetString() : "7.6.0";
        // The stored resolution carries a fixed plan digest that the prepare calls and
        // ExplainResolution match. With product versions available the server is always added to
        // the components: ["alchemist"] yields alchemist and server at the selected version.
        // Otherwise exactly the features are listed.
        previewResolution = Json(new
        {
            planDigest = new string('b', 64),
            plan = new
            {
                stackId = "preview-stack-" + Text(input, "hostProfile"),
                verification = "stack-verified",
                selectionReason = "preview",
                input,
                components = ProductVersionsAvailable ? features.Distinct()
                    .Append("server").Distinct().ToDictionary(id => id,
                        id => (object)new
                        {
                            version = selectedReleaseVersion
                        }) : features.ToDictionary(id => id,
                        id => (object)new
                        {
                            version = selectedReleaseVersion
                        }),
                declaredRequirements = new { },
                // Only the offer's scenario is a release with a Windows half: the resolution names
                // its native receipt by digest. Any other release has no Windows delivery.
                deliveries = scenario == "tool-update-offer"
                    ? new { windows = new { nativeReceipt = new { sha256 = Convert.ToHexString(SHA256.HashData(
                        JsonSerializer.SerializeToUtf8Bytes(PreviewNativeReceipt()))).ToLowerInvariant() } } }
                    : (object)new { }
            },
            declaredRequirements = new
            {
                owned = 1800000000L,
                temporary = 600000000L,
                staging = 1200000000L,
                replace = 3000000000L
            },
            maintenanceUpdate = scenario == "tool-update-offer"
                ? PreviewToolUpdate.ResolutionOffer() : null,
            resourceWarnings = scenario == "preflight-memory"
                ? new[]
                {
                    new
                    {
                        code = "MEMORY_BELOW_RECOMMENDED",
                        minimumBytes = 8589934592L,
                        availableBytes = 4294967296L,
                        recommendedBytes = 17179869184L,
                        storageRootPolicy = "default"
                    }
                }
                : null
        });
        return previewResolution.Value;
    }
    /// <summary>
    /// Fails with PLAN_NOT_FOUND unless a resolution is stored and the session id equals its
    /// digest. The prepared set is the resolution input's features plus the server, not the plan's
    /// components, so an alchemist added by recommendation is left out.
    /// </summary>
    JsonElement PreparePreviewRelease(JsonElement args)
    {
        var resolved = previewResolution is { } saved &&
            Text(args, "sessionId") == Text(saved, "planDigest") ? saved :
            throw new CoordinatorException("PLAN_NOT_FOUND");
        preparedModules = resolved.GetProperty("plan").GetProperty("input")
            .GetProperty("features").EnumerateArray()
            .Select(v => v.GetString()).Append("server").Distinct().ToArray();
        // Built as a JsonObject so the native receipt can be added after serialization.
        var prepared = System.Text.Json.Nodes.JsonObject.Create(Json(new
        {
            planDigest = Text(resolved, "planDigest"),
            nativeDelivery = "preview-resources",
            declaredRequirements = new
            {
                owned = 1800000000L,
                temporary = 1800000000L,
                staging = 0L,
                replace = 3000000000L
            }
        }))!;
        // A release with a Windows half carries the native receipt that its composite prepares.
        if (resolved.GetProperty("plan").GetProperty("deliveries").TryGetProperty("windows", out _))
            prepared["nativeReceipt"] = JsonSerializer.SerializeToNode(PreviewNativeReceipt());
        return Json(prepared);
    }
    /// <summary>
    /// A resumed tool update asks again for the resolution it reviewed: only the last one made,
    /// under its digest, is known.
    /// </summary>
    JsonElement ExplainPreviewResolution(JsonElement args) =>
        previewResolution is { } saved && Text(args, "reviewedDigest") == Text(saved, "planDigest")
            ? Json(new { id = Text(saved, "planDigest"), plan = saved.GetProperty("plan") })
            : throw new CoordinatorException("PLAN_NOT_FOUND");
    /// <summary>
    /// Each module's resources are an equal share of the owned and staging bytes, and the required
    /// modules come along as dependencies. A download or an import puts its modules in the cache,
    /// which later answers report. Download and export take only the selection a preview described.
    /// </summary>
    JsonElement PreviewResourcePackage(string method, JsonElement args)
    {
        // An import brings in every known module; the other three methods read the selection from
        // "modules".
        var modules = method == "ImportResourcePackage"
            ? MaintenancePresentation.Modules.Select(m => m.Id).ToArray()
            : args.GetProperty("modules").EnumerateArray().Select(v => v.GetString() ?? "").ToArray();
        // Dependencies are the required relationships not already selected. Example: ["alchemist"]
        // gives the dependency ["server"], and ["server"] gives none.
        var dependencies = modules
            .SelectMany(id => Json(PreviewServiceRelationships(id)).EnumerateArray())
            .Where(r => Text(r, "relationship") == "required").Select(r => Text(r, "id"))
            .Where(id => !modules.Contains(id)).Distinct().ToArray();
        // The digest is lower-case hex SHA-256 over UTF-8 lines joined by line feeds: channel,
        // stack, then the modules sorted ordinally. Example: channel "stable", stack "s" and
        // modules [server, alchemist] hash "stable\ns\nalchemist\nserver". Module order does not
        // change it, and dependencies are not part of it.
        var selectionDigest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
            modules.Order(StringComparer.Ordinal).Prepend(Text(args, "stack")).Prepend(Text(args, "channel"))))))
            .ToLowerInvariant();
        // Download and export must carry the digest that PreviewResourcePackage returned for the
        // same channel, stack and modules.
        if (method is "DownloadResourcePackage" or "ExportResourcePackage" &&
            Text(args, "selectionDigest") != selectionDigest)
            throw new CoordinatorException("RESOURCE_SELECTION_CHANGED");
        // The set only grows: nothing removes modules from it, and purging the distribution cache
        // leaves it as it is.
        if (method is "DownloadResourcePackage" or "ImportResourcePackage")
            cachedResourceModules.UnionWith(modules.Concat(dependencies));
        // Each module's share is the owned bytes divided, as integers, by the number of known
        // modules. Example: with four known modules a share is 450000000 bytes. Two cached modules
        // and one missing then give 1350000000 total, 900000000 cached and 450000000 to download.
        var share = 1800000000L / MaintenancePresentation.Modules.Count;
        var resources = modules.Concat(dependencies).Select(id => new
        {
            moduleId = id,
            state = cachedResourceModules.Contains(id) ? "available" : "missing",
            cachedBytes = cachedResourceModules.Contains(id) ? share : 0L,
            totalBytes = share,
            downloadBytes = cachedResourceModules.Contains(id) ? 0L : share
        }).ToArray();
        return Json(new
        {
            modules,
            dependencies,
            restartTargets = new[] { "server" },
            totalBytes = resources.Sum(r => r.totalBytes),
            cachedBytes = resources.Sum(r => r.cachedBytes),
            downloadBytes = resources.Sum(r => r.downloadBytes),
            expandedBytes = 1200000000L / MaintenancePresentation.Modules.Count * resources.Length,
            moduleResources = resources,
            selectionDigest,
            outputDirectory = Text(args, "outputDirectory")
        });
    }
    /// <summary>
    /// A purge empties the distribution cache; nothing remains of it.
    /// </summary>
    JsonElement PurgePreviewDistributionCache()
    {
        // Reports the bytes held before the purge; a second purge reports 0.
        var purged = distributionCacheBytes;
        distributionCacheBytes = 0;
        return Json(new { path = DistributionCachePath, purgedBytes = purged, remaining = 0 });
    }
    /// <summary>
    /// Uses the same session check as PrepareResolvedResources, then raises the "preflight-disk"
    /// refusal here through the three-argument constructor. A partial composite answers before the
    /// prepared modules are recorded. A complete one records them, so later Release and Plan calls
    /// are limited to them.
    /// </summary>
    JsonElement PrepareCompositePreview(JsonElement args)
    {
        var resolved = previewResolution is { } saved &&
            Text(args, "sessionId") == Text(saved, "planDigest") ? saved :
            throw new CoordinatorException("PLAN_NOT_FOUND");
        if (scenario == "preflight-disk" &&
            PreviewContext.PreflightRefusal(scenario) is { } refusal)
        {
            var (code, reason) = refusal;
            throw new CoordinatorException(code, code + "\n" + reason, true);
        }
        var digest = Text(resolved, "planDigest");
        var stack = Text(resolved.GetProperty("plan"), "stackId");
        if (PartialComposite)
            return Json(new
            {
                planDigest = digest,
                state = "resolved",
                nativeDeliverySessionId = digest,
                stackId = stack,
                productVersion = "0.6.0",
                native = new
                {
                    state = "failed",
                    code = "CHANNEL_UNAVAILABLE"
                },
                backend = new { state = "skipped" },
                complete = false
            });
        preparedModules = resolved.GetProperty("plan").GetProperty("input")
            .GetProperty("features").EnumerateArray()
            .Select(v => v.GetString()).Append("server").Distinct().ToArray();
        // On an empty machine no native changes are reported; otherwise the services change and
        // the runtime does not.
        object changes = scenario == "empty" ? null : new
        {
            runtime = "unchanged",
            services = "changed"
        };
        // With product versions available, the product version follows the selected release, so
        // "7.6.1" becomes "0.6.1"; otherwise it is 0.6.0.
        return Json(new
        {
            planDigest = digest,
            state = "resources-verified",
            nativeDeliverySessionId = digest,
            stackId = stack,
            nativeDelivery = "preview-resources",
            releaseSummary = PreviewReleaseSummary("preview-resources"),
            declaredRequirements = new
            {
                owned = 1800000000L,
                temporary = 1800000000L,
                staging = 0L,
                replace = 3000000000L
            },
            productVersion = ProductVersionsAvailable
                ? this.selectedReleaseVersion.Replace("7.", "0.") : "0.6.0",
            lifecycleDependencies = new
            {
                id = "dallaren-client",
                version = "7.6.0"
            },
            nativeChanges = changes,
            nativeBundle = @"C:\DallaRenPreview\native.exe",
            payloadDigest = new string('a', 64),
            nativeReceipt = PreviewNativeReceipt(),
            native = new { state = "prepared" },
            backend = new { state = "prepared" },
            complete = true
        });
    }
    /// <summary>
    /// The Windows delivery's receipt: the prepared release and the prepared composite carry the same one,
    /// and the resolution names it by its digest.
    /// </summary>
    object PreviewNativeReceipt()
    {
        // The receipt depends only on the scenario, ReleaseVersion.Installer and the offer's
        // required revision. The digest computed at resolution therefore matches the receipt the
        // prepare calls carry, as long as those inputs stay the same.
        var components = new[]
        {
            new
            {
                // The tool-update offer requires the revision it offers; other scenarios use
                // 0.1.1.
                componentId = "dallaren-installer",
                componentVersion = ReleaseVersion.Installer,
                // The offer's scenario requires the revision it offers; otherwise the installed one.
                packageRevision = scenario == "tool-update-offer" ? PreviewToolUpdate.Offer.RequiredRevision : "0.1.1",
                productCode = "{11111111-1111-1111-1111-111111111111}",
                upgradeCode = "{9EA73EA3-C63C-4F60-A367-1A4CD0A9FE58}"
            },
            new {
                componentId = "dallaren-client",
                componentVersion = "7.6.0",
                packageRevision = "0.1.0",
                productCode = "{22222222-2222-2222-2222-222222222222}",
                upgradeCode = "{C405BC55-919E-4D63-8A33-A6DCA0132D04}"
            },
            new {
                componentId = "device-service-host",
                componentVersion = "0.1.14+362",
                packageRevision = "0.1.0",
                productCode = "{33333333-3333-3333-3333-333333333333}",
                upgradeCode = "{763EBF3D-0331-49B2-9623-956211C647DA}"
            }
        };
        return new
        {
            schemaVersion = 2,
            kind = "NativeDeliveryReceipt",
            deliveryType = "full-native",
            bundle = new
            {
                sha256 = new string('a', 64)
            },
            packages = components
        };
    }
    /// <summary>
    /// Echoes the requested session id; the operation is completed only in "completed".
    /// </summary>
    JsonElement InspectPreviewSession(JsonElement args) => Json(new
    {
        session = new
        {
            id = Text(args, "sessionId"),
            state = "resources-verified"
        },
        observation = "observed",
        operationState = scenario == "completed" ? "completed" : "in-progress",
        nativeChanges = new { state = "not-required" },
        nativeSetupExitCode = ""
    });
    /// <summary>
    /// In "unreachable" the backend identity cannot be read. In "manual" the backend answers but
    /// has no environment id, and ownership is not verified.
    /// </summary>
    JsonElement InspectConnection(JsonElement args)
    {
        if (scenario == "unreachable")
            throw new CoordinatorException("BACKEND_IDENTITY_UNAVAILABLE");
        return Json(new
        {
            baseUrl = Text(args, "url"),
            version = "7.6.0",
            environmentId = scenario == "manual" ? "" :
                "preview-env-DallaRenRuntime",
            backendOwnershipVerified = scenario != "manual",
            sameBackendDetected = false
        });
    }
    /// <summary>
    /// Refusals run in order: an unowned environment in "manual", the NO_CHANGES switch, an empty
    /// module list, then a mismatch with the prepared modules. That last check applies only when a
    /// distribution plan digest is sent and a preparation ran. Example: with [alchemist, server]
    /// prepared, an install outside "empty" must request only [alchemist], since the installed
    /// server is dropped. An upgrade, or an install in "empty", must request both.
    /// </summary>
    JsonElement Plan(JsonElement args, JsonElement target)
    {
        if (scenario == "manual")
            throw new CoordinatorException("ENVIRONMENT_NOT_OWNED");
        if (NoChanges == "plan")
            throw new CoordinatorException("NO_CHANGES");
        var modules = args.TryGetProperty("modules", out var selected) ?
            selected.EnumerateArray().Select(value => value.GetString()).ToArray() :
            Array.Empty<string>();
        if (modules.Length == 0)
            throw new CoordinatorException("EMPTY_SELECTION");
        if (Text(args, "distributionPlanDigest").Length > 0 &&
            preparedModules is { } prepared &&
            !modules.Order().SequenceEqual(prepared
                .Where(m => scenario == "empty" ||
                    Text(args, "action") != "install" || m != "server").Order()))
        {
            throw new CoordinatorException("RESOLVED_MODULE_SET_MISMATCH");
        }
        // Every plan uses operation id preview-operation-001. Applying a second, different plan
        // therefore meets the first in appliedPlans and fails with OPERATION_PLAN_MISMATCH.
        return Json(new
        {
            schemaVersion = 1,
            operationId = "preview-operation-001",
            environmentId = "preview-env-" + Text(target, "id"),
            target,
            action = Text(args, "action"),
            releaseId = "preview-r1",
            expectedEnvironmentRevision = 1,
            distributionFingerprint = "sha256:" + new string('a', 64),
            modules,
            directModules = modules,
            estimatedDiskBytes = 1,
            declaredRequirements = new { },
            warnings = Array.Empty<string>()
        });
    }
    /// <summary>
    /// Apply is idempotent per operation id, compared by the plan's raw JSON text, so a change of
    /// property order or spacing counts as a different plan. The first apply counts in ApplyCount
    /// and replaces any record GetRecord built earlier. Later applies of the same text return the
    /// record as later transitions left it.
    /// </summary>
    JsonElement Apply(JsonElement args)
    {
        var plan = args.GetProperty("plan");
        var id = Text(plan, "operationId");
        string digest = plan.GetRawText();
        if (appliedPlans.TryGetValue(id, out var applied) && applied != digest)
            throw new CoordinatorException("OPERATION_PLAN_MISMATCH");
        if (!appliedPlans.ContainsKey(id))
        {
            appliedPlans[id] = digest;
            ApplyCount++;
            // The new record fails at once in "error", starts at "migrate" in "cancelling", and
            // otherwise runs at "verify".
            records[id] = Record(plan, scenario == "error" ? "failed" : "running",
                scenario == "cancelling" ? "migrate" : "verify");
        }
        return records[id].Clone();
    }
    JsonElement DescribePlan(JsonElement plan)
    {
        // Installs report no AI run count; other actions take AiRuns or the scenario's value.
        var runs = Text(plan, "action") != "install" ?
            AiRuns ?? (scenario == "resources-ai-runs" ? 3 :
                scenario == "resources-ai-runs-unknown" ? -1 : (int?)null) : (int?)null;
        return Json(new
        {
            operationId = Text(plan, "operationId"),
            target = plan.GetProperty("target"),
            changes = plan.GetProperty("modules").EnumerateArray().Select(value =>
            {
                // The server's source version is 7.6.0 unless the machine is empty, and the target
                // version is the selected release except on removal. The kind is the action for
                // remove and restore; otherwise it is upgrade for an installed server and add for
                // the rest. A module missing from directModules shows as required by alchemist,
                // which plans from Plan never produce, since they list the same modules in both.
                var id = value.GetString();
                return new
                {
                    id,
                    fromVersion = value.GetString() == "server" &&
                        scenario != "empty" ? "7.6.0" : "",
                    toVersion = Text(plan, "action") != "remove"
                        ? selectedReleaseVersion : "",
                    kind = Text(plan, "action") is "remove" or "restore"
                        ? Text(plan, "action") : value.GetString() == "server" &&
                        scenario != "empty" ? "upgrade" : "add",
                    requiredBy = !plan.GetProperty("directModules").EnumerateArray()
                        .Any(d => d.GetString() == value.GetString()) ?
                        new[] { "alchemist" } : Array.Empty<string>()
                };
            }).ToArray(),
            resourcesBytes = 1800000000L,
            resourceCount = 8,
            requiresBackup = Text(plan, "action") != "install",
            serviceInterruption = Text(plan, "action") != "install",
            permission =
                Text(plan.GetProperty("target"), "transport") == "wsl"
                    ? "windows-owner-and-target-root" : "target-root",
            noChanges = NoChanges == "describe",
            aiRuns = runs
        });
    }
    /// <summary>
    /// Answers from stored records first; otherwise only preview-operation-001 exists. Its record
    /// is built from the scenario, stored and returned as a clone, so later reads and transitions
    /// work on the same record. Building it goes through Plan, so Plan's refusals, such as
    /// ENVIRONMENT_NOT_OWNED in "manual", surface here too.
    /// </summary>
    JsonElement GetRecord(string id, JsonElement target)
    {
        if (records.TryGetValue(id, out var existing)) return existing.Clone();
        if (id != "preview-operation-001")
            throw new CoordinatorException("OPERATION_NOT_FOUND");
        // The task scenarios fix state, current step and action together, and every known module
        // takes part.
        var scripted = scenario switch
        {
            "tasks-completion-checking" => ("completed", "commit", "install"),
            "tasks-failed-update" => ("failed", "server:deploy", "upgrade"),
            "tasks-paused-restart" => ("transfer-paused", "stage", "install"),
            "tasks-backup-step" => ("running", "backup", "upgrade"),
            _ => ("", "", "")
        };
        if (scripted != ("", "", ""))
        {
            records[id] = Record(Plan(Json(new {
                modules = MaintenancePresentation.Modules.Select(
                    module => module.Id).ToArray(),
                action = scripted.Item3 }), target), scripted.Item1, scripted.Item2);
            return records[id].Clone();
        }
        // After a first run the plan covers the server, plus alchemist with AI. Otherwise
        // scenarios with a transfer in progress plan every module, and the rest plan only
        // alchemist.
        var transferState = scenario is "error" or "recovery" or "undone" or
            "activation" or "activation-error" or "activation-disconnected" or
            "executing" or "disconnected" or "tasks-cancel-dialog" or
            "tasks-reconnect-failed";
        var plan = Plan(Json(new
        {
            modules = FirstRunSetup
                ? OnboardingAI ? new[] { "server", "alchemist" } : new[] { "server" }
                : transferState
                    ? MaintenancePresentation.Modules.Select(module => module.Id).ToArray()
                    : new[] { "alchemist" },
            action = "install"
        }), target);
        // Example: "recovery" yields needs-recovery at alchemist:configure and "activation" yields
        // needs-activation at server:verify. "undone" yields cancelled, "tasks-restart-required"
        // transfer-paused, and "cancelling" runs at migrate.
        records[id] = Record(plan,
            scenario == "error" ? "failed" :
            scenario is "activation" or "activation-error" or "activation-disconnected" ?
                "needs-activation" :
            scenario is "cancelling" or "executing" or "disconnected" or
                "home-running-task" or "tasks-cancel-dialog" or
                "tasks-reconnect-failed" ? "running" :
            FirstRunSetup || scenario == "completed" ? "completed" :
            scenario == "undone" ? "cancelled" :
            scenario == "tasks-restart-required" ? "transfer-paused" : "needs-recovery",
            scenario == "cancelling" ? "migrate" :
            scenario is "activation" or "activation-error" or "activation-disconnected" ?
                "server:verify" : "alchemist:configure");
        return records[id].Clone();
    }
    /// <summary>
    /// The first observation always succeeds and sets disconnectedObserved. From then on the three
    /// disconnect scenarios fail here with SSH_CONNECT_FAILED, and "tasks-reconnect-failed" also
    /// fails Inspect. The flag is never cleared.
    /// </summary>
    JsonElement GetObservedRecord(string id, JsonElement target)
    {
        if (scenario is "disconnected" or "activation-disconnected" or
            "tasks-reconnect-failed" && disconnectedObserved)
            throw new CoordinatorException("SSH_CONNECT_FAILED");
        disconnectedObserved = true;
        return GetRecord(id, target);
    }
    /// <summary>
    /// The record keeps its plan and takes the new state and step. The event always carries
    /// sequence 1 and is raised before the record is returned; an unknown id fails in GetRecord
    /// first.
    /// </summary>
    JsonElement Transition(string id, JsonElement target, string state, string step)
    {
        var existing = GetRecord(id, target);
        records[id] = Record(existing.GetProperty("plan"), state, step);
        EventReceived?.Invoke(Json(new
        {
            operationId = id,
            sequence = 1,
            state,
            step,
            occurredAtUtc = PreviewTime
        }));
        return records[id].Clone();
    }
    /// <summary>
    /// The error code is chosen in order: TARGET_DISK_FULL for a cancelled record in "undone", then
    /// RESTART_REQUIRED for a paused one in "tasks-restart-required", then
    /// PREVIEW_VERIFICATION_REQUIRED for failed or needs-recovery. Only a cancelled record is
    /// terminal, and a restart is required only while running in "cancelling".
    /// </summary>
    JsonElement Record(JsonElement plan, string state, string step) => Json(new
    {
        schemaVersion = 1,
        plan,
        operationId = Text(plan, "operationId"),
        state,
        currentStep = step,
        steps = TaskSteps(plan, state, step),
        sequence = 0L,
        restartRequired = scenario == "cancelling" && state == "running",
        errorCode = scenario == "undone" && state == "cancelled" ? "TARGET_DISK_FULL" :
            scenario == "tasks-restart-required" && state == "transfer-paused"
                ? "RESTART_REQUIRED" :
            state is "failed" or "needs-recovery" ? "PREVIEW_VERIFICATION_REQUIRED" : "",
        terminal = state == "cancelled",
        createdAt = "2026-09-16T09:25:00+08:00",
        updatedAt = scenario == "completed" ?
            "2026-09-16T09:32:00+08:00" : "2026-09-16T09:28:00+08:00"
    });
    /// <summary>
    /// Lists "stage", then a configure and a verify step per module, then the current step if it is
    /// not among them, then "commit". Example: modules [alchemist] with current "backup" give
    /// stage, quiesce, backup, alchemist:configure, alchemist:verify and commit, with "backup"
    /// active.
    /// </summary>
    static object[] TaskSteps(JsonElement plan, string state, string current)
    {
        var ids = new List<string> { "stage" };
        foreach (var module in plan.GetProperty("modules").EnumerateArray())
        {
            ids.Add(module.GetString() + ":configure");
            ids.Add(module.GetString() + ":verify");
        }
        // "quiesce" and "backup" are moved right after "stage", and "backup" brings "quiesce" in
        // before itself.
        if (current is "quiesce" or "backup")
        {
            ids.Remove(current);
            ids.Insert(1, current);
            if (current == "backup") ids.Insert(1, "quiesce");
            ids = ids.Distinct().ToList();
        }
        // Any other unlisted step, such as "migrate" or "server:deploy", goes after the module
        // steps and before commit.
        if (!ids.Contains(current)) ids.Add(current);
        ids.Add("commit");
        var active = ids.IndexOf(current);
        // Steps before the active one are completed and those after it pending. The active step is
        // running for running, needs-activation and needs-recovery, failed for failed, and pending
        // for other states such as cancelled or transfer-paused. A completed record marks every
        // step completed.
        return ids.Select((id, index) => new
        {
            id,
            state = state == "completed" || index < active ? "completed" :
                index == active ? state is "running" or "needs-activation" or
                    "needs-recovery" ? "running" : state == "failed" ? "failed" : "pending" :
                "pending"
        }).ToArray();
    }
    /// <summary>
    /// Serializes with default options, so property names are those of the anonymous types.
    /// </summary>
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    bool previewServicesStopped;
    bool previewRuntimeShutDown;
    bool previewLoginEnabled;
    /// <summary>
    /// Starts at 0; only SetRuntimeStartup raises it.
    /// </summary>
    ulong previewStartupRevision;
    /// <summary>
    /// Operation records by id; readers always receive clones of them.
    /// </summary>
    readonly Dictionary<string, JsonElement> records = new(StringComparer.Ordinal);
    /// <summary>
    /// The raw plan text first applied for each operation id.
    /// </summary>
    readonly Dictionary<string, string> appliedPlans = new(StringComparer.Ordinal);
    bool disposed;
    /// <summary>
    /// The last resolution made; its digest is the session id that prepare and explain calls must
    /// send.
    /// </summary>
    JsonElement? previewResolution;
    /// <summary>
    /// Null until a preparation; then it limits PreviewModules and the prepared-module check in
    /// Plan.
    /// </summary>
    string[] preparedModules;
    bool aiBindingOperationKnown;
    readonly Dictionary<string, JsonElement> lastArguments = new(StringComparer.Ordinal);
    readonly TaskCompletionSource diagnoseHeld =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    JsonElement? runtimeUninstallPlan;
    /// <summary>
    /// The single runtime uninstall of this client; a retry replaces it and moves the old one to
    /// the superseded map.
    /// </summary>
    JsonElement? runtimeUninstallOperation;
    /// <summary>Stopped uninstalls a retry replaced, kept by id as superseded by that retry.</summary>
    readonly Dictionary<string, JsonElement> supersededRuntimeUninstalls = [];
    /// <summary>
    /// Numbers uninstall operations from 001 upward, and each start, including a retry, takes the
    /// next number.
    /// </summary>
    int runtimeUninstallCount;
    bool runtimeJobDiscarded;
    /// <summary>
    /// Starts non-zero, so the cache is reported present; only a purge resets it.
    /// </summary>
    long distributionCacheBytes = 4294967296L;
    readonly HashSet<string> cachedResourceModules = new(StringComparer.Ordinal);
    /// <summary>The maintenance tool's distribution cache on the machine the preview runs on.</summary>
    static string DistributionCachePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DallaRen", "Maintenance", "distribution");
    JsonElement? preparedRemovalPlan;
    readonly List<string> calls = new();
    /// <summary>
    /// Set by the first GetOperation and never cleared.
    /// </summary>
    bool disconnectedObserved;
    /// <summary>
    /// The environment must be the local runtime's; then PlanRefusal and the single-uninstall rule
    /// apply. Each plan gets a random digest, so a newer plan invalidates an older one's digest for
    /// StartRuntimeUninstall. It expires fifteen minutes after creation and lists two leftovers of
    /// different ages.
    /// </summary>
    JsonElement PlanRuntimeUninstall(JsonElement args, bool retry = false)
    {
        var environmentId = Text(args, "environmentId");
        if (environmentId != "preview-env-" + Text(LocalTarget, "id"))
            throw new CoordinatorException("RUNTIME_NOT_OWNED");
        if (PlanRefusal is { } planRefusal)
            throw new CoordinatorException(planRefusal);
        // Only one uninstall per client, short of a retry of it. If it has finished, the runtime
        // is reported as gone; if not, the backup worker is reported as still running.
        if (!retry && runtimeUninstallOperation is { } active)
            throw new CoordinatorException(
                Text(active, "state") == "completed"
                    ? "OWNED_RUNTIME_UNAVAILABLE"
                    : "RUNTIME_BACKUP_WORKER_RUNNING");
        var now = DateTimeOffset.UtcNow;
        runtimeUninstallPlan = Json(new
        {
            formatVersion = 1,
            planDigest = Convert.ToHexString(SHA256.HashData(
                Guid.NewGuid().ToByteArray())).ToLowerInvariant(),
            runtime = new
            {
                environmentId,
                targetId = Text(LocalTarget, "id"),
                principalSid = "S-1-5-21-1000",
                distributionId = "{B0D93A97-710E-4F19-89A1-97A800B9A5DA}",
                directory = @"C:\DallaRenPreview\Runtime"
            },
            distribution = "DallaRenRuntime",
            deletedLocations = new[]
            {
                @"C:\DallaRenPreview\Runtime\wsl",
                "Preview runtime data"
            },
            preservedLocations = new[]
            {
                "Other WSL distributions",
                "External backups",
                "Native packages"
            },
            backupAvailable = true,
            nativePackageSeparate = false,
            createdAt = now,
            expiresAt = now.AddMinutes(15),
            leftovers = new object[]
            {
                new
                {
                    kind = "rollback-copy",
                    path = @"C:\Users\Preview\AppData\Local\DallaRen\Maintenance\runtime-recovery\operations\runtime-0a1b2c3d4e5f\rollback",
                    bytes = 3221225472L,
                    createdAt = now.AddDays(-9)
                },
                new
                {
                    kind = "preserved-import",
                    path = @"C:\DallaRenPreview\Runtime\wsl-incomplete-0123456789abcdef0123456789abcdef",
                    bytes = 1073741824L,
                    createdAt = now.AddDays(-3)
                }
            }
        });
        return runtimeUninstallPlan.Value.Clone();
    }
    /// <summary>
    /// A retry plans the stopped uninstall again under a new digest that names it; a runtime
    /// already stopped for removal ("uninstall-runtime") continues from there.
    /// </summary>
    JsonElement PlanRuntimeUninstallRetry(JsonElement args)
    {
        // A retry needs the current operation, named by its id and stopped in "needs-recovery".
        // Example: after operation 001 stops, a retry plan for 001 is built from 001's runtime
        // with recoveryOf 001. Starting it creates 002 and files 001 as superseded by 002.
        if (runtimeUninstallOperation is not { } stopped ||
            Text(args, "operationId") != Text(stopped, "operationId") ||
            Text(stopped, "state") != "needs-recovery")
            throw new CoordinatorException("RUNTIME_BACKUP_OPERATION_NOT_FOUND");
        // Passing the stopped operation's runtime supplies its environment id, and retry skips the
        // single-uninstall rule.
        var plan = System.Text.Json.Nodes.JsonObject.Create(
            PlanRuntimeUninstall(stopped.GetProperty("runtime"), true))!;
        plan["recoveryOf"] = Text(stopped, "operationId");
        plan["stoppedRuntimeContinuation"] = Text(stopped, "stage") == "uninstall-runtime";
        runtimeUninstallPlan = Json(plan);
        return runtimeUninstallPlan.Value.Clone();
    }
    JsonElement StartRuntimeUninstall(JsonElement args)
    {
        // "confirmed" must be the JSON literal true; a string or number does not count.
        if (!args.TryGetProperty("confirmed", out var confirmed) ||
            confirmed.ValueKind != JsonValueKind.True)
            throw new CoordinatorException(
                "RUNTIME_UNINSTALL_CONFIRMATION_REQUIRED");
        // Also fails when no plan has been made, or when the stored plan does not pass
        // RuntimeUninstallPresentation.VerifiedPlan against the local target.
        if (runtimeUninstallPlan is not { } plan ||
            Text(args, "planDigest") != Text(plan, "planDigest") ||
            !RuntimeUninstallPresentation.VerifiedPlan(plan, LocalTarget,
                Text(plan.GetProperty("runtime"), "environmentId")))
            throw new CoordinatorException("RUNTIME_UNINSTALL_PLAN_CHANGED");
        // A repeated start with the current plan returns the existing operation instead of
        // starting again; a retry plan starts a new operation that recovers the one it names.
        var recoveryOf = Text(plan, "recoveryOf");
        if (runtimeUninstallOperation is { } active &&
            Text(active, "operationId") != recoveryOf) return active.Clone();
        runtimeUninstallCount++;
        // Only reached for a retry of the current operation or when no operation exists yet. The
        // replaced one is kept under its own id, which recoveryOf names, with state superseded and
        // the id of its successor.
        if (runtimeUninstallOperation is { } parent)
        {
            var superseded = System.Text.Json.Nodes.JsonObject.Create(parent)!;
            superseded["state"] = "superseded";
            superseded["supersededBy"] = $"preview-runtime-uninstall-{runtimeUninstallCount:000}";
            supersededRuntimeUninstalls[recoveryOf] = Json(superseded);
        }
        // A new uninstall always stops in needs-recovery with an error that asks for a resume, and
        // ResumeRuntimeBackup completes it.
        runtimeUninstallOperation = Json(new
        {
            schemaVersion = 1,
            owner = "dallaren-maintenance",
            operationId = $"preview-runtime-uninstall-{runtimeUninstallCount:000}",
            recoveryOf,
            action = "uninstall",
            state = "needs-recovery",
            // The pending uninstall stopped while freezing the runtime, where a retry is offered.
            stage = scenario == "runtime-uninstall-pending" && recoveryOf.Length == 0
                ? "freezing" : "remove-runtime",
            sequence = 1,
            runtime = plan.GetProperty("runtime"),
            uninstallPlan = plan,
            errorCode = "PREVIEW_REMOVAL_REQUIRES_RESUME"
        });
        return runtimeUninstallOperation.Value.Clone();
    }
    /// <summary>
    /// The creation time is hoursAgo hours before PreviewTime; only a needs-recovery job carries an
    /// error code.
    /// </summary>
    JsonElement PreviewRuntimeJob(string operationId, string action,
        string state, string stage, int hoursAgo) => Json(new
        {
            schemaVersion = 1,
            owner = "dallaren-maintenance",
            operationId,
            action,
            state,
            stage,
            sequence = 3,
            runtime = new
            {
                environmentId = "preview-env-" + Text(LocalTarget, "id"),
                targetId = Text(LocalTarget, "id")
            },
            backupDirectory = PreviewBackupDirectory,
            createdAt = DateTimeOffset.Parse(PreviewTime,
                CultureInfo.InvariantCulture).AddHours(-hoursAgo).ToString("o"),
            errorCode = state == "needs-recovery" ? "PREVIEW_STOPPED" : ""
        });
    /// <summary>
    /// The single backup listed by discovery, created 26 hours before PreviewTime.
    /// </summary>
    JsonElement PreviewRuntimeBackupSummary() => Json(new
    {
        backupId = "runtime-backup-0a1b2c3d4e5f",
        directory = PreviewBackupDirectory,
        createdAt = DateTimeOffset.Parse(PreviewTime,
            CultureInfo.InvariantCulture).AddHours(-26).ToString("o"),
        environmentId = "preview-env-" + Text(LocalTarget, "id"),
        receiptSha256 = new string('a', 64),
        archiveBytes = 11059000000L,
        archiveSha256 = new string('b', 64),
        metadataVerified = true,
        sameOwnerAndHost = true
    });
    /// <summary>
    /// Lists a completed backup and a stopped rebuild, then the created backup in
    /// "runtime-job-created", then any uninstall of this client.
    /// </summary>
    JsonElement DiscoverPreviewRuntime() => Json(new
    {
        target = LocalTarget,
        environmentId = "preview-env-" + Text(LocalTarget, "id"),
        activeOperationId = "",
        capabilities = new[] { "start-runtime-backup",
            "start-runtime-recovery" },
        jobs = new[]
        {
            PreviewRuntimeJob("preview-runtime-backup-001", "backup",
                "completed", "completed", 26),
            PreviewRuntimeJob("preview-runtime-rebuild-001", "rebuild",
                "needs-recovery", "import-runtime", 3)
        }.Concat(scenario == "runtime-job-created" ? [CreatedRuntimeJob()] : [])
            .Concat(RuntimeUninstallJobs()).ToArray(),
        backups = new[] { PreviewRuntimeBackupSummary() },
        orphanedBackupWorkers = Array.Empty<object>()
    });
    /// <summary>
    /// The uninstall this client started, or the one pending in "runtime-uninstall-pending", is a
    /// job of the runtime like its backups, so a page opened later adopts it.
    /// </summary>
    JsonElement[] RuntimeUninstallJobs()
    {
        // In "runtime-uninstall-pending", listing jobs creates the pending uninstall if none
        // exists.
        if (scenario == "runtime-uninstall-pending") EnsurePendingRuntimeUninstall();
        return runtimeUninstallOperation is { } operation ? [operation.Clone()] : [];
    }
    /// <summary>
    /// In "runtime-job-created" a backup stopped before it began (stage "created"), the one job a
    /// discard takes; once discarded it reads back as never started.
    /// </summary>
    JsonElement CreatedRuntimeJob() => PreviewRuntimeJob("preview-runtime-backup-003", "backup",
        runtimeJobDiscarded ? "not-started" : "needs-recovery", "created", 50);
    /// <summary>
    /// Only the created job of "runtime-job-created" can be discarded. Afterwards it reads back as
    /// not started, and a repeated discard returns the same reply.
    /// </summary>
    JsonElement DiscardRuntimeJob(JsonElement args)
    {
        if (scenario != "runtime-job-created" ||
            Text(args, "operationId") != Text(CreatedRuntimeJob(), "operationId"))
            throw new CoordinatorException("RUNTIME_BACKUP_OPERATION_NOT_FOUND");
        runtimeJobDiscarded = true;
        return CreatedRuntimeJob();
    }
    /// <summary>
    /// Serves GetRuntimeBackupOperation (resume false) and ResumeRuntimeBackup (true). Fixed jobs
    /// match first, and the jobs started by StartRuntimeBackup and StartRuntimeRecovery answer in
    /// every scenario. Superseded uninstalls come next and can be read but not resumed; the current
    /// uninstall comes last, and a resume completes it. Example: resuming 001 stores it completed
    /// at sequence 2, after which PlanRuntimeUninstall refuses with OWNED_RUNTIME_UNAVAILABLE.
    /// </summary>
    JsonElement RuntimeUninstallOperation(JsonElement args, bool resume)
    {
        if (scenario == "runtime-job-created" &&
            Text(args, "operationId") == Text(CreatedRuntimeJob(), "operationId"))
            return CreatedRuntimeJob();
        if (scenario == "local-remote" &&
            Text(args, "operationId") == "preview-runtime-backup-001")
            return PreviewRuntimeJob("preview-runtime-backup-001", "backup",
                "completed", "completed", 26);
        if (scenario == "local-remote" &&
            Text(args, "operationId") == "preview-runtime-rebuild-001")
            return PreviewRuntimeJob("preview-runtime-rebuild-001", "rebuild",
                "needs-recovery", "import-runtime", 3);
        // Jobs started by StartRuntimeBackup and StartRuntimeRecovery read back as finished.
        if (Text(args, "operationId") is "preview-runtime-backup-002" or
            "preview-runtime-rebuild-002")
            return PreviewRuntimeJob(Text(args, "operationId"),
                Text(args, "operationId").Contains("backup") ? "backup" : "rebuild",
                "completed", "completed", 0);
        if (scenario == "runtime-uninstall-pending")
            EnsurePendingRuntimeUninstall();
        if (!resume && supersededRuntimeUninstalls.TryGetValue(Text(args, "operationId"), out var superseded))
            return superseded.Clone();
        if (runtimeUninstallOperation is not { } operation ||
            Text(args, "operationId") != Text(operation, "operationId"))
            throw new CoordinatorException(
                "RUNTIME_BACKUP_OPERATION_NOT_FOUND");
        // A rollback is refused even for an operation that is already completed.
        if (resume && args.TryGetProperty("useRollback", out var useRollback) &&
            useRollback.ValueKind == JsonValueKind.True)
            throw new CoordinatorException(
                "RUNTIME_UNINSTALL_ROLLBACK_UNAVAILABLE");
        if (resume)
            runtimeUninstallOperation = Json(new
            {
                schemaVersion = 1,
                owner = "dallaren-maintenance",
                operationId = Text(operation, "operationId"),
                recoveryOf = Text(operation, "recoveryOf"),
                action = "uninstall",
                state = "completed",
                stage = "completed",
                sequence = 2,
                runtime = operation.GetProperty("runtime"),
                uninstallPlan = operation.GetProperty("uninstallPlan"),
                errorCode = ""
            });
        return runtimeUninstallOperation.Value.Clone();
    }
    /// <summary>
    /// Each call replaces the stored plan with new random digests, so RemovePreparedRuntime accepts
    /// only the latest plan's digest.
    /// </summary>
    JsonElement PlanPreparedRuntimeRemoval(JsonElement args)
    {
        static string Digest() => Convert.ToHexString(SHA256.HashData(
            Guid.NewGuid().ToByteArray())).ToLowerInvariant();
        var environmentId = Text(args, "environmentId");
        if (environmentId != "preview-env-" + Text(LocalTarget, "id"))
            throw new CoordinatorException("RUNTIME_NOT_OWNED");
        preparedRemovalPlan = Json(new
        {
            formatVersion = 2,
            operationId = "preview-prepared-remove-001",
            planDigest = Digest(),
            preparedIdentityDigest = Digest(),
            proof = "never-imported",
            runtime = new
            {
                schemaVersion = 1,
                kind = "dallaren-maintenance",
                environmentId,
                targetId = Text(LocalTarget, "id"),
                principalSid = "S-1-5-21-1000",
                distributionId = "",
                directory = @"C:\DallaRenPreview\Runtime"
            },
            expiresAt = DateTimeOffset.UtcNow.AddMinutes(5)
        });
        return preparedRemovalPlan.Value.Clone();
    }
    /// <summary>
    /// The plan stays stored after removal, so the same digest can be sent again and gets the same
    /// completed answer.
    /// </summary>
    JsonElement RemovePreparedRuntime(JsonElement args)
    {
        if (!args.TryGetProperty("confirmed", out var confirmed) ||
            confirmed.ValueKind != JsonValueKind.True)
            throw new CoordinatorException(
                "RUNTIME_UNINSTALL_CONFIRMATION_REQUIRED");
        if (preparedRemovalPlan is not { } plan ||
            Text(args, "digest") != Text(plan, "planDigest"))
            throw new CoordinatorException("PREPARED_REMOVAL_PLAN_INVALID");
        return Json(new
        {
            owner = "dallaren-maintenance",
            action = "uninstall",
            operationId = Text(plan, "operationId"),
            state = "completed",
            stage = "completed",
            runtime = plan.GetProperty("runtime"),
            plan
        });
    }
    /// <summary>
    /// Does nothing once an uninstall exists. Otherwise it plans and starts one through the normal
    /// methods, so a PlanRefusal or a failing plan check makes the calling inspection or listing
    /// fail with that code. The result is operation 001, stopped while freezing.
    /// </summary>
    void EnsurePendingRuntimeUninstall()
    {
        if (runtimeUninstallOperation != null) return;
        var plan = PlanRuntimeUninstall(Json(new {
            environmentId = "preview-env-" + Text(LocalTarget, "id")
        }));
        StartRuntimeUninstall(Json(new {
            planDigest = Text(plan, "planDigest"),
            confirmed = true
        }));
    }
    /// <summary>
    /// Every field read goes through MaintenancePresentation.Text, so missing properties are
    /// handled the way that method handles them.
    /// </summary>
    static string Text(JsonElement value, string key) =>
        MaintenancePresentation.Text(value, key);
    /// <summary>
    /// Setting the flag again has no further effect, and nothing else is released.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        disposed = true;
        return ValueTask.CompletedTask;
    }
}

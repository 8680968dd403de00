/*
 * Decides whether a finished installer operation should lead into first-run onboarding, and then
 * runs that onboarding: it creates the first administrator through the coordinator and, when the
 * target has AI, binds it through a browser authorization flow that is polled until it settles.
 * FirstRunOnboardingPolicy turns a completion record and its inspection into an OnboardingTarget
 * only when the plan included a server module that is now healthy. FirstRunOnboarding sends
 * CheckAsync, CreateAsync and BindAsync through Run, which admits one operation at a time, keeps
 * it in active and turns failures into ErrorCode. SkipAsync and CloseAsync set stopping, cancel
 * the polling delay, wait for active, then cancel and release the binding session. A cancel that
 * fails leaves CancellationUnconfirmed set, and that blocks later binds.
 */
using System.Linq;
using System.Text.Json;

namespace DallaRen.Installer;

/// <summary>Observed first-run target preserved only from a successful installer result.</summary>
public sealed record OnboardingTarget(JsonElement Target, string EnvironmentId, string OperationId, bool HasAI);

/// <summary>Frontend-only Alchemist Connect state; the installer backend remains identity-blind.</summary>
public sealed record InstallerBindingStatus(string State, string? AuthorizationUrl = null, string? DeploymentName = null);

public static class FirstRunOnboardingPolicy
{
    /// <summary>
    /// Only a plan whose action is "install" qualifies here. A record with no "plan", or with any
    /// other action, returns null without looking at modules.
    /// </summary>
    public static OnboardingTarget? FromCompletion(JsonElement record, JsonElement inspection)
    {
        return record.TryGetProperty("plan", out var plan) && MaintenancePresentation.Text(plan, "action") == "install"
            ? CompletedServer(record, inspection) : null;
    }

    /// <summary>
    /// Tries the install case first. For an upgrade or repair it asks the coordinator for the
    /// first-administrator state: "uninitialized" with "absent" keeps the target, and "initialized"
    /// with "present" returns null. Any other pair, such as "initialized" with "absent", throws
    /// FIRST_ADMIN_UNAVAILABLE.
    /// </summary>
    public static async Task<OnboardingTarget?> InspectCompletionAsync(
        JsonElement record, JsonElement inspection, ICoordinatorClient coordinator, object credentials)
    {
        var inline = FromCompletion(record, inspection);
        if (inline != null) return inline;
        // A server upgrade/repair can recycle the desktop shell. Recheck the retained
        // successful operation without implying a new installation so the first-run gate
        // remains anchored while the administrator still needs initialization.
        if (record.TryGetProperty("plan", out var plan)
            && MaintenancePresentation.Text(plan, "action") is "upgrade" or "repair"
            && CompletedServer(record, inspection) is { } identity)
        {
            var status = await coordinator.CallAsync("InspectFirstAdministrator",
                new { target = identity.Target, environmentId = identity.EnvironmentId, credentials }).ConfigureAwait(false);
            var state = MaintenancePresentation.Text(status, "state");
            var administrator = MaintenancePresentation.Text(status, "administrator");
            if (state == "uninitialized" && administrator == "absent") return identity;
            if (state == "initialized" && administrator == "present") return null;
            throw new CoordinatorException("FIRST_ADMIN_UNAVAILABLE");
        }
        return null;
    }

    /// <summary>
    /// Needs three checks to pass in order: CompletionMatches, a plan module list that names
    /// "server", and an inspection moduleStatus entry with id "server" in state "healthy".
    /// GetProperty throws when a required property is missing. HasAI only tests whether
    /// environment.modules has an "alchemist" property, whatever its value. The target is cloned so
    /// it stays usable after the record's document is gone.
    /// </summary>
    private static OnboardingTarget? CompletedServer(JsonElement record, JsonElement inspection)
    {
        if (!InstallerOperationPolicy.CompletionMatches(record, inspection)) return null;
        var plan = record.GetProperty("plan");
        var modules = plan.GetProperty("modules");
        if (!modules.EnumerateArray().Any(m => m.GetString() == "server")) return null;
        modules = inspection.GetProperty("moduleStatus");
        if (!modules.EnumerateArray().Any(m =>
                MaintenancePresentation.Text(m, "id") == "server"
                && MaintenancePresentation.Text(m, "state") == "healthy")) return null;
        var environment = inspection.GetProperty("environment");
        var target = plan.GetProperty("target");
        return new(target.Clone(), MaintenancePresentation.Text(environment, "id"),
            MaintenancePresentation.Text(plan, "operationId"),
            environment.GetProperty("modules").TryGetProperty("alchemist", out _));
    }
}

/// <summary>Brokered Go sidecar operation state. Secrets are caller-owned and never returned.</summary>
public sealed class FirstRunOnboarding(ICoordinatorClient coordinator, OnboardingTarget target,
    Func<object> credentials, IInstallerBindingSession binding, Func<Uri, Task<bool>> openBrowser,
    TimeSpan? pollInterval = null)
{
    /// <summary>
    /// When the caller passes no interval, polling waits two seconds between PollAsync calls.
    /// </summary>
    private readonly TimeSpan pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
    /// <summary>
    /// Holds the task of the last operation started through Run. Busy callers get it back, and
    /// SkipAsync, CloseAsync and AwaitBindingPresentationAsync await it.
    /// </summary>
    private Task active = Task.CompletedTask;
    /// <summary>
    /// Cancels only the Task.Delay in WatchBinding. A cancelled source stays cancelled, so a new
    /// one is made before each watch starts.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set while SkipAsync or CloseAsync tears the session down. Run then refuses new work, the
    /// watch loop ends, and RunCore swallows the cancellation and holds back Changed.
    /// </summary>
    private bool stopping;
    public OnboardingTarget Target { get; } = target;
    public bool Busy { get; private set; }
    public bool BindingAuthorized => binding.Authorized;
    /// <summary>First administrator state: "absent", "present", or "unknown" before sidecar inspection.</summary>
    public string Administrator { get; private set; } = "unknown";
    /// <summary>
    /// Holds "unknown", one of the four states InspectBinding accepts, "pending" once a browser
    /// flow starts, or "authorization-required" after CheckAsync hits an authorization error.
    /// </summary>
    public string Binding { get; private set; } = "unknown";
    /// <summary>
    /// True while a Hub attempt may still be live, so SkipAsync and CloseAsync know to send
    /// CancelAsync.
    /// </summary>
    public bool Pending { get; private set; }
    public bool Skipped { get; private set; }
    /// <summary>True while a browser flow's final cancellation could not be confirmed.</summary>
    public bool CancellationUnconfirmed { get; private set; }
    /// <summary>Hub has logically expired, so another identity may start enrollment.</summary>
    public bool CancellationExpired { get; private set; }
    public string SystemName { get; private set; } = "";
    public string ErrorCode { get; private set; } = "";
    /// <summary>
    /// For example, a target without AI is complete once the administrator is "present", nothing is
    /// running and no error is set. An AI target also needs Binding "bound" or Skipped.
    /// </summary>
    public bool Complete => !Busy && !CancellationUnconfirmed && ErrorCode.Length == 0
        && Administrator == "present" && (!Target.HasAI || Binding == "bound" || Skipped);

    public event Action? Changed;
    public event Action? BindingCompleted;

    /// <summary>Completes once the operation now running, such as the binding, has settled.</summary>
    public Task AwaitBindingPresentationAsync() => active;

    /// <summary>
    /// Resets Administrator to "unknown" first, so a failed inspection never leaves a stale value.
    /// For AI targets that already have an administrator, it resumes: a bound session is released,
    /// and a pending attempt whose session is still authorized is watched again.
    /// </summary>
    public Task CheckAsync() => Run(async () =>
    {
        Administrator = "unknown";
        var status = await coordinator.CallAsync("InspectFirstAdministrator",
            Parameters()).ConfigureAwait(false);
        var state = MaintenancePresentation.Text(status, "state");
        var administrator = MaintenancePresentation.Text(status, "administrator");
        if (state == "uninitialized" && administrator == "absent") Administrator = "absent";
        else if (state == "initialized" && administrator == "present") Administrator = "present";
        else throw new CoordinatorException("FIRST_ADMIN_UNAVAILABLE");
        if (Administrator == "present" && Target.HasAI)
        {
            try
            {
                await InspectBinding().ConfigureAwait(false);
                if (Binding == "bound")
                {
                    Pending = false;
                    await binding.ReleaseAsync().ConfigureAwait(false);
                }
                else if (Binding == "pending" && binding.Authorized)
                {
                    // The old source may already be cancelled by SkipAsync or CloseAsync, so it is
                    // replaced before the watch starts.
                    lifetime.Dispose();
                    lifetime = new CancellationTokenSource();
                    await WatchBinding().ConfigureAwait(false);
                }
            }
            // Dependent availability failures are not account-creation failures.
            catch (CoordinatorException e) when (e.Code is "AI_BINDING_AUTHORIZATION_REQUIRED" or "AI_BINDING_EXPIRED"
                or "AI_BINDING_AUTHORIZATION_REVOKED")
            {
                // Only AI_BINDING_AUTHORIZATION_REQUIRED leaves ErrorCode empty. Expired and
                // revoked authorizations also come up as error codes.
                Binding = "authorization-required";
                // An expired Hub attempt has logically stopped even if its final
                // cancel request could not reach the API. A future Bind must not
                // replay it with a new administrator identity.
                if (e.Code == "AI_BINDING_EXPIRED" && CancellationUnconfirmed) CancellationExpired = true;
                if (e.Code != "AI_BINDING_AUTHORIZATION_REQUIRED") ErrorCode = SafeCode(e.Code);
            }
        }
    });

    /// <summary>
    /// Allowed only after CheckAsync found the administrator "absent". The result is checked by
    /// inspecting again, not taken from the create call. AI targets then begin a binding session
    /// with the same credentials. Validation errors set "absent" again so the form can be
    /// resubmitted. Other failures leave "unknown", and CheckAsync must run again.
    /// </summary>
    public Task CreateAsync(string username, string password, string nickname) => Run(async () =>
    {
        if (Administrator != "absent") throw new CoordinatorException("FIRST_ADMIN_UNAVAILABLE");
        Administrator = "unknown";
        try
        {
            await coordinator.CallAsync("CreateFirstAdministrator",
                Parameters(new
                {
                    username,
                    password,
                    nickname                }), default).ConfigureAwait(false);
            var status = await coordinator.CallAsync("InspectFirstAdministrator",
                Parameters()).ConfigureAwait(false);
            if (MaintenancePresentation.Text(status, "state") != "initialized"
                || MaintenancePresentation.Text(status, "administrator") != "present")
                throw new CoordinatorException("FIRST_ADMIN_UNAVAILABLE");
            Administrator = "present";
            if (Target.HasAI && !stopping)
            {
                await binding.BeginAsync(username, password).ConfigureAwait(false);
                await InspectBinding().ConfigureAwait(false);
                if (Binding == "bound")
                    await binding.ReleaseAsync().ConfigureAwait(false);
            }
        }
        catch (CoordinatorException e) when (e.Code is "FIRST_ADMIN_INVALID_USERNAME" or "FIRST_ADMIN_INVALID_PASSWORD"
            or "FIRST_ADMIN_INVALID_NICKNAME" or "FIRST_ADMIN_INVALID_REQUEST" or "FIRST_ADMIN_USERNAME_UNAVAILABLE")
        { Administrator = "absent"; throw; }
        finally { password = ""; }
    });

    /// <summary>
    /// Clears Binding and SystemName before the call, so a throw leaves them "unknown" and empty.
    /// Any state other than bound, unbound, pending or disabled becomes AI_BINDING_UNAVAILABLE.
    /// </summary>
    private async Task InspectBinding()
    {
        Binding = "unknown";
        SystemName = "";
        var status = await binding.InspectAsync().ConfigureAwait(false);
        if (status.State is not ("bound" or "unbound" or "pending" or "disabled"))
            throw new CoordinatorException("AI_BINDING_UNAVAILABLE");
        Binding = status.State;
        SystemName = status.DeploymentName ?? "";
        Pending = status.State == "pending";
    }

    /// <summary>
    /// An unconfirmed cancellation blocks binding unless Hub reported it expired and a password is
    /// given. For example, CancellationUnconfirmed true with CancellationExpired false throws
    /// AI_BINDING_CANCEL_FAILED whatever the password. Without a password, the existing authorized
    /// session is reused. The flow then inspects, starts the flow only if not bound, checks the
    /// authorization URL, opens the browser and polls.
    /// </summary>
    public Task BindAsync(string username, string password) => Run(async () =>
    {
        if (CancellationUnconfirmed && (!CancellationExpired || password.Length == 0))
            throw new CoordinatorException("AI_BINDING_CANCEL_FAILED");
        if (Administrator != "present" || !Target.HasAI)
            throw new CoordinatorException("FIRST_ADMIN_UNAVAILABLE");
        try
        {
            // A prior caller-attempt loss has stopped that Hub flow, so a fresh authenticated
            // administrator may start over without pretending the old flow is confirmed.
            if (password.Length > 0)
            {
                await binding.BeginAsync(username, password).ConfigureAwait(false);
                // The expired leftover is cleared only after BeginAsync succeeds, so a failed
                // sign-in keeps it recorded.
                if (CancellationExpired)
                {
                    CancellationUnconfirmed = false;
                    CancellationExpired = false;
                    Pending = false;
                    Skipped = false;
                }
            }
            // Only this closure's captured reference is cleared; the caller's string is unchanged.
            password = "";
            if (!binding.Authorized)
                throw new CoordinatorException("AI_BINDING_AUTHORIZATION_REQUIRED");
            lifetime.Dispose();
            lifetime = new CancellationTokenSource();
            // Creation normally inspects first. This retained guard keeps explicit
            // bind refreshes safe and prevents a repeated Launch from opening a new flow.
            await InspectBinding().ConfigureAwait(false);
            if (Binding == "bound")
            {
                Pending = false;
                await binding.ReleaseAsync().ConfigureAwait(false);
                BindingCompleted?.Invoke();
                return;
            }
            // Pending is set before StartAsync, so if that call throws, SkipAsync and CloseAsync
            // still send a cancel.
            Pending = true;
            Skipped = false;
            var status = await binding.StartAsync().ConfigureAwait(false);
            if (status.State == "bound")
            {
                await InspectBinding().ConfigureAwait(false);
                if (Binding != "bound") throw new CoordinatorException("AI_BINDING_UNAVAILABLE");
                Pending = false;
                await binding.ReleaseAsync().ConfigureAwait(false);
                BindingCompleted?.Invoke();
                return;
            }
            if (!Uri.TryCreate(status.AuthorizationUrl, UriKind.Absolute, out var authUrl)
                || authUrl.Scheme != Uri.UriSchemeHttps || authUrl.UserInfo.Length > 0)
                throw new CoordinatorException("AI_BINDING_URL_INVALID");
            Binding = "pending";
            SystemName = status.DeploymentName ?? "";
            // Tells listeners the pending state and deployment name before the browser opens.
            Changed?.Invoke();
            // When a teardown has begun, the browser is not opened. The teardown cancels this
            // attempt because Pending is already true.
            if (stopping) return;
            if (!await openBrowser(authUrl).ConfigureAwait(false))
                throw new CoordinatorException("AI_BINDING_BROWSER_FAILED");
            await WatchBinding().ConfigureAwait(false);
        }
        finally { password = ""; }
    });

    /// <summary>
    /// Loops until stopping is set. Cancelling lifetime makes Task.Delay throw
    /// OperationCanceledException, which RunCore swallows while stopping. A "pending" poll goes
    /// round again, and "bound" is confirmed with InspectBinding. "expired" maps to
    /// AI_BINDING_EXPIRED and every other state to AI_BINDING_UNAVAILABLE.
    /// </summary>
    private async Task WatchBinding()
    {
        while (!stopping)
        {
            await Task.Delay(pollInterval, lifetime.Token).ConfigureAwait(false);
            var status = await binding.PollAsync().ConfigureAwait(false);
            if (status.State == "pending") continue;
            if (status.State == "bound")
            {
                await InspectBinding().ConfigureAwait(false);
                if (Binding != "bound") throw new CoordinatorException("AI_BINDING_UNAVAILABLE");
                Pending = false;
                await binding.ReleaseAsync().ConfigureAwait(false);
                BindingCompleted?.Invoke();
                return;
            }
            throw new CoordinatorException(status.State == "expired" ? "AI_BINDING_EXPIRED" : "AI_BINDING_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Runs only for an AI target whose administrator is "present". It bypasses Run and sets
    /// stopping itself, so no new operation can start while it waits for the current one. On
    /// success it marks Skipped and clears the error and cancellation flags. Failures are recorded,
    /// not rethrown, and the finally block reopens the instance.
    /// </summary>
    public async Task SkipAsync()
    {
        if (stopping || Administrator != "present" || !Target.HasAI) return;
        stopping = true;
        lifetime.Cancel();
        await active.ConfigureAwait(false);
        try
        {
            // Passwordless Skip on a fresh wizard instance still reaches the retained
            // sidecar's pending session.
            if (Pending || CancellationUnconfirmed) await binding.CancelAsync().ConfigureAwait(false);
            Pending = false;
            await binding.ReleaseAsync().ConfigureAwait(false);
            CancellationUnconfirmed = false;
            CancellationExpired = false;
            Skipped = true;
            ErrorCode = "";
        }
        catch (CoordinatorException e) { RecordCancellationFailure(e.Code); }
        catch { RecordCancellationFailure("AI_BINDING_CANCEL_FAILED"); }
        finally { stopping = false; Busy = false; Changed?.Invoke(); }
    }

    /// <summary>Releases only this operator's local handles. Install success never waits
    /// for an unrelated administrator identity to enter Hub.</summary>
    public async Task CloseAsync()
    {
        // Unlike SkipAsync, this runs in any state. On success it leaves stopping true, so the
        // instance accepts no more operations. On a failed cancel it resets stopping, records the
        // failure and rethrows, so Close can be tried again.
        stopping = true;
        lifetime.Cancel();
        await active.ConfigureAwait(false);
        try
        {
            if (Pending || CancellationUnconfirmed) await binding.CancelAsync().ConfigureAwait(false);
            Pending = false;
            await binding.ReleaseAsync().ConfigureAwait(false);
            CancellationUnconfirmed = false;
            CancellationExpired = false;
        }
        catch (CoordinatorException e) { stopping = false; RecordCancellationFailure(e.Code); Changed?.Invoke(); throw; }
        catch { stopping = false; RecordCancellationFailure("AI_BINDING_CANCEL_FAILED"); Changed?.Invoke(); throw; }
        finally { Busy = false; }
    }

    /// <summary>Records a possibly-live Hub attempt when its final cancellation request could not be confirmed.</summary>
    private void RecordCancellationFailure(string code)
    {
        // An expired code marks the attempt as stopped, which lets a later password bind start
        // over. AI_BINDING_CANCEL_PENDING clears that mark, and other codes leave it as it was.
        CancellationUnconfirmed = true;
        if (code == "AI_BINDING_EXPIRED") CancellationExpired = true;
        else if (code == "AI_BINDING_CANCEL_PENDING") CancellationExpired = false;
        ErrorCode = SafeCode(code);
    }

    /// <summary>
    /// While busy or stopping it returns the running task instead of starting a second one. It sets
    /// Busy and clears ErrorCode before the work starts, so listeners see the new state.
    /// </summary>
    private Task Run(Func<Task> operation)
    {
        if (Busy || stopping) return active;
        Busy = true;
        ErrorCode = "";
        Changed?.Invoke();
        active = RunCore(operation);
        return active;
    }

    /// <summary>
    /// Turns every failure into ErrorCode and never throws. Cancellation during teardown is silent.
    /// AI_BINDING_CANCEL_PENDING marks the attempt as possibly live, and unknown exceptions become
    /// ONBOARDING_UNAVAILABLE.
    /// </summary>
    private async Task RunCore(Func<Task> operation)
    {
        try
        {
            await operation().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stopping) { }
        catch (CoordinatorException e)
        {
            if (e.Code == "AI_BINDING_CANCEL_PENDING")
            {
                CancellationUnconfirmed = true;
                CancellationExpired = false;
            } else if (e.Code == "AI_BINDING_EXPIRED" && CancellationUnconfirmed)
                CancellationExpired = true;
            ErrorCode = SafeCode(e.Code);
        }
        catch { ErrorCode = "ONBOARDING_UNAVAILABLE"; }
        finally
        {
            Busy = false;
            // An unconfirmed cancellation always shows an error, even after a successful
            // operation. For example, CheckAsync succeeding with CancellationUnconfirmed true
            // still sets AI_BINDING_CANCEL_FAILED, which keeps Complete false.
            if (CancellationUnconfirmed && ErrorCode.Length == 0)
                ErrorCode = "AI_BINDING_CANCEL_FAILED";
            // Changed is held back during teardown; SkipAsync raises it itself in its finally
            // block.
            if (!stopping) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Calls credentials() on every request so each call carries the current values.
    /// firstAdministrator stays null except during creation.
    /// </summary>
    private object Parameters(object? firstAdministrator = null) => new
    {
        target = Target.Target,
        environmentId = Target.EnvironmentId,
        operationId = Target.OperationId,
        credentials = credentials(),
        firstAdministrator
    };

    /// <summary>
    /// Passes through only the listed codes. Anything else, including codes the coordinator adds
    /// later, becomes ONBOARDING_UNAVAILABLE.
    /// </summary>
    public static string SafeCode(string code) => code switch
    {
        "FIRST_ADMIN_INVALID_USERNAME" or "FIRST_ADMIN_INVALID_PASSWORD" or "FIRST_ADMIN_INVALID_NICKNAME" or "AI_BINDING_IDENTITY_MISMATCH"
            or "FIRST_ADMIN_ALREADY_INITIALIZED" or "FIRST_ADMIN_USERNAME_UNAVAILABLE"
            or "AI_BINDING_AUTHORIZATION_REVOKED"
            or "FIRST_ADMIN_INVALID_REQUEST" or "FIRST_ADMIN_FORBIDDEN" or "FIRST_ADMIN_UNAVAILABLE"
            or "BACKEND_SETUP_UPGRADE_REQUIRED" or "MAINTENANCE_OPERATION_CONFLICT" or "AI_BINDING_EXPIRED"
            or "AI_BINDING_URL_INVALID"
            or "AI_BINDING_UNAVAILABLE" or "AI_BINDING_BROWSER_FAILED" or "AI_BINDING_CANCEL_PENDING"
            or "AI_BINDING_AUTHORIZATION_REQUIRED" or "AI_BINDING_FORBIDDEN" or "AI_BINDING_OPERATION_CONFLICT"
            or "AI_BINDING_DISABLED"
            or "AI_BINDING_INVALID_REQUEST" or "AI_BINDING_CANCEL_FAILED" => code,
        _ => "ONBOARDING_UNAVAILABLE"
    };
}

/*
 * Drives the page that removes a runtime environment, with two paths. On the ordinary path, a
 * coordinator plan is reviewed and consented to, then started, then polled every two seconds until
 * it completes or needs recovery. On the prepared path, a prepared-removal plan is run in a single
 * call, and that path never polls. Every button and timer tick goes through Run, which lets only
 * one action run at a time and turns failures into a refusal message. Render then rebuilds the
 * whole view from the shared fields: target, plan, record, operationId and the review flags. Open
 * must set the target and environment before any action can pass the identity checks.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer;

internal sealed partial class RuntimeUninstallWorkspace : IDisposable
{
    private readonly ICoordinatorClient coordinator;
    private readonly Func<string, string> text;
    private readonly InstallerLayout layout = new();
    private readonly InstallerParts.StateHeaderPart header = new();
    private readonly InfoBar refusal = new() { IsClosable = false, IsOpen = false, Severity = InfoBarSeverity.Warning };
    private readonly Border scopeCard;
    private readonly TextBlock targetName = InstallerTheme.Item(""), targetPath = InstallerTheme.Text("", true), licenseNote = InstallerTheme.Text("", true);
    private readonly TextBlock shutdownWarnings = InstallerTheme.Text("", false);
    private readonly TextBlock details = InstallerTheme.Text("", true);
    private readonly Expander diagnostic;
    private readonly StackPanel scopeFacts = new() { Spacing = 12 };
    private readonly StackPanel form = new() { Spacing = 16 }, fields = new() { Spacing = 16 };
    private readonly ProgressDisplay progress;
    private readonly InstallerParts.StatusLinePart risk = new(), aiNotice = new();
    private readonly CheckBox consent = new();
    private readonly Button inspect, start, resume, retry, backButton;
    /// <summary>
    /// Poll runs on this timer only while Accept has seen a state other than completed,
    /// needs-recovery or not-started.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// These elements stay default (Undefined) until filled. They hold clones, so they stay valid
    /// after the coordinator's result document is gone.
    /// </summary>
    private JsonElement target, plan, record;
    /// <summary>
    /// notified makes Completed fire at most once per Open. retryReview marks a retry plan that is
    /// under review for the operation already adopted. prepared switches Start, Resume, Poll and
    /// Render to the prepared-removal path. abandon comes from the discardFailedInstall argument of
    /// Open.
    /// </summary>
    private bool busy, disposed, notified, retryReview, prepared, abandon;
    /// <summary>
    /// This is true only while a start, resume or prepared-removal call is awaiting the
    /// coordinator. It is exposed to callers and feeds CloseNoticeKey.
    /// </summary>
    private bool removalCall;
    internal bool RemovalCallInFlight => removalCall;
    public event Action<JsonElement, string, JsonElement>? Completed;
    /// <summary>
    /// Open and Dispose increment this. Run compares it with the value it captured at its start, so
    /// an error that arrives after the count has changed is not shown. It also names the
    /// provisional progress entry in Render.
    /// </summary>
    private int generation;
    /// <summary>
    /// Null until Prepare or PrepareRetry has inspected AI runs for the target. Render passes it to
    /// AiRunsNotice.Classify.
    /// </summary>
    private int? aiRuns;
    private RuntimeUninstallPresentation.PageMode lastMode;
    /// <summary>
    /// An empty operationId means no coordinator operation has been adopted. Most actions branch on
    /// this.
    /// </summary>
    private string environmentId = "", operationId = "", displayName = "", status = "", reasonKey = "", reasonCode = "", progressMode = "", technical = "";

    public FrameworkElement View => layout.View;

    public string CloseNoticeKey => RuntimeUninstallPresentation.CloseNoticeKey(record, prepared, removalCall);

    /// <summary>
    /// The visual tree is built once, and the order of the Children.Add calls fixes the
    /// top-to-bottom layout. Later changes only toggle visibility and text in Render.
    /// </summary>
    public RuntimeUninstallWorkspace(ICoordinatorClient coordinator, Func<string, string> text, Action back)
    {
        this.coordinator = coordinator;
        this.text = text;
        progress = new(text, false);
        layout.Title.Text = text("installerRuntimeUninstall");
        layout.SetBack(back, text("installerEditorReturn"));
        var scopeCardContent = new StackPanel { Spacing = 4 };
        scopeCardContent.Children.Add(targetName);
        scopeCardContent.Children.Add(targetPath);
        scopeCard = InstallerParts.Card(scopeCardContent, scopeFacts);
        refusal.IsOpen = false;
        fields.Children.Add(header);
        fields.Children.Add(refusal);
        fields.Children.Add(progress);
        form.Children.Add(scopeCard);
        form.Children.Add(licenseNote);
        form.Children.Add(risk);
        consent.Content = new TextBlock { Text = text("installerUxPurgeConfirmShort"), TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetName(consent, text("installerPurgeConsent"));
        form.Children.Add(aiNotice);
        form.Children.Add(consent);
        fields.Children.Add(form);
        fields.Children.Add(shutdownWarnings);
        diagnostic = new Expander { Header = text("installerTaskTechnicalDetails"), Content = details, HorizontalAlignment = HorizontalAlignment.Stretch };
        fields.Children.Add(diagnostic);
        layout.SetBody(BodyKind.Column, fields);
        // Each button routes its action through Run, so a second click while a call is pending is
        // ignored.
        inspect = InstallerTheme.Button(text("installerPurgeInspect"), async () => await Run(DiscoverOrPrepare));
        start = InstallerTheme.Button(text("installerPurgeStart"), async () => await Run(Start), true);
        InstallerTheme.Danger(start);
        resume = InstallerTheme.Button(text("installerPurgeResume"), async () => await Run(Resume), true);
        retry = InstallerTheme.Button(text("installerPurgeRetryPlan"), async () => await Run(PrepareRetry), true);
        backButton = InstallerTheme.Button(text("installerEditorReturn"), back);
        layout.SetActions(backButton, [inspect, retry, resume], start);
        // Checking or unchecking the box re-renders, because Start's enabled state depends on
        // consent.
        consent.Checked += (_, _) => Render(); consent.Unchecked += (_, _) => Render();
        // A tick that lands while another action is running is skipped instead of queued, so polls
        // never overlap a start or resume.
        timer.Tick += async (_, _) => { if (!busy) await Run(Poll); };
        Render();
    }

    /// <summary>
    /// Resets all per-target state before discovering, so nothing from a previous target's plan,
    /// record or consent carries over. An Open that arrives while an action is running is ignored.
    /// </summary>
    public async Task Open(JsonElement selected, string environment, string displayName = "", bool discardFailedInstall = false)
    {
        if (busy) return;
        aiRuns = null;
        generation++; timer.Stop();
        // The selection is cloned because every later identity check compares against target's
        // "id".
        target = selected.Clone(); environmentId = environment; this.displayName = displayName;
        operationId = ""; plan = default; record = default; notified = false; retryReview = false; prepared = false; abandon = discardFailedInstall;
        consent.IsChecked = false; technical = ""; status = ""; reasonKey = ""; reasonCode = ""; progressMode = "";
        await Run(DiscoverOrPrepare);
    }

    /// <summary>
    /// A removal of this environment already under way (a closed window, a restart) is adopted and
    /// followed rather than planned twice; otherwise a fresh plan is prepared for review, the
    /// prepared-removal plan when a failed first install is being discarded.
    /// </summary>
    private async Task DiscoverOrPrepare()
    {
        // Discovery runs only when no operation has been adopted yet.
        if (operationId.Length == 0)
        {
            var discovery = await coordinator.CallAsync("DiscoverRuntimeBackups", new { }, default);
            var prior = RuntimeUninstallPresentation.PriorUninstall(
                discovery.TryGetProperty("jobs", out var jobs) ? jobs : default, target, environmentId);
            // PriorUninstall yields an object only for an existing uninstall job that matches this
            // target and environment. Accept then adopts its operationId and resumes polling if it
            // is still running.
            if (prior.ValueKind == JsonValueKind.Object)
            {
                Accept(prior);
                return;
            }
        }
        if (abandon) await PreparePrepared();
        else await Prepare();
    }

    /// <summary>
    /// Fetches the prepared-removal plan used when a failed first install is discarded. It does
    /// nothing once an operation has been adopted.
    /// </summary>
    private async Task PreparePrepared()
    {
        if (operationId.Length > 0) return;
        plan = default;
        consent.IsChecked = false;
        // Set before the call, so even a failed plan request leaves the page on the prepared path.
        prepared = true;
        status = text("installerPurgePreparingTools");
        var candidate = await coordinator.CallAsync("PlanPreparedRuntimeRemoval", new { environmentId }, default);
        // The plan is stored only after it is verified against the target and environment. On a
        // mismatch, plan stays default and Run shows a refusal.
        if (!RuntimeUninstallPresentation.VerifiedPreparedPlan(candidate, target, environmentId))
            throw new CoordinatorException("RUNTIME_UNINSTALL_PLAN_IDENTITY_MISMATCH", null, false);
        plan = candidate.Clone();
        status = text("installerPurgeReview");
        // Clears the reason left by an earlier failure, so the review is not shown as refused.
        reasonKey = reasonCode = "";
    }

    private async Task RemovePrepared(string digest)
    {
        // removalCall is raised and the page rendered before the await, so the running state and
        // the close notice apply during the call.
        removalCall = true;
        status = text("installerPurgeRunning");
        Render();
        try
        {
            var result = await coordinator.CallAsync("RemovePreparedRuntime", new { digest, confirmed = true }, default);
            AcceptPrepared(result);
        }
        catch
        {
            // With no operation adopted, the failed plan is discarded. The exception is rethrown
            // so that Run reports it.
            if (operationId.Length == 0) plan = default;
            throw;
        }
        finally { removalCall = false; }
    }

    /// <summary>
    /// Adopts a prepared-removal result. It is rejected if it belongs to another target or
    /// environment, or if it names a different operation from the one already adopted.
    /// </summary>
    private void AcceptPrepared(JsonElement result)
    {
        if (!RuntimeUninstallPresentation.PreparedRemovalFor(result, target, environmentId)
            || (operationId.Length > 0 && Value(result, "operationId") != operationId))
            throw new CoordinatorException("RUNTIME_UNINSTALL_OPERATION_IDENTITY_MISMATCH", null, false);
        record = result.Clone();
        operationId = Value(result, "operationId");
        if (result.TryGetProperty("plan", out var planned)) plan = planned.Clone();
        var completed = RuntimeUninstallPresentation.CompletedPreparedRemoval(result, target, environmentId);
        // Progress is pinned at 100 only on completion. There is no polling on this path, so the
        // display shows the last result as stopped.
        progress.Update(operationId, RuntimeBackupPresentation.StageKey(Value(result, "stage")), false, completed ? 100 : null, null, true, null, false, null);
        progressMode = completed ? "completed" : "stopped";
        technical = RuntimeUninstallPresentation.TechnicalDetails(result, text);
        status = text(completed ? "installerPurgeCompleted" : "installerPurgePreparedUnfinished");
        // The notified flag keeps a repeated completed result, for example after Resume, from
        // raising Completed twice.
        if (completed && !notified) { Completed?.Invoke(target, environmentId, record); notified = true; }
    }

    /// <summary>
    /// Builds the ordinary uninstall plan. Only after the plan is verified are the AI runs
    /// inspected, so a mismatched plan never reaches the AI notice.
    /// </summary>
    private async Task Prepare()
    {
        if (operationId.Length > 0) return;
        plan = default;
        consent.IsChecked = false;
        status = text("installerPurgePreparingTools");
        var candidate = await RuntimeUninstallPreparation.PreparePlanAsync(coordinator, environmentId);
        if (!RuntimeUninstallPresentation.VerifiedPlan(candidate, target, environmentId))
            throw new CoordinatorException("RUNTIME_UNINSTALL_PLAN_IDENTITY_MISMATCH", null, false);
        plan = candidate.Clone();
        // Awaited after plan is set, so a failure here still leaves a verified plan on the page.
        aiRuns = await AiRunsNotice.InspectAsync(coordinator, target);
        status = text("installerPurgeReview");
        reasonKey = reasonCode = "";
    }

    private async Task Start()
    {
        // The prepared path needs only consent and a verified prepared plan. It skips the
        // administrator dialog and digest checks used below.
        if (prepared)
        {
            if (consent.IsChecked != true || !RuntimeUninstallPresentation.VerifiedPreparedPlan(plan, target, environmentId))
                throw new CoordinatorException("RUNTIME_UNINSTALL_CONFIRMATION_REQUIRED", null, false);
            // Consent is cleared before the call, so any further attempt needs a fresh
            // confirmation.
            consent.IsChecked = false;
            await RemovePrepared(Value(plan, "planDigest"));
            return;
        }
        if (!RuntimeUninstallPresentation.CanStart(plan, target, environmentId, consent.IsChecked == true))
            throw new CoordinatorException("RUNTIME_UNINSTALL_CONFIRMATION_REQUIRED", null, false);
        // The administrator revision is collected before removalCall is raised. If the dialog
        // throws, the page never enters the running state.
        var administratorRevision = await BackendAdministratorDialog.Collect(coordinator, target, environmentId, new(), layout.View.XamlRoot, text, "uninstall");
        // The digest is taken from the reviewed plan before consent is cleared. It is later
        // compared with the plan the coordinator reports back.
        var digest = Value(plan, "planDigest");
        consent.IsChecked = false;
        removalCall = true;
        Render();
        try
        {
            var result = await coordinator.CallAsync("StartRuntimeUninstall", new { planDigest = digest, confirmed = true, adminRevision = administratorRevision }, default);
            if (retryReview)
            {
                // A retry must come back as a recovery of the current operation carrying the same
                // digest. Clearing operationId afterwards lets Accept accept the new operation's
                // different id.
                if (Value(result, "recoveryOf") != operationId || !result.TryGetProperty("uninstallPlan", out var started) || Value(started, "planDigest") != digest)
                    throw new CoordinatorException("RUNTIME_UNINSTALL_RETRY_IDENTITY_MISMATCH", null, false);
                operationId = "";
                retryReview = false;
            }
            Accept(result);
        }
        catch
        {
            // The plan is dropped so Start cannot re-send the same digest. If an operation was
            // already adopted, polling restarts to keep following it.
            plan = default;
            retryReview = false;
            if (operationId.Length > 0) timer.Start();
            status = text("installerPurgeUnknown");
            throw;
        }
        finally { removalCall = false; }
    }

    /// <summary>
    /// Reviewing a retry requires an adopted operation whose record CanReviewRetry allows. The
    /// returned plan must also be verified against that record.
    /// </summary>
    private async Task PrepareRetry()
    {
        if (operationId.Length == 0) return;
        if (!RuntimeUninstallPresentation.CanReviewRetry(record))
            throw new CoordinatorException("RUNTIME_UNINSTALL_RETRY_IDENTITY_MISMATCH", null, false);
        var candidate = await coordinator.CallAsync("PlanRuntimeUninstallRetry", new { operationId }, default);
        if (!RuntimeUninstallPresentation.VerifiedRetryPlan(candidate, record, target, environmentId))
            throw new CoordinatorException("RUNTIME_UNINSTALL_RETRY_IDENTITY_MISMATCH", null, false);
        plan = candidate.Clone();
        aiRuns = await AiRunsNotice.InspectAsync(coordinator, target);
        retryReview = true;
        consent.IsChecked = false;
        // Polling stops during the review. Otherwise Poll's Accept could replace plan with the
        // record's uninstallPlan while the retry plan is on screen.
        timer.Stop();
        status = text("installerPurgeRetryReview");
        reasonKey = reasonCode = "";
    }

    private async Task Resume()
    {
        if (prepared)
        {
            // A prepared removal is resumed only for an adopted, unfinished operation whose record
            // carries its plan. The removal is re-run with that plan's digest.
            if (operationId.Length == 0 || Value(record, "state") == "completed" || !record.TryGetProperty("plan", out var preparedPlan)) return;
            await RemovePrepared(Value(preparedPlan, "planDigest"));
            return;
        }
        // An ordinary operation is resumed only from the needs-recovery state. Any other state
        // returns without a call.
        if (operationId.Length == 0 || Value(record, "state") != "needs-recovery") return;
        removalCall = true; Render();
        try { Accept(await coordinator.CallAsync("ResumeRuntimeBackup", new { operationId, journalOnly = false }, default)); }
        finally { removalCall = false; }
    }

    private async Task Poll()
    {
        // The prepared path has no operation to poll, so only ordinary operations are fetched.
        if (operationId.Length == 0 || prepared) return;
        var result = await coordinator.CallAsync("GetRuntimeBackupOperation", new { operationId }, default);
        // A superseded operation has been replaced by a retry. The child named by supersededBy is
        // fetched and must declare this operation as its recoveryOf before it is adopted.
        if (Value(result, "state") == "superseded")
        {
            var parent = operationId;
            var childId = Value(result, "supersededBy");
            if (childId.Length == 0) throw new CoordinatorException("RUNTIME_UNINSTALL_RETRY_IDENTITY_MISMATCH", null, false);
            var child = await coordinator.CallAsync("GetRuntimeBackupOperation", new { operationId = childId }, default);
            if (Value(child, "operationId") != childId || Value(child, "recoveryOf") != parent)
                throw new CoordinatorException("RUNTIME_UNINSTALL_RETRY_IDENTITY_MISMATCH", null, false);
            // operationId is cleared so that Accept's identity check takes the child's id instead
            // of rejecting it.
            operationId = ""; retryReview = false;
            Accept(child);
            return;
        }
        Accept(result);
    }

    /// <summary>
    /// Every coordinator result for the ordinary path passes through here. The result must be an
    /// uninstall for this environment and target, carry an operationId, and match any operation
    /// already adopted.
    /// </summary>
    private void Accept(JsonElement result)
    {
        if (Value(result, "action") != "uninstall"
            || !result.TryGetProperty("runtime", out var runtime) || Value(runtime, "environmentId") != environmentId
            || Value(runtime, "targetId") != Value(target, "id") || Value(result, "operationId").Length == 0
            || (operationId.Length > 0 && Value(result, "operationId") != operationId))
            throw new CoordinatorException("RUNTIME_UNINSTALL_OPERATION_IDENTITY_MISMATCH", null, false);
        // A completed state is accepted only if CompletedRemoval confirms it. Otherwise the page
        // reports the completion as unconfirmed.
        if (Value(result, "state") == "completed" && !RuntimeUninstallPresentation.CompletedRemoval(result, target, environmentId))
            throw new CoordinatorException("RUNTIME_UNINSTALL_COMPLETION_UNCONFIRMED", null, false);
        // not-started means nothing ran. All operation state is dropped so the user can plan
        // again, and progress shows the result as stopped.
        if (Value(result, "state") == "not-started")
        {
            timer.Stop();
            operationId = ""; record = default; plan = default; retryReview = false;
            consent.IsChecked = false;
            technical = RuntimeUninstallPresentation.TechnicalDetails(result, text);
            status = text("installerPurgeNotStarted"); reasonKey = "installerPurgeNotStarted"; reasonCode = "";
            progress.Update(Value(result, "operationId"), RuntimeBackupPresentation.StageKey(Value(result, "stage")), false, null, null, true, null, true, null);
            progressMode = "stopped";
            return;
        }
        record = result.Clone(); operationId = Value(result, "operationId");
        // A record that carries its uninstallPlan replaces plan, so Render shows the scope and
        // warnings of the plan actually running.
        if (result.TryGetProperty("uninstallPlan", out var uninstallPlan)) plan = uninstallPlan.Clone();
        var state = Value(result, "state");
        progress.Update(operationId, RuntimeBackupPresentation.StageKey(Value(result, "stage")), state == "running", state == "completed" ? 100 : null, null, true, null, TaskProgressPresentation.Stopped(state));
        progressMode = state;
        technical = RuntimeUninstallPresentation.TechnicalDetails(result, text);
        status = text(state == "completed" ? "installerPurgeCompleted" : state == "needs-recovery" ? "installerPurgeFailed" : state == "not-started" ? "installerPurgeNotStarted" : "installerPurgeRunning");
        // A foreign-workload failure replaces the generic failed text with a message built from
        // the coordinator's errorMessage.
        if (state == "needs-recovery" && Value(result, "errorCode") == "RUNTIME_SNAPSHOT_FOREIGN_WORKLOAD")
            status = RuntimeUninstallPresentation.ForeignWorkloadText(Value(result, "errorMessage"), text);
        if (state == "completed")
        {
            if (!RuntimeUninstallPresentation.CompletedRemoval(result, target, environmentId))
                throw new CoordinatorException("RUNTIME_UNINSTALL_COMPLETION_UNCONFIRMED", null, false);
            timer.Stop();
            if (!notified) { Completed?.Invoke(target, environmentId, record); notified = true; }
        }
        else if (state == "needs-recovery" || state == "not-started") timer.Stop(); else timer.Start();
    }

    /// <summary>
    /// Runs one action at a time and never rethrows. A CoordinatorException becomes a reason key, a
    /// status and technical text, and any other exception becomes the unknown reason. The snapshot
    /// of generation stops errors from being written to a page that has been disposed.
    /// </summary>
    private async Task Run(Func<Task> callback)
    {
        if (busy || disposed) return;
        busy = true; var revision = generation; Render();
        try { await callback(); }
        catch (CoordinatorException error)
        {
            if (revision == generation)
            {
                // ReasonKey is also told whether an operation exists, so the same code can map to
                // different wording before and after a removal has started.
                reasonKey = RuntimeUninstallPresentation.ReasonKey(error.Code, operationId.Length > 0); reasonCode = error.Code;
                status = error.Code == "RUNTIME_SNAPSHOT_FOREIGN_WORKLOAD" ? RuntimeUninstallPresentation.ForeignWorkloadText(error.SafeMessage ?? "", text) : text(reasonKey);
                technical = error.SafeMessage ?? error.Code;
                // With an adopted operation, the progress line shows the coordinator as
                // disconnected instead of leaving a stale stage on screen.
                if (operationId.Length > 0) progress.Update(operationId, "installerCoordinatorDisconnected", false, null, null, true, null, false);
            }
        }
        catch
        {
            if (revision == generation)
            {
                reasonKey = "installerPurgeUnknown"; reasonCode = ""; status = text(reasonKey);
                if (operationId.Length > 0) progress.Update(operationId, "installerCoordinatorDisconnected", false, null, null, true, null, false);
            }
        }
        finally { busy = false; if (!disposed) Render(); }
    }

    private string Name => displayName.Length > 0 ? displayName : text("installerPurgeUnnamedEnvironment");

    /// <summary>
    /// Recomputes every visible element from the current fields, so it can be called after any
    /// change. RuntimeUninstallPresentation.Page picks the mode and which parts and buttons are
    /// shown.
    /// </summary>
    private void Render()
    {
        layout.HeaderMetadata.Text = Name;
        var executableRoot = plan.ValueKind == JsonValueKind.Object && plan.TryGetProperty("runtime", out var preparedPlanRuntime) ? Value(preparedPlanRuntime, "directory") : "";
        // The abandon wording applies when Open asked to discard a failed install, or when a
        // prepared plan's proof is failed-first-install or uninitialized-first-install.
        var abandonScope = abandon || (prepared && plan.ValueKind == JsonValueKind.Object && (Value(plan, "proof") == "failed-first-install" || Value(plan, "proof") == "uninitialized-first-install"));
        var keepsActivation = prepared && RuntimeUninstallPresentation.KeepsActivation(plan);
        var hasOperation = operationId.Length > 0;
        var verifiedPlan = prepared
            ? RuntimeUninstallPresentation.VerifiedPreparedPlan(plan, target, environmentId)
            : RuntimeUninstallPresentation.VerifiedPlan(plan, target, environmentId);
        // True both before any operation exists and while a retry plan is under review for an
        // existing one.
        var reviewWithoutOperation = !hasOperation || retryReview;
        var currentState = Value(record, "state");
        // On the prepared path, any non-empty state other than completed can be resumed. The
        // ordinary path defers to CanResume.
        var canResume = hasOperation && !retryReview && (prepared
            ? currentState is not ("" or "completed")
            : RuntimeUninstallPresentation.CanResume(record));
        var finishedPresentation = RuntimeUninstallPresentation.Page(
            busy, removalCall, reviewWithoutOperation, verifiedPlan, consent.IsChecked == true,
            currentState, canResume, hasOperation && !retryReview && RuntimeUninstallPresentation.CanReviewRetry(record)
        );
        layout.Target.Text = text(finishedPresentation.FooterKey);
        var mode = finishedPresentation.Mode; lastMode = mode;
        // In Refused mode the InfoBar carries the message, so the status header is hidden.
        header.Visibility = mode == RuntimeUninstallPresentation.PageMode.Refused ? Visibility.Collapsed : Visibility.Visible;
        switch (mode)
        {
            case RuntimeUninstallPresentation.PageMode.Checking:
                // While checking, the status is shown as a subtitle unless it is the review text,
                // which would state the review before it exists.
                header.Set(StatusKind.Checking, text("installerPurgeCheckingTitle"), status.Length > 0 && status != text("installerPurgeReview") ? status : null); break;
            case RuntimeUninstallPresentation.PageMode.Running:
                header.Set(StatusKind.Checking, text("installerPurgeRunningTitle"), text("installerPurgeRunning")); break;
            case RuntimeUninstallPresentation.PageMode.NeedsAttention:
                header.Set(StatusKind.NeedsAction, text("installerPurgeFailedTitle"), status); break;
            case RuntimeUninstallPresentation.PageMode.Completed:
                header.Set(StatusKind.Completed, text("installerPurgeCompletedTitle"), text("installerPurgeCompleted")); break;
            // The review heading names the environment. A subtitle appears only during a retry
            // review, to show that review's status.
            default: { var heading = string.Format(CultureInfo.CurrentCulture, text("installerUxPurgeHeading"), Name); header.Set(StatusKind.Review, heading, retryReview && status.Length > 0 ? status : null); break; }
        }
        refusal.IsOpen = mode == RuntimeUninstallPresentation.PageMode.Refused;
        refusal.Visibility = refusal.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        if (refusal.IsOpen)
        {
            refusal.Title = text(reasonKey == "installerPurgeUnknown" ? "installerPurgeUnknownTitle" : "installerPurgeBlockedTitle");
            // Falls back to the generic blocked text when no reason key was set, and appends the
            // error code.
            refusal.Message = ErrorCodeLine.Append(text(reasonKey.Length > 0 ? reasonKey : "installerPurgeBlocked"), reasonCode, text);
        }
        form.Visibility = finishedPresentation.ShowScope ? Visibility.Visible : Visibility.Collapsed;
        targetName.Text = Name;
        targetPath.Text = executableRoot.Length > 0 ? string.Format(CultureInfo.CurrentCulture, text("installerPurgeSubtitle"), executableRoot) : text("installerEditorWSL");
        // The first match picks the deletes wording, checked in this order: keepsActivation, then
        // abandonScope, then prepared, then the ordinary list. For example, a prepared plan with
        // proof failed-first-install that does not keep activation gets the abandon list. Leftover
        // lines are added only on the ordinary path.
        var deletes = new[] { text(keepsActivation ? "installerUxUncommittedDeletesList" : abandonScope ? "installerUxAbandonDeletesList" : prepared ? "installerUxPreparedDeletesList" : "installerUxPurgeDeletesList") }
            .Concat(prepared ? Array.Empty<string>() : RuntimeUninstallPresentation.LeftoverLines(plan, text));
        scopeFacts.Children.Clear();
        scopeFacts.Children.Add(InstallerParts.FactRow(text("installerUxPurgeDeletesHeading"), string.Join("\n", deletes)));
        scopeFacts.Children.Add(InstallerParts.FactRow(text("installerUxPreservedHeading"), text(prepared || abandon ? "installerUxPreparedPreservesList" : "installerUxPurgePreservesList")));
        licenseNote.Text = text("installerUxPurgeLicenseNote");
        // The license note is hidden for prepared or abandoned removals unless the plan keeps
        // activation.
        licenseNote.Visibility = (prepared || abandon) && !keepsActivation ? Visibility.Collapsed : Visibility.Visible;
        risk.Set(StatusKind.NeedsAction, text(keepsActivation ? "installerUxUncommittedRisk" : abandonScope ? "installerUxAbandonRisk" : prepared ? "installerUxPreparedRisk" : "installerUxPurgeRisk"));
        var aiSignal = AiRunsNotice.Classify(aiRuns, !prepared);
        aiNotice.Visibility = aiSignal == AiRunsNoticeKind.None ? Visibility.Collapsed : Visibility.Visible;
        if (aiSignal != AiRunsNoticeKind.None)
            aiNotice.Set(aiSignal == AiRunsNoticeKind.Running ? StatusKind.Review : StatusKind.NonBlocking, aiSignal == AiRunsNoticeKind.Running ? string.Format(CultureInfo.CurrentCulture, text(AiRunsNotice.RunningKey(aiRuns!.Value)), aiRuns.Value) : text("installerWorkflowAiRunsUnknown"));
        consent.Visibility = finishedPresentation.ShowConsent ? Visibility.Visible : Visibility.Collapsed;
        // Consent can be given only for a verified plan and only while no action is running.
        consent.IsEnabled = !busy && verifiedPlan;
        var detailEntries = new List<string> { string.Format(CultureInfo.CurrentCulture, text("installerPurgeEnvironmentId"), environmentId), string.Format(CultureInfo.CurrentCulture, text("installerPurgeDistribution"), "DallaRenRuntime") };
        details.Text = technical.Length > 0 ? string.Join("\n", detailEntries) + "\n" + technical : string.Join("\n", detailEntries);
        diagnostic.Visibility = Visibility.Visible;
        diagnostic.IsExpanded = mode == RuntimeUninstallPresentation.PageMode.Refused;
        var warnings = new List<string>();
        // Collects shutdown warnings from the plan and from the record's snapshot. Distinct then
        // removes lines that appear in both.
        void AddWarnings(JsonElement owner)
        {
            if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty("shutdownWarnings", out var items) || items.ValueKind != JsonValueKind.Array) return;
            foreach (var item in items.EnumerateArray()) warnings.Add($"{Value(item, "module")} / {Value(item, "service")} · {text("installerPurgeExitCode")} {Value(item, "exitCode")}");
        }
        AddWarnings(plan);
        if (record.ValueKind == JsonValueKind.Object && record.TryGetProperty("snapshot", out var snapshot)) AddWarnings(snapshot);
        shutdownWarnings.Text = warnings.Count == 0 ? "" : text("installerPurgeShutdownWarnings") + "\n" + string.Join("\n", warnings.Distinct());
        shutdownWarnings.Visibility = warnings.Count == 0 || mode == RuntimeUninstallPresentation.PageMode.Refused ? Visibility.Collapsed : Visibility.Visible;
        var progressVisible = mode is RuntimeUninstallPresentation.PageMode.Running or RuntimeUninstallPresentation.PageMode.NeedsAttention or RuntimeUninstallPresentation.PageMode.Completed;
        progress.SetVisible(progressVisible);
        // While a removal call is in flight, progress switches once to a running phase.
        // progressMode "removing" stops repeated renders from resetting it. Before any operation
        // exists, the entry is keyed "runtime-removal-" plus generation.
        if (mode == RuntimeUninstallPresentation.PageMode.Running && removalCall && progressMode != "removing")
        { progressMode = "removing"; progress.Update(operationId.Length > 0 ? operationId : "runtime-removal-" + generation, "installerPurgePhaseRunning", true, null, null, true, null, false); }
        start.Visibility = finishedPresentation.ShowStart ? Visibility.Visible : Visibility.Collapsed;
        // The prepared path needs only a verified plan and consent, while the ordinary path asks
        // CanStart. Both are disabled while busy.
        start.IsEnabled = !busy && (prepared
            ? verifiedPlan && consent.IsChecked == true
            : RuntimeUninstallPresentation.CanStart(plan, target, environmentId, consent.IsChecked == true));
        inspect.Visibility = finishedPresentation.ShowInspect ? Visibility.Visible : Visibility.Collapsed;
        inspect.IsEnabled = !busy;
        retry.Visibility = finishedPresentation.ShowRetry ? Visibility.Visible : Visibility.Collapsed;
        retry.IsEnabled = !busy;
        resume.Visibility = finishedPresentation.ShowResume ? Visibility.Visible : Visibility.Collapsed;
        resume.IsEnabled = !busy;
        backButton.IsEnabled = layout.BackEnabled = finishedPresentation.BackEnabled;
        InstallerTheme.Emphasis(inspect, finishedPresentation.InspectIsPrimary);
        InstallerTheme.Emphasis(retry, finishedPresentation.RetryIsPrimary);
        InstallerTheme.Emphasis(resume, true);
        layout.ArrangeActions();
    }

    /// <summary>
    /// Reapplies the translated texts that Render does not set: title, checkbox label, expander
    /// header, button captions and their automation names. It then renders again for everything
    /// else.
    /// </summary>
    public void RefreshLabels()
    {
        layout.Title.Text = text("installerRuntimeUninstall");
        if (consent.Content is TextBlock label) label.Text = text("installerUxPurgeConfirmShort");
        diagnostic.Header = text("installerTaskTechnicalDetails");
        AutomationProperties.SetName(consent, text("installerPurgeConsent"));
        foreach (var (button, key) in new[] { (inspect, "installerPurgeInspect"), (start, "installerPurgeStart"), (resume, "installerPurgeResume"), (retry, "installerPurgeRetryPlan"), (backButton, "installerEditorReturn") })
        { button.Content = text(key); AutomationProperties.SetName(button, text(key)); }
        Render();
    }

    private static string Value(JsonElement value, string key) => MaintenancePresentation.Text(value, key);

    /// <summary>
    /// True for a prepared-removal result of this target and environment whose state is not
    /// completed.
    /// </summary>
    private bool UnfinishedPreparedRemoval(JsonElement result) =>
        RuntimeUninstallPresentation.PreparedRemovalFor(result, target, environmentId) && Value(result, "state") != "completed";

    /// <summary>
    /// Read-only views of the rendered state, available to preview code.
    /// </summary>
    internal InstallerLayout PreviewLayout => layout;
    internal RuntimeUninstallPresentation.PageMode PreviewMode => lastMode;
    internal bool PreviewFormVisible => form.Visibility == Visibility.Visible;
    internal bool PreviewConsentVisible => consent.Visibility == Visibility.Visible;
    internal string PreviewTitle => header.TitleBlock.Text;
    internal string PreviewAiNotice => aiNotice.Visibility == Visibility.Visible ? aiNotice.TextBlock.Text : "";
    internal string PreviewScopeTitle => targetName.Text; internal string PreviewDetails => details.Text;
    internal int PreviewScopeFacts => scopeFacts.Children.OfType<InstallerParts.FactRowPart>().Count();
    internal string PreviewScopeText => string.Join("\n", scopeFacts.Children.OfType<InstallerParts.FactRowPart>().Select(row => row.Label.Text + " " + row.Value.Text));
    internal (bool Open, bool Closable, string Title, string Message) PreviewRefusal => (refusal.IsOpen, refusal.IsClosable, refusal.Title, refusal.Message);
    internal ProgressDisplay PreviewProgress => progress;
    /// <summary>
    /// Refuses to run unless the coordinator is a PreviewCoordinatorClient. It ticks consent and
    /// then goes through Run, so the usual busy guard and error mapping apply.
    /// </summary>
    internal Task PreviewStart()
    {
        if (coordinator is not PreviewCoordinatorClient) throw new InvalidOperationException("PREVIEW_REQUIRED");
        consent.IsChecked = true;
        return Run(Start);
    }
    /// <summary>
    /// Setting disposed stops new Run calls and the final Render, and the generation bump hides
    /// errors from a call still in flight. The timer is stopped so no further Poll is scheduled.
    /// </summary>
    public void Dispose() { disposed = true; generation++; timer.Stop(); progress.Dispose(); }
}

/*
 * Drives a maintenance change from review to apply, then follows the operation it started.
 * PlanReview checks ownership, license and selection, and resolves the editor's release through
 * PrepareEditorSelection. It then asks the coordinator for a plan and its description and hands
 * both to the draft. Apply consumes that reviewed draft, runs any preview step and the native
 * half, then sends the plan with an acceptance token. RefreshAfterCommand and RefreshOperation
 * then poll the operation record, its events and its progress, and SetOperation turns each record
 * into UI state. Planning, resolution, connection checks and refreshes compare closed and revision
 * counters after their awaits, so replies from superseded requests are dropped or raised as stale
 * input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Returns true when a reviewable plan was accepted into the draft, and false when the
    /// description reports no changes and the native check finds none either. requestTarget
    /// snapshots targetRevision so that a target change made during any later await makes the
    /// result stale instead of reviewed.
    /// </summary>
    private async Task<bool> PlanReview() {
        var requestTarget = targetRevision;
        // The previous review is invalidated before any await. The revision check that follows
        // catches a target switch made while tools were being prepared.
        Invalidate(InvalidationReason.PlanStart); await PrepareToolsWhenRequired();
        if (closed || requestTarget != targetRevision) throw StaleInput.Changed(StaleInputSite.PlanTargetInspection, Expected(requestTarget));
        // Ownership, a blocking operation, the license and the activation code are all refused
        // here, before PrepareEditorSelection makes any coordinator resolution call, so these
        // codes surface first.
        if (MaintenancePresentation.IsExternalOrUnowned(inspection.GetValueOrDefault())) {
            throw new CoordinatorException("ENVIRONMENT_NOT_OWNED");
        }
        if (HasBlockingOperation()) {
            throw new CoordinatorException("OPERATION_IN_PROGRESS");
        }
        if (LicenseBlocksChange) throw new CoordinatorException("LICENSE_ACTIVATION_REQUIRED");
        if (ActivationCodeMissing) throw new CoordinatorException("ACTIVATION_CODE_REQUIRED");
        await PrepareEditorSelection();
        if (closed || requestTarget != targetRevision) throw StaleInput.Changed(StaleInputSite.PlanSelection, Expected(requestTarget));
        // Rollback needs the coordinator's rollback capability, the local rollbackAllowed flag and
        // a non-blank release directory; only after all three pass is the release inspected.
        if (Action is "rollback" && (!Supports("rollback") || !rollbackAllowed)) throw new CoordinatorException("ROLLBACK_NOT_AVAILABLE");
        if (Action is "rollback" && releaseDirectory.Text.Trim().Length == 0) throw new CoordinatorException("RESOURCE_REQUIRED");
        if (Action is "rollback") await InspectRelease();
        // Restore plans the backup's selection and every other action plans the checked modules;
        // in either case an empty array stops planning here.
        var selected = Action == "restore" ? RestoreSelection() : SelectedModules();
        if (selected.Length == 0) throw new CoordinatorException("EMPTY_SELECTION");
        // When restore is refused, the backups page is opened so the user lands where it can be
        // fixed. The error names the missing backup when selectedBackup is null, and the missing
        // confirmation otherwise.
        if (Action == "restore" && !MaintenancePresentation.CanRestore(
            selectedBackup, selected, confirmRestore.IsChecked == true)) {
            SelectPage("installerBackups");
            throw new CoordinatorException(selectedBackup is null
                ? "VERIFIED_BACKUP_REQUIRED" : "RESTORE_CONFIRMATION_REQUIRED");
        }
        // Only enabled preferences are sent, keyed ordinally, and a selection of "auto" is sent as
        // null. For example, enabled a="auto", enabled b="x" and disabled c give {a: null, b:
        // "x"}.
        var configurations = preferences
            .Where(pair => pair.Value.IsEnabled)
            .ToDictionary(
                pair => pair.Key,
                pair => Selected(pair.Value, "") == "auto" ? null : Selected(pair.Value, ""),
                StringComparer.Ordinal);
        // An empty secrets box becomes an empty JSON object; any other text must parse as JSON or
        // Parse throws before any plan call. The using keeps the document alive to the end of the
        // method, which the RootElement stored in the plan depends on.
        using var secrets = JsonDocument.Parse(secretValues.Password.Length == 0 ? "{}" : secretValues.Password);
        // Restore and rollback pass an empty preference map to Configuration, so preference
        // choices shape only the other actions' configuration.
        var plan = new Dictionary<string, object?> {
            ["target"] = Target(), ["releaseDirectory"] = releaseDirectory.Text.Trim(),
            ["modules"] = selected, ["action"] = Action,
            ["config"] = MaintenancePresentation.Configuration(configuration.Text,
                Action is "restore" or "rollback" ? new Dictionary<string, string>() : configurations),
            ["secrets"] = secrets.RootElement,
            ["credentials"] = Credentials()
        };
        AddDistributionParameters(plan);
        // Both remove and restore carry the current source's channel, but only remove carries a
        // data policy, which is "purge" only when the box is checked.
        if (Action is "remove") {
            plan["removalDataPolicy"] = purgeModuleData.IsChecked == true
                ? "purge" : "retain";
            plan["maintenanceChannel"] = CurrentSource.Channel;
        }
        if (Action is "restore") {
            plan["maintenanceChannel"] = CurrentSource.Channel;
        }
        if (runtimeDirectory.Text.Trim().Length > 0) plan["runtimeDirectory"] = runtimeDirectory.Text.Trim();
        // The null-forgiving access depends on the restore check above having already refused the
        // case without a backup.
        if (Action == "restore") { plan["backupId"] = selectedBackup!.Id; plan["confirmDataRestore"] = true; }
        // Any text in recoveryOf makes this a recovery plan, and that requires the coordinator's
        // recovery-plan capability.
        if (recoveryOf.Text.Length > 0) {
            if (!Supports("recovery-plan")) throw new CoordinatorException("RECOVERY_PLAN_NOT_AVAILABLE");
            plan["recoveryOf"] = recoveryOf.Text;
        } var revision = draft.Revision;
        var result = await coordinator.CallAsync("Plan", plan);
        if (closed || requestTarget != targetRevision || revision != draft.Revision) {
            throw StaleInput.Changed(StaleInputSite.PlanResult, Expected(requestTarget, revision), "Plan");
        }
        targetId.Text = Value(result.GetProperty("target"), "id");
        // This revision is the one later given to draft.Accept, and the checks after DescribePlan
        // and the native observation compare against it.
        var acceptedRevision = draft.Revision;
        var description = await coordinator.CallAsync("DescribePlan", new {
            target = result.GetProperty("target"),
            plan = result,
            releaseDirectory = releaseDirectory.Text.Trim(),
            credentials = Credentials()
        });
        if (closed || requestTarget != targetRevision || acceptedRevision != draft.Revision) {
            throw StaleInput.Changed(StaleInputSite.PlanDescription, Expected(requestTarget, acceptedRevision), "DescribePlan");
        }
        // The description must match the plan it describes: the same operationId and the same
        // target id, or the pair is refused.
        var summary = ProductPlanPresentation.Parse(description);
        if (summary.OperationId != Value(result, "operationId")
            || Value(summary.Target, "id") != Value(result.GetProperty("target"), "id")) {
            throw new CoordinatorException("PLAN_SUMMARY_MISMATCH");
        }
        // Native changes are asked for separately, so a description that reports noChanges still
        // leads to a review when the Windows side has work to do.
        var nativeChanges = await HasDistributionNativeChanges();
        if (closed || requestTarget != targetRevision || acceptedRevision != draft.Revision) {
            throw StaleInput.Changed(StaleInputSite.PlanNativeObservation, Expected(requestTarget, acceptedRevision));
        }
        // Clone gives an element independent of the reply's document, so it can be kept as the
        // stored description; any earlier parsed plan is cleared.
        planDescription = description.Clone();
        parsedPlan = null;
        // The no-changes path needs a literal true under noChanges and no native change; the draft
        // is then left unaccepted and false is returned.
        if (description.TryGetProperty("noChanges", out var none) && none.ValueKind is JsonValueKind.True
            && !nativeChanges) {
            NoChangesFound();
            ShowFeedbackKeys("installerWorkflowNoChanges", "installerWorkflowNoChangesHint", InfoBarSeverity.Informational);
            return false;
        }
        // Accept is given the revision read before DescribePlan; a false result is reported as
        // INVALID_PLAN, and nothing is rendered.
        if (!draft.Accept(result, acceptedRevision))
            throw new CoordinatorException("INVALID_PLAN");
        // The hint changes only while it still shows the planning text, so any other message
        // placed there in the meantime is kept.
        if (releaseHint.Text == text("installerSelectionPlanning")) {
            releaseHint.Text = text("installerSelectionReady");
        }
        planOutput.Text = Format(result);
        RenderPlan(result);
        RenderDeploymentEditor();
        SelectPage("installerResources");
        return true;
    }
    /// <summary>
    /// The summary is built from the stored description, and nothing renders until one exists.
    /// Changes are grouped by kind: two of kind Add and one of kind Remove give the localized
    /// InstallerAdd text with 2, a " · " separator, then the InstallerRemove text with 1.
    /// </summary>
    private void RenderPlan(JsonElement plan) {
        if (planDescription is not { } description) return;
        var summary = ProductPlanPresentation.Parse(description);
        planSummary.Text = string.Join(" · ", summary.Changes
            .GroupBy(change => change.Kind).Select(group => $"{text("Installer" + group.Key)} {group.Count()}"));
        RenderDeploymentEditor();
    }
    /// <summary>
    /// The reviewed request and the state it was reviewed on are captured before the button is
    /// disabled or anything is awaited. The finally block re-enables the button unless the
    /// workspace has closed.
    /// </summary>
    private async Task Apply() { var request = draft.Review(); var expected = ExpectedApply.Capture(this);
        try {
        apply.IsEnabled = false;
        Invalidate(InvalidationReason.ApplyConsume);
        var plan = await ResolveApplyArtifact(expected);
        // The refusal compares the captured state with the current draft, inspection and
        // preflight. When the guard does not allow it, RequireFreshPreflight always throws and the
        // user goes back to review.
        var refusal = ExpectedApply.RefusalFor(expected, Draft, Inspection, Preflight);
        if (!MaintenanceApplyGuard.Allows(refusal)) {
            RequireFreshPreflight(expected, plan);
        }
        var confirmation = await Confirm(plan);
        // Both checks run after confirmation, so a change made while confirming stops the apply;
        // appliedPlan is set only once they pass.
        expected.Ensure(this);
        request.EnsureCurrent();
        appliedPlan = plan;
        // A preview's own apply step (a running client, a held apply) comes before anything is applied.
        if (PreviewApplyStep is { } previewStep) await previewStep();
        // The Windows half lands first; a tool update handed over instead resumes this apply later.
        await ApplyDistributionNative(Value(plan, "operationId"));
        // When the native step handed a tool update over, the coordinator Apply call is not sent
        // from here.
        if (toolUpdateHandedOver) return;
        var applied = await coordinator.CallAsync("Apply", new { plan, acceptanceToken = ExpectedApply.AcceptanceToken(confirmation), credentials = Credentials() });
        // The bound task is checked once more before the reply is used to refresh the operation.
        expected.EnsureActiveTask(); await RefreshAfterCommand(applied);
    } finally { apply.IsEnabled = !closed; } }
    /// <summary>
    /// Offers to retire superseded deliveries. Listing and retiring run through Task.Run, and the
    /// user decides in a dialog. A null host means the operations page and uses the navigation
    /// root; otherwise the page is recorded as home. Every exception except OutOfMemoryException is
    /// written to the journal instead of propagating.
    /// </summary>
    internal async Task OfferRetirementAsync(XamlRoot? host = null) {
        try {
            var pending = await Task.Run<IReadOnlyList<RegisteredDelivery>>(SupersededDeliveries.Pending);
            if (pending.Count == 0 || closed) return;
            var root = host ?? navigation.XamlRoot;
            var page = host is null ? "operations" : "home";
            // Close is the default button, so only an explicit primary choice proceeds; any other
            // result is journaled as Cancelled.
            if (await DialogGate.ShowAsync(new ContentDialog {
                XamlRoot = root,
                Title = text("installerRetireTitle"),
                Content = string.Format(CultureInfo.CurrentCulture, text("installerRetireHelp"), pending.Count),
                PrimaryButtonText = text("installerRetireNow"),
                CloseButtonText = text("installerRetireLater"),
                DefaultButton = ContentDialogButton.Close
            }) != ContentDialogResult.Primary) {
                DiagnosticJournal.Write(new UiActionEvent(
                    (DiagnosticWord)"retire-superseded", (DiagnosticWord)page, UiActionResult.Cancelled));
                return;
            }
            // Retirement is not cancellable once chosen. Equal counts record Completed and
            // anything else records Partial; for example, 3 pending and 2 retired records Partial
            // and shows the incomplete dialog unless the workspace has closed.
            var retired = await Task.Run(() => SupersededDeliveries.RetireAsync(CancellationToken.None));
            DiagnosticJournal.Write(new UiActionEvent(
                (DiagnosticWord)"retire-superseded", (DiagnosticWord)page,
                retired == pending.Count ? UiActionResult.Completed : UiActionResult.Partial));
            if (retired < pending.Count && !closed) {
                await DialogGate.ShowAsync(new ContentDialog {
                    XamlRoot = root,
                    Title = text("installerRetireIncompleteTitle"),
                    Content = text("installerRetireIncompleteHelp"),
                    CloseButtonText = text("installerClose")
                });
            }
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            DiagnosticJournal.Write(UnhandledErrorEvent.From("retire-superseded", exception));
        }
    }
    /// <summary>
    /// Raised with the serialized bound target once a connection check verifies.
    /// </summary>
    public event Action<JsonElement>? ConnectionConfirmed;
    /// <summary>
    /// Checks that the service endpoint answers for the inspected environment and its server
    /// version. A blank URL is filled with the default for the transport, host and port offset.
    /// Incrementing connectionRevision makes replies from any earlier check fail Current and be
    /// ignored.
    /// </summary>
    private async Task VerifyConnectionStatus() {
        var operationId = this.operationId.Text;
        if (connectionUrl.Text.Trim().Length == 0) {
            connectionUrl.Text = MaintenancePresentation.DefaultConnectionUrl(
                Transport, host.Text.Trim(), ServicePortOffset);
        }
        var revision = ++connectionRevision;
        connectionStatus.Text = text("installerConnectionChecking");
        try {
            var inspected = await coordinator.CallAsync("Inspect", new { target = BoundTarget(), credentials = Credentials() });
            if (!Current(operationId, revision)) return;
            // A target whose inspection has no environment object with a server module is reported
            // as not applicable rather than as failed.
            if (!inspected.TryGetProperty("environment", out var environment)
                || environment.ValueKind != JsonValueKind.Object
                || !environment.TryGetProperty("modules", out var modules)
                || !modules.TryGetProperty("server", out var server)) {
                connectionStatus.Text = text("installerConnectionNotApplicable");
                return;
            }
            var environmentId = Value(environment, "id");
            var version = Value(server, "version");
            var value = await coordinator.CallAsync("VerifyConnection", new {
                endpointUrl = connectionUrl.Text.Trim(),
                environmentId,
                candidateVersion = version
            });
            if (!Current(operationId, revision)) return;
            // Verification compares the reply against the environment id and server version taken
            // from this same inspection.
            var verified = MaintenancePresentation.ConnectionVerified(
                value, environmentId, version);
            connectionStatus.Text = text(verified
                ? "installerConnectionVerified"
                : "installerConnectionFailed");
            if (verified) ConnectionConfirmed?.Invoke(
                JsonSerializer.SerializeToElement(BoundTarget()));
        } catch (CoordinatorException exception) {
            // Coordinator failures append their code to the message, and any other exception shows
            // the plain failure text; both apply only while this check is still current.
            if (Current(operationId, revision))
                connectionStatus.Text = ErrorCodeLine.Append(
                    text("installerConnectionFailed"), exception.Code, text);
        } catch {
            if (Current(operationId, revision))
                connectionStatus.Text = text("installerConnectionFailed");
        }
    }
    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods",
        Justification = "Button command boundary; the event detach check and double-start guard are metric-specific.")]
    private async Task MutateOperation(string method) {
        var bound = ExpectedOperation.Capture(this);
        var operationRevision = OperationMutationOrigin.PageRevision;
        OperationMutationOrigin? origin = null;
        try {
            cancelOperation.IsEnabled = false;
            resume.IsEnabled = false;
            recovery.IsEnabled = false;
            mutationInFlight = true;
            cancellationAttempted |=
                WorkflowCorrelatedInput.CancellationMethod(method);
            origin = OperationMutationOrigin.NextAttempt(this);
            NotifyMutationOriginChanged();
            var value = await coordinator.CallAsync(method,
                new { operationId = bound.Identifier, target = bound.Target, credentials = Credentials() });
            bound.Ensure(this);
            SetCancellationOwner(value);
            await RefreshAfterCommand(value);
            if (!closed && origin.Value.Accept(this)) {
                DelayedWorkflowResultBanner.BindAccepted(StatusBanner,
                    value, origin.Value,
                    () => origin.Value.Accept(this));
            }
        } catch (CoordinatorException exception)
            when (!closed && bound.Current(this) && origin.HasValue
                && origin.Value.CanSurfaceFor(this, operationRevision)) {
            mutationFailureCode = exception.Code;
            if (origin.Value.Accept(this)) {
                DelayedWorkflowResultBanner.BindFailed(StatusBanner, exception.Code,
                    origin.Value, () => origin.Value.Accept(this));
            }
        } finally {
            mutationInFlight = false;
            if (!closed) {
                RenderOperationControls();
                NotifyMutationOriginChanged();
            }
        }
    }
    /// <summary>
    /// Returns the target the operation was bound to, or the form's target when none is bound. A
    /// changed transport is refused, and so is any SSH field that differs. A missing or zero port
    /// counts as 22: a bound target with no port matches a form port of 22, but a form port of 2222
    /// raises.
    /// </summary>
    private object BoundTarget() {
        if (operationTarget is not { } target) return Target();
        if (Value(target, "transport") != Transport) {
            throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
        }
        if (Transport == "ssh") {
            var observedPort = target.TryGetProperty("port", out var observed) ? observed.GetInt32() : 22;
            if (observedPort == 0) observedPort = 22;
            if (Value(target, "host") != host.Text.Trim()
                || Value(target, "user") != user.Text.Trim() || Value(target, "hostKey") != hostKey.Text.Trim()
                || observedPort != (int)port.Value) {
                throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
            }
        } return target;
    }
        /// <summary>
        /// Events are queued to the dispatcher and dropped if the workspace closed before they ran.
        /// </summary>
        private void OnEvent(JsonElement item) { window.DispatcherQueue.TryEnqueue(() => { if (!closed) AppendEvent(item); }); }
    /// <summary>
    /// Only events for the shown operation are kept. With a last sequence of 5, events numbered 5
    /// or below are skipped and 6 is accepted. Events without an integer sequence are always
    /// appended, and the log keeps only its last 100000 characters.
    /// </summary>
    private void AppendEvent(JsonElement item) {
        if (Value(item, "operationId") != operationId.Text) return;
        if (item.TryGetProperty("sequence", out var number) && number.TryGetInt64(out var candidate)) {
            if (candidate <= sequence) return; sequence = candidate;
        }
        lastEventAt = Value(item, "at");
        eventOutput.Text = $"{eventOutput.Text}\n{Format(item)}"; if (eventOutput.Text.Length > 100000) eventOutput.Text = eventOutput.Text[^100000..];
        var sample = ProgressSample.Parse(item); if (sample is not null) progress.Sample(sample);
    }
    /// <summary>
    /// Polls the shown operation. The operation id, the target revision and a new observation
    /// number are captured so that a newer refresh or a switch makes this one's replies stale.
    /// Inspection and tool preparation run only before the first record connects. Events are read
    /// after the record, starting from the last sequence seen.
    /// </summary>
    private async Task RefreshOperation() {
        if (operationId.Text.Length == 0) return;
        var id = operationId.Text; var revision = targetRevision;
        var observation = ++operationObservationRevision;
        try {
            object target = BoundTarget();
            var credentials = Credentials();
            if (!operationConnected) {
                var inspected = await coordinator.CallAsync("Inspect", new { target, credentials });
                if (!Current(id, revision, observation)) return;
                if (inspected.TryGetProperty("capabilities", out var capabilities)
                    && capabilities.ValueKind == JsonValueKind.Array
                    && capabilities.EnumerateArray().Any(c => c.ValueKind == JsonValueKind.String && c.GetString() == "prepare-tools")) {
                    await coordinator.CallAsync("PrepareTools", new { target, credentials });
                    if (!Current(id, revision, observation)) return;
                }
            }
            var record = await coordinator.CallAsync("GetOperation", new { target, operationId = id, credentials });
            if (!Current(id, revision, observation)) return;
            SetOperation(record);
            var events = await coordinator.CallAsync("ReadEvents", new { target, operationId = id, after = sequence, credentials });
            if (!Current(id, revision, observation)) return;
            // A reply that is not an array adds no events.
            if (events.ValueKind is JsonValueKind.Array)
                foreach (var item in events.EnumerateArray()) AppendEvent(item);
            // Progress telemetry is independent of terminal state. Read it
            // after the state transition, including when an old client already
            // reported "completed" synchronously without progress support.
            if (!progressUnsupported && operationConnected) try {
                var progressReply = await coordinator.CallAsync("ReadProgress", new { target, operationId = id, credentials });
                if (Current(id, revision, observation) && progressReply.TryGetProperty("progress", out var raw)) {
                    var sample = ProgressSample.Parse(raw); if (sample is not null) progress.Sample(sample);
                }
            } catch (CoordinatorException exception) when (Current(id, revision, observation)
                && exception.Code == "UNKNOWN_METHOD") { progressUnsupported = true; }
            catch {
                // Older coordinators and external h-client progress files are
                // optional; keep event/state updates alive.
            }
            if (!Current(id, revision, observation)) return;
            // completionVerified limits completion verification to records not yet verified.
            if (Value(record, "state") == "completed" && !completionVerified) await VerifyCompletion();
        } catch when (!Current(id, revision, observation)) { // A newer operation may have replaced this one.
        }
    }
    /// <summary>
    /// The command reply must name the bound task before the operation is refreshed from it.
    /// </summary>
    private async Task RefreshAfterCommand(JsonElement reply) {
        if (operationTarget is not { } bound || !InstallerOperationPolicy.MatchesBoundTask(reply, operationId.Text, bound))
            throw new CoordinatorException("OPERATION_IDENTITY_CHANGED");
        await RefreshOperation();
    }
    /// <summary>
    /// Applies an operation record to the workspace. A record for another bound task is refused,
    /// and an observation older than the accepted one is ignored. The id comes from the record or
    /// its embedded plan. Connection failure and missing-task flags are cleared, and the bound
    /// target follows the plan's target.
    /// </summary>
    private void SetOperation(JsonElement record) {
        if (operationTarget is { } bound && operationId.Text.Length > 0
            && !InstallerOperationPolicy.MatchesBoundTask(record, operationId.Text, bound))
            throw new CoordinatorException("OPERATION_IDENTITY_CHANGED");
        if (currentOperation is { } accepted && InstallerOperationPolicy.IsOlderObservation(accepted, record))
            return;
        var id = Value(record, "operationId");
        if (id.Length == 0 && record.TryGetProperty("plan", out var embeddedPlan))
            id = Value(embeddedPlan, "operationId");
        if (id.Length != 0 && id != operationId.Text) operationId.Text = id;
        operationConnected = true;
        reconnectFailure = null;
        taskMissing = false;
        currentOperation = record.Clone(); operationOutput.Text = Format(record);
        if (record.TryGetProperty("plan", out var embedded) && embedded.TryGetProperty("target", out var boundTarget))
            operationTarget = boundTarget.Clone();
        cancellationSettled = record.TryGetProperty("cancellationSettled", out var settled) && settled.ValueKind is JsonValueKind.True;
        var state = Value(record, "state");
        // executionActive is three-valued: true or false when the record holds a boolean, and null
        // when it is missing or of any other kind.
        var executionActive = record.TryGetProperty("executionActive", out var execution)
            && execution.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? execution.ValueKind == JsonValueKind.True : (bool?)null;
        var transport = operationTarget is { } bound2 ? Value(bound2, "transport") : "";
        SyncObservationPower(state, executionActive, transport);
        var observed = (id, state, Value(record, "currentStep"), Value(record, "errorCode"));
        // The journal is written only when id, state, current step or error code changes, so
        // repeated polls of the same record add nothing.
        if (observed != observedOperation) {
            observedOperation = observed;
            long? eventSequence = record.TryGetProperty("sequence", out var sequenceValue)
                && sequenceValue.TryGetInt64(out var number) ? number : null;
            DiagnosticJournal.Write(new OperationObserveEvent((DiagnosticId)id, (DiagnosticWord)state,
                (DiagnosticWord)observed.Item3, (DiagnosticCode)observed.Item4, eventSequence), (DiagnosticId)id);
        }
        // The composite observer gets the record's id, or the shown id when the record has none.
        composite?.ObserveBackend(composite.Stamp.SessionDigest,
            id.Length > 0 ? id : operationId.Text,
            WorkflowOperationPresentation.BackendState(record),
            Value(record, "errorCode"));
        RenderOperationPresentation(record);
        OperationChanged?.Invoke(record.Clone());
        // The relations text holds a parent line and a child line, and each is left out when its
        // id is empty.
        operationRelations.Text = $"{(Relation("recoveryOf").Length == 0 ? "" : $"{text("installerRecoveryParent")}: {Relation("recoveryOf")}")}{(Relation("recoveryOperationId").Length == 0 ? "" : $"\n{text("installerRecoveryChild")}: {Relation("recoveryOperationId")}")}";
        // Recovered counts as terminal here and stops polling; a non-terminal state starts the
        // timer only when an operation id is shown.
        var terminal = OperationPresentation.IsTerminal(state)
            || state == "recovered";
        UpdateTaskProgress();
        // A recovered operation cannot advance again. Keep the user's last
        // safe stream and state, but stop reading mutable evidence.
        if (terminal) timer.Stop();
        else if (operationId.Text.Length != 0)
            timer.Start();
        RenderOperationControls();
        // Activation runs automatically only when the pending activation belongs to this same
        // operation.
        if (state is "needs-activation" && pendingActivation is { } pending && pending.Item1 == operationId.Text)
            AutoActivate();
    }
    /// <summary>
    /// recoveryOf is read from the embedded plan when there is one; every other key comes from the
    /// record itself.
    /// </summary>
    private string Relation(string key) {
        if (currentOperation is not { } op) return "";
        return key == "recoveryOf" && op.TryGetProperty("plan", out var plan)
            ? Value(plan, key) : Value(op, key);
    }
    /// <summary>
    /// The environment id comes from the current operation's plan, then from the inspection's
    /// environment, and is empty otherwise.
    /// </summary>
    private string CurrentEnvironmentId() {
        if (currentOperation is { } operation && operation.TryGetProperty("plan", out var plan))
            return Value(plan, "environmentId");
        if (inspection is { } value && value.TryGetProperty("environment", out var environment))
            return Value(environment, "id");
        return "";
    }
    /// <summary>
    /// Opens the parent or child operation named by key and refreshes it; an empty relation does
    /// nothing.
    /// </summary>
    private async Task OpenRelated(string key) {
        var id = Relation(key);
        if (id.Length == 0) return;
        // Preserve the binding of the operation that supplied the link.
        // Selecting another environment must make the lookup fail closed
        // instead of resolving the operation on the newly selected endpoint.
        var previousTarget = operationTarget;
        operationId.Text = id;
        operationTarget = previousTarget;
        await RefreshOperation();
    }
    /// <summary>
    /// The error detail is included only when the error code allows showing it, and the channel
    /// falls back to the incoming value when none is selected.
    /// </summary>
    public DiagnosticUiContext DiagnosticContext(DiagnosticUiContext context)
        => context with {
            Page = CurrentPage, LastErrorCode = lastErrorCode,
            LastErrorDetail = CoordinatorFailurePresentation.ShowsDetail(lastErrorCode)
                ? lastErrorDetail : "", OperationId = operationId.Text,
            OperationState = currentOperation is { } op ? Value(op, "state") : "",
            CompositeState = composite?.Projection.State.ToString() ?? "",
            EnvironmentName = EnvironmentName ?? "",
            Channel = Selected(releaseChannel, "") is { Length: > 0 } value ? value : context.Channel
        };
    /// <summary>
    /// Collects every non-empty secret entered in this session, with ordinal duplicates removed.
    /// </summary>
    public IReadOnlyList<string> SessionSecrets() => new[] {
        password.Password, passphrase.Password, sudoPassword.Password, activation.Password,
        upfrontActivationCode, upfrontActivationInput?.Password ?? "", pendingActivation?.Activation ?? "",
        privateKey.Text, secretValues.Password
    }.Where(value => !string.IsNullOrEmpty(value)).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>Replies from a connection check count only while the operation and check are unchanged.</summary>
    private bool Current(string operation, int revision) =>
        !closed && operation == operationId.Text && revision == connectionRevision;

    /// <summary>A newer refresh, another operation or another target makes this one's replies stale.</summary>
    private bool Current(string operation, int revision, long observation) => !closed
        && operation == operationId.Text && revision == targetRevision && observation == operationObservationRevision;

    /// <summary>The inputs that moved since a plan request captured its target revision.</summary>
    private StaleInputChange[] Expected(int requestTarget) => StaleInput.Of(
        (closed, StaleInputChange.Closed), (requestTarget != targetRevision, StaleInputChange.Target));

    /// <summary>
    /// Adds a Draft change when the draft revision has moved since the given revision.
    /// </summary>
    private StaleInputChange[] Expected(int requestTarget, int revision) => [.. Expected(requestTarget),
        .. StaleInput.Of((revision != draft.Revision, StaleInputChange.Draft))];

    private MaintenanceDraft Draft => draft;
    private JsonElement? Inspection => inspection;
    /// <summary>The last native preflight's refusal: the client found running, if any.</summary>
    private ClientRunningRefusal? Preflight => clientRunning;
    private InfoBar StatusBanner => feedback;

    /// <summary>
    /// The apply artifact is the plan captured at review; it is not fetched again.
    /// </summary>
    private Task<JsonElement> ResolveApplyArtifact(ExpectedApply expected) => Task.FromResult(expected.Plan);

    /// <summary>A refused apply sends the operator back to review: nothing is applied on stale evidence.</summary>
    private void RequireFreshPreflight(ExpectedApply expected, JsonElement plan) =>
        throw new CoordinatorException(ExpectedApply.RefusalFor(expected, draft, inspection, clientRunning)
            ?? "PLAN_INPUT_CHANGED");

    /// <summary>The review is the confirmation; an activation code accepted with it goes along.</summary>
    private Task<string> Confirm(JsonElement plan) =>
        Task.FromResult(ActivationCodeRequired ? upfrontActivationCode ?? "" : "");

    private void NotifyMutationOriginChanged() => RenderTaskEditor();

    /// <summary>
    /// A reply settles cancellation only when cancellationSettled is literally true.
    /// </summary>
    private void SetCancellationOwner(JsonElement reply) =>
        cancellationSettled = reply.TryGetProperty("cancellationSettled", out var settled)
            && settled.ValueKind is JsonValueKind.True;

    /// <summary>
    /// Resolves and prepares the release the editor selects, so the plan is made for exactly
    /// that release. A product version comes only from a readable history: a failed history never
    /// falls back to the recommended release.
    /// </summary>
    private async Task PrepareEditorSelection()
    {
        // A failed product history gives the catalog-unavailable code; any other block asks for a
        // product version.
        if (ProductSelectionBlocked)
            throw new CoordinatorException(productHistoryState == ProductHistoryState.Failed
                ? "OFFICIAL_CATALOG_UNAVAILABLE" : "PRODUCT_VERSION_SELECTION_REQUIRED");
        // Without the catalog, nothing is resolved and the distribution fields keep their earlier
        // values.
        if (!UsesCatalog) return;
        var revision = targetRevision;
        var offline = releaseOffline.Text.Trim();
        // A resumed session reuses its resolution; otherwise ResolveInstallation is called. The
        // wsl transport maps to the windows-wsl2 host profile, and every other transport maps to
        // linux.
        var resolved = resumeSession is { } resumed
            ? await ResumedResolution(resumed, CancellationToken.None)
            : await coordinator.CallAsync("ResolveInstallation", new
            {
                channel = Selected(releaseChannel, ""),
                offlineSource = offline,
                input = new
                {
                    mode = ProductSelection ? "product-version" : "",
                    channel = Selected(releaseChannel, ""),
                    hostProfile = Transport == "wsl" ? "windows-wsl2" : "linux",
                    action = Action,
                    features = SelectedModules(),
                    productVersion = ProductSelection ? chosenProductVersion : ""
                },
                connection = new { target = Target(), credentials = Credentials() }
            });
        if (closed || revision != targetRevision)
            throw StaleInput.Changed(StaleInputSite.ResolveInstallation, Expected(revision), "ResolveInstallation");
        // A non-empty code other than RESOLVED refuses; a missing or empty code counts as
        // resolved.
        if (Value(resolved, "code") is { Length: > 0 } code && code != "RESOLVED")
        {
            // A recommended stack refused as a downgrade means a newer build is installed: its
            // modules are marked and the refusal says so.
            var recommended = (recommendedStacks ?? []).Select(stack => Value(stack, "id")).ToArray();
            // Unless the refusal shows a newer build installed over a recommended stack, its own
            // code is raised; otherwise the newer components are marked and the newer-build code
            // is raised.
            if (!UpdateChannelPolicy.NewerBuildInstalled(resolved, recommended)) throw new CoordinatorException(code);
            MarkNewerInstalled(UpdateChannelPolicy.NewerComponents(resolved, recommended));
            throw new CoordinatorException(UpdateChannelPolicy.NewerBuildCode);
        }
        // The plan digest is the session id for preparation and the composite call, and it is kept
        // as distributionPlanDigest.
        var digest = Value(resolved, "planDigest");
        var prepared = await coordinator.CallAsync("PrepareResolvedResources", new { sessionId = digest, offlineSource = offline });
        if (closed || revision != targetRevision)
            throw StaleInput.Changed(StaleInputSite.PreparedRelease, Expected(revision), "PrepareResolvedResources");
        selectedDistribution = new PreparedRelease(prepared.Clone(), resolved.GetProperty("plan").Clone(), offline);
        // A release with a Windows delivery is reviewed as its prepared composite, whose Windows half and
        // no-rollback fact the review names; apply prepares it again before it runs.
        compositeSummary = selectedDistribution.Plan.GetProperty("deliveries").TryGetProperty("windows", out _)
            ? CompositeReleaseSummary.Parse(await coordinator.CallAsync("PrepareComposite", new
            {
                sessionId = digest, offlineSource = offline, reviewedChange = new { target = Target(), credentials = Credentials() }
            }))
            : null;
        if (closed || revision != targetRevision)
            throw StaleInput.Changed(StaleInputSite.PrepareComposite, Expected(revision), "PrepareComposite");
        // The resolution's tool offer is what a composite apply hands over before its Native change.
        toolUpdateOffer = MaintenanceUpdateOffer.Parse(resolved);
        // The digest and directories are stored only after every stale check has passed, so later
        // steps read the values of this resolution.
        distributionPlanDigest = digest;
        distributionOfflineDirectory = offline;
        distributionResourceDirectory = releaseDirectory.Text.Trim();
    }
}

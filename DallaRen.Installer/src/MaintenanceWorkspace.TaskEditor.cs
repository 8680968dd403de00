/*
 * Rebuilds the whole task editor view from the current backend operation JSON and the workspace's
 * connection, activation, cancellation and completion flags on every call. RenderTaskEditor first
 * derives a set of booleans. A chain of branches then picks the summary and next-step wording, and
 * later blocks for completion and abandon can overwrite it. The header, target label, footer,
 * notices, facts and status rows are built from that result, and the action buttons are set last.
 * SyncStatusRows keeps a fingerprint of each stage panel in its Tag so that unchanged row lists
 * are not rebuilt. SetTaskHeader and AnnounceTaskSummary read the summary texts, so they run only
 * after every override.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable {
  private void RenderTaskEditor() {
    // The meter scope is a using declaration, so it is disposed when the method returns and covers
    // the whole render.
    using var _ = RenderMeter.Enter("taskEditor");
    // With no current operation the state is empty, so every state comparison below is false and
    // no state-specific branch or button applies.
    var state = currentOperation is { } operation ? Value(operation, "state") : "";
    bool completed = state == "completed";
    bool cancelling = currentOperation is { } pendingOperation && WorkflowOperationPresentation.CancellationPending(pendingOperation);
    // A cancel counts as pending when the operation reports it, or when the cancel gate still
    // holds a request for this operation id while connected, even if the operation JSON does not
    // show it yet.
    bool cancelPending = cancelling || (operationConnected && cancelGate.Pending(operationId.Text));
    bool changesUndone = currentOperation is { } undoneOperation && WorkflowOperationPresentation.UndoneAfterFailure(undoneOperation);
    bool cancellationUncertain = operationConnected && currentOperation is { } uncertainOperation && WorkflowOperationPresentation.CancellationRequiresRecovery(uncertainOperation);
    // Excluding pending and uncertain cancellations keeps the recovery failure panel and the
    // details epoch tied to one case at a time.
    bool stoppedForRecovery = operationConnected && !cancelPending && !cancellationUncertain && currentOperation is { } settledOperation && WorkflowOperationPresentation.StoppedForRecovery(settledOperation);
    // Results, connection details and the connect hint appear only once a connected, completed
    // task has had its readback verified.
    bool showCompletionResult = completed && operationConnected && completionReadbackVerified;
    operationStages.Visibility = completed ? Visibility.Collapsed : Visibility.Visible;
    if (taskResults != null)
      taskResults.Visibility = showCompletionResult ? Visibility.Visible : Visibility.Collapsed;
    if (taskConnection != null)
      taskConnection.Visibility = showCompletionResult ? Visibility.Visible : Visibility.Collapsed;
    var activationBusy = ActivationInFlight(state);
    // The licence field stays visible while activation is idle or in an earlier stage, and hides
    // only while a submitted activation is resuming.
    if (taskLicense != null)
      taskLicense.Visibility = state == "needs-activation"
        && (!activationBusy || activationStage != ActivationStage.Resuming)
        ? Visibility.Visible : Visibility.Collapsed;
    activation.IsEnabled = !commandActive;
    activation.PlaceholderText = text("installerTaskActivationPlaceholder");
    activation.Header = text("installerTaskActivationLabel");
    connectionUrl.Header = text("installerClientConnection");
    taskConnectHint.Text = showCompletionResult ? text("installerClientConnectHintCard") : "";
    taskConnectHint.Visibility = showCompletionResult ? Visibility.Visible : Visibility.Collapsed;

    bool awaitingAnswer = TaskAwaitingAnswer;
    TaskUnanswered unanswered = Unanswered;
    // Only the first matching branch writes the summary and next line. When none matches, both
    // keep their text from the previous render unless the completion or abandon blocks below
    // replace it.
    if (!operationConnected && (!awaitingAnswer || TaskReading)) {
      operationSummary.Text = text(TaskStateWording.Title(state, false, false, false, false, false, false, unanswered, ""));
      // A settled cancellation takes precedence over the retry and missing hints, and the Reading
      // case leaves the next line empty.
      operationNext.Text = unanswered == TaskUnanswered.Reading ? ""
        : text(cancellationSettled ? "installerNewPlanRequired"
            : unanswered == TaskUnanswered.Retrying ? "installerWorkflowPollRetryingHint"
            : unanswered == TaskUnanswered.Missing ? "installerTaskMissingHint"
            : "installerWorkflowReconnectHint");
    } else if (cancellationUncertain && currentOperation is { } recoveringOperation) {
      operationSummary.Text = text("installerTaskCancellationRecoveryTitle");
      operationNext.Text = "";
      // The flag passed here is true for an uncertain cancellation and false for a task stopped
      // for recovery.
      RenderTaskFailure(recoveringOperation, true);
    } else if (stoppedForRecovery && currentOperation is { } stoppedOperation) {
      operationSummary.Text = text(WorkflowOperationPresentation.OutcomeTitleKey(stoppedOperation));
      operationNext.Text = "";
      RenderTaskFailure(stoppedOperation, false);
    } else if (operationConnected && !cancelPending && activationBusy) {
      operationSummary.Text = text(activationStage == ActivationStage.Resuming
        ? "installerTaskActivationDoneTitle" : "installerBusyActivate");
      operationNext.Text = text(activationStage == ActivationStage.Resuming
        ? "installerTaskActivationDoneHelp" : "installerTaskActivationSubmitted");
    } else if (operationConnected && !cancelPending && state == "needs-activation") {
      operationSummary.Text = text("installerTaskActivationTitle");
      operationNext.Text = text("installerTaskActivationHelp");
    } else if (cancelPending && !cancelling) {
      operationSummary.Text = text("installerWorkflowCancelPending");
      operationNext.Text = text("installerWorkflowCancelBoundary");
    }
    taskFailure.Visibility = cancellationUncertain || stoppedForRecovery ? Visibility.Visible : Visibility.Collapsed;
    // The epoch joins the operation id and state with a NUL. The details expander is forced open
    // once for each new pair, so the user can collapse it without later renders of the same pair
    // reopening it. Clearing the epoch when no failure shows lets the same pair open it again.
    var detailsEpoch = cancellationUncertain || stoppedForRecovery ? operationId.Text + "\0" + state : "";
    if (detailsEpoch.Length == 0)
      taskDetailsFor = "";
    else if (detailsEpoch != taskDetailsFor) {
      taskDetailsFor = detailsEpoch;
      if (taskDetails != null) taskDetails.IsExpanded = true;
    }
    UpdateTaskProgress();
    // This runs after the branch chain and overwrites it. The next line prefers a fully verified
    // result, then a verified readback, then a check in progress, and otherwise reports a failed
    // readback.
    if (completed && operationConnected) {
      // The install flag is true only when the operation's plan has action "install".
      var installUpdate = currentOperation is { } installOperation
        && installOperation.TryGetProperty("plan", out var installPlan)
        && Value(installPlan, "action") == "install";
      operationSummary.Text = text(TaskStateWording.Title("completed", true, completionReadbackVerified,
        completionChecking, false, false, installUpdate, TaskUnanswered.Lost, ""));
      operationNext.Text = text(completionVerified ? "installerEditorReadbackConfirmed"
        : (completionReadbackVerified ? "installerUxCompletedConnectionPending"
        : (completionChecking ? "installerWorkflowCompletedHint"
        : "installerEditorReadbackFailed")));
    }
    // An abandon request overrides the earlier wording in two cases: a cancelled and settled task
    // reads as unchanged, and a still-active one reads as stopping. Other states keep the wording
    // set above.
    if (operationConnected && currentOperation is { } abandonOperation
        && WorkflowOperationPresentation.AbandonRequested(abandonOperation)) {
      if (state == "cancelled" && cancellationSettled) {
        operationSummary.Text = text("installerTaskAbandonedUnchangedTitle");
        operationNext.Text = text("installerTaskAbandonedUnchangedHelp");
      } else if (state == "running" || state == "prepared" || state == "queued") {
        operationSummary.Text = text("installerTaskAbandonStoppingTitle");
        operationNext.Text = text("installerTaskAbandonStoppingHelp");
      }
    }
    // A busy activation on a connected, non-cancelling task forces the Running kind. Otherwise the
    // kind is derived from the same flags that chose the wording.
    SetTaskHeader(activationBusy && operationConnected && !cancelPending
      ? StatusKind.Running : TaskStateWording.Kind(state, operationConnected,
        completionReadbackVerified, cancelPending, changesUndone,
        completionChecking, unanswered), operationSummary.Text,
      operationNext.Text);
    // The composite state is rendered first and then blanked and hidden while activation is busy.
    RenderCompositeState();
    if (activationBusy)
      compositeState.Text = "";
    if (activationBusy)
      compositeState.Visibility = Visibility.Collapsed;
    operationTargetLabel.Text = DisplayEnvironment(false)
      + "\n" + text(Transport == "wsl" ? "installerEditorWSL" : "installerEditorRemote");
    var visualTarget = currentOperation is { } targetOperation
      ? Value(targetOperation, "productVersion") : "";
    // The composite summary's version is used only when the composite stamp belongs to this same
    // operation id.
    bool visualTargetCurrent = composite?.Stamp.BackendOperationId == operationId.Text;
    if (visualTarget.Length == 0 && visualTargetCurrent && compositeSummary != null)
      visualTarget = compositeSummary.ProductVersion;
    // The arrow form appears only when the current version differs. For example, current 1.2 with
    // target 1.3 gives "1.2 → 1.3", while equal versions show only the target.
    if (visualTarget.Length > 0)
      operationTargetLabel.Text += "\n" + text("installerProductTarget") + " · " +
        (visualTargetCurrent && productCurrentVersion.Length > 0 && productCurrentVersion != visualTarget
          ? productCurrentVersion + " → " : "") + visualTarget;
    // The second argument is true only when a recovery panel is showing and the operation reports
    // a non-empty current step.
    taskFlowSteps = DeploymentFlowPolicy.TaskFlowSteps(showCompletionResult,
      (cancellationUncertain || stoppedForRecovery)
        && currentOperation is { } recoveryOperation
        && TaskProgressPresentation.CurrentStep(recoveryOperation).Length > 0);
    RenderDeploymentChrome();
    var footerKey = TaskStateWording.Footer(state, operationConnected, completionReadbackVerified,
      cancelPending, changesUndone, completionChecking, unanswered);
    // While a command runs with a busy key, that key wins. The progress footer key becomes live
    // progress text when an operation exists, and otherwise falls back to the generic executing
    // text.
    operationLayout.Target.Text = commandActive && taskBusyKey.Length > 0
      ? text(taskBusyKey)
      : (footerKey == "installerTaskFooterProgress" && currentOperation is { } footerOperation
        ? TaskFooterProgress(footerOperation)
        : text(footerKey == "installerTaskFooterProgress" ? "installerWorkflowTaskExecuting" : footerKey));
    // The reconnect block shows only when disconnected, not awaiting an answer, and holding a
    // recorded failure. In every other case it is cleared so stale text does not linger.
    if (!operationConnected && !awaitingAnswer && reconnectFailure is { } reconnectError) {
      var presentation = TaskNavigationPolicy.ReconnectFailure(reconnectError.Code,
        reconnectError.Observed, text);
      reconnectLine.Text = presentation.Line;
      reconnectCode.Text = presentation.Code;
      reconnectBlock.Visibility = Visibility.Visible;
    } else {
      reconnectBlock.Visibility = Visibility.Collapsed;
      reconnectLine.Text = "";
      reconnectCode.Text = "";
    }
    operationLayout.Notice.Text = "";
    // When disconnected, the notice shows the unknown-state hint only for lost or retrying
    // answers. A connected, completed task shows readback wording, and any other task uses the
    // close notice key if there is one.
    taskNotice.Text = !operationConnected
      ? (unanswered == TaskUnanswered.Lost || unanswered == TaskUnanswered.Retrying
        ? text("installerEditorUnknownHint") : "")
      : (completed
        ? text(completionReadbackVerified ? "installerWorkflowConnectClientHint"
          : "installerEditorReadbackPending")
        : (CloseNoticeKey is { } key ? text(key) : ""));
    operationFacts.Text = text("installerWorkflowTask") + "：" + operationId.Text;
    // Result rows are emptied on each render and refilled only for a completed task with an
    // inspection.
    resultRows.Children.Clear();
    var modules = new System.Collections.Generic.List<(string Title, string Detail, string Kind)>();
    var steps = new System.Collections.Generic.List<(string Title, string Detail, string Kind)>();
    if (currentOperation is { } op) {
      // The last event time prefers the locally recorded event time over the operation's
      // updatedAt.
      operationFacts.Text += "\n" + text("installerEditorTaskStarted") + "：" + DisplayDate(Value(op, "createdAt"))
        + "\n" + text("installerEditorLastEvent") + "：" + DisplayDate(lastEventAt.Length > 0 ? lastEventAt : Value(op, "updatedAt"));
      if (op.TryGetProperty("plan", out var plan) && plan.TryGetProperty("directModules", out var direct)) {
        operationFacts.Text += "\n" + string.Join(" · ", direct.EnumerateArray().Select(v => ModuleName(v.GetString() ?? "")));
      }
      taskError.Text = WorkflowOperationPresentation.ErrorText(op);
      taskError.Visibility = taskError.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    // With no operation the list is empty, so SyncStatusRows below clears the stage panel.
    foreach (var row in currentOperation is { } backendOperation
      ? TaskProgressPresentation.Rows(backendOperation, operationConnected)
      : (IReadOnlyList<TaskProgressRow>)[]) {
      // Rows without a module id are skipped and never reach the stage panel.
      if (row.ModuleId.Length == 0)
        continue;
      // While activation is in flight, rows waiting for activation are shown as pending and so
      // fall to the default waiting detail.
      string rowState = activationBusy && row.State == "waiting-activation" ? "pending" : row.State;
      string detail = rowState switch { "completed" => "installerEditorStageDone", "running" => "installerWorkflowTaskExecuting", "waiting-activation" => "installerTaskWaitingActivation", "attention" => "installerTaskAttention", "unknown" => "installerHomeUnknown", _ => "installerEditorStageWaiting" };
      // A running row that names a current step shows that step's localized text instead of the
      // generic executing text.
      var mappedDetail = rowState == "running" && row.CurrentStep.Length > 0
        ? LocalizedStep(row.CurrentStep) : text(detail);
      // An attention row is styled as failed only when the whole operation has failed.
      modules.Add((ModuleName(row.ModuleId), mappedDetail,
        rowState == "attention" && state == "failed" ? "failed" : rowState));
    }
    // Step details are read only when "steps" is a JSON array; otherwise the step list stays empty
    // and its panel is cleared.
    if (currentOperation?.TryGetProperty("steps", out var backendSteps) == true && backendSteps.ValueKind == JsonValueKind.Array) {
      foreach (var step in backendSteps.EnumerateArray()) {
        var (label, kind) = TaskProgressPresentation.StepStatus(
          Value(step, "state"), state, operationConnected);
        steps.Add((
          TaskProgressPresentation.StepLabel(Value(step, "id"), text),
          text(label), kind));
      }
    }
    // Healthy and configuration-required modules have their own wording, and every other
    // diagnostic state maps through DiagnosticKey.
    if (completed && inspection is { } healthy) {
      foreach (var module in MaintenancePresentation.Diagnostics(healthy)) {
        resultRows.Children.Add(InstallerStatusRow.Create($"{ModuleName(module.Id)} {module.Version}",
          text(module.State switch { "healthy" => "installerUxModuleReady", "configuration-required" => "installerUxModuleConfigure", _ => MaintenancePresentation.DiagnosticKey(module.State) }), module.State));
      }
      if (healthy.TryGetProperty("environment", out var environment) && environment.ValueKind == JsonValueKind.Object)
        operationFacts.Text += "\n" + text("installerEditorRevision") + "：" + Value(environment, "revision");
    }
    SyncStatusRows(operationStages, modules);
    SyncStatusRows(operationStepDetails, steps);
    // The release tier is empty when there is no inspection or it has no environment object.
    var releaseTier = inspection is { } environmentInspection && environmentInspection.TryGetProperty("environment", out var envelope)
      ? Value(envelope, "releaseTier") : "";
    // A restore can be offered only when both an operation and an inspection exist.
    bool canRestorePrevious = currentOperation is { } restoreOperation
      && inspection is { } restoreEnvironment
      && WorkflowOperationPresentation.CanOfferRestore(restoreOperation, releaseTier, restoreEnvironment);
    if (recoveryOptions != null)
      recoveryOptions.Visibility = operationConnected
        && (state == "failed" || state == "needs-recovery")
        && canRestorePrevious
          ? Visibility.Visible : Visibility.Collapsed;
    // Resume is offered only while connected and for the failed, needs-recovery, transfer-paused
    // and submission-unknown states.
    if (resume != null) {
      resume.Visibility = operationConnected
        && (state == "failed" || state == "needs-recovery" || state == "transfer-paused" || state == "submission-unknown")
          ? Visibility.Visible : Visibility.Collapsed;
      InstallerTheme.Emphasis(resume, true);
    }
    if (activateTask != null) {
      activateTask.Visibility = state == "needs-activation" ? Visibility.Visible : Visibility.Collapsed;
      // Activation can be submitted only with a non-blank key entered and no command or cancel
      // pending.
      activateTask.IsEnabled = operationConnected && !commandActive && !cancelPending && !string.IsNullOrWhiteSpace(activation.Password);
      InstallerTheme.Emphasis(activateTask, operationConnected);
    }
    if (cancelPreparationTask != null) {
      cancelPreparationTask.Visibility = CanCancelPreparation() ? Visibility.Visible : Visibility.Collapsed;
      cancelPreparationTask.IsEnabled = !commandActive;
    }
    if (removeLocalTask != null) {
      removeLocalTask.Visibility = CanRemoveUnsubmittedLocal() ? Visibility.Visible : Visibility.Collapsed;
      removeLocalTask.IsEnabled = !commandActive;
    }
    if (abandonTask != null)
      abandonTask.Visibility = CanOfferAbandon() ? Visibility.Visible : Visibility.Collapsed;
    if (abandonTask != null)
      abandonTask.IsEnabled = !commandActive;
    if (abandonUpgradeTask != null) {
      abandonUpgradeTask.Visibility = CanAbandonUpgrade() ? Visibility.Visible : Visibility.Collapsed;
      bool abandonRequested = currentOperation is { } pending && WorkflowOperationPresentation.AbandonRequested(pending);
      // After an abandon request whose error code asks for an update restore, the button switches
      // to reviewing that restore.
      abandonUpgradeTask.Content = text(abandonRequested && currentOperation is { } responseOperation
        && Value(responseOperation, "errorCode") == "UPDATE_RESTORE_REQUESTED"
        ? "installerTaskReviewUpgradeRestore" : "installerTaskAbandonUpgrade");
      // The automation name is copied from the content so screen readers announce the same label.
      // The cast holds because the content was just set to a string.
      AutomationProperties.SetName(abandonUpgradeTask, (string)abandonUpgradeTask.Content);
      // Once an abandon has been requested, the button re-enables only in needs-recovery or when
      // executionActive is explicitly JSON false. A missing or true value keeps it disabled.
      abandonUpgradeTask.IsEnabled = !commandActive && !cancelAsking && !abandonSending &&
        (!abandonRequested || state == "needs-recovery"
          || (currentOperation is { } compareOperation
            && compareOperation.TryGetProperty("executionActive", out var executionActive)
            && executionActive.ValueKind == JsonValueKind.False));
    }
    if (cancelOperation != null) {
      // Cancel stays visible while a cancellation is pending so that its label can read as
      // cancelling.
      cancelOperation.Visibility = operationConnected && currentOperation is { } cancelable
        && (WorkflowOperationPresentation.CanCancel(cancelable) || WorkflowOperationPresentation.CancellationPending(cancelable))
          ? Visibility.Visible : Visibility.Collapsed;
      cancelOperation.Content = text(cancelPending ? "installerTaskCancelling" : "installerCancelOperation");
      AutomationProperties.SetName(cancelOperation, (string)cancelOperation.Content);
    }
    if (reconnectTask != null) {
      // Reconnect shows when not awaiting an answer and the task is disconnected, waiting for
      // reconnect, or completed without verification. It is disabled while a completion check
      // runs.
      reconnectTask.Visibility = !awaitingAnswer && (!operationConnected || state == "waiting-for-reconnect"
          || (completed && !completionVerified))
        ? Visibility.Visible : Visibility.Collapsed;
      reconnectTask.IsEnabled = !commandActive && !completionChecking;
    }
    if (launchTask != null) {
      // Launch needs either client delegate, and its label prefers launching over installing the
      // client.
      launchTask.Visibility = showCompletionResult && (LaunchClient != null || InstallClient != null) ? Visibility.Visible : Visibility.Collapsed;
      launchTask.Content = text(LaunchClient != null ? "installerLaunch" : "installerNativeInstallClient");
      AutomationProperties.SetName(launchTask, (string)launchTask.Content);
      launchTask.IsEnabled = !commandActive;
      InstallerTheme.Emphasis(launchTask, showCompletionResult);
    }
    if (returnTask != null) {
      returnTask.Visibility = Visibility.Visible;
      returnTask.IsEnabled = TaskNavigationPolicy.ReturnEnabled(commandActive);
      InstallerTheme.Emphasis(returnTask,
        TaskNavigationPolicy.ReturnIsPrimary(showCompletionResult, showCompletionResult,
          LaunchClient != null || InstallClient != null));
      // A busy activation forces the plain return label regardless of the state-based key.
      returnTask.Content = text(activationBusy ? "installerEditorReturn"
        : TaskNavigationPolicy.ReturnKey(state, operationConnected, cancelPending));
      AutomationProperties.SetName(returnTask, (string)returnTask.Content);
    }
    if (reconnectTask != null) {
      // A completed task offers a result check instead of a reconnect, and the button is
      // emphasised when disconnected or the completion is unverified.
      reconnectTask.Content = text(completed ? "installerUxCheckResult" : "installerHomeReconnect");
      AutomationProperties.SetName(reconnectTask, (string)reconnectTask.Content);
      InstallerTheme.Emphasis(reconnectTask, !operationConnected || (completed && !completionVerified));
    }
    // Actions are arranged only after every button's visibility and content are final.
    operationLayout.ArrangeActions();
    RenderOnboarding();
    // The announcement reads the final state after all wording overrides.
    AnnounceTaskSummary(state);
  }

  private static void SyncStatusRows(StackPanel panel, System.Collections.Generic.List<(string Title, string Detail, string Kind)> rows) {
    // Rebuild the rows only when the visible title, state detail or row kind
    // changes; an equivalent snapshot leaves the existing rows in place.
    var structure = string.Join("\u0001", rows.Select(row => row.Title + "\u0002" + row.Detail + "\u0002" + row.Kind));
    if (panel.Tag is string previous && previous == structure && panel.Children.Count == rows.Count)
      return;
    panel.Children.Clear();
    foreach (var row in rows)
      panel.Children.Add(InstallerStatusRow.Create(row.Title, row.Detail, row.Kind));
    // The fingerprint is stored only after the rebuild, so the next identical snapshot returns
    // early.
    panel.Tag = structure;
  }
}

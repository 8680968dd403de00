/*
 * Audits the maintenance window's task page against the task state table and reports mismatches
 * through the preview's Fail, each with a code, the task state and a message. AuditTaskPage
 * forwards to AuditRunning. AuditRunning derives flags from the current operation record and the
 * connection, read-back and checking fields. It then compares the heading badge, footer, progress
 * phase, cards, module rows and failure block with what TaskStateWording, TaskProgressPresentation
 * and WorkflowOperationPresentation expect. Next it renders the page outside and inside the
 * deployment flow to check the stepper, and restores the flow flag afterwards. With a preview
 * coordinator attached, it holds reads at a response gate to inspect the page during a command and
 * after it.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>The window's task page audit checks the page against the task state table.</summary>
    internal Task AuditTaskPage(PreviewContext preview, Func<string, string> t) => AuditRunning(preview, t);

    private async Task AuditRunning(PreviewContext preview, Func<string, string> t)
    {
        // Without a record nothing below can be derived, so the audit ends after this single
        // failure.
        if (currentOperation is not { } operation) { preview.Fail("TASK_PAGE_NO_RECORD", preview.Scenario, "the task page has no record to audit"); return; }
        var taskState = Value(operation, "state");
        // An operation without a plan gives an empty action, which the title check further down
        // treats as not an install.
        var taskAction = operation.TryGetProperty("plan", out var taskPlan) ? Value(taskPlan, "action") : "";
        // Captured before the read tests near the end clear and restore operationConnected.
        var live = operationConnected;
        var done = taskState == "completed";
        var reported = live && WorkflowOperationPresentation.CancellationRequiresRecovery(operation);
        // The two stop flags never hold together: stoppedForRecovery requires !reported, and both
        // require a live connection.
        var stoppedForRecovery = live && !WorkflowOperationPresentation.CancellationPending(operation) && WorkflowOperationPresentation.StoppedForRecovery(operation) && !reported;
        // A completed task counts as a success only while live and with its read-back verified;
        // most success content below is keyed to this flag.
        var successVerified = done && live && completionReadbackVerified;
        var visible = VisibleDescendants(operationLayout.View, true).ToList();
        var undone = WorkflowOperationPresentation.UndoneAfterFailure(operation);
        var cancelPending = live && WorkflowOperationPresentation.CancellationPending(operation);
        // Kind and Footer take the same seven inputs, so badge and footer come from one row of the
        // state table.
        var expectedKind = TaskStateWording.Kind(taskState, live, completionReadbackVerified,
            cancelPending, undone, completionChecking, Unanswered);
        if (taskHeader.Kind != expectedKind)
            preview.Fail("TASK_BADGE_KIND", taskState, $"the heading's badge is {taskHeader.Kind}, the state table says {expectedKind}");
        var expectedFooter = TaskStateWording.Footer(taskState, live, completionReadbackVerified,
            cancelPending, undone, completionChecking, Unanswered);
        // While a command runs with a non-empty busy key, the footer must show the command's word
        // instead of the state's footer.
        var expectedLine = commandActive && taskBusyKey.Length > 0
            ? t(taskBusyKey) : t(expectedFooter);
        // For the running footer key the text is not compared word for word; it is only checked
        // not to equal the heading text.
        if (expectedFooter != "installerTaskFooterProgress" && operationLayout.Target.Text != expectedLine)
            preview.Fail("TASK_FOOTER_WORD", taskState, $"the footer says '{operationLayout.Target.Text}', the state table says '{expectedLine}'");
        if (expectedFooter == "installerTaskFooterProgress" && operationLayout.Target.Text == taskHeader.TitleBlock.Text)
            preview.Fail("TASK_FOOTER_REPEATS_HEADING", taskState, "the running footer repeats the heading");
        if (progress.Visibility == Visibility.Visible)
        {
            var expectedPhase = TaskProgressPresentation.ProgressPhaseText(operation, live,
                completionReadbackVerified, completionChecking, t, Unanswered);
            var shownPhase = progress.PreviewState().Item1.Phase;
            // The confirming word is accepted in place of the expected phase.
            if (shownPhase != expectedPhase && shownPhase != t("installerProgressConfirming"))
                preview.Fail("TASK_PHASE_WORD", taskState, $"the progress area says '{shownPhase}', the state table says '{expectedPhase}'");
        }
        if (taskHeader.Kind == StatusKind.Ready && !successVerified)
            preview.Fail("TASK_SUCCESS_BEFORE_READBACK", taskState, "a success badge without a verified read-back");
        // A completed task whose read-back is not yet verified must hide everything that only a
        // verified success may show.
        if (done && !successVerified)
        {
            if (taskConnection?.Visibility == Visibility.Visible || launchTask?.Visibility == Visibility.Visible || taskResults?.Visibility == Visibility.Visible)
                preview.Fail("TASK_SUCCESS_BEFORE_READBACK", taskState, "the connection card, the client's button or the results are shown before the result was verified");
            if (progress.PreviewState().Item1.Value == 100)
                preview.Fail("TASK_SUCCESS_BEFORE_READBACK", taskState, "the progress area shows 100% before the result was verified");
            // While completion is still being checked, the page must look like a running task in
            // the confirming phase.
            if (completionChecking)
            {
                if (taskHeader.Kind != StatusKind.Running || progress.PreviewState().Item1.Phase != t("installerProgressConfirming"))
                    preview.Fail("TASK_CHECKING_NOT_SHOWN", taskState, "a completion being checked is not shown as running with the confirming phase");
            }
        }
        if (successVerified)
        {
            // A visible card is not enough; its hint must carry the paste-address wording.
            if (taskConnection?.Visibility != Visibility.Visible
                || taskConnectHint.Text != t("installerClientConnectHintCard"))
                preview.Fail("TASK_CONNECTION_CARD", taskState, "a verified result does not show the connection card with where to paste the address");
        }
        var progressBars = visible.OfType<ProgressDisplay>().ToList();
        // Only checked when no command is active: then at most one progress area may be visible,
        // and plain ProgressBars may not outnumber the areas, so one area with two bars fails.
        if (!commandActive && (progressBars.Count > 1
            || visible.OfType<Microsoft.UI.Xaml.Controls.ProgressBar>().Count() > progressBars.Count))
            preview.Fail("TASK_EXTRA_PROGRESS", taskState, $"{progressBars.Count} progress areas and {visible.OfType<Microsoft.UI.Xaml.Controls.ProgressBar>().Count()} bars are visible");
        // The progress area, the heading and the footer may carry the phase, so their elements are
        // excluded from the repeat search.
        var progressParts = new HashSet<UIElement>(
            VisibleDescendants(progress, true)
                .Concat(VisibleDescendants(taskHeader, true))
                .Append(operationLayout.Target));
        var phase = progress.Visibility == Visibility.Visible ? progress.PreviewState().Item1.Phase : "";
        if (phase.Length > 0)
        {
            // With a phase of Copying, a line reading Copying or ending in " - Copying" is
            // flagged; only the first such line is reported.
            var extra = VisibleDescendants(operationLayout.View, false).Where(element => !progressParts.Contains(element)).OfType<TextBlock>().FirstOrDefault(line => line.Text == phase || line.Text.EndsWith(" - " + phase, StringComparison.Ordinal));
            if (extra is not null)
                preview.Fail("TASK_EXTRA_PROGRESS", taskState, $"a line outside the progress area repeats its phase '{phase}' (in {extra.Parent?.GetType().Name}/{(extra.Parent as FrameworkElement)?.Parent?.GetType().Name})");
        }
        if (!done && live && operationStages.Visibility != Visibility.Visible)
            preview.Fail("TASK_MODULE_ROWS", taskState, "the module rows are not under the progress area");
        // When the current step holds a colon, a stopped task needs at least one module row whose
        // ResultState mark is bound to a ResultItem of the Action style.
        if ((stoppedForRecovery || reported) && TaskProgressPresentation.CurrentStep(operation).Contains(':') && !operationStages.Children.OfType<FrameworkElement>().Any(parts => parts.FindName("ResultState") is TextBlock mark && mark.DataContext is ResultItem item && item.Style == ResultItemStyle.Action))
            preview.Fail("TASK_MODULE_ROWS", taskState, "a stopped task does not show which module needs attention");
        if (stoppedForRecovery || reported)
        {
            // Visibility alone is not enough; the block must also be found in the visible list
            // collected above.
            var failureShown = visible.Contains(taskFailure);
            if (taskFailure.Visibility != Visibility.Visible || !failureShown || taskFailureLine.Kind != StatusKind.Failed
                || taskFailureLine.TextBlock.Text.Length == 0)
                preview.Fail("TASK_FAILURE_BLOCK", taskState, "a stopped task does not show its failure as an open critical line");
            if (!taskFailureSupport.Text.Contains(t("installerDiagnosticsExport"), StringComparison.Ordinal)
                || taskFailureSupport.Visibility != Visibility.Visible)
                preview.Fail("TASK_FAILURE_SUPPORT", taskState, "the failure block does not name the diagnostics export");
            if (taskDetails is not null && !taskDetails.IsExpanded)
                preview.Fail("TASK_DETAILS_CLOSED", taskState, "the task details are closed while the task is stopped");
            // Order comes from positions in the visible list; a missing block or progress area
            // fails as well.
            if (visible.IndexOf(taskFailure) < 0 || visible.IndexOf(progress) < 0
                || visible.IndexOf(taskFailure) > visible.IndexOf(progress))
                preview.Fail("TASK_FAILURE_ORDER", taskState, "the failure block is not above the progress area");
            if (stoppedForRecovery)
            {
                if (taskHeader.TitleBlock.Text != t(WorkflowOperationPresentation.OutcomeTitleKey(operation)))
                    preview.Fail("TASK_FAILURE_TITLE", taskState, $"the heading '{taskHeader.TitleBlock.Text}' is not the title of this action");
                // Catches the install title on any other action, including a task with no plan.
                if (taskAction != "install" && taskHeader.TitleBlock.Text == t("installerTaskDidNotFinishInstall"))
                    preview.Fail("TASK_FAILURE_TITLE", taskState, "a task that is not an install is called an installation");
                // The step's label, when there is one, must appear in the failure line and
                // where-text taken together.
                var module = TaskProgressPresentation.CurrentStep(operation) is { Length: > 0 } current0 ? TaskProgressPresentation.StepLabel(current0, t) : "";
                if (module.Length > 0 && !(taskFailureLine.TextBlock.Text + taskFailureWhere.Text).Contains(module, StringComparison.Ordinal))
                    preview.Fail("TASK_FAILURE_WHERE", taskState, "the failure does not name the module and step the task stopped at");
            }
        }
        else if (taskFailure.Visibility == Visibility.Visible)
        {
            preview.Fail("TASK_FAILURE_BLOCK", taskState, "the failure block is shown for a task that did not stop");
        }
        // A task opened from home draws no stepper; one opened from the flow draws the flow's own.
        var flow0 = deploymentFlow;
        // Both renderings change shared page state, so finally restores the flow flag and renders
        // again even when a check throws.
        try
        {
            foreach (var inFlow in new[] { false, true })
            {
                deploymentFlow = inFlow;
                RenderTaskEditor();
                var deploymentHeader = deploymentHeaders[operationLayout];
                // The navigation center and the view's visible descendants may hold the same
                // stepper, so Distinct counts it once.
                var here = new[] { (UIElement)operationLayout.NavigationCenter }
                    .OfType<InstallerParts.StepperPart>()
                    .Concat(VisibleDescendants(operationLayout.View, true).OfType<InstallerParts.StepperPart>())
                    .Distinct().ToList();
                if (!inFlow && here.Count > 0)
                    preview.Fail("TASK_STEPPER", taskState, "a task opened from home draws a stepper");
                if (inFlow)
                {
                    // Expected step states depend on a verified success and on a stop at a known
                    // step.
                    var expected = DeploymentFlowPolicy.TaskFlowSteps(successVerified, (stoppedForRecovery || reported) && TaskProgressPresentation.CurrentStep(operation).Length > 0);
                    if (here.Count != 1 || here[0] != deploymentHeader.Steps)
                        preview.Fail("TASK_STEPPER", taskState, $"a task of the flow shows {here.Count} steppers, not the flow's one");
                    else if (!deploymentHeader.Steps.Steps.Select(s => s.State).SequenceEqual(expected))
                        preview.Fail("TASK_STEPPER_STATES", taskState, $"the steps read {string.Join(",", deploymentHeader.Steps.Steps.Select(s => s.State))}, expected {string.Join(",", expected)}");
                }
            }
        }
        finally
        {
            deploymentFlow = flow0;
            RenderTaskEditor();
        }
        // The busy tests need a live task, no completion check in progress, and the preview
        // coordinator whose response gate can hold replies.
        if (live && !completionChecking && coordinator is PreviewCoordinatorClient bar)
        {
            // Asynchronous continuations keep completing these sources from running the waiting
            // code inline inside the gate or the finally block.
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The gate signals that a request reached it, then holds the reply until release is
            // set.
            bar.ResponseGate = async _ =>
            {
                entered.TrySetResult();
                await release.Task;
            };
            var footerBeforeBusy = operationLayout.Target.Text;
            // Starts a read as a busy command with the read-task busy key; it stays pending at the
            // gate.
            var reading = Run(() => ReadTask(), true, "reconnect", false, "installerBusyReadTask", false);
            try
            {
                // Once the request is held, footer, request strip and status must all show the
                // busy word.
                await entered.Task;
                if (operationLayout.Target.Text != t("installerBusyReadTask")
                    || requestProgress.PreviewState().Item1.Phase != t("installerBusyReadTask")
                    || status.Text != t("installerBusyReadTask"))
                    preview.Fail("TASK_BUSY_LABEL", taskState,
                        $"a running command shows footer '{operationLayout.Target.Text}', strip '{requestProgress.PreviewState().Item1.Phase}', status '{status.Text}' instead of its own word");
            }
            finally
            {
                // Released in finally, so the held read can finish and the gate is cleared even if
                // a check throws.
                release.TrySetResult();
                bar.ResponseGate = null;
            }
            await reading;
            // Afterwards the busy word must be gone and, outside the running footer, the footer
            // must match its text from before the command.
            if (operationLayout.Target.Text == t("installerBusyReadTask")
                || (footerBeforeBusy != operationLayout.Target.Text && expectedFooter != "installerTaskFooterProgress"))
                preview.Fail("TASK_BUSY_LABEL", taskState, "the state's own footer did not come back when the command ended");
            // The heading shown while connected is what the heading must return to after the next
            // read.
            var titleWhileAnswered = (taskHeader.Kind, taskHeader.TitleBlock.Text);
            var asked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var answer = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            bar.ResponseGate = async _ =>
            {
                asked.TrySetResult();
                await answer.Task;
            };
            // With the timer stopped and the connection marked lost, ReadTask is called directly
            // rather than through Run, to see how a read from a disconnected state is drawn.
            timer.Stop();
            operationConnected = false;
            var rereading = ReadTask();
            try
            {
                await asked.Task;
                if (taskHeader.Kind != StatusKind.Running || taskHeader.TitleBlock.Text != t("installerBusyReadTask"))
                    preview.Fail("TASK_READ_AS_LOST", taskState, $"while the task is read the heading is {taskHeader.Kind} '{taskHeader.TitleBlock.Text}', not a running '{t("installerBusyReadTask")}'");
                // While this read is held, the task's own progress must be hidden and the request
                // strip shown, with no reconnect control, reconnect block or notice text.
                if (!(progress.Visibility != Visibility.Visible && requestProgress.Visibility == Visibility.Visible
                    && reconnectTask?.Visibility != Visibility.Visible && reconnectBlock.Visibility != Visibility.Visible
                    && taskNotice.Text.Length <= 0))
                    preview.Fail("TASK_READ_AS_LOST", taskState, "while the task is read the page shows the task's bar instead of the command's, Reconnect, or a lost connection's lines");
            }
            finally
            {
                answer.TrySetResult();
                bar.ResponseGate = null;
            }
            await rereading;
            // The answered read must set the connection flag back and leave the heading as it was
            // before; the timer is not restarted here.
            if (!operationConnected
                || taskHeader.Kind != titleWhileAnswered.Kind || taskHeader.TitleBlock.Text != titleWhileAnswered.Text)
                preview.Fail("TASK_READ_AS_LOST", taskState, $"after the answer the heading is {taskHeader.Kind} '{taskHeader.TitleBlock.Text}', not {titleWhileAnswered.Kind} '{titleWhileAnswered.Text}'");
        }
    }
}

/*
 * Drives the task controls of the maintenance workspace. It asks before cancelling a task or its
 * preparation and records the outcome. It sends removal or abandon of a local install to the
 * uninstall page and asks for SSH credentials before a task. It copies the task id or address, and
 * renders progress, the header and failure text. Both cancel paths save the operation id, target
 * revision and selection revision before their dialog and compare them after it. Any difference
 * throws OPERATION_CONNECTION_CHANGED, so a confirmation never reaches a different operation. The
 * Can… predicates are checked on entry and again after each await, because state can change while
 * a dialog is open.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Core;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System.Text.Json;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable {
    /// <summary>
    /// Confirms, then sends "Cancel". Two flags stop a repeat: cancelAsking covers the time the
    /// dialog is open, and cancelGate covers the time from a confirmed cancel until the mutation
    /// finishes.
    /// </summary>
    private async Task CancelTask() {
        // A second press is inert while the confirmation is up.
        if (cancelAsking || cancelGate.Pending(operationId.Text)) {
            return;
        }
        if (!CanCancelTask()) {
            throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
        }

        // These three values are saved before the await so the check after the dialog can tell
        // whether the task, the target or the selection changed underneath it.
        var startedId = operationId.Text;
        var startedRevision = targetRevision;
        var startedSelection = operationSelectionRevision;
        var dialog = InstallerDialog.Create(
            workspaceRoot.XamlRoot,
            text("installerTaskCancelTitle"),
            DialogKind.Destructive,
            [InstallerDialog.Paragraph(text("installerTaskCancelBody"))],
            text("installerCancelOperation"),
            text("installerTaskCancelKeep"));
        // The flag is reset in finally, so a dialog that throws cannot leave later cancel presses
        // ignored.
        cancelAsking = true;
        bool confirmed;
        try {
            confirmed = await DialogGate.ShowAsync(dialog) == ContentDialogResult.Primary;
        } finally {
            cancelAsking = false;
        }
        // Both answers are journaled, and a decline is recorded as Cancelled.
        DiagnosticJournal.Write(new UiActionEvent(
            "cancel-task-dialog",
            CurrentPage,
            confirmed ? UiActionResult.Accepted : UiActionResult.Cancelled));
        if (!confirmed) {
            return;
        }
        if (closed || startedId != operationId.Text || startedRevision != targetRevision
            || startedSelection != operationSelectionRevision) {
            throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
        }
        // If the task can no longer be cancelled, or TryBegin fails because the gate is already
        // held, the method returns quietly with nothing sent. cancelGate.Clear in the finally
        // below frees the gate again whether or not the mutation succeeds.
        if (!CanCancelTask() || !cancelGate.TryBegin(startedId)) {
            return;
        }
        // Both views are redrawn after the gate is taken and before the awaited mutation, so the
        // display changes before the request goes out.
        RenderOperationControls();
        RenderTaskEditor();
        try {
            await MutateOperation("Cancel");
        } finally {
            cancelGate.Clear();
        }
    }

    private bool CanCancelPreparation() =>
        operationConnected
        && currentOperation is { } operationRecord
        && operationTarget is { } target
        && WorkflowOperationPresentation.CanCancelPreparation(operationRecord, Value(target, "transport"));

    /// <summary>
    /// Does nothing and returns a completed task when preparation cannot be cancelled. Otherwise
    /// the confirmation runs through Run with exclusive set to true.
    /// </summary>
    public Task RequestCancelPreparation() =>
        CanCancelPreparation()
            ? Run(ConfirmCancelPreparation, exclusive: true, "cancel-preparation", false, "installerBusyCancelPreparation")
            : Task.CompletedTask;

    private async Task ConfirmCancelPreparation() {
        if (!CanCancelPreparation()) {
            throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
        }
        var startedId = operationId.Text;
        var startedRevision = targetRevision;
        var startedSelection = operationSelectionRevision;
        var body = Wrapped(14);
        body.Text = text("installerTaskCancelPreparationHelp");
        var dialog = new ContentDialog {
            XamlRoot = workspaceRoot.XamlRoot,
            Title = text("installerTaskCancelPreparationTitle"),
            Content = body,
            PrimaryButtonText = text("installerTaskCancelPreparation"),
            CloseButtonText = text("installerTaskCancelPreparationKeep"),
            DefaultButton = ContentDialogButton.Close
        };
        if (await DialogGate.ShowAsync(dialog) != ContentDialogResult.Primary) {
            return;
        }
        // The operation kept running under the dialog; refuse a cancel aimed at anything else.
        if (closed || startedId != operationId.Text || startedRevision != targetRevision
            || startedSelection != operationSelectionRevision || !CanCancelPreparation()) {
            throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
        }
        await MutateOperation("CancelPreparation");
    }

    private bool CanRemoveUnsubmittedLocal() =>
        operationConnected
        && currentOperation is { } operationRecord
        && operationTarget is { } target
        && WorkflowOperationPresentation.CanRemoveUnsubmittedLocal(operationRecord, Value(target, "transport"));

    private async Task RemoveUnsubmittedLocal() {
        // The pattern also binds target, so the call below never receives a null target.
        if (!CanRemoveUnsubmittedLocal() || operationTarget is not { } target) {
            throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
        }
        // A null EnvironmentName becomes an empty string. abandon: false opens the page for plain
        // removal, while AbandonFailedInstall passes true.
        await OpenRuntimeUninstall(target, CurrentEnvironmentId(), EnvironmentName ?? "", abandon: false);
    }

    private bool AbandonKeepsActivation() =>
        inspection is { } environment && WorkflowOperationPresentation.AbandonKeepsActivation(environment);

    private bool CanOfferAbandon() =>
        operationConnected
        && currentOperation is { } operationRecord
        && operationTarget is { } target
        && inspection is { } environment
        && WorkflowOperationPresentation.CanOfferAbandon(operationRecord, Value(target, "transport"), environment);

    /// <summary>
    /// Sends the user to the uninstall page opened in abandon mode for a failed target.
    /// </summary>
    private async Task AbandonFailedInstall() {
        if (!CanOfferAbandon() || operationTarget is not { } target) {
            throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
        }
        await OpenRuntimeUninstall(target, CurrentEnvironmentId(), EnvironmentName ?? "", abandon: true);
    }

    internal int PreviewCredentialPrompts => previewCredentialPrompts;

    /// <summary>
    /// Returns false only when the user dismisses the credentials dialog. Non-SSH tasks return true
    /// at once. An SSH task with auth "key" and a non-empty key also returns true at once, and so
    /// does one with auth "password" and a non-empty password. For example, SSH with "key" selected
    /// and an empty key field still needs the dialog.
    /// </summary>
    private async Task<bool> EnsureTaskCredentials() {
        // An SSH task without a usable key or password asks for the credentials first.
        var needsSecret = Transport == "ssh"
            && !((Selected(authentication, "") == "key" && privateKey.Text.Length > 0)
                || (Selected(authentication, "") == "password" && password.Password.Length > 0));
        if (!needsSecret) {
            return true;
        }
        // The preview client only counts the prompt, exposed through PreviewCredentialPrompts, and
        // carries on without showing any dialog.
        if (coordinator is PreviewCoordinatorClient) {
            previewCredentialPrompts++;
            return true;
        }
        var form = DeploymentDialogs.Credentials(workspaceRoot.XamlRoot, text, DisplayEnvironment(false), privateKey.Text);
        if (await DialogGate.ShowAsync(form.Dialog) != ContentDialogResult.Primary) {
            return false;
        }
        // Method index 0 means key: the trimmed key and the passphrase are stored and the password
        // is cleared. Index 1 means password: the key and passphrase are cleared. The sudo
        // password is copied in both cases.
        authentication.SelectedIndex = form.Method.SelectedIndex;
        privateKey.Text = form.Method.SelectedIndex == 0 ? form.Key.Text.Trim() : "";
        passphrase.Password = form.Method.SelectedIndex == 0 ? form.Secret.Password : "";
        password.Password = form.Method.SelectedIndex == 1 ? form.Secret.Password : "";
        sudoPassword.Password = form.Sudo.Password;
        // The dialog's secret fields are emptied once their values are copied, so the secrets stay
        // only in the workspace fields.
        form.Secret.Password = "";
        form.Sudo.Password = "";
        return true;
    }

    /// <summary>
    /// An empty task id is a silent no-op. Any exception from the clipboard becomes
    /// CLIPBOARD_WRITE_FAILED, and the success feedback appears only after the write succeeds.
    /// </summary>
    private Task CopyTaskId() {
        if (operationId.Text.Length == 0) {
            return Task.CompletedTask;
        }
        try {
            var package = new DataPackage();
            package.SetText(operationId.Text);
            Clipboard.SetContent(package);
        } catch {
            throw new CoordinatorException("CLIPBOARD_WRITE_FAILED");
        }
        ShowFeedbackKeys("installerTaskIdCopied", "installerTaskIdCopiedHint", InfoBarSeverity.Success);
        return Task.CompletedTask;
    }

    private Task CopyTaskAddress() {
        // An address that is empty or only whitespace throws, whereas an empty task id is ignored.
        // The trimmed text is both checked and copied.
        if (connectionUrl.Text.Trim().Length == 0) {
            throw new CoordinatorException("INVALID_BACKEND_BASE_URL");
        }
        try {
            var package = new DataPackage();
            package.SetText(connectionUrl.Text.Trim());
            Clipboard.SetContent(package);
            connectionStatus.Text = text("installerWorkflowAddressCopied");
        } catch {
            throw new CoordinatorException("CLIPBOARD_WRITE_FAILED");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds one recovery row. The hint text fills the star column and the button sits in the Auto
    /// column with a minimum width of 144. The block is paired with its resource key in textLabels.
    /// The button is returned so the caller can change it later.
    /// </summary>
    private Button RecoveryChoice(string key, string hint, Func<Task> action) {
        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var line = Wrapped(14);
        line.Text = text(hint);
        textLabels.Add((line, hint));
        line.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(line);
        var holder = new StackPanel();
        var button = AddButton(holder, key, action);
        InstallerTheme.Emphasis(button, true);
        button.MinWidth = 144;
        Grid.SetColumn(holder, 1);
        row.Children.Add(holder);
        recoveryChoices.Children.Add(row);
        return button;
    }

    private void UpdateTaskProgress() {
        // currentOperation is nullable. With no operation, the default element is passed to the
        // presentation helpers.
        var record = currentOperation.GetValueOrDefault();
        var state = Value(record, "state");
        // While the task waits for an answer, the normal progress update is skipped. The bar is
        // hidden only in the reading case, and the request bar is still refreshed.
        if (TaskAwaitingAnswer) {
            if (TaskReading) {
                progress.SetVisible(false);
            }
            UpdateRequestBar();
            return;
        }
        var active = TaskProgressPresentation.IsActivelyRunning(state, operationConnected);
        // A completed record whose readback is still being checked keeps the display running.
        var confirming = operationConnected && state == "completed"
            && !completionReadbackVerified && completionChecking;
        var unanswered = Unanswered;
        // The current step is part of the key, so a step change is seen even within one phase.
        var progressKey = TaskProgressPresentation.ProgressKey(
            record, operationConnected, completionReadbackVerified, completionChecking, unanswered)
            + "\0" + TaskProgressPresentation.StepKey(TaskProgressPresentation.CurrentStep(record));
        // The percentage is 100 only for a completed record whose readback is verified; otherwise
        // it is null. The bar is hidden while an activation is in flight. The "\0" separator keeps
        // the progress key and the step key from running together.
        progress.Update(
            operationId.Text,
            progressKey,
            TaskProgressPresentation.ProgressPhaseText(
                record, operationConnected, completionReadbackVerified, completionChecking, text, unanswered),
            running: active || confirming,
            percentage: state == "completed" && completionReadbackVerified ? 100 : null,
            visible: !ActivationInFlight(state),
            createdAt: ProgressEstimator.CreatedAt(record),
            failed: TaskProgressPresentation.Stopped(state),
            endedAt: ProgressEstimator.UpdatedAt(record));
        UpdateRequestBar();
    }

    /// <summary>
    /// Footer text: finished modules against all modules, timed from the newest known
    /// instant (the record's update or the last event this session).
    /// </summary>
    private string TaskFooterProgress(JsonElement record) {
        // Rows with an empty ModuleId are left out of both counts.
        var rows = TaskProgressPresentation.Rows(record, operationConnected)
            .Where(row => row.ModuleId.Length > 0)
            .ToList();
        var instant = ProgressEstimator.UpdatedAt(record);
        // The newer of the two instants is used. If the record was updated at 10:00 and the last
        // event parses as 10:05, the footer is timed from 10:05. An unparsable lastEventAt is
        // ignored.
        if (lastEventAt.Length > 0 && DateTimeOffset.TryParse(lastEventAt, out var local)
            && (instant is null || local > instant)) {
            instant = local;
        }
        // With no module rows or no known instant, the footer falls back to the generic executing
        // text.
        if (rows.Count == 0 || instant is null) {
            return text("installerWorkflowTaskExecuting");
        }
        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            text("installerTaskFooterProgress"),
            rows.Count(row => row.State == "completed"),
            rows.Count,
            DurationText.Clock(instant.Value));
    }

    /// <summary>
    /// Updates the header in place when the kind is unchanged.
    /// </summary>
    private void SetTaskHeader(StatusKind kind, string title, string body) {
        // A change of kind rebuilds the header through Set. Otherwise only the title and body
        // texts change, and an empty body is collapsed.
        if (taskHeader.Kind != kind) {
            taskHeader.Set(kind, title, body);
            return;
        }
        taskHeader.TitleBlock.Text = title;
        taskHeader.TextBlock.Text = body;
        taskHeader.TextBlock.Visibility = body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the failure of a record: a title, its help line, where it stopped, the error
    /// code for the two fallback help keys, and the support path.
    /// </summary>
    private void RenderTaskFailure(JsonElement record, bool cancellationRecovery) {
        // Every failure block is collapsed when its text is empty, so missing parts leave no gaps.
        void Show(TextBlock block, string value) {
            block.Text = value;
            block.Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        var step = TaskProgressPresentation.CurrentStep(record);
        var label = step.Length > 0 ? TaskProgressPresentation.StepLabel(step, text) : "";
        var code = Value(record, "errorCode");
        string title;
        string help;
        var cause = "";
        var causeInTheTitle = false;
        // Cancellation recovery replaces the normal title and leaves out the help line and the
        // error code. The stopped-at line can still appear.
        if (cancellationRecovery) {
            title = text("installerTaskCancellationRecoveryHelp");
            help = "";
        } else {
            var (titleKey, helpKey) = WorkflowOperationPresentation.RecoveryKeys(
                record, CanOfferAbandon(), AbandonKeepsActivation());
            // Only the stopped title takes the step label. If the label is "Migrate", the title is
            // formatted with it and the separate stopped-at line below is dropped. With no label,
            // the no-step title is used instead.
            var stoppedAtAStep = titleKey == "installerTaskStoppedTitle";
            causeInTheTitle = stoppedAtAStep && label.Length > 0;
            title = stoppedAtAStep
                ? causeInTheTitle
                    ? string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        text(titleKey), label)
                    : text("installerTaskStoppedTitleNoStep")
                : text(titleKey);
            // When the undo was refused because the database is shared, that note is added to the
            // help text on a new line.
            help = text(helpKey)
                + (WorkflowOperationPresentation.UndoRefusedSharedDatabase(record)
                    ? "\n" + text("installerTaskUndoRefusedSharedDatabase") : "");
            // The two fallback help keys carry the error code when there is one.
            if ((helpKey == "installerTaskRecoveryHelp" || helpKey == "installerTaskAmbiguousHelp")
                && code.Length > 0) {
                cause = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    text("installerTaskCauseCode"), code);
            }
        }
        taskFailureLine.Set(StatusKind.Failure, title, null);
        Show(taskFailureHelp, help);
        // A stopped-at label the title already carries must not be said a second time.
        var where = !causeInTheTitle && label.Length > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, text("installerTaskStoppedAt"), label)
            : "";
        // The stopped-at line and the error code are joined with a newline and empty ones are
        // skipped. If both are empty, the block collapses.
        Show(taskFailureWhere, string.Join("\n", new[] { where, cause }.Where(line => line.Length > 0)));
        Show(taskFailureSupport, text("installerTaskSupportPath"));
    }
}

/*
 * Drives the maintenance workspace's feedback bar, its task-poll outcomes, the module tiles and
 * the operation summary text. ShowFeedback is where the feedback bar is written. It journals a
 * diagnostic event, then sets the title, message, severity, background and an action or Details
 * button. Poll results go through PollSucceeded and PollFailed, which follow pollTracker's
 * decision: stay silent, show a retrying notice, or stop the timer and report a missing task or a
 * connection failure. Those paths clear the connected and completion-verified flags before
 * re-rendering the controls and the task editor. RenderModuleAvailability syncs checkboxes and
 * status text from the release catalog, then lays the visible cards into a one- or two-column
 * grid.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    private static readonly bool CacheNativeRenderVerdict = true;
    /// <summary>
    /// Passed as the argument to RenderTargetSummary at the start of RenderModuleAvailability.
    /// </summary>
    private static readonly bool DoubleRenderModuleAvailability = false;

    /// <summary>
    /// False when there is no current operation record; otherwise true only for these three states.
    /// </summary>
    internal bool TaskPaused => currentOperation is { } value && Value(value, "state") is "transfer-paused" or "waiting-for-reconnect" or "submission-unknown";
    internal Task PreviewPoll() => RefreshOperation();
    /// <summary>
    /// Operation is empty and StepsVisible is false when targetLayout has no header; StepsVisible
    /// is true only while the header's Steps element is a child of the navigation row.
    /// </summary>
    internal (bool CheckOnly, bool HostEnabled, bool UserEnabled, bool PortEnabled,
        string Summary, string Operation, bool StepsVisible, bool EnvironmentEnabled) PreviewCheckOnly =>
        (checkOnly, host.IsEnabled, user.IsEnabled, port.IsEnabled,
            checkTarget?.Content as string ?? "",
            deploymentHeaders.TryGetValue(targetLayout, out var header)
                ? header.Operation.Text : "",
            deploymentHeaders.TryGetValue(targetLayout, out var header2)
                && targetLayout.NavigationRow.Children.Contains(header2.Steps),
            environmentName.IsEnabled);
    internal Task PreviewCheck() => Run(CheckTarget, true, null, false, "installerProgressWorking", false);

    /// <summary>
    /// Only modules that have a status text block and a visible card are included; an indeterminate
    /// (null) checkbox reports as unchecked.
    /// </summary>
    internal (string AutomationName, IReadOnlyDictionary<string, (bool Checked, string Status)> Tiles) PreviewModuleTiles =>
        (Action, modules.Where(pair => moduleStates.ContainsKey(pair.Key) &&
                moduleCards[pair.Key].Visibility == Visibility.Visible)
            .ToDictionary(pair => pair.Key, pair => (pair.Value.IsChecked == true, moduleStates[pair.Key].Text)));
    /// <summary>
    /// The key serves as both the title key and the hint key in the journal event, and clearing
    /// both codes means ShowFeedback attaches no Details button.
    /// </summary>
    internal void ShowLaunchLine(string message, InfoBarSeverity severity, string key)
    {
        // Code text from the previous run must not share the launch line.
        lastErrorCode = "";
        lastErrorDetail = "";
        ShowFeedback(message, "", severity, key, key);
    }

    // Moves the feedback bar onto the home layout before showing a launch line.
    internal void ShowHomeLine(InstallerLayout home, string message, InfoBarSeverity severity, string key)
    {
        // The bar is only moved when it is hosted by a different layout; on the first move
        // feedbackLayout is null, so nothing is released.
        if (!ReferenceEquals(feedbackLayout, home))
        {
            feedbackLayout?.ReleaseFeedback(feedback);
            feedbackLayout = home;
            home.HostFeedback(feedback, text("installerClose"));
        }
        ShowLaunchLine(message, severity, key);
    }
    internal (bool Open, string Title, InfoBarSeverity Severity) PreviewFeedbackState =>
        (feedback.IsOpen, feedback.Title ?? "", feedback.Severity);
    /// <summary>
    /// Produces a string such as "open, parent Grid, visibility Visible, size 400x48"; a detached
    /// bar reports parent none.
    /// </summary>
    internal string PreviewFeedbackPlacement =>
        $"{(feedback.IsOpen ? "open" : "closed")}, parent {(feedback.Parent is null ? "none" : feedback.Parent.GetType().Name)}, visibility {feedback.Visibility}, size {feedback.ActualWidth}x{feedback.ActualHeight}";

    internal (string Details, string ActionLabel, Action? ActionInvoke) PreviewFeedbackDetail =>
        (feedback.Message ?? "", feedbackActionLabel, feedbackActionInvoke);

    /// <summary>
    /// Recorded with each feedback event, so the journal shows whether the workspace was loaded,
    /// attached to a XamlRoot and visible when the message was raised.
    /// </summary>
    private bool FeedbackVisible => workspaceRoot.IsLoaded && workspaceRoot.XamlRoot is not null
        && workspaceRoot.Visibility == Visibility.Visible;

    private void ShowFeedback(string message, string next, InfoBarSeverity severity, string titleKey, string hintKey,
        (string Label, Action Invoke)? action = null)
    {
        // The event is journaled before the bar changes and carries the current lastErrorCode, so
        // callers must set or clear the code first; severity is lowercased, for example "error".
        DiagnosticJournal.Write(new UiFeedbackEvent(severity.ToString().ToLowerInvariant(), titleKey, hintKey,
            lastErrorCode, CurrentPage, FeedbackVisible));
        feedback.Title = message;
        feedback.Message = next;
        feedback.Severity = severity;
        // Must follow the severity assignment because PaintFeedback reads feedback.Severity to
        // choose the background.
        PaintFeedback();
        feedback.IsOpen = true;
        busyNotice = false;
        // These two fields back PreviewFeedbackDetail; both are null when no action was supplied.
        feedbackActionInvoke = action?.Invoke;
        feedbackActionLabel = action is null ? null : text(action.Value.Label);
        // INS-0021 restores drill-down for factual feedback while raw codes
        // stay hidden by default.
        string shown = lastErrorDetail.Length > 0 ? lastErrorDetail : lastErrorCode;
        // An explicit action always wins. Otherwise a Details button appears only when
        // lastErrorCode is non-empty, so a detail with an empty code gets no button, and with
        // neither there is no button.
        feedback.ActionButton = action is not null
            ? InstallerTheme.Button(text(action.Value.Label), action.Value.Invoke, false)
            : lastErrorCode.Length == 0 ? null : InstallerTheme.Button(text("installerDetails"), async () =>
            {
                // A read-only, wrapping text box lets the text be selected but not edited.
                var details = new TextBox { Text = shown, IsReadOnly = true,
                    AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinWidth = 260 };
                // The dialog uses the workspace's XamlRoot, which a ContentDialog needs in order
                // to be shown.
                await DialogGate.ShowAsync(new ContentDialog { XamlRoot = workspaceRoot.XamlRoot,
                    Title = text("installerDetails"), Content = details,
                    CloseButtonText = text("installerClose") });
            }, false);
    }

    /// <summary>
    /// ClearValue drops the local brush so the themed background applies again, rather than pinning
    /// a fixed brush.
    /// </summary>
    private void PaintFeedback()
    {
        // Informational feedback uses the surface brush; other severities
        // keep the themed background.
        if (feedback.Severity == InfoBarSeverity.Informational)
            feedback.Background = InstallerTheme.Brush(feedback, "LabSurfaceBrush");
        else feedback.ClearValue(Control.BackgroundProperty);
    }
    /// <summary>
    /// Returns polling to its base cadence: clears observation power, the tracker's failure state
    /// and the retrying flag; the timer may not exist yet, hence the null check.
    /// </summary>
    private void ResetPoll()
    {
        SyncObservationPower("", null, "");
        pollTracker.Reset();
        pollRetrying = false;
        if (timer != null) timer.Interval = TaskPollPolicy.BaseInterval;
    }

    /// <summary>
    /// Example: with zero failures and no retrying notice, this returns at once; after any recorded
    /// failure or a shown notice, ResetPoll runs.
    /// </summary>
    private void PollSucceeded()
    {
        // Steady-state polling must not touch labels on every heartbeat.
        // Recovery rewrites the presentation only after a retrying notice
        // has actually been displayed.
        if (pollTracker.Failures == 0 && !pollRetrying) return;
        ResetPoll();
    }

    private void PollFailed(string code)
    {
        // The tracker gets the failure code, the current UTC time and whether the operation was
        // already disconnected, and returns the decision that is handled below.
        var decision = pollTracker.Failed(code, DateTimeOffset.UtcNow, !operationConnected);
        // Connection-unsafe and task-missing are terminal: each clears observation power, shows
        // its failure state and stops the timer.
        if (decision == TaskPollPolicy.Decision.ConnectionUnsafe)
        {
            SyncObservationPower("", null, "");
            ShowConnectionFailure(code);
            timer.Stop();
            return;
        }
        if (decision == TaskPollPolicy.Decision.TaskMissing)
        {
            SyncObservationPower("", null, "");
            ShowTaskMissing(code);
            timer.Stop();
            return;
        }
        // The tracker's interval is applied before the Silent check, so even silent failures slow
        // the next poll.
        timer.Interval = pollTracker.Interval;
        if (decision == TaskPollPolicy.Decision.Silent) return;
        SyncObservationPower("", null, "");
        // Only ShowUnreachable also raises TargetUnreachable; other visible decisions just show
        // the retrying state.
        ShowPollRetrying(code, decision == TaskPollPolicy.Decision.ShowUnreachable);
    }

    /// <summary>
    /// Marks the operation disconnected and unverified so the controls and editor render without a
    /// connected, verified completion, then redraws the current record as disconnected.
    /// </summary>
    private void ShowPollRetrying(string code, bool markUnreachable)
    {
        lastErrorCode = code; lastErrorDetail = "";
        operationConnected = false;
        completionVerified = false;
        completionReadbackVerified = false;
        pollRetrying = true;
        taskMissing = false;
        RenderOperationControls();
        RenderTaskEditor();
        if (currentOperation is { } current) RenderOperationPresentation(current, true);
        if (markUnreachable)
            TargetUnreachable?.Invoke(JsonSerializer.SerializeToElement((object?)operationTarget ?? Target()), code);
    }

    /// <summary>
    /// Shares the retrying path's resets but sets taskMissing and clears pollRetrying, so the
    /// rendered controls and editor reflect a missing task rather than a retry.
    /// </summary>
    private void ShowTaskMissing(string code)
    {
        pollRetrying = false;
        taskMissing = true; lastErrorCode = code; lastErrorDetail = "";
        operationConnected = false;
        completionVerified = false;
        completionReadbackVerified = false;
        RenderOperationControls();
        RenderTaskEditor();
        // The operations page shows its own state; elsewhere the missing task
        // is explained in the feedback bar.
        if (CurrentPage == "installerOperations") feedback.IsOpen = false;
        else ShowFeedbackKeys("installerTaskMissing", "installerTaskMissingHint", InfoBarSeverity.Error);
    }

    /// <summary>
    /// Unlike the missing-task path, this also invalidates the target inspection and always raises
    /// TargetUnreachable.
    /// </summary>
    private void ShowConnectionFailure(string code)
    {
        pollRetrying = false;
        taskMissing = false; lastErrorCode = code; lastErrorDetail = "";
        // A remembered target object is not a fresh prepare/readback result.
        targetInspectionFresh = false;
        operationConnected = false;
        completionVerified = false;
        completionReadbackVerified = false;
        RenderOperationControls();
        RenderTaskEditor();
        // Monitoring has its own state panel; other pages show the connection
        // problem in the feedback bar.
        if (CurrentPage == "installerOperations") feedback.IsOpen = false;
        else ShowFeedbackKeys("installerEditorUnreachable",
            "installerWorkflowReconnectHint", InfoBarSeverity.Error);
        // Redrawing as disconnected only updates the target label and the task editor, and leaves
        // operationConnected false.
        if (currentOperation is { } current) RenderOperationPresentation(current, true);
        TargetUnreachable?.Invoke(JsonSerializer.SerializeToElement((object?)operationTarget ?? Target()), code);
    }

    private void RenderModuleAvailability()
    {
        RenderTargetSummary(DoubleRenderModuleAvailability);
        // Catalog entries are keyed by id with ordinal comparison; a module with no entry keeps a
        // null record below.
        var released = ProductPlanPresentation.Catalog(AvailableRelease, inspection ?? default)
            .ToDictionary(module => module.Id, StringComparer.Ordinal);
        foreach (var module in MaintenancePresentation.Modules)
        {
            // Modules without a checkbox are skipped entirely, including their card and status
            // text.
            if (!modules.TryGetValue(module.Id, out var toggle)) continue;
            released.TryGetValue(module.Id, out var moduleRecord);
            // A null record makes the lifted comparison false, so a module missing from the
            // catalog counts as not installed.
            bool installed = moduleRecord?.InstalledVersion.Length > 0;
            // Maintenance actions allow only installed modules; any other action, such as install,
            // allows only modules that are not installed and are available.
            bool allowed = Action is "remove" or "repair" or "restore" or "upgrade" or "rollback" ? installed :
                !installed && moduleRecord?.Available == true;
            // Turning checkboxes off and back on is not a user choice and
            // must not clear the capabilities it stands for.
            syncingChoices = true;
            try
            {
                // Precedence: a whole-product upgrade mirrors the installed state; otherwise an
                // install keeps installed modules checked even though they are not allowed;
                // otherwise a disallowed module is unchecked, and an allowed one keeps the user's
                // choice.
                if (WholeProductUpgrade) toggle.IsChecked = installed;
                // A whole-product install also keeps every already-installed
                // module (INS-0032): product installs must never silently
                // remove what was there before.
                else if (Action == "install" && installed) toggle.IsChecked = true;
                else if (!allowed) toggle.IsChecked = false;
            }
            finally { syncingChoices = false; }
            moduleAllowed[module.Id] = allowed;
            // A card collapses when the catalog has no record for it, and LayoutModuleCards then
            // skips it.
            moduleCards[module.Id].Visibility = moduleRecord is null
                ? Visibility.Collapsed : Visibility.Visible;
            var textValue = installed ? moduleRecord!.InstalledVersion : text("installerNotInstalled");
            bool newerInstalled = installed && moduleRecord!.Version != moduleRecord.InstalledVersion
                && newerInstalledModules.Contains(module.Id);
            // The && clauses bind tighter than ||, so this is newerInstalled, or an installed,
            // available module under install or upgrade whose installed version compares higher
            // than the catalog version.
            bool newerChannelTarget = newerInstalled || installed && Action is "install" or "upgrade"
                && moduleRecord?.Available == true
                && SemanticVersion.Compare(moduleRecord.InstalledVersion, moduleRecord.Version) is > 0;
            // Examples: installed 1.2 with an available 1.3 shows "1.2 → 1.3"; not installed shows
            // "1.3"; installed 2.0 above a channel 1.3 on upgrade shows "2.0" plus the
            // newer-than-channel note.
            if (newerInstalled) textValue = string.Format(text("installerModuleNewerInstalled"),
                moduleRecord!.InstalledVersion);
            else if (moduleRecord?.Available == true && moduleRecord.Version != moduleRecord.InstalledVersion)
                textValue = !installed ? moduleRecord.Version
                    : $"{textValue}{(newerChannelTarget ? " · " + text("installerEditorNewerThanChannel") : " → " + moduleRecord.Version)}";
            if (moduleRecord?.UnavailableReason == "unsupported-platform")
                textValue = textValue + " · " + text("installerWorkflowUnsupportedPlatform");
            // Action wording is appended only for a checked, installed module that is not ahead of
            // the channel: install reads as keep, remove as remove, and other actions use their
            // history key.
            if (toggle.IsChecked == true && !newerChannelTarget && installed) textValue += " · " + text(
                Action == "install" ? "installerEditorKeep"
                : Action == "remove" ? "installerEditorRemove" : ActionKey(Action));
            // An empty reasons array means the module was included automatically; otherwise the
            // requiring module names are joined with "、".
            if (productDependencyReasons.TryGetValue(module.Id, out var reasons))
                textValue += " · " + (reasons.Length == 0
                    ? text("installerProductAutoIncluded")
                    : string.Format(text("installerProductRequiredBy"),
                        string.Join("、", reasons.Select(ModuleName))));
            moduleStates[module.Id].Text = textValue;
        }
        // Re-laid out after the visibility changes above, since only visible cards get grid cells.
        LayoutModuleCards(moduleGrid.ActualWidth);
        RenderDeploymentEditor();
    }

    private void LayoutModuleCards(double width)
    {
        // Example: width 600 gives 2 columns, and five visible cards fill 3 auto rows with the
        // fifth at row 2, column 0; a width under 580, including 0 before measuring, gives one
        // column.
        int columns = width >= 580 ? 2 : 1;
        // Definitions are rebuilt from scratch on each call, so repeated layouts do not accumulate
        // rows or columns.
        moduleGrid.ColumnDefinitions.Clear();
        moduleGrid.RowDefinitions.Clear();
        for (int index = 0; index < columns; index++) moduleGrid.ColumnDefinitions.Add(new ColumnDefinition());
        int visibleIndex = 0;
        foreach (var card in moduleCards.Values.Where(card => card.Visibility == Visibility.Visible))
        {
            if (visibleIndex % columns == 0)
                moduleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(card, visibleIndex / columns);
            Grid.SetColumn(card, visibleIndex % columns);
            visibleIndex++;
        }
    }

    private void RenderOperationPresentation(JsonElement record, bool disconnected = false)
    {
        string state = Value(record, "state");
        // A disconnected presentation must not leave controls able to submit.
        operationConnected = !disconnected;
        operationTargetLabel.Text = operationTarget is { } target
            ? $"{text("installerWorkflowTarget")} · {TargetDisplay(target)}" : "";
        // A disconnected record stops after the target label; the summary and hint keep their
        // previous text.
        if (disconnected)
        {
            RenderTaskEditor();
            return;
        }
        // A submission in flight overrides both the state title and the hint with executing and
        // running wording.
        bool inFlight = WorkflowOperationPresentation.SubmissionInFlight(state, commandActive);
        bool recovered = WorkflowOperationPresentation.UndoneAfterFailure(record);
        // The action comes from the record's plan, and is empty when the record has no plan.
        string action = record.TryGetProperty("plan", out var summaryPlan) ? Value(summaryPlan, "action") : "";
        string title = inFlight ? "installerWorkflowTaskExecuting" : TaskStateWording.Title(state, true,
            completionReadbackVerified, completionChecking, WorkflowOperationPresentation.CancellationPending(record),
            recovered, action == "install", default, action);
        operationSummary.Text = text(title);
        // Unrecognized states fall back to the running hint.
        operationNext.Text = text(inFlight ? "installerWorkflowRunningHint" : state switch
        {
            "completed" => "installerWorkflowCompletedHint",
            "cancelled" => "installerWorkflowCancelledHint",
            "needs-activation" => "installerWorkflowActivationHint",
            "needs-recovery" or "failed" => "installerWorkflowRecoveryHint",
            "submission-unknown" => "installerWorkflowSubmissionUnknownHint",
            "waiting-for-reconnect" => "installerWorkflowReconnectHint",
            "transfer-paused" => "installerWorkflowTransferHint",
            "recovered" => "installerWorkflowRecoveredHint",
            _ => "installerWorkflowRunningHint"
        });
        // These overrides are ordered: an undo after failure beats a restart pause, which beats a
        // settled cancellation, which beats a pending one; the last two replace only the hint.
        if (recovered)
        {
            var undone = WorkflowOperationPresentation.UndoneKeys(record);
            operationSummary.Text = text(undone.Title);
            operationNext.Text = text(undone.HelpKey) + "\n" + text("installerWorkflowUndoneNewPlan");
        }
        else if (WorkflowOperationPresentation.RestartPaused(record))
        {
            operationSummary.Text = text("installerTaskRestartPausedTitle");
            operationNext.Text = text("installerTaskRestartPausedHelp");
        }
        else if (cancellationSettled) operationNext.Text = text("installerNewPlanRequired");
        else if (WorkflowOperationPresentation.CancellationPending(record))
            operationNext.Text = text("installerWorkflowCancelBoundary");
        RenderTaskEditor();
    }

    /// <summary>
    /// Maps a raw step name to its localization key and then to display text.
    /// </summary>
    private string LocalizedStep(string step) => text(TaskProgressPresentation.StepKey(step));
    private static string ActionKey(string action) => TaskHistoryPresentation.ActionKey(action);
}

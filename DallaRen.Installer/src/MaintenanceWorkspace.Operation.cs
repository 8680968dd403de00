/*
 * Runs the maintenance workspace's operation task page: it tears the workspace down, builds the
 * task editor view, and drives activation, reconnect, abandon-upgrade and restore-review flows
 * against the coordinator. Buttons built here hand their work to Run with a busy-text key, and the
 * flows call back into RenderTaskEditor, RefreshOperation and MutateOperation. Before each await,
 * the long flows capture operationId.Text, targetRevision and operationSelectionRevision and
 * compare them again afterwards, so a result that arrives after the page has moved on is dropped.
 * Flags such as closed, cancelAsking, abandonSending and activationStage are shared across these
 * methods and stop actions from running twice or after disposal. The Preview members expose the
 * same state and entry points the buttons use.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace
{
    /// <summary>
    /// Teardown runs in a set order: mark closed, stop background work, drop onboarding and pending
    /// activation state, unhook events, dispose progress and runtime helpers, blank every secret
    /// field, and only then await the coordinator's disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Set first so that AutoActivate, AbandonUpgrade's Current check and
        // OpenUpgradeRestoreReview all stop when they resume after an await.
        closed = true;
        CloseServiceMonitor();
        try
        {
            // Onboarding is stopped only when its exit was not already acknowledged. The empty
            // catch keeps a failure here from skipping the rest of the teardown.
            if (!onboardingExitAcknowledged)
            {
                await StopOnboardingAsync();
            }
        }
        catch
        {
        }
        onboarding = null;
        retiredOnboarding.Clear();
        CancelProductSelection();
        // Activation codes are cleared in every place they are held: the upfront code, the pending
        // pair, and the upfront dialog's input box.
        upfrontActivationCode = "";
        pendingActivation = null;
        upfrontActivationDialog?.Hide();
        if (upfrontActivationInput != null)
        {
            upfrontActivationInput.Password = "";
        }
        SyncObservationPower("", null);
        if (tierChanged != null)
        {
            InstallerLayout.TierChanged -= tierChanged;
        }
        requestProgress.Dispose();
        progress.Dispose();
        ownership.Clear();
        timer.Stop();
        runtimeBackups.Dispose();
        runtimeUninstall.Dispose();
        // The event handler is detached before the coordinator is awaited for disposal, so OnEvent
        // is not called on a workspace that is being torn down.
        coordinator.EventReceived -= OnEvent;
        // Every password-style field is blanked, so credentials and codes do not stay in the
        // controls after disposal.
        password.Password = "";
        passphrase.Password = "";
        sudoPassword.Password = "";
        secretValues.Password = "";
        activation.Password = "";
        await coordinator.DisposeAsync();
    }

    // The service already reports `needs-activation`, because it owns the request
    // and reports the clients waiting for a code. Showing it ALSO as a background
    // refresh left the editor rebuilding every few seconds, which threw away the
    // keystroke in progress: the user could send code1 but had to retype for code2.
    // While the client's own activation request is in flight, keep presenting
    // "Connecting to DallaRen", and never arm a background watch for that revision.
    private bool ActivationInFlight(string state)
    {
        // All three conditions must hold. For example, a Submitting stage for operation "A" while
        // operationId shows "B" gives false, and so does any state other than needs-activation.
        return activationStage != ActivationStage.None && activationStageTask == operationId.Text && state == "needs-activation";
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the command-task test reads (commandTask non-empty and
    /// equal to the shown id). An empty commandTask never matches. Nothing counts while the
    /// operation is connected or no command is running.
    /// </summary>
    private bool TaskAwaitingAnswer =>
        !operationConnected && commandActive && (taskBusyKey == "installerBusyReadTask" || commandTask.Length > 0 && commandTask == operationId.Text);

    /// <summary>
    /// This is the narrower case of TaskAwaitingAnswer: a read is under way, not some other
    /// command.
    /// </summary>
    private bool TaskReading => TaskAwaitingAnswer && taskBusyKey == "installerBusyReadTask";

    /// <summary>
    /// Checked in priority order: an awaited answer wins over a poll retry, a retry wins over a
    /// missing task, and Lost is the fallback when none of these apply.
    /// </summary>
    private TaskUnanswered Unanswered => TaskAwaitingAnswer ? TaskUnanswered.Reading :
        pollRetrying ? TaskUnanswered.Retrying :
        taskMissing ? TaskUnanswered.Missing : TaskUnanswered.Lost;

    /// <summary>
    /// Invoked by the launch button only when LaunchClient is null.
    /// </summary>
    public Action? InstallClient { get; set; }

    public Func<Task>? RefreshClientLaunch { get; set; }

    internal Task PreviewVerifyCompletion() => VerifyCompletion();

    /// <summary>
    /// Takes the same Run path the resume and refresh work use, with the generic working text and
    /// no action tag.
    /// </summary>
    public Task PreviewReconnect()
    {
        return Run(RefreshOperation, true, null, false, "installerProgressWorking", false);
    }

    /// <summary>
    /// Matches the reconnect button's Run call, except that the action tag is null instead of
    /// "reconnect".
    /// </summary>
    public Task PreviewUserReconnect()
    {
        return Run(ReconnectTask, true, null, false, "installerBusyReadTask", true);
    }

    internal bool PreviewCancelDialogOpen => cancelAsking;

    /// <summary>
    /// The cancel gate is keyed by the operation id currently shown, so switching operations
    /// changes the answer.
    /// </summary>
    internal bool PreviewCancelPending => cancelGate.Pending(operationId.Text);

    internal Task PreviewCancelAgain() => Run(CancelTask, false, null, false, "installerProgressWorking");

    internal (string Failure, string Code, bool Visible) PreviewReconnectFailure =>
        (reconnectLine.Text, reconnectCode.Text, reconnectBlock.Visibility == Visibility.Visible);

    public void PreviewPollRetrying()
    {
        ShowPollRetrying("TARGET_BUSY", false);
    }

    public void PreviewTaskMissing()
    {
        ShowTaskMissing("OPERATION_NOT_FOUND");
    }

    internal (StatusKind Kind, string Heading) PreviewTaskHeading =>
        (taskHeader.Kind, taskHeader.TitleBlock.Text);

    internal IReadOnlyList<(string Text, FooterRole Role, bool Visible, bool Enabled)> PreviewTaskFooter =>
        operationLayout.FooterButtons.Select(item => (item.Button.Content as string ?? "", item.Role, item.Visible, item.Button.IsEnabled)).ToList();

    internal void PreviewTypeActivationCode(string code)
    {
        activation.Password = code;
    }

    /// <summary>
    /// Stores the code as pending for the shown operation before refreshing. AutoActivate consumes
    /// the pair only when it still matches operationId.Text and the connected row is in
    /// needs-activation.
    /// </summary>
    internal async Task PreviewActivationEnteredFirst(string code)
    {
        pendingActivation = (operationId.Text, code);
        await RefreshOperation();
    }

    /// <summary>
    /// Locked is the inverse of the activation box's IsEnabled. State carries the automation names
    /// of the stage children in display order.
    /// </summary>
    internal (string Entered, bool Open, bool Locked, bool PausedVisible, bool TaskBar, bool OwnsProgress, string[] State) PreviewActivationPage =>
        (activation.Password,
            taskLicense?.Visibility == Visibility.Visible,
            !activation.IsEnabled,
            compositeState.Visibility == Visibility.Visible,
            progress.Visibility == Visibility.Visible,
            requestProgress.Visibility == Visibility.Visible,
            operationStages.Children.Select(child => AutomationProperties.GetName(child)).ToArray());

    private FrameworkElement BuildOperationEditor()
    {
        // Children are added top to bottom in the order they appear on the page: header, reconnect
        // notice, composite state, license card, failure block, onboarding, progress, stages,
        // results, connection card, then proof and details.
        StackPanel content = new()
        {
            Spacing = 16
        };

        // The reconnect code wraps and can be selected, so the user can copy it.
        reconnectCode.TextWrapping = TextWrapping.Wrap;
        reconnectCode.IsTextSelectionEnabled = true;
        reconnectBlock.Children.Add(reconnectLine);
        reconnectBlock.Children.Add(reconnectCode);
        content.Children.Add(taskHeader);
        content.Children.Add(reconnectBlock);

        // The customer's current state, assembled from the same evidence the
        // diagnostics below present: what the client reports, what connection it
        // believes in, and what that connection authorises. See CompositeState.
        content.Children.Add(compositeState);

        // Marks the task title as a level-2 heading for assistive technology.
        AutomationProperties.SetHeadingLevel(taskHeader.TitleBlock, AutomationHeadingLevel.Level2);

        activation.PlaceholderText = text("installerTaskActivationPlaceholder");
        // accessibleFields pairs each control with the localisation key of its label.
        accessibleFields.Add((activation, "installerTaskActivationLabel"));
        taskLicense = InstallerParts.Card(
            InstallerParts.Field(text("installerTaskActivationLabel"), activation));
        // The activation card starts collapsed.
        taskLicense.Visibility = Visibility.Collapsed;
        content.Children.Add(taskLicense);

        // The where and support lines share the help line's 24-pixel left indent, so all three sit
        // under the failure line.
        taskFailureHelp.Margin = new Thickness(24, 0, 0, 0);
        taskFailureWhere.TextWrapping = taskFailureSupport.TextWrapping = TextWrapping.Wrap;
        taskFailureWhere.Margin = taskFailureSupport.Margin = taskFailureHelp.Margin;
        taskFailure.Children.Add(taskFailureLine);
        taskFailure.Children.Add(taskFailureHelp);
        taskFailure.Children.Add(taskFailureWhere);
        taskFailure.Children.Add(taskFailureSupport);
        content.Children.Add(taskFailure);
        content.Children.Add(BuildOnboarding());
        content.Children.Add(progress);
        content.Children.Add(operationStages);
        taskResults = InstallerTheme.Card(resultRows);
        content.Children.Add(taskResults);

        StackPanel proof = new()
        {
            Spacing = 12
        };
        StackPanel diagnostics = Panel();
        diagnostics.Children.Add(operationTargetLabel);
        diagnostics.Children.Add(taskNotice);
        StackPanel facts = Panel();
        facts.Children.Add(diagnostics);
        facts.Children.Add(operationFacts);
        facts.Children.Add(operationRelations);
        facts.Children.Add(taskError);
        facts.Children.Add(Details("installerTaskAllSteps", operationStepDetails));

        // Resume goes through MutateOperation("Resume"), the same call ActivateCurrentTask makes
        // after a successful activation.
        resume = LocalizedButton("installerTaskResume", async () => await Run(() => MutateOperation("Resume"), true, "resume", false, "installerBusyResume", true));
        recovery = RecoveryChoice("installerRestore", "installerEditorRestoreCondition", OpenUpgradeRestoreReview);
        recoveryOptions = Details("installerEditorLaterActions", recoveryChoices);
        proof.Children.Add(recoveryOptions);
        Button copyServiceUrl = LocalizedButton("installerWorkflowCopyAddress", async () => await Run(CopyTaskAddress, true, "copy-address", false, "installerProgressWorking", false));
        // The target is chosen inside the lambda, so it reflects the row at click time: a
        // completed operation is checked with VerifyCompletion, anything else (including no row)
        // with VerifyConnectionStatus.
        Button verifyConnection = LocalizedButton("installerVerifyConnection",
            async () => await Run(() => currentOperation is { } operation && Value(operation, "state") == "completed"
                ? VerifyCompletion()
                : VerifyConnectionStatus(), true, "verify-connection", false, "installerBusyCheckConnection"));
        Grid connectionAddress = new()
        {
            ColumnSpacing = 8
        };
        // Column 0 takes the remaining width for the address field. Columns 1 and 2 size to the
        // copy and verify buttons.
        connectionAddress.ColumnDefinitions.Add(new ColumnDefinition());
        connectionAddress.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        connectionAddress.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        connectionAddress.Children.Add(InstallerParts.Field(text("installerClientConnection"), connectionUrl));
        accessibleFields.Add((connectionUrl, "installerClientConnection"));
        // Bottom alignment lines the buttons up with the field's input rather than its label.
        foreach ((Button button, int column) in new[] { (copyServiceUrl, 1), (verifyConnection, 2) })
        {
            button.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(button, column);
            connectionAddress.Children.Add(button);
        }
        taskConnectHint.TextWrapping = TextWrapping.Wrap;
        taskConnection = InstallerParts.Card(connectionAddress, taskConnectHint, connectionStatus);
        content.Children.Add(taskConnection);

        StackPanel operationReferences = Panel();
        Field(operationReferences, "installerOperationId", operationId);
        AddButton(operationReferences, "installerCopyTaskId", CopyTaskId);
        Field(operationReferences, "installerOperations", recentOperations);
        AddButton(operationReferences, "installerInspect", Inspect);
        // The two buttons follow the row's links in opposite directions, through the recoveryOf
        // and recoveryOperationId properties.
        openParent = AddButton(operationReferences, "installerOpenRecoveryParent",
            () => OpenRelated("recoveryOf"));
        openChild = AddButton(operationReferences, "installerOpenRecoveryChild",
            () => OpenRelated("recoveryOperationId"));
        operationReferences.Children.Add(operationOutput);
        accessibleFields.Add((eventOutput, "installerEditorShowLogs"));
        accessibleFields.Add((operationOutput, "installerTaskTechnicalDetails"));

        facts.Children.Add(Details("installerEditorShowLogs", eventOutput));
        facts.Children.Add(operationReferences);
        taskDetails = Details("installerUxTaskDetails", facts);
        proof.Children.Add(taskDetails);
        activateTask = LocalizedButton("installerTaskActivate", async () =>
        {
            await Run(ActivateCurrentTask, true, "activate", false, "installerBusyActivate");
        });
        // Every change to the activation box re-renders the task editor.
        activation.PasswordChanged += (_, _) => RenderTaskEditor();
        content.Children.Add(proof);
        operationLayout.SetBody(BodyKind.Column, content);

        // Unlike most actions here, cancel passes false as Run's second argument.
        cancelOperation = LocalizedButton("installerCancelOperation", async () =>
        {
            await Run(CancelTask, false, "cancel", false, "installerBusyCancel");
        });
        cancelPreparationTask = LocalizedButton("installerTaskCancelPreparation", async () =>
        {
            await Run(ConfirmCancelPreparation, true, "cancel-preparation", false, "installerBusyCancelPreparation");
        });
        removeLocalTask = LocalizedButton("installerTaskRemoveLocalEnvironment", async () =>
        {
            await Run(RemoveUnsubmittedLocal);
        });
        InstallerTheme.Danger(removeLocalTask);
        abandonTask = LocalizedButton("installerTaskAbandonInstall", async () => await Run(AbandonFailedInstall));
        InstallerTheme.Danger(abandonTask);
        abandonUpgradeTask = LocalizedButton("installerTaskAbandonUpgrade", async () => await Run(AbandonUpgrade, false, "abandon-upgrade"));
        InstallerTheme.Danger(abandonUpgradeTask);
        reconnectTask = LocalizedButton("installerHomeReconnect", async () => await Run(ReconnectTask, true, "reconnect", false, "installerBusyReadTask", true));
        // Uses LaunchClient when it is set and falls back to InstallClient otherwise. When both
        // are null, the click does nothing.
        launchTask = LocalizedButton("installerLaunch", async () =>
        {
            if (LaunchClient is { } launch)
            {
                await Run(launch);
            }
            else
            {
                InstallClient?.Invoke();
            }
        });
        returnTask = LocalizedButton("installerEditorReturn", ReturnFromTask, true);
        operationLayout.SetActions(null, [returnTask, cancelOperation, cancelPreparationTask, reconnectTask, launchTask, removeLocalTask, abandonTask, abandonUpgradeTask,
            resume, activateTask, setupCheck, setupSkip, setupCreate, setupBind]);
        // The order above was only a placement request; what the window holds is
        // settled now, before anything asks what is really there.
        operationLayout.ArrangeActions();
        return operationLayout.View;
    }

    // The operation is itself the state owner across a client-caused restart:
    // there is nothing to read until the service can answer again.
    private async Task ReconnectTask()
    {
        // Without task credentials the reconnect stops before either the inspection or the
        // operation refresh.
        if (!await EnsureTaskCredentials())
        {
            return;
        }
        // The inspection runs before the operation row is refreshed.
        await Inspect();
        await RefreshOperation();
    }

    /// <summary>
    /// Declared async void, so callers cannot await it or observe its exceptions.
    /// </summary>
    private async void ReturnFromTask()
    {
        // Nothing happens while a command is active. Otherwise the page leaves only if
        // StopOnboardingAsync reports that onboarding stopped.
        bool canOpenHome = !commandActive;
        // The task page owns the install-or-connect activity while it is showing,
        // so declining that exit leaves the page untouched rather than rebuilding
        // it: the customer asked to keep watching, not to leave.
        if (canOpenHome)
        {
            canOpenHome = await StopOnboardingAsync();
        }
        if (canOpenHome)
        {
            BackRequested?.Invoke();
        }
    }

    private async Task AutoActivate()
    {
        // Yields first, so the checks below run after the caller's current work has continued.
        await Task.Yield();
        if (closed || commandActive)
        {
            return;
        }
        // A pending activation belongs to the exact operation row present when it
        // was requested: any reconnect, poll or mutation may have swapped that row
        // while the customer was deciding, so the match and every part of the
        // service's own statement are read from the CURRENT row, never from state
        // captured earlier.
        if (pendingActivation is not ({ } wantedId, var pendingCode) ||
            wantedId != operationId.Text || !operationConnected ||
            currentOperation is not { } current ||
            Value(current, "state") != "needs-activation" ||
            WorkflowOperationPresentation.CancellationPending(current))
        {
            return;
        }
        // The pending pair is consumed before the attempt, so the same code is not submitted again
        // automatically if the activation fails.
        pendingActivation = null;
        // ActivateCurrentTask reads the code from the activation box, so it is placed there.
        activation.Password = pendingCode;
        await Run(ActivateCurrentTask, true, "activate", false, "installerBusyActivate");
    }

    /// <summary>
    /// Submits the activation code, then resumes the operation through MutateOperation. The stage
    /// fields make ActivationInFlight true for the whole call, and the finally block clears them on
    /// every exit, including throws and early returns.
    /// </summary>
    private async Task ActivateCurrentTask()
    {
        if (!operationConnected || currentOperation is not { } current ||
            Value(current, "state") != "needs-activation" ||
            WorkflowOperationPresentation.CancellationPending(current))
        {
            // Rechecked here because the button or AutoActivate may act on a row that has since
            // changed state.
            throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
        }
        string startedId = operationId.Text;
        // Captured so a change during the call is caught. For example, a revision of 7 that
        // becomes 8 while Activate is pending makes the check after the call throw.
        int startedRevision = targetRevision;
        object target = BoundTarget();
        string environment = CurrentEnvironmentId();
        activationStage = ActivationStage.Submitting;
        activationStageTask = startedId;
        RenderTaskEditor();
        try
        {
            await coordinator.CallAsync("Activate", new
            {
                target,
                environmentId = environment,
                activationCode = activation.Password,
                credentials = Credentials()
            });
            // Resuming is still not None, so ActivationInFlight stays true while the resume runs.
            activationStage = ActivationStage.Resuming;
            // The code is cleared only after Activate returns. If the call throws, the typed code
            // stays in the box.
            activation.Password = "";
            if (startedId != operationId.Text || startedRevision != targetRevision || !operationConnected)
            {
                throw new CoordinatorException("OPERATION_CONNECTION_CHANGED");
            }
            // A cancellation already requested for this operation stands; the
            // activation does not resume it.
            if (currentOperation is { } afterActivation &&
                WorkflowOperationPresentation.CancellationPending(afterActivation))
            {
                return;
            }
            // The service records activation by advancing the operation revision,
            // so this continues through the ordinary CAS path. Current activation
            // state remains authoritative and stale attempts are rejected there.
            taskBusyKey = "installerBusyResume";
            // The busy text switches to resume before the mutation starts.
            requestProgress.Update(requestProgressId, taskBusyKey, commandActive, null, null, RequestBarVisible);
            RenderTaskEditor();
            await MutateOperation("Resume");
        }
        finally
        {
            activationStage = ActivationStage.None;
            activationStageTask = "";
        }
    }

    private bool CanCancelTask()
    {
        // Cancelling is offered only on a connected row whose state allows it and that has no
        // cancellation already pending.
        return operationConnected && currentOperation is { } operation && WorkflowOperationPresentation.CanCancel(operation) &&
            !WorkflowOperationPresentation.CancellationPending(operation);
    }

    private bool CanAbandonUpgrade()
    {
        // Requires an inspection report with an environment object, whose releaseTier is passed
        // along with the target's transport.
        return operationConnected && currentOperation is { } operation && operationTarget is { } target &&
            inspection is { } report && report.TryGetProperty("environment", out JsonElement environment) &&
            WorkflowOperationPresentation.CanAbandonUpgrade(operation, Value(target, "transport"),
                Value(environment, "releaseTier"), report);
    }

    // Exit a failed upgrade without restoring. A row already marked
    // `UPDATE_RESTORE_REQUESTED` goes to the restore review instead, so there is
    // always a path onward.
    private async Task AbandonUpgrade()
    {
        // Returns while any confirmation is open, while an abandon is already being sent, or when
        // abandoning is not allowed.
        if (cancelAsking || abandonSending || !CanAbandonUpgrade())
        {
            return;
        }
        string wantedId = operationId.Text;
        int wantedRevision = targetRevision;
        long wantedSelection = operationSelectionRevision;
        // True only while the workspace is open and the operation id, target revision and
        // selection revision all match the values captured above.
        bool Current(string id, int revision, long selection) => !closed && id == operationId.Text
            && revision == targetRevision && selection == operationSelectionRevision;
        // A row already marked this way skips the confirmation dialog and goes straight to the
        // restore review.
        if (currentOperation is { } row && Value(row, "errorCode") == "UPDATE_RESTORE_REQUESTED")
        {
            await OpenUpgradeRestoreReview();
            return;
        }
        ContentDialog confirmation = InstallerDialog.Create(workspaceRoot.XamlRoot, text("installerTaskAbandonUpgrade"),
            DialogKind.Destructive, [InstallerDialog.Paragraph(text("installerTaskAbandonUpgradeBody"))],
            text("installerTaskAbandonUpgradeConfirm"), text("installerTaskCancelKeep"));
        // cancelAsking is the same flag the cancel dialog reports, so a second abandon click while
        // this dialog is open returns at the guard above.
        cancelAsking = true;
        bool confirmed;
        try
        {
            confirmed = await DialogGate.ShowAsync(confirmation) == ContentDialogResult.Primary;
        }
        finally
        {
            cancelAsking = false;
        }
        // Rechecked after the dialog, because the selection, revision or allowed actions may have
        // changed while the user was deciding.
        if (!confirmed || !Current(wantedId, wantedRevision, wantedSelection) || !CanAbandonUpgrade())
        {
            return;
        }
        // Claimed before the Pipe call, exactly as a cancel is claimed: a second
        // click must never authorise a second decision.
        abandonSending = true;
        RenderTaskEditor();
        try
        {
            JsonElement result = await coordinator.CallAsync("AbandonUpgrade", new
            {
                target = BoundTarget(),
                environmentId = CurrentEnvironmentId(),
                operationId = wantedId,
                credentials = Credentials()
            });
            // A reply that arrives after the page has moved on is dropped without refreshing.
            if (!Current(wantedId, wantedRevision, wantedSelection))
            {
                return;
            }
            await RefreshAfterCommand(result);
            // If the refreshed row still says `UPDATE_RESTORE_REQUESTED`, the
            // restore review is the exit that fits what the service reported.
            if (Current(wantedId, wantedRevision, wantedSelection) && currentOperation is { } after &&
                Value(after, "errorCode") == "UPDATE_RESTORE_REQUESTED")
            {
                await OpenUpgradeRestoreReview();
            }
        }
        finally
        {
            // Released on every exit, including a failed call, so the button becomes usable again.
            abandonSending = false;
            RenderTaskEditor();
        }
    }

    private async Task OpenUpgradeRestoreReview()
    {
        // The exact operation this review is about, read off the card the user is
        // looking at, together with the selection and operation revisions the page
        // was rendered against.
        if (currentOperation is not { } parent || Value(parent, "state") != "needs-recovery")
        {
            return;
        }
        string requestedParent = operationId.Text;
        int requestedRevision = targetRevision;
        long requestedSelection = operationSelectionRevision;
        await InspectBackups();
        // A selection change during the inspection stops here rather than
        // building a second editor over the first.
        if (closed || requestedParent != operationId.Text || requestedRevision != targetRevision ||
            requestedSelection != operationSelectionRevision)
        {
            return;
        }
        // The restore editor is aimed at the parent operation that was captured before the
        // inspection.
        recoveryOf.Text = requestedParent;
        SetAction("restore");

        // Preselects the backup entry whose Tag equals the parent id. When none matches, the
        // current selection is kept.
        ComboBoxItem? parentRow = backups.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == requestedParent);
        if (parentRow != null)
        {
            backups.SelectedItem = parentRow;
        }
        // The module list comes from the row's plan.modules, which is expected to be a JSON array.
        // Null entries become empty strings.
        if (parent.TryGetProperty("plan", out JsonElement plan) &&
            plan.TryGetProperty("modules", out JsonElement savedModules))
        {
            PopulateRestoreModules(savedModules.EnumerateArray().Select(m => m.GetString() ?? ""));
        }
        // Confirmation starts unchecked, so the restore needs a fresh confirmation each time the
        // review opens.
        confirmRestore.IsChecked = false;
        SelectPage("installerBackups");
    }
}

/*
 * Manages the installer's maintenance workspace screen: page switching, building localized
 * buttons, assembling target and credential payloads, and re-rendering controls whenever state
 * changes. SelectPage moves the shared request progress display and feedback bar onto the layout
 * of the page being shown, then re-renders editors specific to that page. Buttons built here
 * register their localization keys in labels and accessibleFields, and RefreshLabels walks those
 * lists to re-apply text. Invalidate discards the current plan when inputs change, and
 * ResetTargetState clears all state tied to a target. RenderActions works out which actions are
 * offered from the inspection result and can force the selection back to install or repair.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    private void SelectPage(string key)
    {
        // Requests for the review key are served by the resources page, so pages is never looked
        // up with the review key itself.
        if (key == "installerWorkflowReviewTitle")
        {
            key = "installerResources";
        }
        // The progress display is detached from the previous host first, because a XAML element
        // can have only one parent and attaching it elsewhere while still parented would throw.
        if (requestProgressHost is not null)
        {
            requestProgressHost.Content = null;
        }
        // An unknown key throws from the dictionary indexer; a page whose Tag is not an
        // InstallerLayout leaves the progress display detached.
        requestProgressHost = (pages[key].Tag as InstallerLayout)?.ProgressHost;
        if (requestProgressHost is not null)
        {
            requestProgressHost.Content = requestProgress;
        }
        // The feedback bar follows the same detach-then-attach order as the progress display, for
        // the same single-parent reason.
        feedbackLayout?.ReleaseFeedback(feedback);
        feedbackLayout = pages[key].Tag as InstallerLayout;
        feedbackLayout?.HostFeedback(feedback, text("installerClose"));
        navigation.Content = pages[key];
        CurrentPage = key;
        // Leaving the resources page clears the plan-discarded notice, so it does not reappear
        // when the user returns later.
        if (key != "installerResources")
        {
            planDiscardedNotice = false;
        }
        // These renders come after CurrentPage is assigned because RequestBarVisible reads
        // CurrentPage.
        RenderDeploymentChrome();
        UpdateRequestBar();
        // Only the targets and operations pages rebuild their editors when they are entered.
        if (key == "installerTargets")
        {
            RenderTargetEditor();
        }
        else if (key == "installerOperations")
        {
            RenderOperationControls();
            RenderTaskEditor();
        }
        // Subscribers are notified last, once navigation content, hosts and CurrentPage all agree.
        PageChanged?.Invoke(key);
    }

    /// <summary>
    /// Passes whether the operations page is current, so the presentation rule can vary the bar by
    /// page.
    /// </summary>
    private bool RequestBarVisible => TaskProgressPresentation.RequestBarVisible(commandActive,
        CurrentPage == "installerOperations", commandTask, operationId.Text, progress.IsRunning);

    private void UpdateRequestBar()
    {
        // Visibility is changed only while a command is active and the workspace is open;
        // otherwise the bar keeps its current state.
        if (commandActive && !closed)
        {
            requestProgress.SetVisible(RequestBarVisible);
        }
    }

    internal ProgressDisplay RequestProgress => requestProgress;

    /// <summary>
    /// Shows a warning feedback bar with the caller's title and message plus two fixed localization
    /// keys, with no command running.
    /// </summary>
    internal void PreviewFeedbackOpen(string title, string message)
    {
        ShowFeedback(title, message, InfoBarSeverity.Warning, "installerCoordinatorWorking",
            "installerWorkflowRetryHint");
    }

    internal void PreviewFeedbackClose()
    {
        DismissFeedback();
    }

    /// <summary>
    /// Uses a fixed request id and passes shown for both flags, so the strip appears or disappears
    /// as a whole.
    /// </summary>
    internal void PreviewRequestStrip(bool shown)
    {
        requestProgress.Update("preview-request", "installerCoordinatorWorking", shown, null, null,
            shown);
    }

    /// <summary>
    /// Registering the key in both lists lets RefreshLabels rewrite the caption and the automation
    /// name after a language change.
    /// </summary>
    private Button LocalizedButton(string key, System.Action callback, bool primary = false)
    {
        Button button = InstallerTheme.Button(text(key), callback, primary);
        labels.Add((button, key));
        accessibleFields.Add((button, key));
        return button;
    }


    /// <summary>
    /// The style lookup throws if the application resources lack InstallerActionStyle;
    /// buttonParents records which panel holds each button.
    /// </summary>
    private Button ActionButton(StackPanel parent, string key)
    {
        var button = new Button
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["InstallerActionStyle"],
            MinHeight = 32,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Label(button, key);
        accessibleFields.Add((button, key));
        AutomationProperties.SetName(button, text(key));
        parent.Children.Add(button);
        buttonParents[button] = parent;
        return button;
    }

    /// <summary>
    /// Exclusive buttons ignore clicks while another command is active; non-exclusive ones run
    /// regardless.
    /// </summary>
    private Button AddButton(StackPanel parent, string key, Func<Task> callback, bool exclusive = true)
    {
        Button button = ActionButton(parent, key);
        button.Click += async (_, _) =>
        {
            if (exclusive && commandActive) return;
            // Disabling the button for the run blocks a second click from starting the callback
            // again.
            button.IsEnabled = false;
            try
            {
                await Run(callback, exclusive, key);
            }
            finally
            {
                // Runs in finally so the button comes back and action enablement is recomputed
                // even when the callback throws.
                button.IsEnabled = true;
                RenderActions();
            }
        };
        return button;
    }


    private Button AddPickButton(StackPanel parent, string key, Func<Task<string>> choose, Action<string> chosen)
    {
        Button button = ActionButton(parent, key);
        // Picking and applying the result are both left to Pick, which receives the button itself.
        button.Click += async (_, _) => await Pick(button, choose, chosen);
        return button;
    }

    /// <summary>
    /// Returns the selected item's Tag string, or fallback when nothing is selected or the Tag is
    /// not a string.
    /// </summary>
    private static string Selected(ComboBox control, string fallback = "") =>
        (control.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;


    private string ModuleName(string id)
    {
        MaintenanceModule? module = MaintenancePresentation.Modules.FirstOrDefault(module => module.Id == id);
        // An id with no matching module is shown raw instead of a localized label.
        return module is null ? id : text(module.LabelKey);
    }

    private static string Value(JsonElement value, string key) => MaintenancePresentation.Text(value, key);

    private static string Format(JsonElement value) => OperationPresentation.Format(value);

    /// <summary>
    /// Always false until an inspection result exists.
    /// </summary>
    private bool Supports(string capability)
        => inspection is { } value && MaintenancePresentation.HasCapability(value, capability);

    /// <summary>
    /// A module is sent only if it is checked, allowed, and not a key in planDependencies.
    /// </summary>
    private string[] SelectedModules() => [.. modules.Where(pair => pair.Value.IsChecked == true && ModuleAllowed(pair.Key) &&
        !planDependencies.ContainsKey(pair.Key)).Select(pair => pair.Key)];

    private string[] RestoreSelection() =>
        [.. restoreModules.SelectedItems.OfType<ListViewItem>().Select(item => (string)item.Tag!)];

    /// <summary>
    /// Fields used only by SSH are blank or zero for other transports; servicePort is 10000 only
    /// for SSH with that option selected, else 0. Platform falls back to linux/amd64 when nothing
    /// is selected.
    /// </summary>
    private object Target() => new
    {
        id = targetId.Text.Trim(),
        platform = Selected(platform, "linux/amd64"),
        transport = Transport,
        host = Transport == "ssh" ? host.Text.Trim() : "",
        port = Transport == "ssh" ? (int)port.Value : 0,
        user = Transport == "ssh" ? user.Text.Trim() : "",
        hostKey = Transport == "ssh" ? hostKey.Text.Trim() : "",
        servicePort = Transport == "ssh" && Selected(servicePorts) == "10000" ? 10000 : 0
    };

    /// <summary>
    /// Only the secret for the chosen authentication mode is filled in; the sudo password is
    /// included whatever the mode.
    /// </summary>
    private object Credentials() => new
    {
        password = Selected(authentication) == "password" ? password.Password : "",
        privateKey = Selected(authentication) == "key" ? privateKey.Text : "",
        passphrase = Selected(authentication) == "key" ? passphrase.Password : "",
        sudoPassword = sudoPassword.Password
    };

    /// <summary>
    /// Yields a task only when a plan exists and the stored operation target's address equals the
    /// one asked for; otherwise null.
    /// </summary>
    internal OutstandingTask? PendingOperation(string address) => draft.Plan is not null &&
        operationTarget is { } selected && Value(selected, "address") == address ? new(
            Value(selected, "operationId"), selected, draft.Plan.Value) : null;

    private void Invalidate(InvalidationReason reason = InvalidationReason.Reset, bool userEdit = false)
    {
        // Captured before draft.Invalidate clears the plan, so the notice can tell whether a plan
        // was actually discarded.
        bool hadPlan = draft.Plan.HasValue;
        if (userEdit)
        {
            lastOutcome = null;
            if (hadPlan)
            {
                planDiscardedNotice = true;
            }
        }
        ClearPlanDependencies();
        draft.Invalidate();
        apply.IsEnabled = false;
        planDescription = null;
        parsedPlan = null;
        planSummary.Text = "";
        planOutput.Text = "";
        RenderResourcePresentation();
        // The review page shows a plan that no longer exists, so the user is moved back to
        // resources.
        if (CurrentPage == "installerWorkflowReviewTitle")
        {
            SelectPage("installerResources");
        }
        DiagnosticJournal.Write(new UiInvalidateEvent(reason, draft.Revision));
        // Product selection is queued again only for user edits of these reasons, not for
        // programmatic resets.
        if (userEdit && reason is InvalidationReason.TargetField or InvalidationReason.Action
            or InvalidationReason.Transport or InvalidationReason.ModuleSelection
            or InvalidationReason.NativeProfile or InvalidationReason.ManagedProduct)
        {
            QueueProductSelection();
        }
    }

    /// <summary>
    /// The reset runs inside Programmatic, so the field changes it makes count as programmatic
    /// rather than user edits.
    /// </summary>
    private void TargetChanged() => Programmatic(ResetTargetState);

    private void ResetTargetState()
    {
        RetireOnboarding();
        CancelProductSelection();
        ClearPlanDependencies();
        upfrontActivationCode = "";
        pendingActivation = null;
        chosenProductVersion = "";
        productCurrentVersion = "";
        productHistoryKey = "";
        productHistorySupported = false;
        productHistoryState = ProductHistoryState.NotRead;
        productSelectionValid = false;
        RememberedTask = null;
        targetInspectionFresh = false;
        targetErrorCode = "";
        // Revision counters are incremented rather than zeroed, so any revision captured before
        // the reset no longer matches afterwards.
        targetRevision++;
        connectionRevision++;
        planDiscardedNotice = false;
        operationObservationRevision++;
        completionObservationRevision++;
        completionChecking = false;
        completionVerified = false;
        completionReadbackVerified = false;
        timer?.Stop();
        operationId.Text = "";
        operationTarget = null;
        currentOperation = null;
        operationConnected = false;
        composite = null;
        targetId.Text = "";
        hostKey.Text = "";
        password.Password = "";
        passphrase.Password = "";
        sudoPassword.Password = "";
        connectionUrl.Text = "";
        connectionStatus.Text = "";
        inspection = null;
        diagnosticOutput.Text = "";
        backupData = [];
        selectedBackup = null;
        backups.Items.Clear();
        recentOperations.Items.Clear();
        restoreModules.Items.Clear();
        confirmRestore.IsChecked = false;
        recoveryOf.Text = "";
        backupList = BackupListState.NotRead;
        backupFailureCode = "";
        // Rendering comes after every field is cleared, so the controls show the empty state in
        // one pass.
        RenderActions();
        RenderDiagnostics();
        RenderBackup();
        RenderTargetEditor();
    }

    private void RenderTargetFields()
    {
        sshFields.Visibility = Transport == "ssh" ? Visibility.Visible : Visibility.Collapsed;
        passwordFields.Visibility = Selected(authentication) == "password" ? Visibility.Visible : Visibility.Collapsed;
        keyFields.Visibility = Selected(authentication) == "key" ? Visibility.Visible : Visibility.Collapsed;
        // The platform picker stays disabled whatever the transport or authentication mode.
        platform.IsEnabled = false;
        RenderTargetEditor();
    }


    private void SetAction(string id)
    {
        // settingAction marks the selection change as programmatic and is reset in finally; First
        // throws if no item has the given tag.
        settingAction = true;
        try
        {
            action.SelectedItem = action.Items.OfType<ComboBoxItem>().First(item => (string)item.Tag! == id);
        }
        finally { settingAction = false; }
    }

    private void RenderActions()
    {
        bool manageable = inspection is { } value && MaintenancePresentation.CanManageInspection(value);
        foreach (ComboBoxItem item in action.Items.OfType<ComboBoxItem>())
        {
            // Install is always visible; other actions need a manageable inspection, and restore
            // shows only while it is already the current action.
            item.Visibility = ((string)item.Tag! == "install" || manageable) &&
                ((string)item.Tag! != "restore" || Action == "restore")
                ? Visibility.Visible : Visibility.Collapsed;
        }
        // Example: with no inspection, manageable is false, so only install stays visible, the
        // selection is forced to install and the rest is skipped.
        if (!manageable && Action != "install")
        {
            SetAction("install");
            return;
        }
        // Rollback needs both the rollback capability and an official release tier; otherwise a
        // selected rollback is switched to repair.
        bool rollbackTier = Supports("rollback") && inspection is { } block &&
            block.TryGetProperty("environment", out JsonElement environment) &&
            Value(environment, "releaseTier") == "official";
        rollbackAllowed = rollbackTier;
        if (rollbackItem is not null) rollbackItem.IsEnabled = rollbackTier;
        rollbackNote.Text = text(Action == "rollback" ? "installerRollbackImpact" : "installerRollbackAvailability");
        rollbackNote.Visibility = Action == "rollback" ? Visibility.Visible : Visibility.Collapsed;
        if (Action == "rollback" && !rollbackTier)
        {
            SetAction("repair");
            return;
        }
        if (restorePlan is not null)
        {
            // A null selectedBackup makes the count comparison false, so restore planning also
            // needs a chosen backup that covers modules, a selection and the confirmation.
            restorePlan.IsEnabled = manageable && BackupListPresentation.Restorable(recoveryOf.Text,
                Supports("module-data-restore-v1")) && selectedBackup?.CoveredModules.Count > 0 && RestoreSelection().Length > 0 &&
                confirmRestore.IsChecked == true && !commandActive;
        }
        RenderModuleAvailability();
        RenderOperationControls();
    }

    private void RenderOperationControls()
    {
        string operationState = currentOperation is { } operation ? Value(operation, "state") : "";
        if (resume is not null)
        {
            resume.IsEnabled = currentOperation is { } mutable &&
                InstallerOperationPolicy.CanMutate(mutable, operationConnected, commandActive, "Resume");
        }
        if (cancelOperation is not null)
        {
            // Passes false for the active-command flag, so cancel stays possible while a command
            // runs, but not while a cancel for this operation id is pending.
            cancelOperation.IsEnabled = currentOperation is { } cancellable &&
                InstallerOperationPolicy.CanMutate(cancellable, operationConnected, false, "Cancel") &&
                !cancelGate.Pending(operationId.Text);
        }
        string releaseTier = inspection is { } block && block.TryGetProperty("environment", out JsonElement environment)
            ? Value(environment, "releaseTier") : "";
        if (recovery is not null)
        {
            // Recovery is offered only for a connected operation in a needs-recovery or failed
            // state, with the recovery-plan capability and the cancellation not yet settled.
            recovery.IsEnabled = operationConnected && !commandActive && Supports("recovery-plan") &&
                (operationState == "needs-recovery" || operationState == "failed") &&
                currentOperation is { } active && inspection is { } verified &&
                WorkflowOperationPresentation.CanOfferRestore(active, releaseTier, verified) &&
                !cancellationSettled;
        }
        if (openParent is not null)
        {
            // Each link is shown only when the operation carries the matching relation id.
            openParent.Visibility = Relation("recoveryOf").Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        if (openChild is not null)
        {
            openChild.Visibility = Relation("recoveryOperationId").Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public void RefreshLabels()
    {
        // Hosting the feedback again refreshes its close-button text in the new language.
        feedbackLayout?.HostFeedback(feedback, text("installerClose"));
        foreach ((ContentControl control, string key) in labels)
        {
            control.Content = text(key);
        }
        foreach ((TextBlock block, string key) in textLabels)
        {
            block.Text = text(key);
        }
        foreach ((FrameworkElement element, string key) in accessibleFields)
        {
            AutomationProperties.SetName(element, text(key));
        }
        runtimeBackups.RefreshLabels();
        runtimeUninstall.RefreshLabels();
        ownership.RefreshLabels();
        RenderActions();
        RenderBackup();
        RenderResource();
        RenderDiagnostics();
        RenderModuleAvailability();
        existingAddress.PlaceholderText = text("installerWorkflowAddressExample");
        RenderExistingConnection();
        // The plan and operation views are redrawn only when there is a plan or operation to show.
        if (draft.Plan is { } plan)
        {
            RenderPlan(plan);
        }
        if (currentOperation is { } operation)
        {
            RenderOperationPresentation(operation, !operationConnected);
        }
        RenderDeploymentEditor();
        RenderTargetEditor();
    }
}

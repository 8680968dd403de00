/*
 * Builds and refreshes the deployment screens of the maintenance workspace: the shared header
 * chrome for the target, deployment and operation layouts, the module check boxes, the input
 * locks, the back and cancel buttons, and the target editor page. Headers are created lazily and
 * cached per layout in deploymentHeaders, and each step's stepper model is rebuilt only when its
 * signature in deploymentStepperSignatures changes. Most controls read shared flags such as
 * commandActive, releaseCancellation, RestoreReview and deploymentFlow, so callers rerender the
 * chrome, input lock or cancel actions after changing them. The syncingChoices flag marks check
 * box writes made by code, so they are not handled as user choices. CheckTarget drives the move
 * from the target page to the resources page once inspection finds an available target.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Builds the back button, caption, place text and stepper for one layout; step is 0 for
    /// target, 1 for deployment and 2 for operation, and it is captured by the click handler.
    /// </summary>
    DeploymentHeader CreateDeploymentHeader(InstallerLayout layout, int step)
    {
        InstallerBackHeader header = new();
        Button returnButton = header.Back;
        TextBlock caption = header.Label;
        // The flags are read when the button is clicked, not when the header is built, so one
        // cached header follows later mode changes; a click while a command runs does nothing.
        returnButton.Click += (_, _) =>
            {
                if (commandActive) {
                    return;
                }
                if (step == 2) {
                    ReturnFromTask();
                } else if (step == 1 && RestoreReview) {
                    SelectPage("installerBackups");
                } else if (deploymentFlow && step == 1) {
                    SelectPage("installerTargets");
                    RenderTargetEditor();
                } else {
                    BackRequested?.Invoke();
                }
            };
        TextBlock place = InstallerTheme.Text("");
        place.TextWrapping = TextWrapping.NoWrap;
        place.TextTrimming = TextTrimming.CharacterEllipsis;
        InstallerParts.StepperPart steps = InstallerParts.Stepper();
        // Every size change of the layout's view resizes the stepper to the toolbar width that
        // FramePolicy derives from the new width.
        layout.View.SizeChanged += (_, e) => steps.Resize(FramePolicy.ToolbarWidth(e.NewSize.Width));
        // Chrome lives in the fixed header; the detail names each view exactly once.
        place.MaxWidth = 300;
        // On the deployment step the tabs are taken out of the navigation row, since
        // RenderDeploymentChrome later places layout.Tabs as the navigation center and an element
        // can have only one parent.
        if (step == 1) {
            layout.NavigationRow.Children.Remove(layout.Tabs);
        }
        layout.SetSubpageNavigation(header, null, place);
        return new DeploymentHeader(returnButton, caption, place, steps);
    }

    /// <summary>
    /// For each of the three layouts, creates the header on first use, then refreshes the back
    /// label and enabled state, the operation title, the target text and tooltip, the navigation
    /// center and the stepper model, and finally the cancel buttons.
    /// </summary>
    void RenderDeploymentChrome()
    {
        using RenderMeter.Scope profile = RenderMeter.Enter("deploymentChrome");
        // Each stepper state takes its label from keys at the same index, so the step lists used
        // below must not have more than three entries.
        string[] keys =
            [
                "installerDeploymentLocation",
                "installerEditorModules",
                "installerDeploymentExecution"
            ];
        foreach ((InstallerLayout layout, int step) in new (InstallerLayout Layout, int Step)[]
            {
                (targetLayout, 0),
                (deploymentLayout, 1),
                (operationLayout, 2)
            }) {
            if (!deploymentHeaders.TryGetValue(layout, out DeploymentHeader? header)) {
                deploymentHeaders[layout] = header = CreateDeploymentHeader(layout, step);
            }
            // Only the deployment step inside a deployment flow or restore review goes back to a
            // previous page, which is why its back button says previous instead of return.
            string returnKey = (deploymentFlow || RestoreReview) && step == 1
                ? "installerDeploymentPrevious"
                : "installerEditorReturn";
            AutomationProperties.SetName(header!.Back, text(returnKey));
            ToolTipService.SetToolTip(header.Back, text(returnKey));
            header.Back.IsEnabled = !commandActive;
            // User-visible chrome never uses the internal action word: edit, deployment and task
            // work all surface its operator-facing form.
            bool upgradeReview = step == 1 && RestoreReview;
            // The first matching case wins, and && binds tighter than ||, so the third test is
            // deploymentFlow || (step == 1 && FirstDeployment); for example, step 1 with no
            // review, flow or first deployment, no requestedAction and Action "repair" gives the
            // repair title.
            string operation = text(upgradeReview
                ? "installerBackups"
                : checkOnly && step == 0
                    ? "installerHomeCheckEnvironmentTitle"
                    : deploymentFlow || step == 1 && FirstDeployment
                        ? "installerHomeDeploy"
                        : step == 0
                            ? "installerWorkflowChooseTarget"
                            : step == 1
                                ? (requestedAction ?? Action) switch {
                                    "repair" => "installerWorkflowRepairTitle",
                                    "upgrade" => "installerWorkflowUpgradeTitle",
                                    _ => "installerWorkflowModifyTitle"
                                }
                                : "installerWorkflowTask");
            header.Operation.Text = operation;
            header.Target.Text = DisplayEnvironment(false);
            ToolTipService.SetToolTip(header.Target, DisplayEnvironment(true));
            header.Target.Visibility = Visibility.Visible;
            // The deployment step shows the tabs unless it is an upgrade review; the other steps
            // show the stepper only during a deployment flow.
            layout.SetNavigationCenter((step == 1
                    ? (upgradeReview ? null : layout.Tabs)
                    : deploymentFlow
                        ? header.Steps
                        : null));
            IReadOnlyList<StepState> steps = step == 2
                ? taskFlowSteps
                : DeploymentFlowPolicy.FlowSteps(step, 3);
            // Only models rebuild; resizing reuses them.
            string signature = $"{step}|{string.Join("|", steps)}|{string.Join("|", keys.Select(text))}";
            if (!deploymentStepperSignatures.TryGetValue(layout, out string? stored) || stored != signature) {
                deploymentStepperSignatures[layout] = signature;
                header.Steps.Set(steps.Select((state, index) => (state, text(keys[index]))).ToList(),
                    text("installerStepperName"), PartsGalleryPage.StepWords(text));
            }
        }
        RenderCancelActions();
    }

    /// <summary>
    /// Handles a user toggle of one module: clears the distribution choice and any resolved
    /// download, invalidates for selection, asks moduleRecommendations for the whole new selection,
    /// writes it to the boxes, then rerenders the resource view and queues the product selection.
    /// </summary>
    void ChangeModuleSelection(string id, bool selected)
    {
        // The loop below sets this flag while it writes IsChecked, so those writes return here
        // instead of being taken as a new choice.
        if (syncingChoices) {
            return;
        }
        ClearDistributionSelection();
        resolvedDownload = null;
        Invalidate(InvalidationReason.Selection, UserInput);
        IReadOnlySet<string> selection = moduleRecommendations.Change(
            ProductPlanPresentation.Catalog(AvailableRelease, inspection.GetValueOrDefault()), SelectedModules(), id,
            selected, Action);
        syncingChoices = true;
        try {
            foreach ((string module, CheckBox check) in modules) {
                // Boxes for modules that are not allowed keep their current checked state.
                if (ModuleAllowed(module)) {
                    check.IsChecked = selection.Contains(module);
                }
            }
        } finally {
            syncingChoices = false;
        }
        RenderResource();
        QueueProductSelection();
    }

    // A whole-product upgrade installs every component as planned, so install credentials are needed
    // whenever the server is in that plan; partial changes consult the plan instead.
    bool AddsServer => SelectedModules().Contains("server", StringComparer.Ordinal)
        || ProductSelection && productSelectionValid && productSelectionAddsServer
        || PlanSummary()?.Changes.Any(change => change.Id == "server"
            && change.Kind is "add" or "install") == true;
    // All three gates are the same pure question the daemon asks (ActivationGate).
    bool ActivationCodeRequired =>
        !RestoreReview && inspection is { } found
        && ActivationGate.NeedsCode(found, Action, AddsServer);
    /// <summary>
    /// A code made only of whitespace counts as missing.
    /// </summary>
    bool ActivationCodeMissing => ActivationCodeRequired && string.IsNullOrWhiteSpace(upfrontActivationCode);
    // A lost/unverifiable claim blocks every change except repair, which can re-claim.
    bool LicenseBlocksChange => inspection is { } found && ActivationGate.Blocks(found, Action);

    /// <summary>
    /// planDependencies maps each module the plan pinned to the checked state it should return to;
    /// the finally block clears both dependency maps and reapplies enabling even if a write fails.
    /// </summary>
    void ClearPlanDependencies()
    {
        syncingChoices = true;
        try {
            foreach ((string module, bool selected) in planDependencies) {
                if (modules.TryGetValue(module, out CheckBox? check)) {
                    check.IsChecked = selected;
                }
            }
        } finally {
            syncingChoices = false;
            planDependencies.Clear();
            productDependencyReasons.Clear();
            ApplyModuleEnabled();
        }
    }

    /// <summary>
    /// An id missing from moduleAllowed counts as not allowed.
    /// </summary>
    bool ModuleAllowed(string id) => moduleAllowed.TryGetValue(id, out bool allowed) && allowed;

    void ApplyModuleEnabled()
    {
        foreach ((string id, CheckBox check) in modules) {
            // A box is editable only outside a whole-product upgrade, when allowed, not pinned by
            // a plan dependency, with no command running, and not the server during a remove.
            check.IsEnabled = !WholeProductUpgrade && ModuleAllowed(id)
                && !planDependencies.ContainsKey(id) && !commandActive
                && !(Action == "remove" && id == "server");
            if (Action == "remove" && id == "server") {
                // Removing everything except the server makes its removal retirement, not an add-on chore.
                check.IsChecked = false;
            }
        }
    }

    void RenderInputLock()
    {
        foreach (Control control in lockedInputs) {
            control.IsEnabled = !commandActive;
        }
        RenderRemoteChoice();
        LockCheckOnlyIdentity();
        // Release controls also stay frozen while release work runs, not only while a command
        // holds the daemon.
        bool frozen = releaseWorking || commandActive;
        releaseChannel.IsEnabled = releaseVersion.IsEnabled = releaseOffline.IsEnabled = !frozen;
        if (refreshRelease != null) {
            refreshRelease.IsEnabled = !frozen;
        }
        ApplyModuleEnabled();
        RenderCancelActions();
    }

    /// <summary>
    /// While release preparation is cancellable, back cancels that preparation instead of leaving
    /// the page; otherwise it leaves only when no command is running.
    /// </summary>
    private void RequestBack()
    {
        if (releaseCancellation != null) {
            RequestPreparationCancel();
        } else if (!commandActive) {
            BackRequested?.Invoke();
        }
    }

    private void RequestPreparationCancel()
    {
        CancellationTokenSource? source = releaseCancellation;
        // A second request after cancellation is already signalled returns without touching the
        // hint.
        if (source is null || source.IsCancellationRequested) {
            return;
        }
        source.Cancel();
        releaseHint.Text = text("installerResourceCancelling");
        RenderCancelActions();
    }

    /// <summary>
    /// Updates both cancel buttons, skipping any not yet built: for example, preparing and not
    /// pending gives an enabled cancel-preparation button, pending gives a disabled cancel-pending
    /// button, and an active command without preparation disables it.
    /// </summary>
    void RenderCancelActions()
    {
        bool preparing = releaseCancellation != null;
        bool pending = releaseCancellation?.IsCancellationRequested == true;
        foreach (Button? button in (Button?[])[targetCancel, deploymentCancel]) {
            if (button == null) {
                continue;
            }
            // A destructive apply holds command ownership for child cleanup; never invite a second
            // close/cancel action inside that window, even though preparation may remain cancellable.
            button.IsEnabled = (!commandActive || preparing) && !pending;
            string label = text(pending ? "installerWorkflowCancelPending"
                : preparing ? "installerResourceCancelPreparation"
                : button == deploymentCancel && RestoreReview ? "installerDeploymentPrevious"
                : "installerCancel");
            button.Content = label;
            AutomationProperties.SetName(button, label);
            // The tooltip explains the disabled button only during an apply that still holds the
            // command.
            ToolTipService.SetToolTip(button, !button.IsEnabled && applying && commandActive
                ? text("installerApplyCancelHeld")
                : null);
        }
    }

    /// <summary>
    /// Without a plan the first click runs Plan; once a plan exists a click runs Apply, with
    /// applying set for the whole run so the cancel tooltip can tell an apply apart.
    /// </summary>
    async Task RunPrimary()
    {
        if (!draft.Plan.HasValue) {
            await Run(Plan);
            return;
        }
        // The daemon owns one command; repeated clicks while it runs have no work to discard.
        if (commandActive) {
            return;
        }
        applying = true;
        try {
            await Run(Apply);
        } finally {
            applying = false;
            // After close the views are no longer rendered.
            if (!closed) {
                RenderResourcePresentation();
                RenderCancelActions();
            }
        }
    }
    public OutstandingTask? RememberedTask { get; set; }
    string? RememberedOperationId => RememberedTask?.OperationId;

    /// <summary>
    /// Blank text gives null; when the text still equals the generated title, the stored entry name
    /// is returned so the title is not saved as a new name, while any other text is returned
    /// trimmed.
    /// </summary>
    public string? EnvironmentName => string.IsNullOrWhiteSpace(environmentName.Text)
        ? null
        : automaticStoredName != null && environmentName.Text.Trim() == automaticShownName
            ? automaticStoredName
            : environmentName.Text.Trim();

    // The defaults live in MaintenancePresentation so tests assert the exact wire spelling.
    int ServicePortOffset => Transport == "ssh" && Selected(servicePorts, "") == "10000" ? 10000 : 0;

    /// <summary>
    /// A typed URL wins; otherwise the default is built from the transport, trimmed host and port
    /// offset.
    /// </summary>
    public string ConnectionAddress => connectionUrl.Text.Trim().Length > 0
        ? connectionUrl.Text.Trim()
        : MaintenancePresentation.DefaultConnectionUrl(Transport, host.Text.Trim(), ServicePortOffset);

    /// <summary>
    /// Loads an entry into the editor: resets the claim request, check-only mode, feedback,
    /// activation code and current version, and marks the saved inspection as not fresh so it is
    /// shown but not treated as a new check.
    /// </summary>
    public void SetEnvironment(EnvironmentEntry entry)
    {
        claimRequested = false;
        SetCheckOnly(false);
        feedback.IsOpen = false;
        upfrontActivationCode = "";
        productCurrentVersion = "";
        SetTarget(entry.Target);
        string shown = EnvironmentPresentation.RowTitle(entry, text);
        // When the row title differs from the stored name, both are remembered so EnvironmentName
        // can map the shown title back to the stored name.
        automaticStoredName = shown == entry.Name ? null : entry.Name;
        automaticShownName = automaticStoredName == null ? null : shown;
        environmentName.Text = shown;
        connectionUrl.Text = entry.ConnectionUrl;
        inspection = entry.LastInspection;
        RememberedTask = OverviewPage.PendingTask(entry);
        targetInspectionFresh = false;
        RenderTargetEditor();
    }

    /// <summary>
    /// Applies a rename only when it targets the entry being edited or the one a running operation
    /// uses; the automatic name mapping is dropped so the new name is taken as typed.
    /// </summary>
    public void RenameEnvironment(JsonElement target, string name)
    {
        if (EnvironmentCatalog.SameEntry(target, CurrentTarget)
            || operationTarget is { } running && EnvironmentCatalog.SameEntry(target, running)) {
            automaticStoredName = automaticShownName = null;
            environmentName.Text = name;
        }
    }

    /// <summary>
    /// Builds the target page once: destination tiles, name, SSH fields, advanced options,
    /// detection result and the cancel, claim and check actions; RenderDeploymentChrome runs first
    /// so the header exists.
    /// </summary>
    FrameworkElement BuildTargetEditor()
    {
        RenderDeploymentChrome();
        // Task headers stay where the back command and deployment step come from; the destination chooser remains
        // part of the first step.
        StackPanel page = new() { Spacing = 16 };
        // Index 0 is "wsl" and index 1 is "ssh"; the tile handlers select by these indices and
        // SelectionChanged mirrors the choice back onto the tiles.
        Option(transport, "wsl", "installerEditorWSLChoice");
        Option(transport, "ssh", "installerEditorRemote");
        transport.SelectedIndex = 0;
        RadioButton local = InstallerParts.LocationTile(text("installerTargetThisPc"), "\uE7F4", "LabModuleBlueBrush",
            InstallerTheme.Text(""), InstallerTheme.Text(""), "targetTransport");
        RadioButton remote = InstallerParts.LocationTile(text("installerTargetLinux"), "\uE968", "LabModuleBlueBrush",
            InstallerTheme.Text(""), InstallerTheme.Text(""), "targetTransport");
        local.IsChecked = true;
        // These sit at the top of a page whose content scrolls: while this command owns the daemon even a PageChanged can
        // re-render the whole page, so their Checked setters would fire in the meantime and rewrite the transport
        // the running command was started with.
        lockedInputs.Add(local);
        lockedInputs.Add(remote);
        localChoice = local;
        remoteChoice = remote;
        local.Checked += (_, _) => transport.SelectedIndex = 0;
        remote.Checked += (_, _) => transport.SelectedIndex = 1;
        transport.SelectionChanged += (_, _) =>
        {
            local.IsChecked = Transport == "wsl";
            remote.IsChecked = Transport == "ssh";
        };
        TextBlock choiceLabel = Wrapped(14);
        choiceLabel.Text = text("installerDeploymentDestination");
        textLabels.Add((choiceLabel, "installerDeploymentDestination"));
        StackPanel chooser = new() { Spacing = 8 };
        chooser.Children.Add(choiceLabel);
        chooser.Children.Add(TargetPair(local, remote, 1));
        chooser.Children.Add(targetNote);
        page.Children.Add(chooser);
        page.Children.Add(LabelledField("installerEditorTargetName", environmentName, "installerEditorTargetNameNote"));
        // A LINUX host has no WSL, so choosing this PC only offers folder and the LAN-reachable agent address.
        sshFields.Spacing = 16;
        keyFields.Spacing = 16;
        passwordFields.Spacing = 16;
        sshFields.Children.Add(TargetPair(LabelledField("installerHost", host), LabelledField("installerDeploymentPort", port), 2));
        Option(servicePorts, "0", "installerServicePortsDefault");
        Option(servicePorts, "10000", "installerServicePortsIsolated");
        servicePorts.SelectedIndex = 0;
        sshFields.Children.Add(LabelledField("installerServicePorts", servicePorts, "installerServicePortsHint"));
        lockedInputs.Add(servicePorts);
        Option(authentication, "key", "installerKeyMethod");
        Option(authentication, "password", "installerPasswordMethod");
        authentication.SelectedIndex = 0;
        sshFields.Children.Add(TargetPair(LabelledField("installerDeploymentUser", user),
            LabelledField("installerAuthentication", authentication), 1));
        passwordFields.Children.Add(LabelledField("installerPassword", password));
        sshFields.Children.Add(passwordFields);
        privateKey.VerticalContentAlignment = VerticalAlignment.Center;
        Button? browseKey = null;
        // The button is declared first so the click handler can pass the button itself to Pick.
        browseKey = LocalizedButton("installerBrowse", () => Pick(browseKey!, PickFileAsync, path => privateKey.Text = path), false);
        lockedInputs.Add(browseKey);
        keyFields.Children.Add(InstallerParts.FieldRow(
            LabelledField("installerDeploymentKeyFile", privateKey), browseKey));
        sshFields.Children.Add(keyFields);
        sshFields.Children.Add(LabelledField("installerDeploymentFingerprint", hostKey, "installerDeploymentFingerprintHint"));
        StackPanel connectionOptions = Panel();
        targetPassphraseFields.Children.Add(LabelledField("installerPassphrase", passphrase));
        connectionOptions.Children.Add(targetPassphraseFields);
        connectionOptions.Children.Add(LabelledField("installerSudoPassword", sudoPassword));
        sshFields.Children.Add(Details("installerDeploymentConnectionOptions", connectionOptions));
        page.Children.Add(sshFields);
        StackPanel advanced = Panel();
        localRuntimeOptions.Children.Add(LabelledField("installerRuntimeDirectory", runtimeDirectory));
        advanced.Children.Add(localRuntimeOptions);
        // Only one platform is offered, so the box stays disabled.
        Option(platform, "linux/amd64", "installerAmd64");
        platform.SelectedIndex = 0;
        platform.IsEnabled = false;
        Button prepareTools = AddButton(advanced, "installerPrepareTools", PrepareTools, true);
        lockedInputs.Add(prepareTools);
        lockedInputs.AddRange(new Control[] { host, port, user, authentication, password, privateKey, passphrase,
            sudoPassword, hostKey, runtimeDirectory });
        page.Children.Add(Details("installerDeploymentAdvanced", advanced));
        detectionSection = InstallerParts.Section(text("installerDeploymentDetectionResult"), null, detectionFacts);
        targetResult.Children.Add(detectionSection);
        page.Children.Add(targetResult);
        targetLayout.SetBody(BodyKind.Column, page);
        targetCancel = LocalizedButton("installerCancel", RequestBack, false);
        claimTarget = LocalizedButton("installerClaimTitle", async () => await Run(PrepareClaim), false);
        claimTarget.Visibility = Visibility.Collapsed;
        checkTarget = LocalizedButton("installerUxDetectContinue", async () => await Run(CheckTarget), true);
        targetLayout.SetActions(targetCancel, [claimTarget], null, checkTarget);
        // Each edit of the name rerenders the target editor.
        environmentName.TextChanged += (_, _) => RenderTargetEditor();
        return targetLayout.View;
    }

    /// <summary>
    /// For SSH, host and user must be filled before inspection; targetErrorCode is set before the
    /// throw so the editor can show the error.
    /// </summary>
    async Task CheckTarget()
    {
        // Edit transports are chosen explicitly; the wizard defaults Linux remote but supports local WSL.
        if (Transport == "ssh" && (host.Text.Trim().Length == 0 || user.Text.Trim().Length == 0)) {
            throw new CoordinatorException(targetErrorCode = "TARGET_INPUT_REQUIRED");
        }
        await Inspect();
        RenderTargetEditor();
        // Check-only mode ends after inspection and returns to the caller instead of moving on.
        if (checkOnly) {
            SetCheckOnly(false);
            BackRequested?.Invoke();
            return;
        }
        if (!targetAvailable) {
            return;
        }
        // A pending requested action is applied once and then cleared before moving to the
        // resources page and loading the release catalog.
        if (requestedAction is { } pending) {
            SetAction(pending);
        }
        requestedAction = null;
        SelectPage("installerResources");
        RenderDeploymentEditor();
        await EnsureReleaseCatalog();
    }

    bool FirstDeployment => inspection is { } found && DeploymentFlowPresentation.IsFirstDeployment(found);
}

/*
 * Builds and refreshes the deployment editor of the maintenance workspace. BuildBackendEditor
 * assembles the workload page, the settings page, the tab buttons, the operation selector, the
 * module cards with their optional preference combos, the release pickers and the details column,
 * and places them in deploymentLayout. Inputs go into lockedInputs and localized labels into
 * textLabels, which are lists shared with the rest of the class. RenderTargetEditor recomputes
 * visibility, enablement and wording of the target step from shared state such as inspection,
 * targetInspectionFresh, commandActive, targetErrorCode and Transport, and calls
 * RenderDetectionFacts to rebuild the detection rows. PlanSummary parses the plan description on
 * first use and caches the result.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace DallaRen.Installer;

sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Builds the editor view and adds controls to shared fields and collections, so a second call
    /// would add duplicate tabs, cards and inputs. It ends by storing the view in pages under the
    /// review title key and returning it.
    /// </summary>
    FrameworkElement BuildBackendEditor()
    {
        InstallerTree.Configure(dependencies);
        // Each tab button is kept with its key in editorTabs; clicking one stores the key in
        // editorTab and re-renders the editor.
        foreach (var key in new[] { "installerEditorModules", "installerEditorSettings" })
        {
            var button = InstallerLayout.Tab(text(key), () =>
                {
                    editorTab = key;
                    RenderDeploymentEditor();
                });
            editorTabs.Add((button, key));
            deploymentLayout.Tabs.Children.Add(button);
        }
        // Each pair is an action value and its label key, added to the action combo in this order.
        // The rollback item is kept in rollbackItem, and the SelectedIndex of 0 set below selects
        // "install", the first value added.
        foreach (var (value, key) in new[] { ("install", "installerWorkflowAddModules"), ("remove", "installerWorkflowRemoveModules"), ("upgrade", "installerWorkflowUpdateModules"), ("repair", "installerWorkflowRepairModules"), ("rollback", "installerRollback"), ("restore", "installerRestore") })
        {
            var option = Option(action, value, key);
            if (value == "rollback") rollbackItem = option;
        }
        action.SelectedIndex = 0;
        operationField = LabelledField("installerAction", action);
        action.HorizontalAlignment = HorizontalAlignment.Left;
        action.MinWidth = 144;
        modulesStepper = InstallerParts.Stepper();
        modulesStepper.Visibility = Visibility.Collapsed;
        // The stepper width is recomputed from the view width on every resize, passed through
        // FramePolicy.ToolbarWidth.
        deploymentLayout.View.SizeChanged += (_, e) =>
            modulesStepper.Resize(FramePolicy.ToolbarWidth(e.NewSize.Width));
        // Three columns: the operation field and the hint size to their content, and the star
        // column takes the rest. The hint starts at column 1 and spans two columns, so it can
        // stretch into the remaining width.
        operationRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        operationRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        operationRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        operationRow.Children.Add(operationField!);
        Grid.SetColumn(selectionHint, 1);
        Grid.SetColumnSpan(selectionHint, 2);
        selectionHint.VerticalAlignment = VerticalAlignment.Center;
        operationRow.Children.Add(selectionHint);
        workloadPage.Children.Add(modulesStepper);
        workloadPage.Children.Add(operationRow);
        workloadPage.Children.Add(BuildReleaseEditor());
        workloadPage.Children.Add(rollbackNote);

        var integrationHeading = InstallerTheme.Heading(text("installerIntegrationHeading"), 18);
        textLabels.Add((integrationHeading, "installerIntegrationHeading"));
        var integrationHint = SecondaryWrapped();
        integrationHint.Text = text("installerIntegrationHint");
        textLabels.Add((integrationHint, "installerIntegrationHint"));
        integrationIntro = new StackPanel { Spacing = 8 };
        integrationIntro.Children.Add(integrationHeading);
        integrationIntro.Children.Add(integrationHint);
        settingsPage.Children.Add(integrationIntro);
        // One card per module definition. The same checkbox is stored in both modules and
        // moduleCards under the definition Id, and its status text block is stored in
        // moduleStates.
        foreach (var definition in MaintenancePresentation.Modules)
        {
            // Cards are created disabled.
            var checkbox = new CheckBox { IsEnabled = false };
            Label(checkbox, definition.LabelKey);
            modules[definition.Id] = checkbox;
            var subtitle = Wrapped(14);
            subtitle.Text = text(definition.DescriptionKey);
            textLabels.Add((subtitle, definition.DescriptionKey));
            var status = Wrapped(14);
            moduleStates[definition.Id] = status;
            InstallerModuleVisual.Attach(checkbox, definition.Id, subtitle, status);
            moduleCards[definition.Id] = checkbox;
            moduleGrid.Children.Add(checkbox);
            // The foreach variable is fresh on each pass, so each handler passes its own module Id
            // to ChangeModuleSelection.
            checkbox.Checked += (_, _) => ChangeModuleSelection(definition.Id, true);
            checkbox.Unchecked += (_, _) => ChangeModuleSelection(definition.Id, false);
            // Only modules with integration keys get a preference combo. It offers "auto", "true"
            // and "false" and starts on "auto" at index 0, and any change invalidates with the
            // Preferences reason.
            if (definition.IntegrationKeys.Length > 0)
            {
                var preference = new InstallerComboBox();
                Option(preference, "auto", "installerUseSavedPreference");
                Option(preference, "true", "installerEnableAfterHealth");
                Option(preference, "false", "installerKeepCapabilityDisabled");
                preference.SelectedIndex = 0;
                preferences[definition.Id] = preference;
                settingsPage.Children.Add(LabelledField(definition.LabelKey, preference));
                preference.HorizontalAlignment = HorizontalAlignment.Left;
                preference.MinWidth = 144;
                preference.SelectionChanged += (_, _) =>
                    Invalidate(InvalidationReason.Preferences,
                        UserInput);
                lockedInputs.Add(preference);
            }
        }
        // Cards are laid out again from the grid's actual width whenever the grid is resized.
        moduleGrid.SizeChanged += (_, _) => LayoutModuleCards(moduleGrid.ActualWidth);
        workloadPage.Children.Add(moduleGrid);
        Label(purgeModuleData, "installerRemovePurgeData");
        workloadPage.Children.Add(purgeModuleData);
        workloadPage.Children.Add(removalDataHint);
        // Toggling purge in either direction invalidates with the Modules reason, since both
        // handlers make the same call.
        purgeModuleData.Checked += (_, _) =>
            Invalidate(InvalidationReason.Modules, UserInput);
        purgeModuleData.Unchecked += (_, _) =>
            Invalidate(InvalidationReason.Modules, UserInput);
        lockedInputs.Add(purgeModuleData);
        restoreSection = InstallerParts.Section(text("installerRestoreReviewTitle"), text("installerRestoreImpact"), restoreFacts);
        restoreSection.Visibility = Visibility.Collapsed;
        workloadPage.Children.Add(restoreSection);

        var currentResource = Panel(0);
        currentResource.Children.Add(LabelledField("installerResourceDirectory",
            releaseDirectory));
        // Picking a folder writes the path into the field and starts InspectRelease through Run
        // without awaiting it. The returned task is discarded.
        lockedInputs.Add(AddPickButton(currentResource, "installerModuleChooseSource", PickFolderAsync, path =>
        {
            releaseDirectory.Text = path;
            _ = Run(InspectRelease, true);
        }));
        lockedInputs.Add(AddButton(currentResource, "installerInspectRelease", InspectRelease));
        currentResource.Children.Add(resourceSummary);
        packageSettings = Details("installerAuditPackageSettings", currentResource);
        settingsPage.Children.Add(packageSettings);

        var baseResource = Panel(0);
        baseResource.Children.Add(LabelledField("installerBaseResourceDirectory",
            baseReleaseDirectory));
        lockedInputs.Add(AddPickButton(baseResource, "installerChooseBaseResource", PickFolderAsync, path =>
        {
            baseReleaseDirectory.Text = path;
            _ = Run(InspectRelease, true);
        }));
        baseResourceFields = baseResource;
        var archive = Panel(0);
        archive.Children.Add(baseResource);
        archive.Children.Add(LabelledField("installerConfiguration", configuration));
        archive.Children.Add(LabelledField("installerSecretValues", secretValues));
        archive.Children.Add(LabelledField("installerRecoveryParent", recoveryOf));
        // Clearing the recovery parent only empties the text box and returns a completed task.
        lockedInputs.Add(AddButton(archive, "installerClearRecoveryParent",
            () => { recoveryOf.Text = ""; return Task.CompletedTask; }));
        deploymentAdvanced = Details("installerAdvanced", archive);
        settingsPage.Children.Add(deploymentAdvanced);
        lockedInputs.AddRange([action, releaseDirectory, baseReleaseDirectory,
            configuration, secretValues]);

        // Both pages sit in the same grid cell, so they are drawn over each other.
        var content = new Grid();
        content.Children.Add(workloadPage);
        content.Children.Add(settingsPage);
        // The callback hides the summary whenever its text becomes null or empty and shows it
        // otherwise. It only fires on a change, so the initial Collapsed state is set explicitly
        // on the next line.
        planSummary.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) =>
            planSummary.Visibility = string.IsNullOrEmpty(planSummary.Text) ? Visibility.Collapsed : Visibility.Visible);
        planSummary.Visibility = Visibility.Collapsed;
        detailsSection = InstallerParts.Section(
            text("installerEditorDetails"), null,
            planSummary, dependencies, compositeFacts);
        beforeSection = InstallerParts.Section(
            text("installerReviewBeforeTitle"), null);
        beforeSection.Visibility = Visibility.Collapsed;
        planTechnicalDetails = Details("installerTaskTechnicalDetails", planOutput);
        var detailsPage = new StackPanel { Spacing = 24 };
        detailsPage.Children.Add(BuildReleaseInformation());
        detailsPage.Children.Add(detailsSection);
        detailsPage.Children.Add(beforeSection);
        detailsPage.Children.Add(BuildResourceDetails());
        detailsPage.Children.Add(planTechnicalDetails);
        // The split body holds the two stacked pages in one pane and the details page in the
        // other.
        deploymentLayout.SetBody(BodyKind.Split, content, detailsPage);

        deploymentCancel = LocalizedButton("installerCancel", RequestBackFromReview);
        openBlockingTask = LocalizedButton("installerEditorOpenOriginalTask", async () => await OpenBlockingTask());
        openBlockingTask.Visibility = Visibility.Collapsed;
        InstallerTheme.Primary(apply);
        // The click handler awaits RunPrimary.
        apply.Click += async (_, _) => await RunPrimary();
        deploymentLayout.SetActions(deploymentCancel,
            secondaries: [openBlockingTask], primary: apply);
        pages["installerWorkflowReviewTitle"] = deploymentLayout.View;
        return deploymentLayout.View;
    }

    void RenderTargetEditor()
    {
        // Ports stay editable only while no command runs and the inspection has no "environment"
        // object. For example, an inspection of {"environment":{}} disables them, while a missing
        // inspection or a non-object "environment" leaves them enabled.
        servicePorts.IsEnabled = !commandActive && !(inspection is JsonElement present
            && present.TryGetProperty("environment", out var existing)
            && existing.ValueKind == JsonValueKind.Object);
        RenderFieldHeaders();
        localRuntimeOptions.Visibility = Transport == "wsl" ? Visibility.Visible : Visibility.Collapsed;
        environmentName.PlaceholderText = text(EnvironmentPresentation.NameHintKey(Transport));
        runtimeDirectory.PlaceholderText = text("installerRuntimeDirectoryHint");
        ToolTipService.SetToolTip(runtimeDirectory, text("installerRuntimeDirectoryHint"));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(runtimeDirectory,
            text("installerRuntimeDirectoryHint"));
        targetResult.Visibility = targetInspectionFresh
            ? Visibility.Visible : Visibility.Collapsed;
        // The target counts as available only after a fresh inspection of an environment that is
        // neither external nor unowned, and only while "runtime-maintenance-active" is not
        // supported.
        targetAvailable = targetInspectionFresh && inspection is JsonElement current
            && !MaintenancePresentation.IsExternalOrUnowned(current)
            && !Supports("runtime-maintenance-active");
        if (claimTarget is not null)
        {
            // The claim button appears when a claim was requested, when the error code is one of
            // the two ownership codes, or when a fresh inspection allows a claim review.
            claimTarget.Visibility =
                claimRequested
                || targetErrorCode is "ENVIRONMENT_NOT_OWNED"
                    or "UNMANAGED_WSL_DISTRIBUTION"
                || (targetInspectionFresh && inspection is JsonElement result
                    && UsabilityPresentation.CanReviewClaim(result))
                    ? Visibility.Visible : Visibility.Collapsed;
            claimTarget.IsEnabled = !commandActive;
        }
        if (checkTarget is not null)
        {
            checkTarget.IsEnabled = !commandActive;
            checkTarget.Content = text(checkOnly ? "installerUxCheckOnly" : "installerUxDetectContinue");
        }
        LockCheckOnlyIdentity();
        // The title is chosen in priority order. It shows detecting while a command runs, then a
        // failure title for any non-empty error code, then ready, then existing environment.
        // Otherwise it shows the unchecked wording for ssh or for this PC. FailureTitle's result
        // is passed through text like the other keys.
        targetLayout.Target.Text = text(commandActive ? "installerUxDetecting"
            : targetErrorCode.Length > 0 ? UsabilityPresentation.FailureTitle(targetErrorCode)
            : targetAvailable ? "installerEditorTargetReady"
            : targetInspectionFresh && inspection is JsonElement external
              && UsabilityPresentation.CanReviewClaim(external)
                ? "installerUxExistingEnvironment" : Transport == "ssh"
                    ? "installerDeploymentUncheckedServer" : "installerDeploymentUncheckedThisPc");
        targetLayout.Resources.Visibility = Visibility.Collapsed;
        if (localChoice is not null)
            localChoice.Content = text(RemoteOffered ? "installerTargetThisPcRecommended" : "installerTargetThisPc");
        if (remoteChoice is not null) remoteChoice.Content = text("installerTargetLinux");
        // For ssh, the note depends on whether a remote target is offered; any other transport
        // gets the this-PC note.
        targetNote.Text = text(Transport == "ssh" ? RemoteOffered
            ? "installerDeploymentRemoteSupport" : "installerDeploymentRemoteUnavailable"
            : "installerTargetThisPcNote");
        RenderRemoteChoice();
        // Passphrase fields show only when the authentication combo's selected value is "key"; an
        // empty selection hides them.
        targetPassphraseFields.Visibility = Selected(authentication, "") == "key"
            ? Visibility.Visible : Visibility.Collapsed;
        privateKey.PlaceholderText = text("installerDeploymentChooseKey");
        hostKey.PlaceholderText = "SHA256:…";
        if (checkTarget is not null) InstallerTheme.Emphasis(checkTarget, true);
        if (detectionSection is not null)
        {
            detectionSection.TitleBlock.Text =
                text("installerDeploymentDetectionResult");
            // Detection facts are rebuilt only after a fresh inspection, so stale results keep the
            // rows from the last rebuild.
            if (targetInspectionFresh)
                RenderDetectionFacts();
        }
        LockCheckOnlyIdentity();
        RenderDeploymentChrome();
    }

    void RenderDetectionFacts()
    {
        // Clearing first keeps repeated renders from stacking duplicate rows.
        detectionFacts.Children.Clear();
        detectionFacts.Children.Add(InstallerParts.FactRow(
            text("installerDeploymentDestination"),
            text(Transport == "ssh" ? "installerTargetLinux"
                : "installerTargetThisPc")));
        // An empty target id shows the pending text instead of a blank value.
        detectionFacts.Children.Add(InstallerParts.FactRow(
            text("installerTargetId"), targetId.Text.Length == 0
                ? text("installerWorkflowIdentityPending") : targetId.Text));
        // Without any inspection the platform reads as not checked, rather than showing the
        // combo's current value.
        detectionFacts.Children.Add(InstallerParts.FactRow(
            text("installerPlatform"),
            inspection is null ? text("installerHomeNotChecked")
                : Selected(platform, "")));
        // The fingerprint row is added only for ssh with a non-empty host key, and it uses the
        // code text style from the application resources.
        if (Transport == "ssh" && hostKey.Text.Length > 0)
        {
            var fingerprint = InstallerParts.FactRow(
                text("installerDeploymentFingerprint"), hostKey.Text);
            fingerprint.Value.Style =
                (Style)Application.Current.Resources["LabCodeTextStyle"];
            detectionFacts.Children.Add(fingerprint);
        }
    }

    string DisplayEnvironment(bool fullAddress = false)
        => EnvironmentPresentation.FlowTarget(CurrentTarget, environmentName.Text,
            text, fullAddress);

    /// <summary>
    /// Returns null when planDescription is null. Otherwise it parses on the first call and keeps
    /// the result in parsedPlan, and later calls return that cached value until parsedPlan is
    /// cleared.
    /// </summary>
    ProductPlanSummary? PlanSummary() => planDescription is { } description
        ? parsedPlan ??= ProductPlanPresentation.Parse(description) : null;
}

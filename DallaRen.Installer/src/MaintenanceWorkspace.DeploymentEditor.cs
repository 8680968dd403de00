/*
 * Rebuilds the maintenance workspace's deployment editor from current state. It shows or hides
 * pages, tabs and rows by action, and marks modules that the plan pulls in as dependencies. It
 * also regenerates the dependency tree, including removal and server details. It then decides
 * whether the primary button is enabled and shown, or replaced by a button that opens a blocking
 * task. Blocking work is looked up in three sources in turn: the remembered task, the current
 * operation, and operation records in the inspection, each skipping the operation named in
 * recoveryOf. Tab captions, field headers, stepper labels and button widths are re-read through
 * text on each render, with caches keyed by the resulting strings.
 */
using System.Linq;
using System.Security.AccessControl;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    private void RenderDeploymentEditor()
    {
        // The purge checkbox and its hint appear only for the remove action, and the hint switches
        // between purge and retain help to follow the checkbox state.
        purgeModuleData.Visibility
            = removalDataHint.Visibility
            = Action == "remove" ? Visibility.Visible : Visibility.Collapsed;
        removalDataHint.Text = text(
            purgeModuleData.IsChecked == true ? "installerRemovePurgeHelp" : "installerRemoveRetainHelp"
        );
        using var meter = RenderMeter.Enter("deploymentEditor");
        // Restore review always shows the modules tab, whatever tab was last chosen, and this must
        // happen before the pages below read editorTab.
        if (RestoreReview)
        {
            editorTab = "installerEditorModules";
        }

        RenderFieldHeaders();
        RenderReleaseEditor();
        workloadPage.Visibility = editorTab == "installerEditorModules"
            ? Visibility.Visible
            : Visibility.Collapsed;
        settingsPage.Visibility = editorTab == "installerEditorSettings"
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Each tab button gets its localized caption again and is marked selected only when its
        // key matches editorTab.
        foreach (var (button, key) in editorTabs)
        {
            button.Content = text(key);
            InstallerLayout.SelectTab(button, key == editorTab);
        }
        // A first deployment hides the operation field, the operation row and the selection hint.
        bool activation = FirstDeployment;
        if (operationField is not null)
        {
            operationField.Visibility = activation ? Visibility.Collapsed : Visibility.Visible;
        }

        RenderUpfrontActivation();
        selectionHint.Visibility = activation || WholeProductUpgrade
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Only the combo item tagged "upgrade" is relabelled: it shows the whole-product upgrade
        // text when product selection applies, and the module update text otherwise.
        foreach (var option in action.Items.OfType<ComboBoxItem>().Where(item =>
            Equals(item.Tag, "upgrade")))
        {
            option.Content = text(WholeProductUpgrade
                ? "installerProductUpgrade"
                : "installerWorkflowUpdateModules");
        }

        // Restore review swaps the module grid for the restore section, which is filled only when
        // that section exists.
        operationRow.Visibility = RestoreReview || activation
            ? Visibility.Collapsed
            : Visibility.Visible;
        moduleGrid.Visibility = RestoreReview
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (restoreSection is not null)
        {
            restoreSection.Visibility = RestoreReview
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (RestoreReview)
            {
                RenderRestoreReview();
            }
        }

        // The stepper shows for activation or deployment flow, but never during restore review.
        RenderModulesStepper((activation || deploymentFlow) && !RestoreReview);
        var selectionHintKey = DeploymentFlowPresentation.SelectionHintKey(
            !activation,
            Action
        );
        selectionHint.Text = DeploymentFlowPresentation.Say(selectionHintKey, text, PrimaryLabel());
        // When nothing has been inspected yet, inspection ?? default passes a default JsonElement.
        var rows = ProductPlanPresentation.Catalog(AvailableRelease, inspection ?? default);
        // A missing plan summary yields no changes, so the dependency marking below does nothing.
        var changes = PlanSummary()?.Changes ?? Array.Empty<ProductPlanChange>();
        // syncingChoices is true only while the checkboxes are set programmatically below, and the
        // finally block clears it even if an assignment throws.
        syncingChoices = true;
        try
        {
            // Picks modules the plan adds from nothing because other modules require them, e.g. an
            // "add" with FromVersion "" and RequiredBy containing "server".
            foreach (var change in changes.Where(c => c.Kind == "add"
                && c.FromVersion.Length == 0
                && c.RequiredBy.Count > 0))
            {
                if (modules.TryGetValue(change.Id, out var check))
                {
                    // TryAdd stores the checkbox state from before the first forced check. On
                    // later renders the box is already checked, but the stored original value is
                    // not overwritten.
                    planDependencies.TryAdd(change.Id, check.IsChecked == true);
                    check.IsChecked = true;
                    // The state line shows the target version and the required marker, e.g.
                    // ToVersion 2.1 gives "2.1 · " followed by the localized required text.
                    moduleStates[change.Id].Text =
                        $"{change.ToVersion} · {text("installerWorkflowRequired")}";
                }
            }
        }
        finally
        {
            syncingChoices = false;
        }

        ApplyModuleEnabled();
        // The tree is rebuilt from scratch on every render.
        dependencies.RootNodes.Clear();
        // Precedence groups this as (plan exists and module installed) or (module checked). So
        // with a plan every installed module is listed as well as checked ones, and without a plan
        // only checked modules are listed.
        foreach (var module in rows.Where(m => draft.Plan is not null
            && m.InstalledVersion.Length > 0
            || modules.TryGetValue(m.Id, out var check) && check.IsChecked == true))
        {
            var change = changes.FirstOrDefault(c => c.Id == module.Id);
            // With no plan change, an installed module counts as "retained" and an uninstalled
            // checked one as "add".
            var outcome = change?.Kind
                ?? (module.InstalledVersion.Length > 0 ? "retained" : "add");
            // Unknown kinds, including "retained", fall back to the keep label.
            var which = outcome switch
            {
                "add" or "install" => "installerEditorAdd",
                "remove" => "installerEditorRemove",
                "upgrade" => "installerUpgrade",
                "repair" => "installerRepair",
                "restore" => "installerRestore",
                "rollback" => "installerRollback",
                _ => "installerEditorKeep",
            };
            // Before a plan exists, only dependency-forced modules get a suffix. Once a plan
            // exists, every row shows its planned action.
            var deploymentState = draft.Plan is null
                ? planDependencies.ContainsKey(module.Id)
                    ? " · " + text("installerEditorRequired")
                    : ""
                : " · " + text(which);
        // The version prefers the plan's target, then the installed version, then the catalog
        // version. With no change, installed "" and catalog "3.0", the row reads the module name,
        // "3.0", then any suffix.
        var root = InstallerTree.Node(dependencies, $"{ModuleName(module.Id)} {change?.ToVersion
            ?? (module.InstalledVersion.Length > 0 ? module.InstalledVersion : module.Version)}{deploymentState}");
            // Nodes expand only when a plan is present and the module is not simply retained.
            root.IsExpanded = draft.Plan is not null && outcome != "retained";
            foreach (var dependency in module.DependsOn)
            {
                root.Children.Add(InstallerTree.Node(
                    dependencies,
                    $"{ModuleName(dependency)} · {text("installerEditorRequired")}",
                    1
                ));
            }

            dependencies.RootNodes.Add(root);

            // Data to be deleted is listed under a removed module only when the plan's removal
            // policy is "purge" and the plan has a scope for that module. In that case the
            // databases come first, then the directories, then one configuration entry.
            if (outcome == "remove")
            {
                var removalPlan = PlanSummary();
                if (removalPlan is not null && removalPlan.RemovalDataPolicy == "purge")
                {
                    var scope = removalPlan.RemovalData
                        .FirstOrDefault(s => s.ModuleId == module.Id);
                    if (scope is not null)
                    {
                        foreach (var database in scope.Databases)
                        {
                            root.Children.Add(InstallerTree.Node(
                                dependencies,
                                $"{text("installerRemovalDatabase")} · {database}",
                                1
                            ));
                        }

                        foreach (var directory in scope.Directories)
                        {
                            root.Children.Add(InstallerTree.Node(
                                dependencies,
                                $"{text("installerRemovalDirectory")} · {directory}",
                                1
                            ));
                        }

                        root.Children.Add(InstallerTree.Node(
                            dependencies,
                            text("installerRemovalConfiguration"),
                            1
                        ));
                    }
                }
            }

            // The server module lists four fixed backing services as child nodes.
            if (module.Id == "server")
            {
                string[] facts =
                [
                    "PostgreSQL",
                    text("installerEditorObjectStorage"),
                    text("installerEditorLicenseService"),
                    text("installerEditorMediaService"),
                ];
                foreach (var fact in facts)
                {
                    root.Children.Add(InstallerTree.Node(dependencies, fact, 1));
                }
            }
        }

        RenderDistributionPlan();
        RenderCompositeSummary();
        InstallerTree.Refresh(dependencies);
        RenderResourcePresentation();
        RenderDeploymentChrome();
        apply.Content = PrimaryLabel();
        apply.MinWidth = PrimaryMinWidth();
        // The primary action requires a fresh inspection that is not external or unowned. It also
        // requires no running command, no blocking operation, no active outcome, and no license,
        // activation code or product selection problem. Finally there must be either a computed
        // plan or a non-empty selection: the restore selection for restore, the selected modules
        // otherwise.
        apply.IsEnabled = !commandActive && targetInspectionFresh
            && inspection.HasValue
            && !MaintenancePresentation.IsExternalOrUnowned(inspection.Value)
            && !HasBlockingOperation()
            && ActiveOutcome is null
            && !LicenseBlocksChange
            && !ActivationCodeMissing
            && !ProductSelectionBlocked
            && (draft.Plan is not null
                || (Action == "restore" ? RestoreSelection().Length != 0 : SelectedModules().Length != 0));
        // Both checks are required. HasBlockingOperation can report true for a record without a
        // plan, which BlockingTask skips, and in that case the normal button stays visible.
        bool blocked = HasBlockingOperation() && BlockingTask() is not null;
        if (openBlockingTask is not null)
        {
            openBlockingTask.Visibility = blocked
                ? Visibility.Visible
                : Visibility.Collapsed;
            openBlockingTask.IsEnabled = !commandActive;
            InstallerTheme.Emphasis(openBlockingTask, blocked);
        }
        apply.Visibility = blocked ? Visibility.Collapsed : Visibility.Visible;
        // A remove with a ready plan gets danger styling. Otherwise the button is emphasized
        // unless a blocking task hides it.
        if (draft.Plan is not null && Action == "remove" && !blocked)
        {
            InstallerTheme.Danger(apply);
        }
        else
        {
            InstallerTheme.Emphasis(apply, !blocked);
        }
        deploymentLayout.ArrangeActions();
    }

    /// <summary>
    /// In restore review with a plan, the label is the restore start text; otherwise the shared
    /// presentation chooses the label by action and by whether a plan exists.
    /// </summary>
    private string PrimaryLabelKey() => RestoreReview && draft.Plan is not null
        ? "installerRestoreStart"
        : DeploymentFlowPresentation.PrimaryLabelKey(Action, draft.Plan is not null);

    private bool RestoreReview => Action == "restore";

    /// <summary>
    /// Returns early when there is no restore section. The facts are cleared before the backup
    /// check, so with no selected backup the list stays empty.
    /// </summary>
    private void RenderRestoreReview()
    {
        if (restoreSection is null)
        {
            return;
        }

        restoreSection.TitleBlock.Text = text("installerRestoreReviewTitle");
        restoreSection.Hint.Text = text("installerRestoreImpact");
        restoreFacts.Children.Clear();
        if (selectedBackup is null)
        {
            return;
        }

        restoreFacts.Children.Add(InstallerParts.FactRow(
            text("installerBackupTime"),
            RuntimeBackupPresentation.LocalTime(selectedBackup.CreatedAt)));
        restoreFacts.Children.Add(InstallerParts.FactRow(
            text("installerRestoreModules"),
            string.Join(", ", RestoreSelection().Select(ModuleName))));
    }

    /// <summary>
    /// In restore review, while releaseCancellation is null and no command runs, back returns to
    /// the backups page; every other case uses RequestBack.
    /// </summary>
    private void RequestBackFromReview()
    {
        if (releaseCancellation is null && RestoreReview && !commandActive)
        {
            SelectPage("installerBackups");
            return;
        }

        RequestBack();
    }

    /// <summary>
    /// A remove with a plan and purge checked gets its own remove-and-purge label.
    /// </summary>
    private string PrimaryLabel() => draft.Plan is not null
        && Action == "remove"
        && purgeModuleData.IsChecked == true
            ? text("installerRemoveAndPurge")
            : text(PrimaryLabelKey());

    /// <summary>
    /// When hidden, the method returns before reading any text. When shown, it rebuilds the steps
    /// only if the joined localized labels differ from the last set.
    /// </summary>
    private void RenderModulesStepper(bool visible)
    {
        if (modulesStepper is null)
        {
            return;
        }

        modulesStepper.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            return;
        }

        string[] keys = ["installerDeploymentLocation", "installerEditorModules", "installerDeploymentExecution"];
        var signature = string.Join("|", keys.Select(text));
        if (signature == modulesStepperSignature)
        {
            return;
        }

        modulesStepperSignature = signature;
        // FlowSteps receives position 1 and the count of three keys, and each returned state is
        // paired by index with the localized label of the same key.
        modulesStepper.Set(
            DeploymentFlowPolicy.FlowSteps(1, keys.Length)
                .Select((state, index) => (state, text(keys[index])))
                .ToList(),
            text("installerStepperName"),
            PartsGalleryPage.StepWords(text));
    }

    /// <summary>
    /// Returns the operation id and target from the first blocking source found, checked in order:
    /// remembered task, current operation, then inspected operation records. An id equal to
    /// recoveryOf.Text is never returned.
    /// </summary>
    private (string OperationId, JsonElement Target)? BlockingTask()
    {
        if (RememberedTask is { } remembered && remembered.OperationId != recoveryOf.Text)
        {
            return (remembered.OperationId, remembered.Target);
        }

        // The current operation counts only when it blocks the inspected target and has a
        // non-empty id. Its stored target is used, or CurrentTarget when none is stored.
        if (currentOperation is { } current
            && OutstandingOperationPresentation.Blocks(
                inspection ?? default,
                current
            )
            && operationId.Text.Length > 0
            && operationId.Text != recoveryOf.Text)
        {
            return (operationId.Text, operationTarget ?? CurrentTarget);
        }

        if (inspection is { } target
            && target.TryGetProperty("operations", out var records)
            && records.ValueKind == JsonValueKind.Array)
        {
            foreach (var record in records.EnumerateArray())
            {
                // Records that are not objects, do not block, or have no plan are skipped.
                if (record.ValueKind != JsonValueKind.Object
                    || !OutstandingOperationPresentation.Blocks(target, record)
                    || !record.TryGetProperty("plan", out var plan)
                )
                {
                    continue;
                }
                var backup = Value(plan, "operationId");
                if (backup is not null
                    && backup.Length > 0
                    && backup != recoveryOf.Text
                )
                {
                    // The target is bound from the plan's target id, or from "" when the plan is
                    // not an object or has no target.
                    return (
                        backup,
                        OutstandingOperationPresentation.BindTarget(
                            CurrentTarget,
                            plan.ValueKind == JsonValueKind.Object
                                && plan.TryGetProperty("target", out var bound)
                                    ? Value(bound, "id")
                                    : ""
                        )
                    );
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Does nothing while a command runs or nothing blocks. If the task is the current operation,
    /// it switches to the operations page and refreshes it; any other task is opened by its id and
    /// target.
    /// </summary>
    private async Task OpenBlockingTask()
    {
        if (commandActive || BlockingTask() is not { } task)
        {
            return;
        }

        if (task.OperationId == operationId.Text && currentOperation is not null)
        {
            SelectPage("installerOperations");
            await Run(RefreshOperation, true, null, false, "installerProgressWorking");
            return;
        }

        await OpenTask(task.Target, task.OperationId);
    }

    /// <summary>
    /// Gives the yes/no form of the blocking check. Here the current operation may have an empty
    /// id, and a blocking record without a plan still counts as blocking.
    /// </summary>
    private bool HasBlockingOperation()
    {
        if (RememberedOperationId?.Length > 0 && RememberedOperationId != recoveryOf.Text)
        {
            return true;
        }

        if (currentOperation is { } current
            && OutstandingOperationPresentation.Blocks(
                inspection ?? default,
                current
            )
            && operationId.Text != recoveryOf.Text)
        {
            return true;
        }

        if (inspection is not { } target
            || !target.TryGetProperty("operations", out var records)
            || records.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        return records.EnumerateArray().Any(record =>
            OutstandingOperationPresentation.Blocks(target, record)
            && (!record.TryGetProperty("plan", out var plan)
                || Value(plan, "operationId") != recoveryOf.Text));
    }

    /// <summary>
    /// Registers the input so RenderFieldHeaders can reapply its header and description. When the
    /// built field is a StackPanel, its first TextBlock is recorded in textLabels. Controls get
    /// stretched horizontal and centered vertical content.
    /// </summary>
    private FrameworkElement LabelledField(
        string key,
        FrameworkElement input,
        string? descriptionKey = null
    )
    {
        fieldHeaders.Add((input, key, descriptionKey));
        var field = InstallerParts.Field(
            text(key),
            input,
            descriptionKey is null ? null : text(descriptionKey)
        );
        if (field is StackPanel panel)
        {
            if (panel.Children.FirstOrDefault() is TextBlock label)
            {
                textLabels.Add((label, key));
            }
        }

        if (input is Control control)
        {
            control.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            control.VerticalContentAlignment = VerticalAlignment.Center;
        }

        return field;
    }

    /// <summary>
    /// Only TextBox, PasswordBox, ComboBox and NumberBox get a header and description. Every
    /// registered input gets its automation name from the label.
    /// </summary>
    private void RenderFieldHeaders()
    {
        foreach (var (input, key, descriptionKey) in fieldHeaders)
        {
            var label = text(key);
            var description = descriptionKey is null ? null : text(descriptionKey);
            switch (input)
            {
                case TextBox textBox:
                    textBox.Header = label;
                    if (description is not null)
                    {
                        InstallerParts.SetDescription(textBox, description);
                    }

                    break;
                case PasswordBox secret:
                    secret.Header = label;
                    if (description is not null)
                    {
                        InstallerParts.SetDescription(secret, description);
                    }

                    break;
                case ComboBox select:
                    select.Header = label;
                    if (description is not null)
                    {
                        InstallerParts.SetDescription(select, description);
                    }

                    break;
                case NumberBox number:
                    number.Header = label;
                    if (description is not null)
                    {
                        InstallerParts.SetDescription(number, description);
                    }

                    break;
            }

            AutomationProperties.SetName(input, label);
        }
    }

    /// <summary>
    /// Builds an empty text block from InstallerTheme.Text with wrapping turned on.
    /// </summary>
    private static TextBlock SecondaryWrapped()
    {
        var value = InstallerTheme.Text("", true);
        value.TextWrapping = TextWrapping.Wrap;
        return value;
    }

    /// <summary>
    /// The first column takes ratio star units and the second one star unit. So ratio 2 gives the
    /// first element two-thirds of the width left after the 16 pixel spacing; the first element
    /// stays in column 0 by default.
    /// </summary>
    private static Grid TargetPair(FrameworkElement first, FrameworkElement second, double ratio = 1)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(first);
        Grid.SetColumn(second, 1);
        grid.Children.Add(second);
        return grid;
    }

    /// <summary>
    /// Measures with unbounded space and no wrapping, so the result is the label's single-line
    /// width at the scaled 14 semibold size.
    /// </summary>
    private static double MeasurePrimary(string label)
    {
        var measured = new TextBlock
        {
            Text = label,
            FontSize = 14 * InstallerParts.MeasureScale,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
        };
        measured.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return measured.DesiredSize.Width;
    }

    /// <summary>
    /// Measures every primary label once per set of localized strings, so the minimum width does
    /// not change with the action. The newline-joined labels serve as the cache key.
    /// </summary>
    private double PrimaryMinWidth()
    {
        var labels = DeploymentFlowPresentation.PrimaryLabelKeys.Select(text).ToArray();
        var cacheKey = string.Join("\n", labels);
        if (!primaryWidths.TryGetValue(cacheKey, out var width))
        {
            primaryWidths[cacheKey] = width = DeploymentFlowPolicy.PrimaryMinWidth(
                labels.Select(MeasurePrimary)
            );
        }
        return width;
    }

    /// <summary>
    /// Product version selection applies only for the official profile, only when product history
    /// is supported, and only for install, upgrade or repair.
    /// </summary>
    private bool ProductSelection => OfficialProfile
        && productHistorySupported
        && Action is "install" or "upgrade" or "repair";

    /// <summary>
    /// Blocks while product history is neither read nor unsupported, or while selection applies but
    /// is invalid or has no chosen version.
    /// </summary>
    private bool ProductSelectionBlocked => OfficialProfile
        && Action is "install" or "upgrade" or "repair"
        && (productHistoryState is not (ProductHistoryState.Read or ProductHistoryState.Unsupported)
            || ProductSelection && (!productSelectionValid || chosenProductVersion.Length == 0));

    /// <summary>
    /// Upgrade and repair count as whole-product changes whenever product selection applies.
    /// </summary>
    private bool WholeProductUpgrade => ProductSelection && Action is "upgrade" or "repair";
}

/*
 * Applies coordinator inspection results to the maintenance workspace and renders the backup,
 * restore, resource and diagnostics panels from that stored state. PrepareTools calls the
 * coordinator, rejects the result if the workspace closed or the target revision moved during the
 * await, and then passes it to SetInspection. SetInspection keeps a clone of the result, rebuilds
 * the operation and backup lists while keeping the previous backup choice by fingerprint, and then
 * runs each Render method. The updatingBackup flag is raised whenever the backup or module lists
 * are rebuilt, so SelectBackup ignores the selection changes that rebuilding causes.
 * ShowBackupReadFailure clears the same backup state that SetInspection fills and records the
 * failure instead.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;
using System.Linq;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Marks the backup list as failed and clears every backup selection, restore choice and
    /// confirmation. The return value is true only while the backups page is current and the code
    /// is neither of the two excluded codes.
    /// </summary>
    bool ShowBackupReadFailure(string code, string safeMessage)
    {
        backupList = BackupListState.Failed;
        backupFailureCode = code;
        // SelectBackup returns early while this flag is set, so clearing the lists here does not
        // run its selection handling.
        updatingBackup = true;
        backups.Items.Clear();
        restoreModules.Items.Clear();
        updatingBackup = false;
        backupData = [];
        selectedBackup = null;
        confirmRestore.IsChecked = false;
        // On failure this text holds the failure detail, and RenderBackup keeps it only while the
        // list state is Failed.
        backupTechnical.Text = CoordinatorFailurePresentation.DetailText(code, safeMessage);
        RenderBackup();
        return CurrentPage == "installerBackups" && code is not ("HOST_KEY_CONFIRMATION_REQUIRED" or "RUNTIME_MAINTENANCE_ACTIVE");
    }

    /// <summary>
    /// Inspect runs to completion first, and PrepareTools runs only when Supports reports
    /// "prepare-tools".
    /// </summary>
    async Task PrepareToolsWhenRequired()
    {
        await Inspect();
        if (Supports("prepare-tools")) await PrepareTools();
    }

    Task PrepareTools() => PrepareTools(CancellationToken.None);
    async Task PrepareTools(CancellationToken cancellation)
    {
        // The revision is captured before the await so that a target edit made during the
        // coordinator call can be detected afterwards.
        var revision = targetRevision;
        status.Text = text("installerPrepareTools");
        JsonElement result = await coordinator.CallAsync("PrepareTools", new { target = Target(), credentials = Credentials() }, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // Both conditions are passed, so a stale result can report closing and a target change
        // together; SetInspection is never reached for a stale result.
        if (closed || revision != targetRevision) throw StaleInput.Changed(StaleInputSite.PrepareTools, StaleInput.Of((closed, StaleInputChange.Closed), (revision != targetRevision, StaleInputChange.Target)));
        SetInspection(result);
    }

    void SetInspection(JsonElement result)
    {
        // The identity check applies only when an id is already shown: with "a1" displayed and
        // "b2" returned, TARGET_IDENTITY_CHANGED is thrown before any state changes.
        if (result.TryGetProperty("target", out var resultTarget) && targetId.Text.Length > 0 && Value(resultTarget, "id") != targetId.Text) throw new CoordinatorException("TARGET_IDENTITY_CHANGED");
        // A portOffset of exactly "10000" selects the second port option; any other value,
        // including a missing one, selects the first.
        if (result.TryGetProperty("target", out var portsTarget)) Programmatic(() => servicePorts.SelectedIndex = Value(portsTarget, "portOffset") == "10000" ? 1 : 0);
        // Clone gives listeners elements that stay valid independently of the JsonDocument behind
        // result.
        InspectionChanged?.Invoke(result.GetProperty("target").Clone(), result.Clone(), (EnvironmentName, ConnectionAddress));
        targetInspectionFresh = true;
        targetErrorCode = "";
        inspection = result.Clone();
        diagnosticOutput.Text = Format(result);
        productCurrentVersion = Value(result, "productVersion");
        recentOperations.Items.Clear();
        // Only entries whose plan carries a non-empty operationId become rows, and each row's Tag
        // holds a clone of the whole operation.
        if (result.TryGetProperty("operations", out var operations) && operations.ValueKind == JsonValueKind.Array)
            foreach (var operation in operations.EnumerateArray()) if (operation.TryGetProperty("plan", out var plan) && Value(plan, "operationId").Length > 0) {
                var item = new ComboBoxItem { Tag = operation.Clone(), Content = TaskHistoryPresentation.Row(Value(plan, "action"), Value(operation, "state"), Value(operation, "createdAt"), text, DisplayDate) };
                ToolTipService.SetToolTip(item, Value(plan, "operationId"));
                recentOperations.Items.Add(item);
            }
        if (result.TryGetProperty("target", out var current)) {
            var currentTarget = Value(current, "id");
            if (currentTarget.Length > 0) targetId.Text = currentTarget;
            var arch = Value(current, "platform");
            // The platform item whose Tag equals the reported platform is selected; with no match,
            // FirstOrDefault leaves the selection null.
            if (arch.Length > 0) platform.SelectedItem = platform.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == arch);
        }
        // The previous fingerprint, module choice and confirmation are read before the list is
        // rebuilt, because rebuilding clears all three.
        var backupSel = selectedBackup?.Fingerprint;
        var selection = RestoreSelection();
        var confirmed = confirmRestore.IsChecked == true;
        backupData = MaintenancePresentation.Backups(result);
        updatingBackup = true;
        backups.Items.Clear();
        selectedBackup = null;
        foreach (var backup in backupData) {
            var item = new ComboBoxItem { Tag = backup.Id, Content = BackupItemText(backup) };
            ToolTipService.SetToolTip(item, backup.Id);
            backups.Items.Add(item);
            // Reselection matches by Fingerprint rather than Id, so a backup is kept only if its
            // content identity is unchanged.
            if (backup.Fingerprint == backupSel) {
                backups.SelectedItem = item;
                selectedBackup = backup;
            }
        }
        backupList = BackupListState.Loaded; backupFailureCode = "";
        // When the old backup is gone and auto-selection applies, the first backup is chosen and
        // all of its covered modules replace the saved module choice.
        if (selectedBackup == null && BackupListPresentation.AutoSelects(backupList, backupData.Count)) { backups.SelectedItem = backups.Items[0]; selectedBackup = backupData[0]; selection = [.. selectedBackup.CoveredModules]; }
        updatingBackup = false;
        PopulateRestoreModules(selection);
        // Confirmation survives only if the same fingerprint is still selected and was confirmed
        // before; if fingerprint A was confirmed and the new list auto-selects B, the box is
        // cleared.
        Programmatic(() => confirmRestore.IsChecked = selectedBackup?.Fingerprint == backupSel && confirmed);
        RenderBackup();
        RenderActions();
        RenderDiagnostics();
        RenderResource();
        RenderTargetEditor();
        // A runtime-maintenance-active capability switches to the runtime backups page and starts
        // discovery there.
        if (MaintenancePresentation.HasCapability(result, "runtime-maintenance-active")) { SelectPage("installerRuntimeBackups"); runtimeBackups.Discover(); }
    }

    void SelectBackup()
    {
        // This ignores selection events raised while SetInspection or PopulateRestoreModules
        // rebuild the lists.
        if (updatingBackup) return;
        // The backup is found by the Id stored in the combo item's Tag; if none matches, the
        // selection becomes null.
        selectedBackup = backupData.FirstOrDefault(backup => backup.Id == Selected(backups));
        confirmRestore.IsChecked = false;
        // A user's choice of backup preselects all of its covered modules and always clears the
        // restore confirmation.
        PopulateRestoreModules(selectedBackup?.CoveredModules ?? []);
        Invalidate(InvalidationReason.Restore, UserInput);
        RenderBackup();
        RenderActions();
    }

    void PopulateRestoreModules(IEnumerable<string> selected)
    {
        updatingBackup = true;
        restoreModules.Items.Clear();
        if (selectedBackup != null)
        foreach (var id in selectedBackup.CoveredModules)
        {
            var module = selectedBackup.Modules.FirstOrDefault(item => item.Id == id);
            // The server module is disabled and never preselected while recoveryOf is empty, even
            // when the caller asks for it.
            var fenced = id == "server" && recoveryOf.Text.Length == 0;
            // The version part is blank when a covered id has no matching entry in Modules.
            var item = new ListViewItem { Tag = id, Content = $"{ModuleName(id)} · {module?.Version}", IsEnabled = !fenced };
            restoreModules.Items.Add(item);
            if (!fenced && selected.Contains(id, StringComparer.Ordinal)) restoreModules.SelectedItems.Add(item);
        }
        updatingBackup = false;
        RenderRestoreImpact();
    }

    /// <summary>
    /// The result is the local creation time, followed by " · " and the comma-separated module
    /// names when any modules are covered.
    /// </summary>
    string BackupItemText(BackupSelection backup) =>
        $"{RuntimeBackupPresentation.LocalTime(backup.CreatedAt)}{(backup.CoveredModules.Count == 0 ? "" : " · " + string.Join(", ", backup.CoveredModules.Select(ModuleName)))}";

    void RenderBackup()
    {
        var restorable = BackupListPresentation.Restorable(recoveryOf.Text, Supports("module-data-restore-v1"));
        backupIntro.Text = text(restorable ? "installerBackupIntroduction" : "installerBackupViewOnly");
        // With restore available and no recovery source, the module-restore help replaces the
        // general introduction.
        if (restorable && recoveryOf.Text.Length == 0) backupIntro.Text = text("installerModuleRestoreHelp");
        backupFullHint.Text = text("installerBackupFullHint");
        // The full-backup hint appears only for the wsl transport with a stored inspection that
        // CanManageInspection accepts.
        backupFullHint.Visibility = Transport == "wsl" && inspection is { } state && MaintenancePresentation.CanManageInspection(state) ? Visibility.Visible : Visibility.Collapsed;
        backups.PlaceholderText = text("installerBackupPlaceholder");
        var listText = BackupListPresentation.Say(backupList, backupData.Count, backupFailureCode, restorable, text);
        backupListLine.Visibility = listText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (listText.Length > 0) backupListLine.Set(BackupListPresentation.Kind(backupList, backupFailureCode), listText, null);
        backups.IsEnabled = backupList == BackupListState.Loaded && backupData.Count > 0 && !commandActive;
        if (refreshBackups != null) refreshBackups.IsEnabled = BackupListPresentation.ControlsEnabled(backupList) && !commandActive;
        if (restorePlan != null) restorePlan.Visibility = restorable ? Visibility.Visible : Visibility.Collapsed;
        restoreSelectionPanel.Visibility = confirmRestore.Visibility = restorable && selectedBackup != null ? Visibility.Visible : Visibility.Collapsed;
        backupFacts.Children.Clear(); backupCoverage.Text = "";
        // Technical text is kept only in the Failed state, where it holds the failure detail
        // rather than module details.
        if (backupList != BackupListState.Failed) backupTechnical.Text = "";
        // With no backup selected, the details expander stays visible only if failure detail
        // remains, and the method stops before building facts.
        if (selectedBackup == null) { restoreImpact.Text = ""; if (backupDetailsExpander != null) backupDetailsExpander.Visibility = backupTechnical.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; RenderUtilityContext(); return; }
        backupFacts.Children.Add(InstallerParts.FactRow(text("installerBackupTime"), RuntimeBackupPresentation.LocalTime(selectedBackup.CreatedAt)));
        // Each module of the backup adds one line, with newlines placed between lines only.
        foreach (var module in selectedBackup.Modules) backupTechnical.Text += $"{(backupTechnical.Text.Length == 0 ? "" : "\n")}{ModuleName(module.Id)} {module.Version} · {text("installerSchema")} {module.Schema} · {module.ReleaseId}";
        if (backupDetailsExpander != null) backupDetailsExpander.Visibility = backupTechnical.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (selectedBackup.CoveredModules.Count == 0) backupCoverage.Text = text("installerBackupCoverageMissing");
        RenderRestoreImpact();
    }

    void RenderRestoreImpact()
    {
        restoreImpact.Text = selectedBackup == null ? "" : text("installerRestoreImpact");
        RenderUtilityContext();
    }

    /// <summary>
    /// A parseable value is shown in local time with its offset, for example "yyyy-MM-dd HH:mm
    /// +02:00"; an unparseable value is returned unchanged.
    /// </summary>
    static string DisplayDate(string value) => DateTimeOffset.TryParse(value, out var result) ? result.ToLocalTime().ToString("yyyy-MM-dd HH:mm zzz") : value;

    void RenderResource()
    {
        RenderModuleAvailability();
        // Without a verified resource, only the pending message is shown, after module
        // availability has been rendered.
        if (resource is not { } verified) { resourceSummary.Text = text("installerResourcePreviewPending"); return; }
        resourceSummary.Text = $"{text("installerVerifiedResource")}: {Value(verified, "releaseId")} · {Value(verified, "version")} · {Value(verified, "releaseTier")}";
        if (verified.TryGetProperty("modules", out var catalog) && catalog.ValueKind == JsonValueKind.Array)
            foreach (var candidate in catalog.EnumerateArray()) {
                var id = Value(candidate, "id");
                // Only catalog modules that are currently selected are listed.
                if (!SelectedModules().Contains(id, StringComparer.Ordinal)) continue;
                string installedText = "";
                // The installed version and schema come from environment.modules[id] in the stored
                // inspection; if any step is missing, the module shows as not installed.
                if (inspection is { } observed && observed.TryGetProperty("environment", out var environment) && environment.ValueKind == JsonValueKind.Object && environment.TryGetProperty("modules", out var installedModules) && installedModules.TryGetProperty(id, out var installed)) installedText = $"{Value(installed, "version")} / {MaintenancePresentation.Schema(installed)}";
                resourceSummary.Text += $"\n{ModuleName(id)} · {text("installerInstalledVersionSchema")}: {(installedText.Length == 0 ? text("installerNotInstalled") : installedText)} · {text("installerCandidateVersionSchema")}: {Value(candidate, "version")} / {MaintenancePresentation.Schema(candidate)}";
                // The readable schema range is appended only when the candidate's schema is a JSON
                // object.
                if (candidate.TryGetProperty("schema", out var schema) && schema.ValueKind == JsonValueKind.Object)
                    resourceSummary.Text += $" ({text("installerReadableSchema")} {Value(schema, "minReadable")}–{Value(schema, "maxReadable")})";
            }
    }

    void RenderDiagnosticsDetails() { if (diagnosticsDetails != null) diagnosticsDetails.Visibility = diagnosticOutput.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; }
    void RenderDiagnostics()
    {
        RenderServiceControls();
        diagnosticsCards.Children.Clear();
        if (startServices != null && startServicesNote != null) startServices.Visibility = startServicesNote.Visibility = Visibility.Collapsed;
        RenderDiagnosticsDetails();
        // When runtime startup exists but cannot be observed, only service problems are rendered
        // and module cards are skipped.
        if (HasRuntimeStartup && runtimeStartup is { } startup && !RuntimeStartupPresentation.CanObserve(startup)) { RenderServiceProblems(); return; }
        if (inspection is not { } observed) { diagnosticsCards.Children.Add(InstallerParts.StatePanel(StatusKind.Neutral, text("installerInspectToDiagnose"))); return; }
        // Diagnostics sharing an Id collapse to the last one reported.
        var diagnostics = MaintenancePresentation.Diagnostics(observed).GroupBy(item => item.Id, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        // The start-services button appears only when lifecycle control is unsupported, the
        // capability exists, some module is not running and no operation is unfinished.
        if (startServices != null && startServicesNote != null && !ServiceLifecyclePresentation.Supported(observed) && Supports("start-installed-services-v1") && MaintenancePresentation.AnyModuleNotRunning(diagnostics.Values) && !MaintenancePresentation.UnfinishedOperation(observed)) startServices.Visibility = startServicesNote.Visibility = Visibility.Visible;
        var versions = new Dictionary<string, string>(StringComparer.Ordinal);
        // Versions start from the environment's module list, so modules without a diagnostic are
        // still listed.
        if (observed.TryGetProperty("environment", out var baseline) && baseline.ValueKind == JsonValueKind.Object && baseline.TryGetProperty("modules", out var modules) && modules.ValueKind == JsonValueKind.Object)
            foreach (var module in modules.EnumerateObject()) versions[module.Name] = Value(module.Value, "version");
        // Diagnostic versions override the environment versions and add any modules the
        // environment omits.
        foreach (var diagnostic in diagnostics.Values) versions[diagnostic.Id] = diagnostic.Version;
        if (versions.Count == 0) { diagnosticsCards.Children.Add(InstallerParts.StatePanel(StatusKind.Neutral, text("installerNoManagedModules"))); return; }
        var rows = new List<UIElement>();
        UIElement Indented(string note) { var detail = SecondaryWrapped(); detail.Text = note; detail.Margin = new Thickness(24, 0, 0, 0); return detail; }
        foreach (var module in versions)
        {
            diagnostics.TryGetValue(module.Key, out var diagnostic);
            // A stale service observation discards the diagnostic, so the module shows as not
            // checked.
            if (servicesObservedAt != null && !ServiceObservationFresh) diagnostic = null;
            // This depends only on the lifecycle state, so it gives the same answer for every
            // module in the loop.
            var intentionallyStopped = ServiceObservationFresh && ServiceLifecyclePresentation.IntentionallyStopped(servicesLifecycle);
            var name = $"{ModuleName(module.Key)} {module.Value}";
            var stateText = intentionallyStopped ? text("installerServicesIntentionallyStopped") : diagnostic == null ? text("installerModuleNotChecked") : text(MaintenancePresentation.DiagnosticKey(diagnostic.State));
            var stableState = intentionallyStopped ? "stopped" : diagnostic?.State ?? "unknown";
            var row = InstallerStatusRow.Create(name, stateText, stableState);
            if (diagnostic is { Code.Length: > 0 }) ToolTipService.SetToolTip(row, diagnostic.Code + (diagnostic.Detail.Length == 0 ? "" : "\n" + diagnostic.Detail));
            rows.Add(row);
            if (!intentionallyStopped && diagnostic is { Detail.Length: > 0 }) rows.Add(Indented(diagnostic.Detail));
            // The alchemist module always gets an extra indented note, whatever its state.
            if (module.Key == "alchemist") rows.Add(Indented(text("installerAlchemistStatusNote")));
        }
        diagnosticsCards.Children.Add(InstallerParts.Card([.. rows]));
        RenderServiceProblems();
    }

    /// <summary>
    /// The finally block also runs when PlanReview throws, and it restores the browse hint only if
    /// review did not finish and the hint still shows the planning text.
    /// </summary>
    async Task Plan() { planDiscardedNotice = false; var reviewed = false; try { reviewed = await PlanReview(); } finally { if (!reviewed && releaseHint.Text == text("installerSelectionPlanning")) releaseHint.Text = BrowseHint(); } }
    /// <summary>
    /// A snapshot is produced only for the ssh transport; every other transport gets null.
    /// </summary>
    public DiagnosticTargetRequest? DiagnosticTargetSnapshot() => Transport == "ssh" ? new(JsonSerializer.SerializeToElement(Target()), Credentials()) : null;
}

/*
 * Runs a preview-only audit of the feature checkboxes and exposes preview hooks that set or read
 * workspace state. It also builds, reads, saves and renders the runtime startup option, and builds
 * the service controls and their polling timer. The audit changes checkboxes in a fixed order,
 * waits for productSelectionWorker after each change, passes the checks list to Check, and writes
 * a JSON report to the output path. Runtime startup state lives in runtimeStartup and
 * runtimeStartupTarget. Reads and saves compare the captured targetRevision and
 * servicesObservation after each coordinator call, so a reply from an older target or an older
 * observation never overwrites newer state.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Windows.UI.ViewManagement;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace: IAsyncDisposable
{
    /// <summary>
    /// Works only with a PreviewCoordinatorClient. A first deployment runs two scripted passes over
    /// the feature checkboxes; an upgrade checks that a refresh keeps the installed selection. On
    /// success the report holds ok=true, the checks list and the fixture's ApplyCount. On any
    /// exception it holds ok=false, the error text and the checks list as it stood, and the
    /// exception is rethrown.
    /// </summary>
    public async Task AuditServiceRecommendations(
        string output,
        Func<string, Task> capture)
    {
        // Any other coordinator type throws PREVIEW_REQUIRED before anything is changed, so the
        // audit never runs against a real coordinator.
        if (coordinator is not PreviewCoordinatorClient fixture)
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        // Both fixture flags are set before the deployment is opened, so every coordinator call
        // below sees them on.
        fixture.ProductVersionsAvailable = true;
        fixture.ServiceRecommendationsAvailable = true;
        var checks = new List<string>();
        try
        {
            await OpenDeployment(null, "install");
            await Inspect();
            // FirstDeployment decides both the action set here and which branch of the audit runs
            // below.
            SetAction(FirstDeployment ? "install" : "upgrade");
            SelectPage("installerResources");
            await LoadReleaseCatalog(false);
            if (ActivationCodeRequired)
                AcceptUpfrontActivation("preview-only");
            if (FirstDeployment)
            {
                // Every module that ModuleAllowed accepts must be checked, and alchemist and
                // web-search must be checked as well. They are named explicitly, so the check
                // still holds them to it even if ModuleAllowed drops them.
                Check(modules.Where(pair => ModuleAllowed(pair.Key)).All(
                    pair => pair.Value.IsChecked == true) &&
                    modules["alchemist"].IsChecked == true &&
                    modules["web-search"].IsChecked == true,
                    "a new installation starts with every offered feature, search through AI (CTO 2026-12-04)",
                    checks);
                await capture("initial-all-features");
                modules["alchemist"].IsChecked = false;
                // Task.WaitAsync throws TimeoutException after 10 seconds, which lands in the
                // catch below and produces an ok=false report. The checkbox assertions read state
                // only after the worker has settled.
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                Check(modules["web-search"].IsChecked == false &&
                    modules["speech"].IsChecked == true,
                    "clearing AI clears the search it brought and keeps the other features",
                    checks);
                modules["alchemist"].IsChecked = true;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                Check(modules["web-search"].IsChecked == true &&
                    modules["web-search"].IsEnabled,
                    "selecting AI defaults search on and leaves it editable",
                    checks);
                await capture("ai-with-search");
                modules["web-search"].IsChecked = false;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                Check(productSelectionValid &&
                    modules["alchemist"].IsChecked == true &&
                    modules["web-search"].IsChecked == false,
                    "AI without search remains valid",
                    checks);
                // LoadReleaseCatalog(true) is the refresh call used for each opt-out preservation
                // check; the initial loads pass false.
                await LoadReleaseCatalog(true);
                Check(modules["web-search"].IsChecked == false,
                    "catalog refresh preserves explicit opt-out", checks);
                modules["speech"].IsChecked = true;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                modules["alchemist"].IsChecked = false;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                Check(modules["speech"].IsChecked == true &&
                    modules["alchemist"].IsChecked == false &&
                    modules["web-search"].IsChecked == false,
                    "dictation does not need AI", checks);
                modules["alchemist"].IsChecked = true;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                Check(modules["web-search"].IsChecked == false,
                    "reselecting AI preserves the explicit opt-out", checks);
                await capture("ai-without-search");
                modules["alchemist"].IsChecked = false;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                modules["web-search"].IsChecked = true;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                // With alchemist cleared and then web-search checked, alchemist must appear
                // checked but disabled and be absent from SelectedModules.
                Check(modules["alchemist"].IsChecked == true &&
                    !modules["alchemist"].IsEnabled &&
                    !SelectedModules().Contains("alchemist"),
                    "search alone requires AI through the coordinator",
                    checks);
                await capture("search-requires-ai");
                modules["web-search"].IsChecked = false;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                Check(modules["alchemist"].IsChecked == false &&
                    modules["alchemist"].IsEnabled,
                    "removing search releases its automatic AI dependency",
                    checks);
                // The second pass reopens a fresh install deployment, so the choices from the
                // first pass do not carry into the programmatic-defaults scenario.
                await OpenDeployment(null, "install");
                await Inspect();
                SetAction("install");
                SelectPage("installerResources");
                // The flag is raised around the programmatic writes and reset in finally, so it is
                // cleared even if a write throws.
                syncingChoices = true;
                try
                {
                    // Only server and alchemist end up checked; for example, speech and web-search
                    // are both set to false here.
                    foreach (var (module, check) in modules)
                        check.IsChecked = module is "server" or "alchemist";
                }
                finally
                {
                    syncingChoices = false;
                }
                Check(modules["web-search"].IsChecked == false,
                    "initialization fixture never preselects search", checks);
                await LoadReleaseCatalog(false);
                if (ActivationCodeRequired)
                    AcceptUpfrontActivation("preview-only");
                // The first catalog load after the programmatic defaults must turn web-search on
                // and leave it editable.
                Check(modules["alchemist"].IsChecked == true &&
                    modules["web-search"].IsChecked == true &&
                    modules["web-search"].IsEnabled,
                    "new draft programmatic AI defaults recommend search through first verified catalog",
                    checks);
                await capture("initial-ai-defaults");
                modules["web-search"].IsChecked = false;
                await productSelectionWorker!.WaitAsync(
                    TimeSpan.FromSeconds(10));
                await LoadReleaseCatalog(true);
                Check(modules["web-search"].IsChecked == false,
                    "refresh after programmatic defaults preserves opt-out",
                    checks);
            }
            else
            {
                // SequenceEqual is order-sensitive, so the refresh must return the same modules in
                // the same order.
                var before = SelectedModules();
                await LoadReleaseCatalog(true);
                Check(before.SequenceEqual(SelectedModules()),
                    "upgrade refresh preserves installed selection", checks);
                // An upgrade must be a whole-product upgrade with every feature checkbox disabled.
                Check(WholeProductUpgrade && modules.Values.All(
                    m => !m.IsEnabled),
                    "upgrade locks the installed feature set", checks);
                await capture("upgrade-existing-selection");
            }
            // Both branches end here. The fixture must report zero applies and no Activate call.
            Check(fixture.ApplyCount == 0 &&
                !fixture.Calls.Contains("Activate"),
                "preview did not install or activate software", checks);
            // The anonymous type's member names become the JSON keys ok, checks and ApplyCount.
            await File.WriteAllTextAsync(
                output,
                JsonSerializer.Serialize(
                    new { ok = true, checks, fixture.ApplyCount },
                    new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error)
        {
            // The failure report overwrites the same output path, so a failed run never leaves an
            // earlier success report in place.
            await File.WriteAllTextAsync(
                output,
                JsonSerializer.Serialize(
                    new { ok = false, error = error.ToString(), checks },
                    new JsonSerializerOptions { WriteIndented = true }));
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// deploymentFlow is set before rendering, so the editor is drawn in flow mode.
    /// </summary>
    internal void PreviewOpenedFromFlow()
    {
        deploymentFlow = true;
        RenderTaskEditor();
    }

    /// <summary>
    /// Lazily yields the visible elements depth-first, parent before children. A subtree whose root
    /// is not Visible is skipped entirely, children included.
    /// </summary>
    private static IEnumerable<UIElement> VisibleDescendants(
        UIElement root,
        bool intoExpanders = true)
    {
        if (root.Visibility != Visibility.Visible)
            yield break;
        yield return root;
        // Expander derives from ContentControl, so its two arms must come first. When
        // intoExpanders is false, the bare Expander arm yields nothing and stops the
        // ContentControl arm from reaching its content.
        IEnumerable<UIElement> children = root switch
        {
            Panel panel => panel.Children,
            Border { Child: { } child } => [child],
            Expander { Content: UIElement content } when intoExpanders =>
                [content],
            Expander => [],
            ContentControl { Content: UIElement content } => [content],
            _ => [],
        };
        // intoExpanders is passed down, so the choice applies at every depth and not just at the
        // root.
        foreach (var child in children)
            foreach (var element in VisibleDescendants(
                child,
                intoExpanders))
                yield return element;
    }

    internal void PreviewUseSettingsTab()
    {
        editorTab = "installerEditorSettings";
        RenderDeploymentEditor();
    }

    /// <summary>
    /// Pairs the current editor tab with the operation header text of the header set for the active
    /// deploymentLayout.
    /// </summary>
    internal (string editorTab, string header) PreviewEditorEntry =>
        (editorTab, deploymentHeaders[deploymentLayout].Operation.Text);
    /// <summary>
    /// planRetained is true only when restorePlan exists, is enabled and is visible. The null case
    /// short-circuits before Visibility is read.
    /// </summary>
    internal (bool inspection, bool action, string target, string installed,
        BackupListState? backupList, string backupDetail, StatusKind backupStatus,
        bool planRetained) PreviewStoppedMaintenance =>
        (targetInspectionFresh, apply.IsEnabled, deploymentLayout.Target.Text,
         installedProduct.Text, backupList, backupListLine.Text,
         BackupListPresentation.Kind(backupList, backupFailureCode),
         (restorePlan?.IsEnabled ?? false) &&
            restorePlan.Visibility == Visibility.Visible);
    /// <summary>
    /// Throws the same PREVIEW_REQUIRED error as the audit when the coordinator is not the preview
    /// fixture.
    /// </summary>
    private PreviewCoordinatorClient Fixture => coordinator as
        PreviewCoordinatorClient ?? throw new InvalidOperationException(
            "PREVIEW_REQUIRED");
    internal RuntimeBackupWorkspace PreviewRuntimeBackups => runtimeBackups;
    internal RuntimeUninstallWorkspace PreviewRuntimeUninstall =>
        runtimeUninstall;
    internal OwnershipWorkspace PreviewOwnership => ownership;

    /// <summary>
    /// The gate hands Inspect calls a task that is not completed here, so their responses wait and
    /// the backups page stays in its busy state. The Run task is deliberately discarded.
    /// </summary>
    internal void PreviewBackupsLoading()
    {
        var held = new TaskCompletionSource();
        Fixture.ResponseGate = method =>
            method == "Inspect" ? held.Task : Task.CompletedTask;
        SelectPage("installerBackups");
        _ = Run(InspectBackups, true,
            busyKey: "installerProgressWorking");
    }

    /// <summary>
    /// BackupCount persists after the run, but the refusal is cleared in finally, so later
    /// inspections are not refused.
    /// </summary>
    internal async Task PreviewBackupsRead(int count, string? refusal = null)
    {
        var fixture = Fixture;
        fixture.BackupCount = count;
        fixture.InspectRefusal = refusal;
        SelectPage("installerBackups");
        try { await Run(InspectBackups, true, busyKey:
            "installerProgressWorking"); }
        finally { fixture.InspectRefusal = null; }
    }

    internal void PreviewDiagnosticsIdle()
    {
        // Clearing inspection and the output text first makes RenderDiagnostics draw the idle
        // state.
        inspection = null;
        diagnosticOutput.Text = "";
        RenderDiagnostics();
        SelectPage("installerDiagnostics");
    }

    internal Task PreviewDiagnosticsRun()
    {
        SelectPage("installerDiagnostics");
        return Run(Diagnose, true, busyKey:
            "installerProgressWorking");
    }

    internal async Task PreviewRuntime(string section)
    {
        SelectPage("installerRuntimeBackups");
        // Discovery runs before the section preview, so the section has data to show.
        await runtimeBackups.Discover();
        await runtimeBackups.PreviewSection(section);
    }

    /// <summary>
    /// Requires WSL transport, a snapshot recorded for the current targetRevision, and a snapshot
    /// the presentation reports as registered. Setting runtimeStartupTarget to -1 makes this false
    /// until a new read succeeds.
    /// </summary>
    private bool HasRuntimeStartup =>
        Transport == "wsl" && runtimeStartupTarget == targetRevision &&
        RuntimeStartupPresentation.Registered(runtimeStartup);

    private void BuildRuntimeStartup(StackPanel page)
    {
        // The panel starts collapsed, and RenderRuntimeStartup shows it only when
        // HasRuntimeStartup holds.
        runtimeStartupPanel = new()
        {
            Spacing = 8,
            Visibility = Visibility.Collapsed,
        };
        runtimeStartupHint = SecondaryWrapped();
        runtimeLoginEnabled = new();
        Label(runtimeLoginEnabled, "installerRuntimeStartupLogin");
        AutomationProperties.SetAutomationId(
            runtimeLoginEnabled, "RuntimeLoginEnabled");
        runtimeLoginEnabled.Click += async (_, _) =>
        {
            // Clicks that arrive while RenderRuntimeStartup is writing the checkbox are ignored,
            // so a rendered value is not saved back.
            if (!runtimeStartupUpdating)
                await Run(SaveRuntimeStartup, true,
                    busyKey: "installerProgressWorking");
        };
        // Registered in lockedInputs along with the other inputs.
        lockedInputs.Add(runtimeLoginEnabled);
        runtimeStartupPanel.Children.Add(runtimeLoginEnabled);
        runtimeStartupPanel.Children.Add(runtimeStartupHint);
        page.Children.Add(runtimeStartupPanel);
    }

    private async Task<bool> ReadRuntimeStartup(
        CancellationToken cancellation = default)
    {
        // Outside WSL the snapshot is dropped and the panel hidden without calling the
        // coordinator.
        if (Transport != "wsl")
        {
            runtimeStartup = null;
            RenderRuntimeStartup();
            return false;
        }

        // Example: revision 3 is captured and the target changes to 4 during the call. The throw
        // fires, the catch sees 3 ≠ 4, and it leaves runtime startup state alone for the new
        // target.
        int revision = targetRevision;
        long observation = servicesObservation;
        try
        {
            var response = await coordinator.CallAsync("GetRuntimeStartup",
                new { }, cancellation);
            if (closed || revision != targetRevision)
                throw new CoordinatorException(
                    "TARGET_IDENTITY_CHANGED");
            // A save increments servicesObservation. A read that started before the save returns
            // false and stores nothing, so it cannot overwrite the saved reply.
            if (observation != servicesObservation)
                return false;
            // JsonElement.Clone detaches the snapshot from the response's document, so it can be
            // kept after the call.
            runtimeStartup = response.Clone();
            runtimeStartupTarget = revision;
            // A non-empty errorCode or hostFailureCode still stores the snapshot, and also puts
            // the formatted response into the diagnostics output.
            if (Value(response, "errorCode").Length > 0 ||
                Value(response, "hostFailureCode").Length > 0)
            {
                diagnosticOutput.Text = Format(response);
                RenderDiagnosticsDetails();
            }
            RenderRuntimeStartup();
            return HasRuntimeStartup;
        }
        catch
        {
            // State is cleared only when the failure belongs to the same open target and
            // observation. A newer read's state is never erased by an older failure.
            if (!closed && revision == targetRevision &&
                observation == servicesObservation)
            {
                runtimeStartup = null;
                runtimeStartupTarget = -1;
                RenderRuntimeStartup();
            }
            throw;
        }
    }

    private async Task SaveRuntimeStartup()
    {
        // Returns silently when no registered snapshot is shown for the current target, or before
        // the checkbox is built.
        if (!HasRuntimeStartup || runtimeStartup is not { } snapshot ||
            runtimeLoginEnabled == null)
            return;
        bool login = runtimeLoginEnabled.IsChecked == true;
        int revision = targetRevision;
        // Incremented before the call, so any read already in flight discards its older result.
        servicesObservation++;
        try
        {
            var response = await coordinator.CallAsync(
                "SetRuntimeStartup",
                new
                {
                    environmentId = Value(snapshot, "environmentId"),
                    loginEnabled = login,
                    revision = snapshot.GetProperty("revision").GetUInt64(),
                });
            if (closed || revision != targetRevision)
                throw new CoordinatorException(
                    "TARGET_IDENTITY_CHANGED");
            runtimeStartup = response.Clone();
            runtimeStartupTarget = revision;
        }
        finally
        {
            // Runs even when SetRuntimeStartup throws, as long as the target is unchanged. The
            // re-read confirms the stored value, a failed re-read clears the snapshot, and any
            // error from the set call still propagates afterwards.
            if (!closed && revision == targetRevision)
            {
                try
                {
                    await ReadRuntimeStartup();
                }
                catch
                {
                    runtimeStartup = null;
                    runtimeStartupTarget = -1;
                }
                RenderRuntimeStartup();
            }
        }
    }

    /// <summary>
    /// Does nothing before BuildRuntimeStartup has created the panel.
    /// </summary>
    private void RenderRuntimeStartup()
    {
        if (runtimeStartupPanel == null)
            return;
        runtimeStartupPanel.Visibility = HasRuntimeStartup
            ? Visibility.Visible : Visibility.Collapsed;
        if (!HasRuntimeStartup || runtimeStartup is not { } snapshot)
            return;
        // runtimeStartupUpdating is raised while the checkbox is written, which makes the click
        // handler skip saving.
        runtimeStartupUpdating = true;
        try
        {
            runtimeLoginEnabled.IsChecked =
                RuntimeStartupPresentation.Flag(snapshot, "loginEnabled");
        }
        finally
        {
            runtimeStartupUpdating = false;
        }
        // The hint text is chosen by a key from the snapshot and is reused as the checkbox's
        // automation help text.
        runtimeStartupHint.Text = text(
            RuntimeStartupPresentation.SettingKey(snapshot));
        AutomationProperties.SetHelpText(
            runtimeLoginEnabled, runtimeStartupHint.Text);
        ToolTipService.SetToolTip(runtimeLoginEnabled, text(
            "installerRuntimeStartupCloseHint"));
    }

    private void BuildServiceControls(StackPanel page)
    {
        servicesSummary = InstallerParts.StatePanel(StatusKind.Neutral, "");
        page.Children.Add(servicesSummary);
        servicesMonitorNote = SecondaryWrapped();
        page.Children.Add(servicesMonitorNote);
        servicesActions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Each iteration's lambda captures its own requested value, so start, stop and restart
        // each call ChangeServiceLifecycle with their own action.
        foreach (var requested in new[] { "start", "stop", "restart" })
            servicesButtons[requested] = AddButton(servicesActions,
                ServiceLifecyclePresentation.ActionKey(requested),
                () => ChangeServiceLifecycle(requested));
        // Shutdown gets its own handler, ShutDownRuntime, and an extra true argument, unlike the
        // three lifecycle buttons.
        servicesButtons["shutdown"] = AddButton(servicesActions,
            ServiceLifecyclePresentation.ActionKey("shutdown"),
            ShutDownRuntime, true);
        page.Children.Add(servicesActions);
    }

    private void InitializeServiceMonitor()
    {
        // The timer runs on the window's dispatcher queue, so PollServices runs on the UI thread
        // at the presentation's monitor interval.
        servicesTimer = window.DispatcherQueue.CreateTimer();
        servicesTimer.Interval = ServiceLifecyclePresentation.MonitorInterval;
        servicesTimer.Tick += async (_, _) => await PollServices();
        // The timer is created either way, but it starts only with a non-preview coordinator, so
        // previews never poll.
        if (coordinator is not PreviewCoordinatorClient)
            servicesTimer.Start();
    }
}

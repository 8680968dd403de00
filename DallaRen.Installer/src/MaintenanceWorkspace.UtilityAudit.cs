/*
 * Drives the maintenance workspace through one scripted scenario, chosen by the preview's scenario
 * string. It checks the pages' visible state after each action and writes a JSON outcome beside
 * the audit path. Local helper functions pass the scenario's checks, waits and counts to two
 * scopes that share one steps list. The fixture's switches, such as ResponseGate, InspectFailure,
 * PlanRefusal and TargetToolsRequired, shape the answers the workspace gets. They are set just
 * before an action and cleared after it, so the next action sees normal answers. A gate backed by
 * a TaskCompletionSource holds a call open, so a page can be checked while that call is still
 * pending.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>The window's utility-test page runs the utility pages flow on the window's root.</summary>
    internal Task AuditUtilityPages(PreviewContext preview, Microsoft.UI.Xaml.FrameworkElement root) =>
        WritePackageTargetsFlowAsync(root, preview);

    /// <summary>Sizes the window as the preview asks, so a page lays out at the previewed size.</summary>
    private void ApplyWindowBounds(PreviewContext preview)
    {
        // Uses the XamlRoot's rasterization scale, or 1 when there is no XamlRoot yet, because
        // Resize takes physical pixels. For example, an 800 by 600 preview at scale 1.5 becomes
        // 1200 by 900, and the int cast drops any fraction.
        var scale = workspaceRoot.XamlRoot?.RasterizationScale ?? 1d;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(preview.Width * scale), (int)(preview.Height * scale)));
    }

    /// <summary>
    /// Drives the utility pages through the preview's scenario and writes
    /// the outcome beside the audit: whether every expectation held, the
    /// steps taken and the counts of commands and applies.
    /// </summary>
    public async Task WritePackageTargetsFlowAsync(Microsoft.UI.Xaml.FrameworkElement root, PreviewContext preview)
    {
        // This throw happens before the try block, so a preview with no audit path writes no
        // flow.json at all.
        var audit = preview.AuditPath
            ?? throw new InvalidOperationException("The utility pages audit requires an isolated preview");
        // The fixture is read once here, and every scenario switch below is set and cleared on
        // this same instance.
        var fixture = Fixture;
        // This list goes to the body scope, and the same instance is serialized on success and on
        // failure, so any steps added to it before an exception still appear in the output.
        var steps = new List<string>();
        // The checks and waits of the scenarios live on the scopes that hold the state they read.
        var interaction = new InteractionScope { workspace = this, root = root, preview = preview };
        // The body scope holds the steps, the fixture and the interaction scope, so its checks can
        // read both the fixture and the window.
        var body = new BodyLineScope { steps = steps, fixture = fixture, interaction = interaction };
        // Every expectation in the scenarios goes through body.Check, together with a sentence
        // that names the rule being checked.
        void Expect(bool condition, string reason) => body.Check(condition, reason);
        Task Settle() => interaction.SettleLayoutAsync();
        Task SelectSection(string key) => body.CheckBodyLineAsync(key);
        InstallerLayout LayoutOf(string key) => interaction.LayoutOf(key);
        // Counts only visible footer buttons with the Primary role. A collapsed Primary button
        // does not count, so two Primary buttons with one hidden give 1.
        int PrimaryCount(InstallerLayout layout) => layout.FooterButtons.Count(b => b.Visible && b.Role == FooterRole.Primary);
        // Counts the visible Danger buttons in the footer the same way.
        int DangerCount(InstallerLayout layout) => layout.FooterButtons.Count(b => b.Visible && b.Role == FooterRole.Danger);
        Task StopServices() => interaction.StopServiceAsync();
        Task RestartServices() => interaction.RestartServiceAsync();
        bool IsLocalEnvironment(EnvironmentEntry entry) => body.IsLocalEntry(entry);
        string EnvironmentTitle(EnvironmentEntry entry) => interaction.RowTitle(entry);
        // Takes the footer's tuple shape, so it can be passed straight to Count or Any over
        // FooterButtons.
        bool IsDeleteButton((Button, FooterRole, bool) button) => interaction.IsPurgeStart(button);
        bool IsRecheckButton((Button, FooterRole, bool) button) => interaction.IsPurgeInspect(button);
        // Builds a new hold scope on each call from runtimeUninstall's layout at that moment, so
        // runtimeUninstall must be set whenever this predicate runs.
        bool IsHeldFooterButton((Button, FooterRole, bool) button) =>
            new RemovalHoldScope { removalLayout = runtimeUninstall!.PreviewLayout }.IsRemovalPrimary(button);
        // One try block covers every scenario and the success write, so any exception leads to the
        // ok=false write below.
        try
        {
            // Scenario names are compared exactly. A name that matches no branch runs no step and
            // still writes ok=true.
            if (preview.Scenario == "services-lifecycle")
            {
                // Runs the same lifecycle once for the local target and once for the remote one.
                // The Transport checks inside tell the two passes apart.
                foreach (var name in new[] { fixture.LocalTarget, fixture.RemoteTarget })
                {
                    // The baseline is taken again on each pass, so the "+1" checks count only this
                    // target's preparations, even though the last Diagnose of the previous pass
                    // may have prepared tools.
                    var preparedBefore = fixture.TargetToolsPrepareCount;
                    // The preparation is demanded at the machine, as it is
                    // in production when Windows no longer has the tools,
                    // instead of arriving already done.
                    fixture.TargetToolsRequired = true;
                    // The target is set before the page is selected and before Diagnose runs, so
                    // the diagnosis reads the target being tested.
                    SetTarget(name);
                    SelectPage("installerDiagnostics");
                    await Run(Diagnose);
                    await Settle();
                    // A single explicit Diagnose must both clear the requirement and raise the
                    // prepare count by exactly one. For example, a baseline of 3 must become 4.
                    Expect(!fixture.TargetToolsRequired && fixture.TargetToolsPrepareCount == preparedBefore + 1,
                        "explicit WSL and SSH diagnosis prepares updated tools once");
                    Expect(servicesActions?.Visibility == Microsoft.UI.Xaml.Visibility.Visible,
                        "both WSL and SSH expose lifecycle actions");
                    Expect(ServiceObservationFresh, "manual diagnosis establishes fresh service state");
                    if (Transport == "wsl")
                    {
                        // The extra capture is taken only when the preview asked for one.
                        if (preview.CapturePath is { } capturePath)
                        {
                            // The startup capture sits beside the main capture with a suffix
                            // added. For example, shots/page.png gives
                            // shots/page-local-startup.png.
                            var output = Path.Combine(Path.GetDirectoryName(capturePath)!,
                                Path.GetFileNameWithoutExtension(capturePath) + "-local-startup.png");
                            // A second preview context is parsed from arguments that reuse this
                            // preview's language and theme, so the capture matches the main one
                            // except for its file.
                            PreviewContext.TryParse(new[] { "--preview=services-lifecycle", "--preview-language=" + preview.Language, "--preview-theme=" + preview.Theme, "--preview-capture=" + output }, out var startupContext);
                            await PreviewCapture.Capture(window, startupContext!);
                        }
                        // Counts the service reads made so far, so the check below can show that
                        // saving the login setting added none.
                        var observedBefore = fixture.Calls.Count(c => c is "ObserveServices" or "Diagnose");

                        // The toggle is checked before the save runs, so SaveRuntimeStartup stores
                        // loginEnabled as true and the read-back can confirm it.
                        runtimeLoginEnabled!.IsChecked = true;
                        await Run(SaveRuntimeStartup);
                        Expect(runtimeStartup is { } startup && RuntimeStartupPresentation.Flag(startup, "loginEnabled"),
                            "login setting is read back");
                        Expect(fixture.Calls.Count(c => c is "ObserveServices" or "Diagnose") == observedBefore,
                            "changing login policy never starts or diagnoses services");
                    }

                    // The preview answers the review's confirmation beside
                    // the window.
                    PreviewServiceConfirmation = () => Task.FromResult(false);
                    // With the confirmation answering false, Stop must leave the lifecycle not
                    // intentionally stopped.
                    await Run(StopServices);
                    Expect(!ServiceLifecyclePresentation.IntentionallyStopped(servicesLifecycle!),
                        "cancelled review never stops services");

                    // From here on the confirmation accepts, so the next Stop really runs.
                    PreviewServiceConfirmation = () => Task.FromResult(true);
                    await Run(StopServices);
                    await Settle();
                    // The remote target is checked through the lifecycle presentation. The local
                    // runtime is checked through its startup flags: intentionalStop must be set
                    // and hostRunning must be clear, which shows that reading the stop did not
                    // start the host.
                    Expect(Transport != "wsl"
                            ? ServiceLifecyclePresentation.IntentionallyStopped(servicesLifecycle!)
                            : HasRuntimeStartup && runtimeStartup is { } stoppedStartup
                                && RuntimeStartupPresentation.Flag(stoppedStartup, "intentionalStop")
                                && !RuntimeStartupPresentation.Flag(stoppedStartup, "hostRunning"),
                        "confirmed stop is read back without waking a stopped local runtime");
                    // The paused-monitor note is checked only for the local transport.
                    if (Transport == "wsl")
                        Expect(servicesMonitorNote?.Text == text("installerServicesMonitorStopped"),
                            "stopped services explain paused health checks instead of waiting forever");
                    // Start must clear the intentional stop. Restart after it is only run, with no
                    // expectation of its own.
                    await Run(StartServices);
                    await Settle();
                    Expect(!ServiceLifecyclePresentation.IntentionallyStopped(servicesLifecycle!),
                        "start reads fresh running state");
                    await Run(RestartServices);

                    // The failure is injected for this single poll only, and finally clears it
                    // even if the poll throws, so the next Diagnose sees a working target.
                    fixture.InspectFailure = "SSH_CONNECT_FAILED";
                    try { await PollServices(); } finally { fixture.InspectFailure = null; }
                    // A failed poll must set servicesReadFailed and also drop freshness, so an old
                    // healthy badge cannot outlive it.
                    Expect(servicesReadFailed && !ServiceObservationFresh,
                        "failed monitoring invalidates old healthy evidence");
                    await Run(Diagnose);
                    Expect(ServiceObservationFresh, "explicit recheck clears the stale failure");
                    // Moves the last observation back by StaleAfter plus one second, so it is just
                    // past the staleness limit when the next poll looks at it.
                    servicesObservedAt = DateTimeOffset.UtcNow - ServiceLifecyclePresentation.StaleAfter - TimeSpan.FromSeconds(1);
                    // While commandActive is set, the poll is expected to skip its read and still
                    // mark the display stale. Finally resets the flag whatever the poll does.
                    commandActive = true;
                    try { await PollServices(); } finally { commandActive = false; }
                    Expect(servicesStaleDisplayed && !ServiceObservationFresh,
                        "skipped poll still expires old health badges");
                    await Run(Diagnose);
                    // The count is still the baseline plus one, because tools were not required
                    // again before this Diagnose.
                    Expect(fixture.TargetToolsPrepareCount == preparedBefore + 1,
                        "repeated diagnosis does not prepare tools again");
                    // Background monitoring only reads: it never prepares.
                    fixture.TargetToolsRequired = true;
                    // The requirement is raised again before a background poll. The check after it
                    // expects the requirement to stay set and the count to stay unchanged.
                    await PollServices();
                    Expect(fixture.TargetToolsRequired && fixture.TargetToolsPrepareCount == preparedBefore + 1,
                        "background monitoring never prepares tools");
                    // A last Diagnose leaves the target with fresh evidence before the loop moves
                    // on. Any preparation it triggers falls outside the next pass's baseline.
                    await Run(Diagnose);
                }
                // Clears the confirmation hook so later code no longer gets the scripted answer.
                PreviewServiceConfirmation = null;
                await SelectSection("installerDiagnostics");
            }
            else if (preview.Scenario == "local-remote")
            {
                // The remote target is paired with the last ssh entry in the catalog. When there
                // is none, the current environment stays as it is.
                SetTarget(fixture.RemoteTarget);
                var remoteEnvironment = preview.EnvironmentCatalog!.Entries
                    .LastOrDefault(e => MaintenancePresentation.Text(e.Target, "transport") == "ssh");
                if (remoteEnvironment != null) SetEnvironment(remoteEnvironment);

                // The list is held mid-read so that the page is caught while
                // it reads rather than after the fact.
                var held = new TaskCompletionSource();
                // Every fixture response now waits on held.Task, so the backup read stays pending
                // until SetResult is called below.
                fixture.ResponseGate = async _ => await held.Task;
                SelectPage("installerBackups");
                var promptsBefore = previewCredentialPrompts;
                // The run task is kept and not awaited, so the page can be checked while the read
                // is still in flight.
                var inspecting = Run(InspectBackups);
                await Settle();
                // The credential prompt must already have been counted once, before the gated read
                // has answered.
                Expect(previewCredentialPrompts == promptsBefore + 1,
                    "a remote server's credentials are asked before its backups are read");
                Expect(backupList == BackupListState.Loading
                    && backupListLine!.Visibility == Microsoft.UI.Xaml.Visibility.Visible
                    && backupListLine.Text == text("installerBackupLoading"),
                    "while the list is read the page says so");
                Expect(!backups!.IsEnabled && refreshBackups is { IsEnabled: false }
                    && !backupListLine.Text.Contains(text("installerBackupListEmpty")),
                    "the list and its refresh are held, and nothing says there is no backup");
                // The gate is released first, then cleared for later calls, and only then is the
                // pending read awaited, so the await cannot hang.
                held.SetResult();
                fixture.ResponseGate = null;
                await inspecting;

                // A host key to trust is offered and the answer declines it. Finally clears both,
                // so later reads neither see the key nor get the scripted refusal.
                fixture.HostKeyToTrust = "SHA256:PREVIEWHOSTKEY0123456789abcdefghijklmnopqrs";
                PreviewHostKeyAnswer = _ => Task.FromResult(false);
                try
                {
                    await Run(InspectBackups);
                    await Settle();
                }
                finally
                {
                    PreviewHostKeyAnswer = null;
                    fixture.HostKeyToTrust = null;
                }
                // After the declined key the list counts as not read: selection is disabled,
                // refresh stays enabled and the status line is collapsed.
                Expect(backupList == BackupListState.NotRead && !backups.IsEnabled
                    && refreshBackups is { IsEnabled: true }
                    && backupListLine.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed,
                    "a declined host key leaves selection disabled and refresh available");

                // Selection is cleared before the two-backup read, so any selection seen after it
                // comes from the read itself.
                backups.SelectedIndex = -1;
                fixture.BackupCount = 2;
                await Run(InspectBackups);
                await Settle();
                // With two backups nothing is chosen automatically, and the line formats the
                // count, 2, into the view-only found message.
                Expect(backupList == BackupListState.Loaded && backups.Items.Count == 2
                    && selectedBackup == null
                    && backupListLine.Text == string.Format(CultureInfo.CurrentCulture, text("installerBackupFoundView"), 2),
                    "several backups are listed, none chosen, and the page (which cannot restore) only says how many");
                // Checks that the placeholder is shown and that no item label contains an id.
                Expect(object.Equals(backups.PlaceholderText, text("installerBackupPlaceholder"))
                    && backups.Items.OfType<ComboBoxItem>().All(item => item.Content is string label && !label.Contains("preview-backup")),
                    "the list asks for a choice and shows no id");
                // With no failed upgrade named, the restore review, the modules panel and the
                // consent are all collapsed, and the footer's target and title switch to the
                // view-only wording.
                Expect(restorePlan is { Visibility: Microsoft.UI.Xaml.Visibility.Collapsed }
                    && restoreSelectionPanel!.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed
                    && confirmRestore!.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed
                    && LayoutOf("installerBackups").Target.Text == text("installerBackupNoDirectRestore")
                    && LayoutOf("installerBackups").Title.Text == text("installerBackupsView"),
                    "with no failed upgrade to restore, the review of a restore, the modules and the consent are hidden, and the footer says why");

                // A failed upgrade's task opens the restore.
                recoveryOf!.Text = "preview-operation-001";
                // Naming a failed operation turns the page into a restore. The line uses the
                // "found many" wording with 2, and the review is visible but stays disabled.
                await Settle();
                Expect(backupListLine.Text == string.Format(CultureInfo.CurrentCulture, text("installerBackupFoundMany"), 2)
                    && LayoutOf("installerBackups").Title.Text == text("installerBackups")
                    && restorePlan is { Visibility: Microsoft.UI.Xaml.Visibility.Visible, IsEnabled: false },
                    "a failed upgrade's task opens the restore: the page asks for a choice, and the review waits for the consent");

                // A manually chosen backup reveals its modules and the
                // destructive consent deliberately left unset.
                backups.SelectedIndex = 0;
                await Settle();
                // Choosing a backup by hand shows its modules and consent. The consent stays
                // unchecked, so the review is still disabled.
                Expect(selectedBackup != null
                    && restoreSelectionPanel.Visibility == Microsoft.UI.Xaml.Visibility.Visible
                    && confirmRestore.Visibility == Microsoft.UI.Xaml.Visibility.Visible
                    && confirmRestore.IsChecked != true
                    && restorePlan is { IsEnabled: false },
                    "a chosen backup shows its modules and consent and is never confirmed for the user");
                // Checking the consent alone is enough to enable the restore review.
                confirmRestore.IsChecked = true;
                await Settle();
                Expect(restorePlan?.IsEnabled == true,
                    "the review of the restore opens with the consent given");

                // Recovery, consent and selection are all reset before the single-backup read, so
                // the automatic choice that follows is the read's own.
                recoveryOf.Text = "";
                confirmRestore.IsChecked = false;
                backups.SelectedIndex = -1;
                fixture.BackupCount = 1;
                await Run(InspectBackups);
                await Settle();
                // One backup is chosen for the user, but the consent is still left unchecked.
                Expect(selectedBackup != null && backupListLine.Text == text("installerBackupFoundOne")
                    && confirmRestore.IsChecked != true,
                    "a single backup is chosen for the user, and its restore stays behind the consent");

                // An empty verified list leaves no backup to select.
                fixture.BackupCount = 0;
                await Run(InspectBackups);
                await Settle();
                // An empty but successful read counts as Loaded, not Failed. It disables selection
                // and keeps refresh.
                Expect(backupList == BackupListState.Loaded && backups.Items.Count == 0
                    && !backups.IsEnabled
                    && refreshBackups is { IsEnabled: true }
                    && backupListLine.Text == text("installerBackupListEmpty"),
                    "an empty verified list disables selection and retains refresh");

                // A failed read names its cause next to the refresh, and is
                // not reported a second time in the bar.
                fixture.BackupCount = 1;
                // The refusal is set for one read and cleared in finally. reportsBefore is 0 when
                // the journal sink is not the in-memory one.
                fixture.InspectRefusal = "SSH_CREDENTIALS_REQUIRED";
                var reportsBefore = (DiagnosticJournal.Sink as MemoryDiagnosticSink)
                    ?.OfKind("ui.feedback").Count() ?? 0;
                try { await Run(InspectBackups); } finally { fixture.InspectRefusal = null; }
                await Settle();
                // The line text is read once, and each contains check below tests that same
                // snapshot.
                var failedLine = backupListLine.Text;
                // The failed line must carry the authorization error and its hint. It must not
                // carry the generic refusal or the empty-list wording.
                Expect(backupList == BackupListState.Failed
                    && failedLine.Contains(text("installerUxAuthorizationError"))
                    && failedLine.Contains(text("installerUxAuthorizationHint"))
                    && !failedLine.Contains(text("installerCoordinatorRefused"))
                    && !failedLine.Contains(text("installerBackupListEmpty")),
                    "a failed read names the credentials (the home page's authorization words), never none and never the generic refusal");
                // The feedback bar must stay closed, and the refusal code appears only in the
                // technical details.
                Expect(!feedback.IsOpen && backupTechnical.Text.Contains("SSH_CREDENTIALS_REQUIRED")
                    && !backups.IsEnabled && refreshBackups is { IsEnabled: true },
                    "the failed read disables selection, keeps its code behind details, and offers refresh without a second error");
                // The report count can only be compared when the sink is the in-memory one. With
                // any other sink this check is skipped.
                if (DiagnosticJournal.Sink is MemoryDiagnosticSink sink)
                    Expect(sink.OfKind("ui.feedback").Count() == reportsBefore,
                        "the failed read adds no second report of the bar");
                await SelectSection("installerBackups");

                // The diagnostics page runs on the selected server.
                SetTarget(fixture.LocalTarget);
                await Settle();
                SelectPage("installerDiagnostics");
                await Settle();
                // Before any diagnosis, the cards hold a single state panel whose Kind is the enum
                // default, and the details are collapsed.
                Expect(inspection == null && diagnosticsCards!.Children.Count == 1
                    && diagnosticsCards.Children[0] is InstallerParts.StatePanelPart first
                    && first.Kind == default
                    && diagnosticsDetails is { Visibility: Microsoft.UI.Xaml.Visibility.Collapsed },
                    "the diagnostics page says nothing was read yet and offers no empty details");
                await Run(Diagnose);
                await Settle();
                // After Diagnose there is one Border with a corner radius of 4. Its Grid rows must
                // match the number of entries MaintenancePresentation.Diagnostics gives for the
                // current inspection.
                Expect(diagnosticsCards.Children.Count == 1
                    && diagnosticsCards.Children[0] is Border result
                    && result.CornerRadius.TopLeft == 4
                    && result.Child is StackPanel rows
                    && rows.Children.OfType<Grid>().Count() == MaintenancePresentation.Diagnostics(inspection.GetValueOrDefault()).Count
                    && diagnosticsDetails is { Visibility: Microsoft.UI.Xaml.Visibility.Visible },
                    "the result is one card of status rows (the control radius), and the details open on what was read");
                // The card is matched again under new names, because pattern variables from the
                // previous Expect are out of scope here.
                Expect(diagnosticsCards.Children[0] is Border everyDiagnostic
                    && everyDiagnostic.Child is StackPanel everyDiagnosticRows
                    && everyDiagnosticRows.Children.OfType<Grid>().All(row =>
                        row.Children.OfType<TextBlock>().Any(label => label.Text.Contains(" 7."))),
                    "each row names its module and version");
                await SelectSection("installerDiagnostics");

                // The connections page checks a named server's address.
                SetTarget(fixture.RemoteTarget);
                // Selects the last ssh entry again, the same way as at the start of this scenario.
                var indexedEnvironment = preview.EnvironmentCatalog!.Entries
                    .LastOrDefault(e => MaintenancePresentation.Text(e.Target, "transport") == "ssh");
                if (indexedEnvironment != null) SetEnvironment(indexedEnvironment);
                // The connection page opens with no address, and the address is typed afterwards,
                // as a user would type it.
                OpenConnection(null);
                existingAddress!.Text = "http://192.0.2.42:8280";
                await Settle();
                // Typing an address alone does not check it: the line is NotChecked and no facts
                // are shown.
                Expect(existingLine!.Kind == StatusKind.NotChecked
                    && existingLine.TextBlock.Text == text("installerConnectionUnchecked")
                    && existingFacts!.Children.Count == 0,
                    "before any check the result line is pending and shows no identity");
                Expect(InstallerTheme.RoleOf(checkExistingAddress!) == FooterRole.Primary
                    && InstallerTheme.RoleOf(launchExistingClient!) != FooterRole.Primary
                    && copyExistingAddress is { IsEnabled: false },
                    "before a check the accent is on the check, never on opening the client, and nothing can be copied");

                // While the check asks, the line runs: the operator sees
                // the work, not a dead button. The probe is held so that
                // the page is caught mid-check rather than after the fact.
                var checkHeld = new TaskCompletionSource();
                // The gate holds every response, so CheckExistingConnection can be seen in its
                // Running state.
                fixture.ResponseGate = async _ => await checkHeld.Task;
                var probing = Run(CheckExistingConnection);
                await Settle();
                Expect(existingLine.Kind == StatusKind.Running
                    && existingLine.TextBlock.Text == text("installerConnectionChecking"),
                    "while the check asks, the line runs");
                // The check is released in the same order as the backup read: release, clear, then
                // await.
                checkHeld.SetResult();
                fixture.ResponseGate = null;
                await probing;

                await Settle();
                // Success needs the Done kind, the responded text, and at least two fact rows.
                Expect(existingLine.Kind == StatusKind.Done
                    && existingLine.TextBlock.Text == text("installerWorkflowConnectionResponded")
                    && existingFacts.Children.OfType<InstallerParts.FactRowPart>().Count() >= 2,
                    "an answer that identified the server is the one success, with the address and the version as facts");
                // After a success, copying becomes the only Primary action of the three and is
                // enabled.
                Expect(InstallerTheme.RoleOf(copyExistingAddress!) == FooterRole.Primary
                    && InstallerTheme.RoleOf(checkExistingAddress!) != FooterRole.Primary
                    && InstallerTheme.RoleOf(launchExistingClient!) != FooterRole.Primary
                    && copyExistingAddress!.IsEnabled,
                    "after a success the accent is on copying the address");
                // The layout is looked up by the page's title key, the same key SelectSection uses
                // below.
                var connectionLayout = LayoutOf("installerWorkflowConnectTitle");
                Expect(PrimaryCount(connectionLayout) == 1,
                    "the connection page has one Primary in its footer after a success");
                // A new address starts over at the first state: the result
                // of the previous check never stays with the untested
                // address.
                existingAddress.Text = "http://192.0.2.43:8280";
                await Settle();
                // Editing the address must drop existingConnection and the facts, and move the
                // accent back to Check.
                Expect(existingConnection == null && existingLine.Kind == StatusKind.NotChecked
                    && existingFacts.Children.Count == 0 && InstallerTheme.RoleOf(checkExistingAddress!) == FooterRole.Primary
                    && !copyExistingAddress.IsEnabled,
                    "a new address starts over at the first state");
                await SelectSection("installerWorkflowConnectTitle");

                // Uses the first wsl entry in the catalog, if there is one, before opening the
                // runtime page on its jobs section.
                var wsl = preview.EnvironmentCatalog!.Entries
                    .FirstOrDefault(e => MaintenancePresentation.Text(e.Target, "transport") == "wsl");
                if (wsl != null) SetEnvironment(wsl);
                await PreviewRuntime("installerRuntimeJobs");
                await Settle();
                // The runtime page and its layout are captured once and reused for all the checks
                // that follow.
                var runtimePage = runtimeBackups!;
                var backupLayout = LayoutOf("installerRuntimeBackups");
                // The environment card must equal the environment name, or the default local name
                // text when the name is null.
                Expect(runtimePage.Environment == (EnvironmentName ?? text("installerHomeDefaultLocalName"))
                    && !runtimePage.Environment.Contains("preview-env"),
                    "the environment card names the environment as home does, never its id");
                // Job entries must be non-empty, joined with " · ", and free of ids and raw state
                // words. Backup entries must also be free of ids.
                Expect(runtimePage.JobItems.Any()
                    && runtimePage.JobItems.All(item => !item.Contains("preview-runtime") && !item.Contains("running") && !item.Contains("needs-recovery") && item.Contains(" · "))
                    && runtimePage.BackupItems.All(item => !item.Contains("runtime-backup-") && !item.Contains("T0")),
                    "the lists read time, kind and state (or time and size), with no id and no engine word");
                // Choosing the first job must fill SavedLocation and format it into the footer
                // status.
                await runtimePage.PreviewChooseJob(0);
                await Settle();
                Expect(runtimePage.SavedLocation.Length > 0 && runtimePage.FooterStatus.Text == string.Format(CultureInfo.CurrentCulture, text("installerRuntimeBackupSaved"), runtimePage.SavedLocation)
                    && runtimePage.JobText.Contains(text("installerRuntimeStateCompleted")),
                    "a finished backup says where it is saved");
                Expect(backupLayout.FooterButtons.Any(item => item.Button == runtimeBackups!.FooterFolder),
                    "the folder can be shown from the footer");
                // Showing the folder is counted through PreviewFolderOpens, and the count must
                // rise by exactly one.
                var folderBefore = runtimePage.PreviewFolderOpens;
                await runtimePage.PreviewShowFolder();
                Expect(runtimePage.PreviewFolderOpens == folderBefore + 1,
                    "showing the folder asks the machine's Explorer once (counted, never opened)");
                // The runtime page is allowed at most one visible Primary button and no Danger
                // button.
                Expect(PrimaryCount(backupLayout) <= 1 && DangerCount(backupLayout) == 0,
                    "the runtime page has at most one Primary and no Danger");
                // A source is shown as its time and size only: no id, no
                // digest, no archive bytes — the same contract as the lists.
                await runtimePage.PreviewSection("installerRuntimeRebuild");
                await Settle();
                // The source facts must include the formatted size and creation texts, and no fact
                // may contain a digest marker or an environment id. Any mismatch puts the actual
                // facts into the failure reason.
                Expect(runtimePage.SourceFactTexts.Any(fact => fact == string.Format(
                    CultureInfo.CurrentCulture, text("installerRuntimeBackupSourceSize"), "512.0 MB"))
                        && runtimePage.SourceFactTexts.Any(fact => fact == string.Format(
                            CultureInfo.CurrentCulture, text("installerRuntimeBackupSourceCreated"), "2026-05-06 12:00"))
                        && !runtimePage.SourceFactTexts.Any(fact => fact.Contains("SHA") || fact.Contains("preview-env")),
                    $"the chosen backup's summary is its time and size, with no id, digest or archive bytes ({string.Join("|", runtimePage.SourceFactTexts)})");
                await SelectSection("installerRuntimeBackups");

                // Removing the runtime: a verified plan is reviewed, a
                // refused plan is explained, and a deletion in flight holds
                // the page until the call answers.
                var environmentName = preview.EnvironmentCatalog!.Entries
                    .Where(IsLocalEnvironment)
                    .Select(EnvironmentTitle)
                    .FirstOrDefault() ?? "";
                // environmentName comes from the first local catalog entry's row title, or is
                // empty when there is none. The header, title and scope are all checked against
                // it.
                var uninstall = runtimeUninstall!;
                var removalLayout = uninstall.PreviewLayout;
                SelectPage("installerRuntimeUninstall");
                // The same local target and environment id are opened three times below, and only
                // the fixture's switches change between the openings.
                await uninstall.Open(fixture.LocalTarget, "preview-env-DallaRenRuntime", environmentName, false);
                await Settle();
                Expect(uninstall.PreviewMode == RuntimeUninstallPresentation.PageMode.Review
                    && uninstall.PreviewFormVisible && uninstall.PreviewConsentVisible,
                    "a verified plan is a review: the form and the consent are shown");
                Expect(removalLayout.HeaderMetadata.Text == environmentName
                    && uninstall.PreviewTitle.Contains(environmentName)
                    && !removalLayout.HeaderMetadata.Text.Contains("preview-env")
                    && uninstall.PreviewScopeTitle == environmentName,
                    "the header, the heading and the card name the environment as home does, never by its id");
                // The environment id is allowed only in the details text.
                Expect(uninstall.PreviewDetails.Contains("preview-env-DallaRenRuntime"), "the id is a line of the details");
                // Exactly one visible Danger button, which is the delete button, and no Primary
                // button.
                Expect(DangerCount(removalLayout) == 1
                    && removalLayout.FooterButtons.Count(IsDeleteButton) == 1
                    && PrimaryCount(removalLayout) == 0,
                    "the deletion is the one red button of the page, and nothing else is");
                Expect(uninstall.PreviewScopeFacts >= 2
                    && uninstall.PreviewScopeText.Contains(text("installerPurgeLeftoverRollback")),
                    "what is deleted and kept are fact rows, with the rollback copy listed");
                await SelectSection("installerRuntimeUninstall");

                // PlanRefusal is set only around this one opening and is cleared right after the
                // page has settled.
                fixture.PlanRefusal = "RUNTIME_SETUP_BUSY";
                await uninstall.Open(fixture.LocalTarget, "preview-env-DallaRenRuntime", environmentName, false);
                await Settle();
                fixture.PlanRefusal = null;
                var refusal = uninstall.PreviewRefusal;
                // The refused page must show its warning tuple with Item1 set and Item2 clear. The
                // reason must start with the setup-blocked text and end with the code.
                Expect(uninstall.PreviewMode == RuntimeUninstallPresentation.PageMode.Refused
                    && !uninstall.PreviewFormVisible && !uninstall.PreviewConsentVisible
                    && refusal.Item1 && !refusal.Item2
                    && refusal.Item3 == text("installerPurgeBlockedTitle")
                    && refusal.Item4.StartsWith(text("installerPurgeBlockedSetup"))
                    && refusal.Item4.EndsWith("RUNTIME_SETUP_BUSY"),
                    "a refused plan is a warning that cannot be closed, with its own reason and the code on its own line, and no form");
                Expect(removalLayout.Target.Text == text("installerPurgeBlockedShort")
                    && DangerCount(removalLayout) == 0
                    && removalLayout.FooterButtons.Any(IsRecheckButton),
                    "a refused page's footer is short, has no deletion, and makes the check again the main action");

                var startHeld = new TaskCompletionSource();
                // Only StartRuntimeUninstall is held here. Every other call completes at once, so
                // Open itself finishes.
                fixture.ResponseGate = method => method == "StartRuntimeUninstall" ? startHeld.Task : Task.CompletedTask;
                await uninstall.Open(fixture.LocalTarget, "preview-env-DallaRenRuntime", environmentName, false);
                await Settle();
                // The start task is kept and not awaited, so the running view can be checked while
                // the call is still held.
                var deleting = uninstall.PreviewStart();
                await Settle();
                Expect(uninstall.PreviewMode == RuntimeUninstallPresentation.PageMode.Running
                    && !uninstall.PreviewFormVisible
                    && uninstall.PreviewTitle == text("installerPurgeRunningTitle")
                    && removalLayout.Target.Text == text("installerPurgeRunningFooter"),
                    "a deletion in flight shows the running view at once, with the form gone");
                // While the call is held, the progress area must be running, the back action
                // disabled, and every visible footer button a held removal button.
                Expect(uninstall.PreviewProgress.IsRunning && uninstall.PreviewProgress.PreviewState().Item2
                    && !removalLayout.BackEnabled
                    && removalLayout.FooterButtons.All(IsHeldFooterButton),
                    "the progress area runs with no percentage, only the way back is left, and it is held");
                startHeld.SetResult();
                fixture.ResponseGate = null;
                await deleting;
                await Settle();
                // Either Completed or NeedsAttention is accepted once the call has answered.
                Expect(uninstall.PreviewMode is RuntimeUninstallPresentation.PageMode.Completed
                        or RuntimeUninstallPresentation.PageMode.NeedsAttention,
                    "when the call answers the page shows the job's own state");
            }
            else if (preview.Scenario == "empty")
            {
                // Nothing installed anywhere: the information page still
                // works and changes nothing — it offers no environment.
                SelectPage("installerRuntimeBackups");
                await runtimeBackups!.Discover();
                await Settle();
                // With nothing installed, every tab button of the runtime page must be collapsed.
                Expect(runtimeBackups.TabButtons.All(tab => tab.Button.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed),
                    "with no environment and no job no tab of the runtime page is shown");
                Expect(runtimeBackups.Environment == "" && runtimeBackups.FooterStatus.Text.Length > 0,
                    "the page names no environment and the footer says there is none");
                await SelectSection("installerRuntimeBackups");
            }
            else if (preview.Scenario == "unreachable")
            {
                OpenConnection("http://192.0.2.99:8280");
                var reportsBefore = (DiagnosticJournal.Sink as MemoryDiagnosticSink)
                    ?.OfKind("ui.feedback").Count() ?? 0;
                // The probe's own error is the named one, so the workflow's
                // message is the visible surface — no generic run bar added.
                try { await Run(CheckExistingConnection); } catch { }
                await Settle();
                Expect(feedback.IsOpen && feedback.Title == text("installerConnectionUnreachable")
                    && feedback.Message == text("installerConnectionUnreachableHelp"),
                    "an address that cannot be reached is named in the bar with what to check");
                // The page's own line is collapsed and no connection is kept, so the bar carries
                // the only message.
                Expect(existingLine!.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed && existingFacts!.Children.Count == 0
                    && existingConnection == null,
                    "the page's own line is empty: exactly one message remains");
                // Exactly one new feedback report is expected, and only when the in-memory sink is
                // active.
                if (DiagnosticJournal.Sink is MemoryDiagnosticSink journal)
                    Expect(journal.OfKind("ui.feedback").Count() == reportsBefore + 1, "one failed check is reported once");
                // A failed check keeps the accent on Check, so the next
                // address is tested rather than opened or copied.
                Expect(InstallerTheme.RoleOf(checkExistingAddress!) == FooterRole.Primary
                    && !copyExistingAddress!.IsEnabled,
                    "after a failure the accent stays on the check");
                await SelectSection("installerWorkflowConnectTitle");
            }
            else if (preview.Scenario == "manual")
            {
                // The window is resized before the claim page opens, so the page lays out at the
                // previewed size.
                ApplyWindowBounds(preview);
                await OpenClaim();
                await Settle();
                var claimStatus = ownership!.PreviewSay;
                // The status line must need attention, use the authorization and claim-ready
                // texts, and contain no environment id.
                Expect(claimStatus.Kind == StatusKind.Attention
                    && claimStatus.State == text("installerAuthorizationRequired")
                    && claimStatus.Target == text("installerClaimReady")
                    && !claimStatus.State.Contains("env-"),
                    "the claim page's status line says what to do, and the footer says where the page is");
                Expect(claimStatus.DetailsVisible && claimStatus.Details.Contains("preview-env-"),
                    "the environment's identity is behind the details, not in the sentence");
                await SelectSection("installerClaimTitle");
            }
            else if (preview.Scenario == "failed-first-install")
            {
                // Each feedback entry counted here must have a data.code property, because
                // JsonElement.GetProperty throws when a property is absent.
                var claimReports = (DiagnosticJournal.Sink as MemoryDiagnosticSink)?.OfKind("ui.feedback")
                    .Count(e => e.GetProperty("data").GetProperty("code").GetString() == "CLAIM_RUNTIME_UNAVAILABLE") ?? 0;
                ApplyWindowBounds(preview);
                await OpenClaim();
                await Settle();
                var say = ownership!.PreviewSay;
                // The refusal code must be kept out of the sentence and shown only in the visible
                // details.
                Expect(say.Kind == StatusKind.Failed
                    && !say.State.Contains("CLAIM_RUNTIME_UNAVAILABLE")
                    && say.Details.Contains("CLAIM_RUNTIME_UNAVAILABLE")
                    && say.DetailsVisible,
                    "a refused claim says why in a sentence, and its code is on its own line behind the details");
                if (DiagnosticJournal.Sink is MemoryDiagnosticSink journal)
                    Expect(journal.OfKind("ui.feedback").Count(e => e.GetProperty("data").GetProperty("code").GetString() == "CLAIM_RUNTIME_UNAVAILABLE") == claimReports + 1,
                        "one refusal fires one feedback event");
                await SelectSection("installerClaimTitle");
            }

            // The outcome is written to the audit path plus ".flow.json", together with the
            // controller's start count and the coordinator's apply count.
            await File.WriteAllTextAsync($"{audit}.flow.json", System.Text.Json.JsonSerializer.Serialize(new { ok = true, steps, commands = preview.Controller.StartCount, applies = preview.Coordinator.ApplyCount }));
        }
        catch (Exception ex)
        {
            // The failure record keeps the full exception text and the steps so far. The bare
            // throw then rethrows the same exception with its original stack.
            await File.WriteAllTextAsync($"{audit}.flow.json", System.Text.Json.JsonSerializer.Serialize(new { ok = false, steps, error = ex.ToString(), commands = preview.Controller.StartCount, applies = preview.Coordinator.ApplyCount }));
            throw;
        }
    }
}

/*
 * Runs one scripted home-screen scenario, picked by the preview's Scenario name, against the
 * window's real home actions, while the preview's coordinator counts calls and can hold or fail
 * them through its ResponseGate. Local helper functions wrap a HomeAudit probe set, so every check
 * goes through one counter and every step reached adds a name to the flow list. Each case drives a
 * navigation, lets the UI settle and compares call counts taken before and after. Whether the case
 * ends normally or throws, a JSON summary is written next to the audit path, and a thrown error is
 * rethrown after that write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer {
  sealed partial class InstallerWindow : Window {
    /// <summary>
    /// Drives the shipped home's actions through the preview's coordinator so
    /// every handler and guard is the one that serves users, and leaves a
    /// document saying whether what the user sees is what they asked.
    /// </summary>
    async Task AuditHomeActionsAsync() {
      // A null preview or a null AuditPath both fall through the ?? and throw before any UI is
      // touched, because there would be nowhere to write the summary.
      var path = preview?.AuditPath ?? throw new InvalidOperationException(
        "The home actions audit requires an isolated preview");
      // checks mirrors audit.checks after every Far, Readable and Reachable call, so the count in
      // the summary matches what the probes recorded even when an exception ends the scenario
      // early.
      var checks = 0;
      // Step names in the order they were reached; both the success and the failure summary
      // include them, so a failed run shows how far it got.
      var flow = new List<string>();
      // The walk reads the UI through the home audit's probes, so both audits judge a screen alike.
      var audit = new HomeAudit { window = this };
      // Far is the single assertion entry: it forwards to HomeAudit.Check and then copies the
      // audit's running count into checks, which the catch block also writes out.
      void Far(bool condition, string reason) { audit.Check(condition, reason); checks = audit.checks; }
      // Most cases snapshot Calls before an action and compare it after, so only the difference
      // matters; absolute values count only where a case compares with a literal such as 0 or 1.
      int Calls(string method) => audit.CallCount(method);
      // Almost every navigation below is followed by DrainIdleAsync before anything is read, so
      // assertions judge the settled screen rather than an intermediate one.
      Task DrainIdleAsync() => audit.Settle();
      // Fact and Remote are called again after actions wherever the current entry state matters,
      // while entries captured earlier (such as local) are used only for their key, target and
      // environment id.
      EnvironmentEntry Fact() => audit.WslEntry();
      EnvironmentEntry Remote() => audit.SshEntry();
      bool OnScreen(string text) => audit.Shows(text);
      bool InFeedback(string text) => audit.FeedbackIs(text);
      void Readable(string state, params string[] texts) { audit.AssertShown(state, texts); checks = audit.checks; }
      void Reachable(string state, Button? button) { audit.AssertButtonOnScreen(state, button); checks = audit.checks; }
      Button? ButtonLabelled(string label) => audit.FindButton(label);
      Button MenuButton() => audit.ToolMenuButton()!;
      MenuFlyoutItem? FindMenu() => audit.CheckUpdatesItem();
      bool ChannelItem(MenuFlyoutItem item) => audit.IsAbout(item);
      // Used only in failure messages; a ticked server tile with status text S reads
      // "server:True:S", and tiles are joined with ", ".
      static string LogProduct(IReadOnlyDictionary<string, (bool Checked, string Status)> tiles) =>
        string.Join(", ", tiles.Select(tile => $"{tile.Key}:{tile.Value.Checked}:{tile.Value.Status}"));
      try {
        // Every scenario starts from home with the backend tab shown and the UI settled, so row
        // lookups by key find the environment rows.
        ShowHome();
        overview!.ShowBackend(true);
        await DrainIdleAsync();
        // Scenario selects exactly one case; an unknown name reaches default and throws, which the
        // catch turns into an ok=false summary.
        switch (preview.Scenario) {
          case "managed-relaunch": {
            // The local runtime and the services on it are one entry. After it
            // restarts, the row still names the modules it counted, keeps every
            // command it offered and says what the buttons do - not a checked
            // row with its services removed.
            var local = Fact();
            // The is-pattern binds the stored inspection and requires an "environment" object
            // inside it; not-checked, Managed and that object together mean the row kept its
            // modules without claiming a fresh check.
            Far(local.ConnectionState == "not-checked" && local.Managed
                && local.LastInspection is { } inspection
                && inspection.TryGetProperty("environment", out var environment)
                && environment.ValueKind == JsonValueKind.Object,
              $"The relaunched local row lost its modules or reads as checked: {local.ConnectionState}");
            // First throws when no row has the local key, so a missing row ends the scenario
            // through the catch block rather than through a failed Far.
            var restarted = overview.BackendRows
              .First(r => r.Key == local.Key);
            Far(restarted.Primary == "installerServicesStart"
                || restarted.Primary == "installerServicesStop",
              $"A managed local row after a restart does not lead with Start or Stop: {restarted.Primary}");
            Far(!restarted.Menu.Contains("installerHomeModifyModules"),
              "Modify modules went into the menu of a row that offers it as a command");
            // Each expected command is checked on its own, so a failure names the one missing
            // entry together with the whole menu.
            foreach (var expected in new[] {
              "installerServicesRestart", "installerUxCheckEnvironment",
              "installerUpgrade", "installerDiagnostics", "installerRepair",
              "installerRuntimeBackups", "installerBackupsView"
            })
              Far(restarted.Menu.Contains(expected),
                $"The relaunched row's menu lacks {expected}: {string.Join(", ", restarted.Menu)}");
            // The module-count text is built from the same format string and the same
            // InstalledModules count that the row uses, so the check compares exact wording rather
            // than a bare number.
            Far(OnScreen(Text("installerHomeNotChecked"))
                && OnScreen(string.Format(Text("installerHomeModuleCount"),
                  UpdateHintPolicy.InstalledModules(local).Count)),
              "The row does not say it was not checked, or lost the modules it counted");
            // MenuOrder receives Far itself, so its ordering checks add to the same check count.
            MenuOrder(restarted.Menu, Far);
            flow.Add("relaunch-keeps-commands");
            break;
          }
          case "services-lifecycle": {
            // Builds the record the coordinator returns while RuntimeStartupOverride is set;
            // running drives both runtimeRunning and servicesRunning, and intentional marks a stop
            // the user chose. StartupRecord(id, false, true) describes a runtime stopped on
            // purpose.
            JsonElement StartupRecord(string environmentId, bool running, bool intentional) =>
              JsonSerializer.SerializeToElement(new {
                registered = true, environmentId,
                runtimeRunning = running, servicesRunning = running,
                intentionalStop = intentional, operationState = "completed"
              });

            // A running local environment offers Stop, and offers it in place.
            var local = Fact();
            // The runtime is read and the overview rebuilt before the row is looked at, so Primary
            // reflects the running runtime rather than the state captured when home was first
            // shown.
            await ReadLocalRuntime();
            overview.Refresh();
            await DrainIdleAsync();
            var running = overview.BackendRows.First(r =>
              r.Key == local.Key);
            Far(running.Primary == "installerServicesStop"
                && running.Menu.Contains("installerHomeAutostart")
                && running.Menu.Contains("installerServicesRestart"),
              $"A running local environment does not lead with Stop or lacks Restart and the login start: {running.Primary} / {string.Join(", ", running.Menu)}");
            MenuOrder(running.Menu, Far);
            // stops is the baseline for every lifecycle step below: the declined stop must add 0,
            // the confirmed stop 1, the start 2 and the shutdown 3.
            var stops = Calls("ApplyServiceLifecycle");

            // A confirmed stop leaves the services in place, says so, keeps
            // everything else the runtime offers, and offers to run them again.
            PreviewHomeServiceConfirmation = () => Task.FromResult(false);
            // The confirmation hook answers false, as a user declining would, so the lifecycle
            // count must not move.
            await NavigateEnvironmentAsync("service-stop", local);
            await DrainIdleAsync();
            Far(Calls("ApplyServiceLifecycle") == stops,
              "A declined stop stopped the services");
            flow.Add("home-stop-declined");

            // Now the hook confirms, so the stop must be applied once and read back: localRuntime
            // has to carry intentionalStop afterwards.
            PreviewHomeServiceConfirmation = () => Task.FromResult(true);
            await NavigateEnvironmentAsync("service-stop", local);
            await DrainIdleAsync();
            Far(Calls("ApplyServiceLifecycle") == stops + 1
                && (localRuntime is { } stoppedRuntime
                  && RuntimeStartupPresentation.Flag(stoppedRuntime, "intentionalStop")),
              "A confirmed stop was not applied or not read back");
            Far(overview.BackendRows.First(r =>
                  r.Key == local.Key).Primary == "installerServicesStart"
                && OnScreen(Text("installerServicesIntentionallyStopped")),
              "A stopped environment does not lead with Start or does not say it was stopped");
            flow.Add("home-stop-in-place");

            // Start from the row, checked in place.
            var diagnoses = Calls("Diagnose");
            // A start from the row must both apply one lifecycle call and run exactly one
            // Diagnose, which is what being checked in place means here.
            await NavigateEnvironmentAsync("service-start", local);
            await DrainIdleAsync();
            Far(Calls("ApplyServiceLifecycle") == stops + 2
                && Calls("Diagnose") == diagnoses + 1
                && overview.BackendRows.First(r =>
                  r.Key == local.Key).Primary == "installerServicesStop",
              "A start from the row was not applied, not checked in place, or does not lead with Stop again");
            flow.Add("home-start-in-place");

            // Shut down only after the services are stopped: a check goes back
            // to refusing rather than waking the runtime, and Start is offered
            // afterwards.
            Far(overview.BackendRows.First(r =>
                r.Key == local.Key).Menu.Contains("installerRuntimeShutdown"),
              "A running local runtime cannot be shut down from its row");
            // Shutdown must apply one more service lifecycle call before its single
            // ShutdownRuntime, and the runtime read back afterwards must report runtimeRunning as
            // false.
            await NavigateEnvironmentAsync("runtime-shutdown", local);
            await DrainIdleAsync();
            Far(Calls("ApplyServiceLifecycle") == stops + 3
                && Calls("ShutdownRuntime") == 1
                && (localRuntime is { } afterShutdown
                  && !RuntimeStartupPresentation.Flag(afterShutdown, "runtimeRunning")),
              "Shutting down did not stop the services first or did not end the runtime");
            var off = overview.BackendRows
              .First(r => r.Key == local.Key);
            Far(off is not null && off.Primary == "installerServicesStart"
                && !off.Menu.Contains("installerRuntimeShutdown")
                && OnScreen(Text("installerHomeRuntimeShutDown")),
              "A shut-down runtime does not say so or still offers to shut down");
            // After a shutdown neither an explicit check nor a full refresh may call Diagnose;
            // refusedBefore pins the count that both must leave unchanged.
            var refusedBefore = Calls("Diagnose");
            await NavigateEnvironmentAsync("check", local);
            await DrainIdleAsync();
            Far(Calls("Diagnose") == refusedBefore,
              "A check woke the runtime the user shut down");
            await NavigateEnvironmentAsync("refresh", null);
            await DrainIdleAsync();
            Far(Calls("Diagnose") == refusedBefore
                && overview.BackendRows.First(r =>
                  r.Key == local.Key).Primary == "installerServicesStart",
              "The refresh woke the runtime the user shut down");
            flow.Add("home-runtime-shutdown");
            // Starting after a shutdown must bring the runtime back: runtimeRunning true and the
            // row leading with Stop again.
            await NavigateEnvironmentAsync("service-start", local);
            await DrainIdleAsync();
            Far(localRuntime is { } onAgain
                && RuntimeStartupPresentation.Flag(onAgain, "runtimeRunning")
                && overview.BackendRows.First(r =>
                  r.Key == local.Key).Primary == "installerServicesStop",
              "Start did not open the runtime again");
            flow.Add("home-start-after-shutdown");

            // Toggle the login start from the menu.
            var autostartWas = localRuntime is { } had
              && RuntimeStartupPresentation.Flag(had, "loginEnabled");
            // autostartWas picks which toggle is sent, so the step works whichever login-start
            // state the preview began with, and the read-back must show the opposite value. While
            // held is pending every coordinator response waits on it, which keeps the save open so
            // the saving text and the busy guard can be seen.
            var held = new TaskCompletionSource();
            preview.Coordinator.ResponseGate = method => held.Task;
            // Not awaited here: saving is the pending toggle and is awaited only after the gate is
            // released.
            var saving = NavigateEnvironmentAsync(
              autostartWas ? "autostart-off" : "autostart-on", local);
            await DrainIdleAsync();
            Far(OnScreen(Text("installerHomeAutostartSaving"))
                && overview.BackendRows.Any(r => r.Menu.Contains(
                  Text("installerHomeAutostartSaving"))),
              "The row did not say at once that it saves the login start");
            // A second click while one is pending is swallowed, not queued.
            await NavigateEnvironmentAsync(
              autostartWas ? "autostart-off" : "autostart-on", local);
            await DrainIdleAsync();
            // The second request must be answered with the busy feedback while page stays home; it
            // is not expected to queue a second save.
            Far(page == "home" && InFeedback(Text("installerWorkflowRequestBusy")),
              $"A second click while the login start was saved left home or did not say to wait: {page}");
            flow.Add("home-busy-stays-home");
            // held must complete before saving is awaited, since the pending call is waiting on
            // held.Task; clearing the gate afterwards lets later calls run without waiting.
            held.SetResult();
            preview.Coordinator.ResponseGate = null;
            await saving;
            await DrainIdleAsync();
            // ObserveServices must not have been called at all, because the login start is a
            // setting and not a service action.
            Far(localRuntime is { } after
                && RuntimeStartupPresentation.Flag(after, "loginEnabled") != autostartWas
                && Calls("ObserveServices") == 0,
              "The login start from the menu was not written and read back, or it touched the services");
            flow.Add("home-login-start");

            // A maintenance entry on a stopped runtime explains the refusal,
            // keeps the retained version and starts nothing.
            preview.Coordinator.ProductVersionsAvailable = true;
            // ProductVersionsAvailable and the two remembered inspections give the catalog a
            // confirmed product version, which every stopped page below must keep showing as last
            // confirmed.
            catalog!.RememberInspection(preview.Coordinator.Inspect(local.Target), null, null);
            catalog.RememberInspection(preview.Coordinator.OwnershipConfirmed(), null, null);
            // Baselines for deployments, lifecycle calls and tool preparation; after both refusal
            // kinds and every entry all three must be unchanged.
            var applies = preview.Coordinator.ApplyCount;
            var lifecycles = Calls("ApplyServiceLifecycle");
            var tools = Calls("PrepareTools");
            // Both refusal codes go through the same four entries; the intentional flag in the
            // record follows the code, so only the SERVICES_INTENTIONALLY_STOPPED pass describes a
            // deliberate stop.
            foreach (var refusal in new[] { "SERVICE_RUNTIME_STOPPED", "SERVICES_INTENTIONALLY_STOPPED" }) {
              preview.Coordinator.RuntimeStartupOverride = StartupRecord(
                local.EnvironmentId, false, refusal == "SERVICES_INTENTIONALLY_STOPPED");
              preview.Coordinator.InspectFailure = refusal;
              // Before each entry the override reports a running runtime while InspectFailure
              // still answers with the refusal code, so the entry gets past any startup offer and
              // reaches the inspection, which then fails.
              foreach (var entry in new[] { "manage", "repair", "upgrade", "backup" }) {
                preview.Coordinator.RuntimeStartupOverride = StartupRecord(
                  local.EnvironmentId, true, false);
                // PreviewUseSettingsTab leaves the editor on a settings tab, so the check below
                // can show that a new entry goes back to the modules tab.
                workspace!.PreviewUseSettingsTab();
                await NavigateEnvironmentAsync(entry, Fact());
                // Polls every 25 ms for at most 100 rounds, about 2.5 s, for the workspace to stop
                // being busy; the assertion after it reports if it never did.
                for (var wait = 0; workspace.IsBusy && wait < 100; wait++)
                  await Task.Delay(25);
                await DrainIdleAsync();
                Far(!workspace.IsBusy && !workspace.PreviewStoppedMaintenance.Item1,
                  $"A stopped entry remained busy or accepted an old inspection: {entry}");
                // The backup page must show a Failed list with an informational status that
                // explains the refusal, and not the empty-list text, because no list was actually
                // read.
                if (entry == "backup") {
                  var backups = workspace.PreviewStoppedMaintenance;
                  Far(backups.Item5 == BackupListState.Failed
                      && backups.Item7 == StatusKind.Info
                      && !backups.Item8
                      && backups.Item6.Contains(Text(UsabilityPresentation.FailureTitle(refusal)))
                      && !backups.Item6.Contains(Text("installerBackupListEmpty")),
                    "Backups did not explain the stopped runtime or offered restore without a read");
                  Readable("stopped backups", backups.Item6);
                  // The footer's cancel closes the backup page, which the home check after this
                  // branch depends on.
                  workspace.PreviewFooterCancel();
                } else {
                  var stopped = workspace.PreviewStoppedMaintenance;
                  Far(workspace.PreviewEditorEntry.Item1 == "installerEditorModules",
                    "A new editor entry inherited the previous settings tab");
                  // manage has no case of its own and falls to the modify title; entry "repair",
                  // for example, expects the repair workflow title.
                  var heading = entry switch {
                    "repair" => "installerWorkflowRepairTitle",
                    "upgrade" => "installerWorkflowUpgradeTitle",
                    _ => "installerWorkflowModifyTitle"
                  };
                  Far(workspace.PreviewEditorEntry.Item2 == Text(heading),
                    "The editor heading did not name its requested operation");
                  Far(!stopped.Item2
                      && stopped.Item3 == Text(UsabilityPresentation.FailureTitle(refusal)),
                    $"A stopped editor offered a change or told the user to check the target again: {entry}");
                  // The retained version must appear together with the last-confirmed label, so
                  // the page presents it as earlier knowledge and not as a current reading.
                  Far(stopped.Item4.Contains("0.6.0")
                      && stopped.Item4.Contains(Text("installerProductLastConfirmed")),
                    "The stopped editor lost or overstated its retained product version");
                  // The feedback bar must be informational and carry the refusal title, not an
                  // error, because a stopped runtime is not a network failure.
                  var (shown, line, kind) = workspace.PreviewFeedbackState;
                  Far(shown && kind == InfoBarSeverity.Informational
                      && line == Text(UsabilityPresentation.FailureTitle(refusal)),
                    $"A stopped editor reported a network failure: {entry}");
                  Readable($"stopped {entry}",
                    Text(UsabilityPresentation.FailureTitle(refusal)),
                    Text("installerRuntimeUnavailableMaintenanceHelp"));
                  Far(workspace.PreviewFeedbackDetail.Item2 == Text("installerHomeBack")
                      && workspace.PreviewFeedbackDetail.Item3 != null,
                    "The stopped editor has no return-home action");
                  // Invoking the return-home detail action is how the audit leaves a stopped
                  // editor; the check below expects page to be home afterwards.
                  workspace.PreviewFeedbackDetail.Item3!.Invoke();
                }
                // The override goes back to a stopped record and the runtime is read again, so
                // home is judged from the stopped state before the next entry.
                preview.Coordinator.RuntimeStartupOverride = StartupRecord(
                  local.EnvironmentId, false, refusal == "SERVICES_INTENTIONALLY_STOPPED");
                await ReadLocalRuntime();
                await DrainIdleAsync();
                // NeedsAttention must stay false: a refused maintenance entry must not mark the
                // row as failing, and Start must still lead.
                Far(page == "home"
                    && overview.BackendRows.First(r =>
                      r.Key == local.Key).Primary == "installerServicesStart"
                    && !UsabilityPresentation.NeedsAttention(Fact(), null),
                  $"Returning from a stopped entry removed Start or added a failure badge: {entry}");
                Far(OnScreen(string.Format(Text("installerProductLastConfirmedValue"), "0.6.0")),
                  "Home lost the retained version after a stopped entry");
                // Names are built from the entry and the lowered code, such as
                // "stopped-repair-service_runtime_stopped".
                flow.Add($"stopped-{entry}-{refusal.ToLowerInvariant()}");
              }
              // After the four entries, a plain check on the still-stopped environment must keep
              // Start and show neither the inspection-next text nor the return-home help.
              await NavigateEnvironmentAsync("check", Fact());
              await DrainIdleAsync();
              Far(overview.BackendRows.First(r =>
                    r.Key == local.Key).Primary == "installerServicesStart"
                  && !OnScreen(Text("installerHomeInspectionNext"))
                  && !OnScreen(Text("installerRuntimeUnavailableMaintenanceHelp")),
                "Checking a stopped environment removed Start or asked for diagnostics or to return home");
            }
            // The stopping and failed operation states have their own texts, which must show even
            // though intentionalStop is set; this record carries no environmentId.
            foreach (var (state, key) in new[] {
              ("stopping", "installerHomeServicesStopping"),
              ("failed", "installerRuntimeStartupRecovery")
            }) {
              preview.Coordinator.RuntimeStartupOverride = JsonSerializer.SerializeToElement(new {
                registered = true, runtimeRunning = false, intentionalStop = true, operationState = state
              });
              await ReadLocalRuntime();
              overview.Refresh();
              await DrainIdleAsync();
              Far(OnScreen(Text(key)),
                $"A stopped refusal hid the authoritative {state} state");
            }
            // Across everything since the baselines, no deployment, lifecycle call or tool
            // preparation ran.
            Far(preview.Coordinator.ApplyCount == applies
                && Calls("ApplyServiceLifecycle") == lifecycles
                && Calls("PrepareTools") == tools,
              "Opening a stopped maintenance page started or changed services");
            // Clearing both overrides lets the next check succeed, which must clear the stored
            // error code and show the confirmed product version.
            preview.Coordinator.RuntimeStartupOverride = null;
            preview.Coordinator.InspectFailure = null;
            await NavigateEnvironmentAsync("check", Fact());
            await DrainIdleAsync();
            Far(Fact().ConnectionState == "connected" && Fact().LastErrorCode == ""
                && OnScreen("DallaRen 0.6.0"),
              "A successful recheck did not clear the refusal or confirm the product version");
            flow.Add("stopped-maintenance-recovered");

            // A stopped entry offers to start the services first, and only an
            // explicit start for the same environment continues to the entry.
            foreach (var entry in new[] { "manage", "repair", "upgrade", "backup" }) {
              // Each entry starts from home with an intentionally stopped record, and Inspect,
              // PlanServiceLifecycle and ApplyServiceLifecycle are counted first so the startup
              // offer can be shown to call none of them.
              ShowHome();
              await DrainIdleAsync();
              preview.Coordinator.RuntimeStartupOverride = StartupRecord(
                local.EnvironmentId, false, true);
              var inspections = Calls("Inspect");
              var plans = Calls("PlanServiceLifecycle");
              var starts = Calls("ApplyServiceLifecycle");
              await NavigateEnvironmentAsync(entry, Fact());
              await DrainIdleAsync();
              Far(page == "home"
                  && workspace!.PreviewFeedbackDetail.Item2 == Text("installerMaintenanceStartContinue")
                  && Calls("Inspect") == inspections
                  && Calls("PlanServiceLifecycle") == plans
                  && Calls("ApplyServiceLifecycle") == starts,
                $"A stopped entry must offer startup without inspecting or starting: {entry}");
              Readable("maintenance startup",
                Text("installerMaintenanceStartTitle"),
                string.Format(Text("installerMaintenanceStartHelp"),
                  EnvironmentPresentation.RowTitle(Fact(), Text),
                  Text(MaintenanceEntryLabel(entry))));
              // The offer is captured before a refresh and invoked after it, which tests that an
              // offer superseded by a refresh applies nothing.
              var offer = workspace.PreviewFeedbackDetail.Item3;
              await NavigateEnvironmentAsync("refresh", null);
              offer!.Invoke();
              // MaintenanceStartupContinuation is awaited after each Invoke so the continuation
              // has finished before any count is read.
              await MaintenanceStartupContinuation;
              Far(Calls("ApplyServiceLifecycle") == starts,
                "A superseded startup offer applied services");
              // A fresh offer is taken, then the startup record is swapped for one with another
              // environment id before the offer is accepted; the continuation must notice the
              // changed identity and stop on home without planning or applying.
              await NavigateEnvironmentAsync(entry, Fact());
              preview.Coordinator.RuntimeStartupOverride = JsonSerializer.SerializeToElement(new {
                registered = true, environmentId = "other-environment",
                runtimeRunning = false, intentionalStop = true, operationState = "completed"
              });
              workspace.PreviewFeedbackDetail.Item3!.Invoke();
              await MaintenanceStartupContinuation;
              Far(page == "home"
                  && Calls("ApplyServiceLifecycle") == starts
                  && Calls("PlanServiceLifecycle") == plans,
                "A startup offer followed a changed environment identity");
              // Third attempt, same environment: the override is cleared before acceptance, so the
              // continuation reads the coordinator's default startup state, and this is the only
              // attempt expected to apply one lifecycle call and open the entry's page.
              preview.Coordinator.RuntimeStartupOverride = StartupRecord(
                local.EnvironmentId, false, true);
              await NavigateEnvironmentAsync(entry, Fact());
              preview.Coordinator.RuntimeStartupOverride = null;
              workspace.PreviewFeedbackDetail.Item3!.Invoke();
              await MaintenanceStartupContinuation;
              for (var wait = 0; workspace.IsBusy && wait < 100; wait++)
                await Task.Delay(25);
              await DrainIdleAsync();
              // backup continues to the backups page and every other entry to the resources page,
              // and page must have left home.
              Far(Calls("ApplyServiceLifecycle") == starts + 1
                  && workspace.CurrentPage == (entry == "backup" ? "installerBackups" : "installerResources")
                  && page != "home",
                $"Explicit startup did not continue to the original entry: {entry}");
              // ApplyCount counts deployments separately from lifecycle calls, so a service start
              // must leave it unchanged.
              Far(preview.Coordinator.ApplyCount == applies,
                "Startup continuation submitted a deployment");
              flow.Add($"startup-continue-{entry}");
            }
            // Each pass makes one step of the continuation fail and expects the window to stay
            // home; only when planning fails does the check also require that nothing was applied.
            foreach (var failure in new[] { "PlanServiceLifecycle", "ApplyServiceLifecycle", "Diagnose" }) {
              ShowHome();
              catalog.RememberInspection(preview.Coordinator.Inspect(local.Target), null, null);
              preview.Coordinator.RuntimeStartupOverride = StartupRecord(
                local.EnvironmentId, false, true);
              await NavigateEnvironmentAsync("manage", Fact());
              var started = Calls("ApplyServiceLifecycle");
              preview.Coordinator.RuntimeStartupOverride = null;
              // The gate lambda throws a CoordinatorException for the chosen method, so that call
              // fails without a response, while every other method passes at once through
              // Task.CompletedTask.
              preview.Coordinator.ResponseGate = method => method == failure
                ? throw new CoordinatorException("CONNECTION_UNAVAILABLE", null, false)
                : Task.CompletedTask;
              try {
                workspace!.PreviewFeedbackDetail.Item3!.Invoke();
                await MaintenanceStartupContinuation;
              } finally {
                preview.Coordinator.ResponseGate = null;
              }
              Far(page == "home"
                  && (failure != "PlanServiceLifecycle"
                    || Calls("ApplyServiceLifecycle") == started),
                $"A failed {failure} continued into maintenance");
            }
            // Both hooks are reset so nothing set in this case stays active for the summary write
            // or later code.
            preview.Coordinator.RuntimeStartupOverride = null;
            PreviewHomeServiceConfirmation = null;
            break;
          }
          case "home-recheck": {
            var local = Fact();
            // Baselines for the counts this case compares; fetches and resolutions are taken again
            // before the remote check.
            var diagnoses = Calls("Diagnose");
            var fetches = Calls("FetchChannel");
            var resolutions = Calls("ResolveInstallation");
            var localPrimary = overview.BackendRows
              .First(r => r.Key == local.Key).Primary;
            Far(localPrimary == "installerServicesStart"
                || localPrimary == "installerServicesStop",
              "The not-checked local row does not keep its service command");
            // A remote row that was never checked may lead only with the check, and its menu must
            // share nothing with the changing and activation commands.
            var remoteRow = overview.BackendRows.First(r => r.Key == Remote().Key);
            Far(Remote().ConnectionState == "not-checked"
                && remoteRow.Primary == "installerUxCheckEnvironment"
                && !remoteRow.Menu.Intersect([
                  "installerHomeModifyModules", "installerUpgrade",
                  "installerDiagnostics", "installerRepair",
                  "installerHomeActivate", "installerBackupsView"
                ]).Any(),
              $"A not-checked remote row offers more than the check: {remoteRow.Primary} / {string.Join(", ", remoteRow.Menu)}");
            flow.Add("remote-not-checked-offers-only-check");

            // The local check runs in place and shows its progress while the
            // coordinator is held.
            var held = new TaskCompletionSource();
            // ringShown stays null if a probe throws before it is set, and GetValueOrDefault later
            // turns that into false.
            bool? ringShown = null;
            preview.Coordinator.ResponseGate = method => held.Task;
            var checking = NavigateEnvironmentAsync("check", local);
            try {
              await DrainIdleAsync();
              Readable("checking the local environment", Text("installerHomeChecking"));
              // A ring counts only once it has been laid out with a width above zero, so a
              // collapsed ring does not pass.
              ringShown = Mounted<ProgressRing>(overview.View)
                .Any(ring => ring.ActualWidth > 0);
            } finally {
              // TrySetResult in finally releases the held responses even when a probe throws, so
              // checking can complete and be awaited.
              held.TrySetResult();
            }
            await checking;
            preview.Coordinator.ResponseGate = null;
            await DrainIdleAsync();
            Far(ringShown.GetValueOrDefault(),
              "The in-place check shows no progress ring while it runs");
            Far(page == "home", $"The local re-check left home: {page}");
            // The in-place check makes exactly one Diagnose and neither fetches the channel nor
            // resolves the installation.
            Far(Calls("Diagnose") == diagnoses + 1
                && Calls("FetchChannel") == fetches
                && Calls("ResolveInstallation") == resolutions,
              "The local re-check made more than one Diagnose or fetched a channel");
            Far(Fact().ConnectionState == "connected",
              "The local re-check did not read the row again");
            flow.Add("local-check-in-place");

            // With Diagnose failing, the row must end unreachable and show the home hint for the
            // same code.
            preview.Coordinator.ResponseGate = method => method == "Diagnose"
              ? throw new CoordinatorException("CONNECTION_UNAVAILABLE", null, false)
              : Task.CompletedTask;
            try {
              await NavigateEnvironmentAsync("check", Fact());
              await DrainIdleAsync();
            } finally {
              preview.Coordinator.ResponseGate = null;
            }
            Far(Fact().ConnectionState == "unreachable"
                && OnScreen(Text(UsabilityPresentation.HomeFailureHint("CONNECTION_UNAVAILABLE"))),
              "A failed re-check does not keep the unreachable state with its hint");
            Readable("failed re-check",
              Text(UsabilityPresentation.HomeFailureHint("CONNECTION_UNAVAILABLE")));
            flow.Add("local-check-failure-line");

            // A remote check opens the target page locked to the check, and
            // leaving it unlocks every input again.
            var remote = Remote();
            // entries, fetches and resolutions are taken now so the remote check can be shown to
            // add no catalog row and read no channel.
            var entries = catalog!.Entries.Count;
            fetches = Calls("FetchChannel");
            resolutions = Calls("ResolveInstallation");
            await NavigateEnvironmentAsync("check", remote);
            await DrainIdleAsync();
            var checkOnly = workspace!.PreviewCheckOnly;
            // PreviewCheckOnly fields: the check-only flag set, host, user and port inputs
            // disabled, the primary button and title worded for checking, and no stepper.
            Far(page == "installerTargets" && checkOnly.Item1
                && !checkOnly.Item2 && !checkOnly.Item3 && !checkOnly.Item4
                && checkOnly.Item5 == Text("installerUxCheckOnly")
                && checkOnly.Item6 == Text("installerHomeCheckEnvironmentTitle")
                && !checkOnly.Item7,
              $"The remote check page is not check-only: checkOnly={checkOnly.Item1}, host={checkOnly.Item2}, user={checkOnly.Item3}, port={checkOnly.Item4}, primary={checkOnly.Item5}, title={checkOnly.Item6}, stepper={checkOnly.Item7}");
            Readable("check-only page", Text("installerHomeCheckEnvironmentTitle"));
            Reachable("check-only page", ButtonLabelled(Text("installerUxCheckOnly")));
            // PreviewCheck runs the page's own check, which must bring the user back home.
            await workspace.PreviewCheck();
            await DrainIdleAsync();
            Far(page == "home" && catalog.Entries.Count == entries
                && Calls("FetchChannel") == fetches
                && Calls("ResolveInstallation") == resolutions,
              "The remote check did not return home, indexed another row or fetched a channel");
            var released = workspace.PreviewCheckOnly;
            // After leaving, the lock must be off and the name, host, user and port inputs all
            // enabled again.
            Far(!released.Item1 && released.Item8 && released.Item2
                && released.Item3 && released.Item4,
              $"Leaving the check-only page left an input disabled: checkOnly={released.Item1}, name={released.Item8}, host={released.Item2}, user={released.Item3}, port={released.Item4}");
            // Reopening the check-only page and then opening a new install on the same workspace
            // shows the lock is not carried into a different flow.
            await NavigateEnvironmentAsync("check", remote);
            await DrainIdleAsync();
            await workspace.OpenDeployment(null, "install");
            await DrainIdleAsync();
            var fresh = workspace.PreviewCheckOnly;
            Far(!fresh.Item1 && fresh.Item8,
              $"A new environment's page inherited the check-only lock: checkOnly={fresh.Item1}, name enabled={fresh.Item8}, host enabled={fresh.Item2}, stepper={fresh.Item7}");
            ShowHome();
            await DrainIdleAsync();
            flow.Add("remote-check-only");

            // A task that needs recovery on a target whose credentials failed
            // still offers the re-check, and nothing that changes the target.
            remote = Remote();
            // A needs-recovery operation is stored for the remote target and the target is then
            // marked unreachable with an authentication failure, so the row has a pending task and
            // failed credentials at once.
            catalog.RememberOperation(remote.Target, JsonSerializer.SerializeToElement(new {
              status = "needs-recovery",
              updatedAt = "2026-10-11T02:14:40Z",
              request = new {
                operationId = "old-preflight",
                environmentId = remote.EnvironmentId,
                target = remote.Target
              }
            }));
            catalog.MarkUnreachable(remote.Target, "SSH_AUTHENTICATION_FAILED");
            overview.Refresh();
            await DrainIdleAsync();
            // The menu must keep the re-check and must not offer repair or upgrade.
            var blocked = overview.BackendRows.First(r => r.Key == remote.Key);
            Far(blocked.Menu.Contains("installerUxCheckEnvironment"),
              "A historical task hides the SSH re-check entry");
            Far(!blocked.Menu.Contains("installerRepair")
                && !blocked.Menu.Contains("installerUpgrade"),
              "Re-check must not unlock mutation without evidence");
            flow.Add("blocked-task-can-recheck-credentials");
            break;
          }
          case "home-refresh": {
            // The Client tab's refresh reads nothing from the coordinator.
            overview.ShowBackend(false);
            await DrainIdleAsync();
            // calls marks where the coordinator's call log stood, so a failure message lists only
            // the calls this refresh made; the check itself compares WorkCount.
            var calls = preview.Coordinator.Calls.Count;
            var work = preview.Coordinator.WorkCount;
            await RefreshHome(false);
            await DrainIdleAsync();
            Far(preview.Coordinator.WorkCount == work,
              $"The Client tab's refresh called the coordinator: {string.Join(", ", preview.Coordinator.Calls.Skip(calls))}");
            var refreshed = Text("installerHomeRefreshed");
            // The refreshed text is a format template, so only its literal part before the first
            // '{' is compared with the start of the footer.
            Far(overview.FooterStatusText.StartsWith(
                refreshed.Substring(0, refreshed.IndexOf('{')), StringComparison.Ordinal),
              $"The Client tab's refresh does not say it finished: {overview.FooterStatusText}");
            Readable("client refresh line", overview.FooterStatusText);
            flow.Add("client-refresh");

            // The Server tab's refresh checks each row once and counts it.
            overview.ShowBackend(true);
            // Baselines for the server sweep: ownership and Diagnose are each expected to rise by
            // exactly one.
            await DrainIdleAsync();
            var ownership = Calls("InspectOwnership");
            var diagnoses = Calls("Diagnose");
            string? midway = null;
            // The gate records the footer at the moment Diagnose is requested, capturing the
            // status in the middle of the sweep rather than the final one.
            preview.Coordinator.ResponseGate = method => {
              if (method == "Diagnose") midway = overview.FooterStatusText;
              return Task.CompletedTask;
            };
            try {
              await RefreshHome(true);
              await DrainIdleAsync();
            } finally {
              preview.Coordinator.ResponseGate = null;
            }
            Far(Calls("InspectOwnership") == ownership + 1
                && Calls("Diagnose") == diagnoses + 1,
              $"The Server tab's refresh made the wrong calls: ownership {Calls("InspectOwnership") - ownership}, diagnoses {Calls("Diagnose") - diagnoses}");
            // With one row being checked, the footer in the middle of the sweep must equal the
            // one-of-one checking text built by HomeStatusPresentation.
            Far(midway == HomeStatusPresentation.Checking(Text, 1, 1),
              $"The footer did not count the row being checked: {midway}");
            var finished = Text("installerHomeCheckFinished");
            Far(overview.FooterStatusText.StartsWith(
                finished.Substring(0, finished.IndexOf('{')), StringComparison.Ordinal),
              $"The Server tab's refresh does not say it finished: {overview.FooterStatusText}");
            // refreshing is the window's busy flag, and it must be false once the sweep ends.
            Far(!refreshing, "The busy flag did not clear");
            Readable("server refresh line", overview.FooterStatusText);
            flow.Add("server-refresh");

            // A row past its deadline says so and keeps what was stored.
            rowDeadline = TimeSpan.FromMilliseconds(400);
            // The row deadline is cut to 400 ms while Diagnose is held for 30 s, so the row must
            // time out long before the call returns; before holds the stored row for comparison.
            var before = Fact();
            preview.Coordinator.ResponseGate = method => method == "Diagnose"
              ? Task.Delay(TimeSpan.FromSeconds(30))
              : Task.CompletedTask;
            try {
              await RefreshHome(true);
              await DrainIdleAsync();
            } finally {
              preview.Coordinator.ResponseGate = null;
            }
            Far(!refreshing && OnScreen(Text("installerHomeCheckTimedOut")),
              "A check past its deadline did not say so or kept the window busy");
            Readable("timed-out row", Text("installerHomeCheckTimedOut"));
            // A timeout must leave the stored row as it was: no error code, not unreachable, and
            // the same last-confirmed time.
            Far(Fact().LastErrorCode.Length == 0
                && Fact().ConnectionState != "unreachable"
                && Fact().LastConfirmedAt == before.LastConfirmedAt,
              "A timed-out check changed the stored row");
            flow.Add("refresh-deadline");

            // A failed Diagnose must keep the footer from claiming the sweep finished, and the row
            // must show the connection hint instead.
            preview.Coordinator.ResponseGate = method => method == "Diagnose"
              ? throw new CoordinatorException("CONNECTION_UNAVAILABLE", null, false)
              : Task.CompletedTask;
            try {
              await RefreshHome(true);
              await DrainIdleAsync();
            } finally {
              preview.Coordinator.ResponseGate = null;
            }
            Far(!refreshing
                && !overview.FooterStatusText.Contains(
                  finished.Substring(0, finished.IndexOf('{')), StringComparison.Ordinal)
                && OnScreen(Text(UsabilityPresentation.HomeFailureHint("CONNECTION_UNAVAILABLE"))),
              $"A sweep whose row failed says it finished or leaves the row without its hint: {overview.FooterStatusText}");
            Readable("failed sweep row",
              Text(UsabilityPresentation.HomeFailureHint("CONNECTION_UNAVAILABLE")));
            flow.Add("refresh-failure-not-finished");
            break;
          }
          case "home-client-launch": {
            overview.ShowBackend(false);
            await DrainIdleAsync();
            var controller = preview.Controller;

            // A client that already runs is named, not started again.
            preview.ClientSighting = new ProcessSighting(1, 4242, PreviewContext.CurrentSession);
            // The sighting on the preview makes the guard find a running client, so Launches must
            // stay at 0 and the answer goes to the feedback bar, not the footer.
            await OpenClientFromHome();
            await DrainIdleAsync();
            Far(controller.Launches == 0, "A client that already runs was started again");
            Far(InFeedback(Text("installerHomeClientRunning"))
                && overview.FooterStatusText.Length == 0,
              $"A running client is not named in the feedback bar: {overview.FooterStatusText}");
            Readable("running client", Text("installerHomeClientRunning"));
            flow.Add("already-running");

            // A client that does not run is started once, and the footer says
            // it is opening while it starts.
            preview.ClientSighting = null;
            // With no sighting the client is started; the Launched handler samples the footer and
            // the busy flag at the moment of the launch.
            string? duringStart = null;
            bool? disabledDuringStart = null;
            void RecordLaunch() {
              duringStart = overview.FooterStatusText;
              disabledDuringStart = refreshing;
            }
            controller.Launched += RecordLaunch;
            try {
              await OpenClientFromHome();
              await DrainIdleAsync();
            } finally {
              // The handler is removed in finally so later launches in this case do not overwrite
              // the sampled values.
              controller.Launched -= RecordLaunch;
            }
            Far(controller.Launches == 1,
              $"A client that does not run was not started exactly once: {controller.Launches}");
            Far(duringStart == Text("installerHomeClientOpening")
                && disabledDuringStart.GetValueOrDefault(),
              $"The footer did not say the client is opening while it started: {duringStart}");
            // The earlier running-client answer must have been cleared when the new launch began.
            Far(!workspace!.PreviewFeedbackState.Item1,
              "The earlier answer stayed in the feedback bar when a new launch began");
            var opened = Text("installerHomeClientOpened");
            Far(overview.FooterStatusText.StartsWith(
                opened.Substring(0, opened.IndexOf('{')), StringComparison.Ordinal),
              $"The footer does not say the client opened: {overview.FooterStatusText}");
            Readable("client opened line", overview.FooterStatusText);
            flow.Add("opening-then-opened");

            // A failed or blocked start stays home and says what to do.
            preview.ClientSighting = null;
            // LaunchFailure makes the controller fail with that code; the launch goes through
            // NativeActionAsyncForAudit, and the window must stay home with guidance in the
            // feedback bar rather than the footer.
            controller.LaunchFailure = "CLIENT_LAUNCH_FAILED";
            await NativeActionAsyncForAudit("launch");
            await DrainIdleAsync();
            Far(page == "home" && InFeedback(Text("installerHomeClientStartFailed"))
                && overview.FooterStatusText.Length == 0,
              $"A failed start left home or did not say what to do: {page} / {overview.FooterStatusText}");
            Readable("failed start", Text("installerHomeClientStartFailed"));
            // The blocked text comes from ApplicationControl.HelpKey on the controller's snapshot
            // detail, so the check follows whatever detail the controller reports.
            controller.LaunchFailure = "CLIENT_BLOCKED_BY_APP_CONTROL";
            await NativeActionAsyncForAudit("launch");
            await DrainIdleAsync();
            Far(page == "home"
                && InFeedback(Text(ApplicationControl.HelpKey(controller.Snapshot.Detail))),
              $"A blocked start did not keep the application-control text: {overview.FooterStatusText}");
            Readable("blocked start", Text(ApplicationControl.HelpKey(controller.Snapshot.Detail)));
            controller.LaunchFailure = null;
            flow.Add("failed-start-stays-home");

            // A guard that cannot tell whether the client runs never starts it.
            var launches = controller.Launches;
            // This sighting is one the guard cannot decide on; the launch count must not change
            // and the undetermined text must show.
            preview.ClientSighting = new ProcessSighting(4, 0, 0);
            await OpenClientFromHome();
            await DrainIdleAsync();
            Far(controller.Launches == launches
                && InFeedback(Text("installerHomeClientUndetermined")),
              $"A guard that failed let the client start again or said nothing: {controller.Launches}");
            Readable("undetermined guard", Text("installerHomeClientUndetermined"));
            // The start-failed line for pages other than home must be its own key whose text
            // mentions this computer, checked directly through ClientLaunchPresentation.
            Far(ClientLaunchPresentation.Line(ClientLaunchStep.StartFailed, false).Key
                  == "installerHomeClientStartFailedPage"
                && Text("installerHomeClientStartFailedPage").Contains(
                  Text("installerHomeThisComputer"), StringComparison.Ordinal),
              "The pages other than home point at a menu they do not have");
            preview.ClientSighting = null;
            flow.Add("undetermined-guard-never-restarts");
            break;
          }
          case "home-needs-activation": {
            var local = Fact();
            var activationRow = overview.BackendRows.First(row =>
              row.Key == local.Key);
            // The row must use the home-specific not-activated text and not the generic one.
            Far(OnScreen(Text("installerHomeNeedsActivation"))
                && !OnScreen(Text("installerNeedsActivation")),
              "The row's status does not say the license is not activated in its own words");
            Far(activationRow.Primary == "installerHomeActivate"
                && activationRow.Menu.Contains("installerHomeModifyModules"),
              $"The only fix, activation, is not the row's first command: {activationRow.Primary}");
            // Every row other than the local one must offer activation neither as its primary
            // command nor in its menu.
            Far(overview.BackendRows
                .Where(row => row.Key != Fact().Key)
                .All(r => !r.Menu.Contains("installerHomeActivate")
                  && r.Primary != "installerHomeActivate"),
              "A remote row offers activation without credentials");
            flow.Add("activate-entry");

            // The dialog opens with Activate held until a code is typed, and
            // cancelling it calls nothing and forgets the code.
            var activations = Calls("Activate");
            // Baselines for the cancel path: neither Activate nor any other coordinator work may
            // be counted.
            var workBefore = preview.Coordinator.WorkCount;
            // Not awaited: the dialog stays open until it is hidden, so this task completes only
            // after Hide.
            var cancelled = NavigateEnvironmentAsync("activate", local);
            // Waits up to 50 × 100 ms for the dialog to appear.
            for (var probe = 0;
              probe < 50 && ActivationDialog is null;
              probe++)
              await Task.Delay(100);
            Far(ActivationDialog?.IsPrimaryButtonEnabled == false,
              "The activation dialog did not open with its Activate button held");
            await DrainIdleAsync();
            Readable("activation dialog", Text("installerHomeActivateHelp"));
            Reachable("activation dialog",
              InstallerLayout.FindPart(ActivationDialog!, "PrimaryButton") as Button);
            // Typing a code must enable Activate and add the code to the session's secrets; the
            // loop waits up to 3 s for the button.
            activationBox!.Password = "preview-code-1";
            for (var probe = 0;
              probe < 30 && !ActivationDialog!.IsPrimaryButtonEnabled;
              probe++)
              await Task.Delay(100);
            Far(ActivationDialog!.IsPrimaryButtonEnabled
                && SessionSecrets().Contains("preview-code-1"),
              "A typed code does not enable Activate or is not a secret of the export");
            // Hide is the cancel path; afterwards the code must be gone from the secrets and no
            // coordinator work counted.
            ActivationDialog.Hide();
            await cancelled;
            Far(Calls("Activate") == activations
                && preview.Coordinator.WorkCount == workBefore
                && !SessionSecrets().Contains("preview-code-1"),
              "Cancelling the activation called the coordinator or kept the code");
            flow.Add("activation-cancelled");

            // Activating is what the user asked for, and what follows it is to
            // check the row again.
            var diagnoses = Calls("Diagnose");
            // Confirm path: a second dialog, a new code, then the primary button invoked through
            // its automation peer as a click would.
            var confirmed = NavigateEnvironmentAsync("activate", local);
            for (var probe = 0;
              probe < 50 && ActivationDialog is null;
              probe++)
              await Task.Delay(100);
            await DrainIdleAsync();
            activationBox!.Password = "preview-code-2";
            for (var probe = 0;
              probe < 30 && !ActivationDialog!.IsPrimaryButtonEnabled;
              probe++)
              await Task.Delay(100);
            // FindPart can return null until the dialog's template is applied, so the lookup
            // retries up to 30 times at 100 ms.
            Button? confirmButton = null;
            for (var probe = 0;
              probe < 30 && confirmButton is null;
              probe++) {
              confirmButton = InstallerLayout.FindPart(ActivationDialog!,
                "PrimaryButton") as Button;
              if (confirmButton is null) await Task.Delay(100);
            }
            Far(confirmButton is not null && confirmButton.IsEnabled,
              "The activation dialog's Activate button is not available");
            // Responses are held so the activating text can be read while the call is pending;
            // finally releases them even if the probe throws.
            var heldActivation = new TaskCompletionSource();
            preview.Coordinator.ResponseGate = method => heldActivation.Task;
            try {
              new ButtonAutomationPeer(confirmButton!).Invoke();
              for (var probe = 0;
                probe < 30 && !OnScreen(Text("installerHomeActivating"));
                probe++)
                await Task.Delay(100);
              await DrainIdleAsync();
              Readable("activating row", Text("installerHomeActivating"));
            } finally {
              heldActivation.TrySetResult();
            }
            await confirmed;
            preview.Coordinator.ResponseGate = null;
            await DrainIdleAsync();
            // One Activate and one Diagnose: the row is checked again after the activation.
            Far(Calls("Activate") == activations + 1
                && Calls("Diagnose") == diagnoses + 1,
              "Activation did not call Activate once and check the row once");
            // activationSecret and activationBox must both be cleared, and the code gone from the
            // secrets, once the call ends.
            Far(activationSecret is null && activationBox is null
                && !SessionSecrets().Contains("preview-code-2"),
              "The activation code outlived the call");
            // The row keeps its not-activated text after activation, because only an inspection
            // may confirm the license.
            Far(OnScreen(Text("installerHomeNeedsActivation")),
              "The row stopped saying the license is not activated before an inspection confirmed it");
            flow.Add("activation-confirmed-by-check");

            // A broken activation call says so, clears the busy state and
            // forgets the code.
            var broken = NavigateEnvironmentAsync("activate", local);
            // Broken-call path: the same dialog steps as before with a third code, then the call
            // is made to fail.
            for (var probe = 0;
              probe < 50 && ActivationDialog is null;
              probe++)
              await Task.Delay(100);
            await DrainIdleAsync();
            activationBox!.Password = "preview-code-3";
            for (var probe = 0;
              probe < 30 && !ActivationDialog!.IsPrimaryButtonEnabled;
              probe++)
              await Task.Delay(100);
            confirmButton = null;
            for (var probe = 0;
              probe < 30 && confirmButton is null;
              probe++) {
              confirmButton = InstallerLayout.FindPart(ActivationDialog!,
                "PrimaryButton") as Button;
              if (confirmButton is null) await Task.Delay(100);
            }
            // Activate fails with an IOException rather than a CoordinatorException, so this path
            // covers a failure of another type.
            preview.Coordinator.ResponseGate = method => method == "Activate"
              ? throw new IOException("the coordinator pipe closed")
              : Task.CompletedTask;
            try {
              new ButtonAutomationPeer(confirmButton!).Invoke();
              await broken;
              await DrainIdleAsync();
            } finally {
              preview.Coordinator.ResponseGate = null;
            }
            // The positional pattern requires the feedback to be shown with error severity,
            // whatever its text.
            Far(!refreshing
                && workspace!.PreviewFeedbackState is (true, _, InfoBarSeverity.Error),
              "A broken activation call left the window busy or said nothing");
            Far(activationSecret is null
                && !SessionSecrets().Contains("preview-code-3"),
              "A broken activation call kept the code");
            flow.Add("activation-call-failure-clears-busy");
            break;
          }
          case "home-update-mixed": {
            var local = Fact();
            // Modules the user has installed, each behind what the channel
            // says. The menu offers an update because a module is newer, so
            // the entry has to take the user to where they choose.
            Far(overview.BackendRows
                .First(row => row.Key == local.Key)
                .Menu.Contains("installerUpgrade"),
              "The row has no Upgrade entry");
            await NavigateEnvironmentAsync("manage", local);
            await DrainIdleAsync();
            // PreviewModuleTiles gives the page mode and the tiles by module key, each tile
            // holding its ticked flag and its status text.
            var (modifiedPage, modifiedTiles) = workspace!.PreviewModuleTiles;
            // All(tile => false) holds only when the filtered set is empty, so this passes only
            // when no tile is ticked and the page is not in upgrade mode.
            Far(modifiedPage != "upgrade"
                && modifiedTiles.Values.Where(tile => tile.Item1).All(tile => false),
              $"Entering through Modify ticked modules for an upgrade: {modifiedPage} / {LogProduct(modifiedTiles)}");
            flow.Add("manual-entry-ticks-nothing");
            ShowHome();
            await DrainIdleAsync();

            // Through Upgrade, installed modules with another channel version are pre-ticked, and
            // the server tile's status must show its from → to versions.
            await NavigateEnvironmentAsync("upgrade", local);
            await DrainIdleAsync();
            var (upgradePage, upgradeTiles) = workspace.PreviewModuleTiles;
            Far(upgradePage == "upgrade"
                && upgradeTiles["server"].Item1
                && upgradeTiles["alchemist"].Item1
                && upgradeTiles["server"].Item2.Contains("7.5.0 → 7.6.0",
                  StringComparison.Ordinal),
              $"Entering through Upgrade did not pre-tick the installed modules the channel offers another version of: {LogProduct(upgradeTiles)}");
            flow.Add("upgrade-entry-preticks");

            // A module newer than the channel is the normal state of a
            // workstation. It must not cost the module below, which does need
            // the update, its update.
            await workspace.PreviewUpdateReview("upgrade");
            // PreviewUpdateReview runs the resolution, after which the alchemist module is known
            // to be newer than the channel.
            await DrainIdleAsync();
            var mixed = workspace.PreviewModuleTiles.Item2;
            // newer is the exact text for a module installed ahead of the channel; the alchemist
            // tile must start with it, show no arrow and be unticked.
            var newer = string.Format(Text("installerModuleNewerInstalled"), "7.7.0");
            Far(mixed["alchemist"].Item2.StartsWith(newer, StringComparison.Ordinal)
                && !mixed["alchemist"].Item2.Contains('→')
                && !mixed["alchemist"].Item1,
              $"The module the resolution found newer is not marked newer, still shows an arrow or is still ticked: {LogProduct(mixed)}");
            // The server tile keeps its arrow, and the tail of the newer-installed text after its
            // '}' placeholder must not appear in it.
            Far(mixed["server"].Item2.Contains("7.5.0 → 7.6.0",
                  StringComparison.Ordinal)
                && !mixed["server"].Item2.Contains(
                  Text("installerModuleNewerInstalled")
                    .Substring(Text("installerModuleNewerInstalled").IndexOf('}') + 1),
                  StringComparison.Ordinal),
              $"The older module lost its update because another module is newer: {LogProduct(mixed)}");
            flow.Add("mixed-stack-marks-only-newer-module");
            ShowHome();
            await DrainIdleAsync();
            break;
          }
          case "home-update-failed":
          case "home-update-available": {
            // updateCheck is the channel read begun at launch; awaiting it makes its outcome final
            // before updateFacts is judged.
            await updateCheck!;
            await DrainIdleAsync();
            if (preview.Scenario == "home-update-available") {
              // Both Upgrade(...).Item1 and ModulesNewer must hold for the launch read to count as
              // offering an upgrade.
              Far(updateFacts is { Outcome: "read" }
                  && UpdateHintPolicy.Upgrade(updateFacts, Fact()).Item1
                  && UpdateHintPolicy.ModulesNewer(updateFacts, Fact()),
                "A newer recommended version is not offered on home");
              Far(overview.BackendRows.First(row =>
                  row.Key == Fact().Key)
                  .Menu.Contains("installerUpgrade"),
                "The row has no Upgrade entry");
              flow.Add("upgrade-offered");
            } else {
              // A channel that cannot be read says nothing on home.
              Far(Calls("FetchChannel") == 1,
                $"The launch did not try the channel exactly once: {Calls("FetchChannel")}");
              // After the failed read, updateFacts stays null, Upgrade returns the pair checked
              // here, and no dialog is open or queued.
              Far(updateFacts is null
                  && UpdateHintPolicy.Upgrade(updateFacts, Fact()) == (true, "")
                  && ActivationDialog is null
                  && !DialogGate.IsBusy(root!.XamlRoot),
                "A failed read of the channel showed something");
              flow.Add("update-line-silent-on-failure");
            }
            break;
          }
          case "native-update-client":
          case "native-update-current": {
            // "Update" on the client's workbench leads to the client's own
            // update review. An update that changes nothing must not offer to
            // apply anything, and says so.
            await OpenNativeReview("update-client");
            // Both scenarios open the same client update review and differ only in what its plan
            // must contain.
            await DrainIdleAsync();
            var current = preview.Scenario == "native-update-current";
            // The upgrade button is registered under this key only when the review has something
            // to install.
            var installable = nativeButtons
              .ContainsKey("native:installerNativeUpgradeClient");
            if (current) {
              Far(!installable,
                "An update that changes nothing offers a confirmation");
              // Every plan item must be current or keep, and both the operation note and the
              // selection text say up to date.
              Far(nativePlan!.Items.All(i =>
                    i.Change is "current" or "keep")
                  && nativeOperationNote!.Text == Text("installerNativeUpToDate")
                  && selection.Text == Text("installerNativeUpToDate"),
                "An update that changes nothing does not say so");
              flow.Add("update-up-to-date");
            } else {
              Far(installable && ((Control)nativeButtons
                    ["native:installerNativeUpgradeClient"]).IsEnabled
                  && nativePlan!.Items.Any(i =>
                    i.Change == "update" && i.Id == "client"),
                "The update review does not offer to upgrade the client");
              Far(nativeOperationNote!.Text == Text("installerNativeUpdateNotice")
                  && nativeOperationNote.Visibility == Visibility.Visible,
                "The update review does not name the server version it needs");
              // ShownVersion combines the plan item and the snapshot's client into the from → to
              // text the review shows.
              Far(NativePlanPresentation.ShownVersion(
                  nativePlan!.Items.First(i => i.Id == "client"),
                  preview.NativeSnapshot!.Client)
                == "7.6.0 → 7.7.0",
                "The review does not read 7.6.0 → 7.7.0");
              flow.Add("update-review");
            }
            ShowHome();
            break;
          }
          case "executing": {
            await workspace!.OpenTask(preview.Coordinator.RemoteTarget,
              "preview-operation-001");
            await DrainIdleAsync();
            // The extra 300 ms lets the task page's first work land before the baselines are
            // taken.
            await Task.Delay(300);
            // A task page that stays open is not rebuilt by unchanged polls,
            // and they write nothing.
            var savesBefore = catalog!.SaveCount;
            // RenderMeter counts home rebuilds under "homeRefresh"; a missing key reads as 0
            // through GetValueOrDefault.
            var rendersBefore = RenderMeter.Snapshot().GetValueOrDefault("homeRefresh");
            // Ten polls 30 ms apart over an unchanged task must neither save the catalog nor
            // rebuild home.
            for (var tick = 0; tick < 10; tick++) {
              await workspace.PreviewPoll();
              await Task.Delay(30);
            }
            Far(catalog.SaveCount == savesBefore,
              $"Ten unchanged polls wrote the index {catalog.SaveCount - savesBefore} times");
            Far(RenderMeter.Snapshot().GetValueOrDefault("homeRefresh") == rendersBefore,
              "Ten unchanged polls rebuilt home");
            flow.Add("unchanged-poll-writes-nothing");
            // Cancelling the operation through the coordinator changes the task, so the next poll
            // has something new to save.
            await preview.Coordinator.CallAsync("Cancel", new {
              operationId = "preview-operation-001",
              target = preview.Coordinator.RemoteTarget
            });
            await workspace.PreviewPoll();
            // The save may land after the poll returns, so the loop waits up to 5 s for SaveCount
            // to move.
            for (var tick = 0;
              tick < 50 && catalog.SaveCount == savesBefore;
              tick++)
              await Task.Delay(100);
            Far(catalog.SaveCount > savesBefore,
              "A changed task did not write the index");
            Far(RenderMeter.Snapshot().GetValueOrDefault("homeRefresh") == rendersBefore,
              "A changed task rebuilt home while the task page was shown");
            flow.Add("changed-poll-writes-once");
            break;
          }
          case "check-updates-tool":
          case "check-updates-client":
          case "check-updates-server":
          case "check-updates-current":
          case "check-updates-failed":
          case "development": {
            // The menu's first entry, worked through the Menu button.
            overview.ShowBackend(false);
            // The menu is checked on the Client tab; the flyout's first item must be the check
            // entry, and an About item must also be present.
            await DrainIdleAsync();
            var entry = FindMenu();
            var flyout = MenuButton().Flyout as MenuFlyout;
            Far(entry is not null && entry.IsEnabled && flyout!.Items[0] == entry
                && flyout.Items.OfType<MenuFlyoutItem>().Any(ChannelItem),
              "The menu does not open with Check for updates, enabled, before About");
            // The expected labels depend on whether the preview language starts with "zh".
            var zh = preview.Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
            Far(entry!.Text == (zh ? "检查更新" : "Check for updates")
                && Mounted<TextBlock>(MenuButton())
                  .Any(text => text.Text == entry.Text),
              "The menu button or its first item is not named as agreed");
            flow.Add("menu-holds-check");
            // While an operation runs the entry is disabled, and a click stays
            // home and says the window is busy.
            updateWork = true;
            // With updateWork set, the menu must disable its entry, and a click must be answered
            // with the busy feedback without reading the channel or recording a check.
            overview.Refresh();
            await DrainIdleAsync();
            Far(FindMenu() is { } busyEntry && !busyEntry.IsEnabled,
              "Check for updates stays enabled while an operation runs");
            var fetchedBefore = Calls("FetchChannel");
            await NavigateEnvironmentAsync("check-updates", null);
            await DrainIdleAsync();
            Far(Calls("FetchChannel") == fetchedBefore
                && LastUpdateCheck is null
                && page == "home"
                && InFeedback(Text("installerWorkflowRequestBusy")),
              "A check started while an operation was running, or the click left home without saying the window is busy");
            updateWork = false;
            // The busy feedback is dismissed so the real check below answers into an empty bar.
            workspace!.DismissFeedback();
            overview.Refresh();
            await DrainIdleAsync();
            Far(FindMenu() is { IsEnabled: true },
              "Check for updates stays disabled after the operation ended");
            flow.Add("menu-waits-while-busy");

            var channelName = zh ? "正式版" : "Stable";
            fetchedBefore = Calls("FetchChannel");
            await NavigateEnvironmentAsync("check-updates", null);
            await DrainIdleAsync();
            // The feedback tuples are read once here, and each scenario branch below judges them
            // against its own outcome.
            var finished = LastUpdateCheck;
            var (answered, answerText, answerKind) = workspace.PreviewFeedbackState;
            var (detailText, action, run) = workspace.PreviewFeedbackDetail;
            // homeNote must be null: the answer goes into the feedback bar and not into a note on
            // home.
            Far(finished is not null && !updateWork && homeNote is null
                && answered,
              "The check did not answer in the feedback bar");
            switch (preview.Scenario) {
              case "check-updates-tool": {
                // line is the version and channel text that both the offer's detail and the later
                // confirmation must contain.
                var line = $"DallaRen 0.6.0 · {channelName}";
                Far(Calls("FetchChannel") == fetchedBefore + 1
                    && finished!.Outcome == UpdateCheckOutcome.ToolUpdate
                    && finished.Offer?.OfferedRevision == "0.1.231",
                  "The channel's newer tool was not found by one read");
                Far(answerText == (zh
                      ? "DallaRen Installer 有新版本"
                      : "A newer DallaRen Installer is available")
                    && answerKind == InfoBarSeverity.Informational
                    && detailText.Contains(line, StringComparison.Ordinal)
                    && action == (zh
                      ? "更新 DallaRen Installer"
                      : "Update DallaRen Installer"),
                  $"The offer does not name the version it goes to or offers the wrong action: {detailText} / {action}");
                Readable("tool update offer", answerText, detailText);
                flow.Add("tool-update-offered");
                // run is the feedback's action; invoking it opens a confirmation dialog, found by
                // polling the open popups for up to 100 × 50 ms.
                run!.Invoke();
                // What the user is asked names the version it goes to.
                ContentDialog? confirmation = null;
                for (var at = 0;
                  at < 100 && confirmation is null;
                  at++) {
                  // GetOpenPopupsForXamlRoot lists the open popups, and a ContentDialog shows up
                  // as one popup's Child.
                  var open = VisualTreeHelper.GetOpenPopupsForXamlRoot(root!.XamlRoot);
                  confirmation = open.Select(popup => popup.Child)
                    .OfType<ContentDialog>().FirstOrDefault();
                  if (confirmation is null) await Task.Delay(50);
                }
                Far(confirmation is not null,
                  "Choosing the update did not ask to confirm");
                // A ContentDialog's buttons exist only once it is measured.
                confirmation!.UpdateLayout();
                // The confirmation's texts must include the version line, and its title must equal
                // the offered action.
                Far(InstallerDialog.Texts(confirmation)
                    .Any(text => text.Contains(line, StringComparison.Ordinal))
                  && confirmation.Title as string == action,
                  "The confirmation does not say what it updates to");
                Readable("tool update confirmation", line);
                // Hide dismisses the dialog, and the loop below waits up to 2.5 s for the popup to
                // close before checking that nothing was prepared.
                confirmation.Hide();
                // Dismissed, which is how the user declines: nothing is
                // prepared.
                for (var at = 0; at < 50; at++) {
                  var open = VisualTreeHelper.GetOpenPopupsForXamlRoot(root!.XamlRoot);
                  if (!open.Any(popup => popup.Child is ContentDialog)) break;
                  await Task.Delay(50);
                }
                Far(Calls("PrepareMaintenanceUpdate") == 0 && !updateWork,
                  "A declined update prepared something");
                flow.Add("tool-update-declined");
                // The same answer again, and this time the affirmative button.
                run.Invoke();
                // The same action is invoked again; this time the primary button is looked up once
                // templated and invoked through its automation peer.
                ContentDialog? second = null;
                for (var at = 0; at < 100 && second is null; at++) {
                  var open = VisualTreeHelper.GetOpenPopupsForXamlRoot(root!.XamlRoot);
                  second = open.Select(popup => popup.Child)
                    .OfType<ContentDialog>().FirstOrDefault();
                  if (second is null) await Task.Delay(50);
                }
                Far(second is not null, "The update did not ask to confirm the second time");
                for (var at = 0;
                  at < 50
                    && InstallerLayout.FindPart(second!, "PrimaryButton") is not Button;
                  at++)
                  await Task.Delay(50);
                new ButtonAutomationPeer(
                  (Button)InstallerLayout.FindPart(second!, "PrimaryButton")!).Invoke();
                // Waits up to 5 s until one preparation is counted and updateWork has cleared.
                for (var at = 0;
                  at < 100
                    && (Calls("PrepareMaintenanceUpdate") == 0 || updateWork);
                  at++)
                  await Task.Delay(50);
                Far(Calls("PrepareMaintenanceUpdate") == 1 && !updateWork,
                  $"A confirmed update did not prepare exactly once and finish: {Calls("PrepareMaintenanceUpdate")}");
                // LastArguments returns the JSON sent with the last PrepareMaintenanceUpdate;
                // Value unwraps it, so a missing call throws here and the catch records it.
                var given = preview.Coordinator.LastArguments("PrepareMaintenanceUpdate")!.Value;
                // Only the revision the channel offered is sent, without a
                // session.
                Far(MaintenancePresentation.Text(given, "channel") == finished!.Channel
                    && MaintenancePresentation.Text(given, "offeredRevision") == "0.1.231"
                    && !given.TryGetProperty("sessionId", out _),
                  $"The tool-only update asked for something other than the channel's offered revision: {given}");
                // Nothing may be left in home's progress host, with no controller start and no
                // deployment apply.
                Far(overview.Frame.ProgressHost.Content is null
                    && preview.Controller.StartCount == 0
                    && preview.Coordinator.ApplyCount == 0,
                  "The update left its progress on home or applied something");
                flow.Add("tool-update-prepared-for-the-offered-revision");
                break;
              }
              // A client behind the channel is answered with a client update; invoking the action
              // must leave home for the client's review without starting anything.
              case "check-updates-client":
                // A client older than the channel's is said, and the answer
                // offers to update it.
                Far(finished!.Outcome == UpdateCheckOutcome.ClientUpdate
                    && answerText == (zh ? "客户端有新版本" : "A newer client is available")
                    && answerKind == InfoBarSeverity.Informational
                    && action == (zh ? "更新客户端" : "Update client")
                    && detailText.Contains($"DallaRen 0.6.0 · {channelName}",
                      StringComparison.Ordinal),
                  "A client older than the channel's is not said or not offered the update");
                Readable("client update offer", answerText, detailText);
                run!.Invoke();
                await DrainIdleAsync();
                Far(page != "home" && preview.Controller.StartCount == 0,
                  "The offered update did not open the client's own update review, or started it");
                flow.Add("client-update-offered");
                ShowHome();
                break;
              case "check-updates-server": {
                // The workstation is brought up to date, never the environment:
                // the answer points to the Server tab.
                var serverRow = EnvironmentPresentation.RowTitle(Fact(), Text);
                // serverRow is the row title of the local environment, which the answer's detail
                // must name along with the Server tab.
                Far(finished!.Outcome == UpdateCheckOutcome.ServerUpdate
                    && answerText == (zh
                      ? "服务端有新版本"
                      : "A newer server version is available")
                    && answerKind == InfoBarSeverity.Informational
                    && detailText.Contains(serverRow, StringComparison.Ordinal)
                    && detailText.Contains(zh ? "“服务端”" : "Server tab",
                      StringComparison.Ordinal),
                  $"A server environment with a newer version is not named, or the Server tab not pointed to: {detailText}");
                Readable("server update", answerText, detailText);
                Far(!overview.ServerTabShown && action == (zh
                    ? "打开服务端"
                    : "Open Server tab"),
                  "The answer does not offer the Server tab");
                // Invoking the answer's action must open the Server tab, showing the row with its
                // Upgrade entry.
                run!.Invoke();
                await DrainIdleAsync();
                Far(overview.ServerTabShown && overview.BackendRows
                    .First(row => row.Key == Fact().Key).Menu.Contains(
                      "installerUpgrade"),
                  "The Server tab was not opened on the row's Upgrade");
                flow.Add("server-update-points-to-tab");
                break;
              }
              case "check-updates-current":
                Far(finished!.Outcome == UpdateCheckOutcome.Current
                    && answerText == (zh ? "已是最新版本" : "Up to date")
                    && answerKind == InfoBarSeverity.Success
                    && detailText == $"DallaRen 0.1.230 · {channelName}"
                    && action is null,
                  $"Everything current is not said with the version and channel: {answerText} / {detailText}");
                Readable("current", answerText, detailText);
                // A current answer keeps updateFacts in the read state.
                Far(updateFacts is { Outcome: "read" },
                  "An answered check did not keep what the channel recommends");
                flow.Add("current-says-version-and-channel");
                break;
              case "check-updates-failed":
                // A channel that cannot be read is said honestly, and Retry
                // reads it again.
                Far(Calls("FetchChannel") == fetchedBefore + 1
                    && finished!.Outcome == UpdateCheckOutcome.Unreadable
                    && answerText == (zh
                      ? "未能检查更新"
                      : "Couldn't check for updates")
                    && answerKind == InfoBarSeverity.Warning
                    && action == Text("installerRetry")
                    && updateFacts is null,
                  "A channel that could not be read is not said honestly");
                // A failed read must never use the up-to-date title.
                Far(!InFeedback(Text("installerCheckUpdatesCurrentTitle")),
                  "A failed read claimed up to date");
                Readable("unreadable", answerText, detailText);
                // Retry reads the channel again: the first loop waits for the second fetch, and
                // the second waits until the work ends and LastUpdateCheck is a new result.
                run!.Invoke();
                for (var at = 0;
                  at < 100 && Calls("FetchChannel") < fetchedBefore + 2;
                  at++)
                  await Task.Delay(50);
                for (var at = 0;
                  at < 100 && (updateWork || LastUpdateCheck == finished);
                  at++)
                  await Task.Delay(50);
                Far(Calls("FetchChannel") == fetchedBefore + 2
                    && LastUpdateCheck?.Outcome == UpdateCheckOutcome.Unreadable,
                  "Retry did not read the channel again");
                flow.Add("unreadable-offers-retry");
                break;
              // A development build answers without reading the channel: the fetch count is
              // unchanged, the outcome is NoChannel and no action is offered.
              default:
                Far(Calls("FetchChannel") == fetchedBefore
                    && finished!.Outcome == UpdateCheckOutcome.NoChannel
                    && answerText == (zh
                      ? "无法检查更新"
                      : "Can't check for updates")
                    && answerKind == InfoBarSeverity.Informational
                    && detailText == (zh
                      ? "开发版没有更新频道。"
                      : "A development build has no update channel.")
                    && action is null,
                  "A development build did not say it has no update channel, or read one");
                Readable("no channel", answerText, detailText);
                flow.Add("development-has-no-channel");
                break;
            }
            break;
          }
          // A scenario without steps throws, which the catch records as a failed flow.
          default:
            throw new InvalidOperationException(
              $"The home actions audit has no steps for the scenario {preview.Scenario}");
        }
        // Success summary: ok, the check count, the flow, the scenario and the deployment apply
        // count, written to the audit path with ".flow.json" appended.
        File.WriteAllText(path + ".flow.json",
          JsonSerializer.Serialize(new { ok = true, checks, flow, preview.Scenario,
            applyCount = preview.Coordinator.ApplyCount }));
      } catch (Exception error) {
        // A failure writes the same shape with ok false and the exception's ToString text, then
        // rethrows so the caller sees the failure as well.
        File.WriteAllText(path + ".flow.json",
          JsonSerializer.Serialize(new { ok = false, detail = "" + error,
            checks, flow, preview.Scenario,
            applyCount = preview.Coordinator.ApplyCount }));
        throw;
      }
    }
  }
}

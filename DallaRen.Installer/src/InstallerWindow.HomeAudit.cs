/*
 * Runs a scripted audit of the installer's home page against an isolated preview, checks what the
 * page renders, and writes the outcome as JSON beside the preview's audit path. RunHomeAuditAsync
 * first runs checks that depend on preview.Scenario, then a shared focus check on the footer
 * Refresh button, and finally confirms that the preview coordinator's apply and work counters did
 * not move. Every check goes through a local Check that counts it and throws on failure, so the
 * first failing check ends the audit. WaitForRenderAsync is awaited after each view change, and
 * HasText reads only laid-out text blocks, so checks see what is rendered.
 */
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Vector2 = System.Numerics.Vector2;
using WinRT = global::WinRT;
using Windows.Graphics;
using Windows.System;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Both success and failure write audit + ".flow.json"; a failure is rethrown only after that
    /// file is written, so the caller and the file agree.
    /// </summary>
    private async Task RunHomeAuditAsync()
    {
        // Without a preview there is no audit path to report to, so the audit stops before
        // touching the page.
        var audit = preview?.AuditPath
            ?? throw new InvalidOperationException("The home audit requires an isolated preview");
        // Checks and steps both go into the result file; steps lists the stages that passed, so a
        // failed run shows how far it got.
        var checks = 0;
        var steps = new List<string>();
        void Check(bool condition, string failure)
        {
            // The counter rises before the test, so a failing check is counted too: three passing
            // checks then a failing one report Checks = 4.
            checks++;
            if (!condition) throw new InvalidOperationException(failure);
        }
        // Shows one client state on home and checks that its status and command follow it.
        async Task AssertHomeServiceStateAsync(string state, NativeInstallationSnapshot snapshot, string status, string commandKey)
        {
            // The snapshot is handed to the preview, observation is refreshed and home is rebuilt
            // in that order, and the render wait lets the page lay out before its text is
            // searched.
            preview.ShowNativeSnapshot(snapshot);
            await RefreshNativeObservation(false);
            ShowHome();
            await WaitForRenderAsync();
            // Status arrives as localized text while commandKey is a key resolved here; the
            // command is looked for only on the first card, so the client card must come first.
            Check(HasText(status) && overview.Cards[0].Commands.Any(command => command.Label == Text(commandKey)),
                $"The {state} client does not read {status} with {Text(commandKey)}");
            steps.Add($"client-{state}");
        }
        // Taken before any step, these counts are compared at the end to show the audit only read
        // the page and sent nothing to the coordinator.
        var initialCalls = preview.Coordinator.ApplyCount;
        var initialWorkCalls = preview.Coordinator.WorkCount;
        try
        {
            // Every scenario starts from home with the client view rather than the server list.
            ShowHome();
            overview.ShowBackend(false);
            await WaitForRenderAsync();

            switch (preview.Scenario)
            {
                // A first run must show exactly one card with a single install command, and
                // switching to the server list must then offer deploying a new environment.
                case "empty":
                    Check(overview.Cards.Count == 1 &&
                        overview.Cards[0].Commands.Count == 1 &&
                        overview.Cards[0].Commands[0].Label == Text("installerNativeInstallClient"),
                        "The first-time card is not one card with one install command");
                    steps.Add("client-or-server");
                    overview.ShowBackend(true);
                    await WaitForRenderAsync();
                    Check(overview.Cards.Any(card => card.Commands.Any(command =>
                        command.Label == Text("installerHomeDeployNewEnvironment"))),
                        "The empty server list does not offer the deploy entry");
                    steps.Add("server-empty");
                    break;
                case "home-running-task":
                {
                    overview.ShowBackend(true);
                    await WaitForRenderAsync();
                    // BackendRows exposes resource keys, so Primary is compared with raw keys,
                    // unlike card commands, whose labels are compared with Text(key).
                    var installerRows = overview.BackendRows;
                    Check(installerRows.Any(row => row.Primary == "installerHomeViewProgress") &&
                        installerRows.All(row => row.Primary != "installerHomeResume"),
                        "A running task is not offered as progress to view, or is offered as one to continue: " +
                        string.Join(", ", installerRows.Select(row => row.Primary)));
                    Check(!HasText(Text("installerHomeAttention"))
                        && !HasText(Text("installerOwnershipPending"))
                        && HasText(Text("installerHomeTaskLastRunning"))
                        && HasText(Text("installerHomeTaskLastRunningLine"))
                        && !HasText(Text("installerHomeTaskRunningLine")),
                        "A running task still reads as needing attention, or as live when this window does not poll it");
                    // Only a lower bound is checked here, whereas the paused scenario requires
                    // exactly one.
                    Check(overview.AttentionBadge >= 1,
                        "A running task is not counted on the Server tab");
                    steps.Add("running-task");
                    break;
                }
                case "paused-first-install":
                    Check(overview.AttentionBadge == 1,
                        "The Server tab does not count the unfinished installation: " +
                        overview.AttentionBadge);
                    // The expected name is the attention template formatted with the count 1, and
                    // it must also contain the maintenance text, so both the number and the
                    // wording are checked.
                    Check(overview.BackendTabName == string.Format(
                            Text("installerHomeBackendAttention"), 1)
                        && overview.BackendTabName.Contains(Text("installerHomeBackendMaintenance")),
                        "The Server tab's name does not say how many items wait: " +
                        overview.BackendTabName);
                    steps.Add("badge");
                    overview.ShowBackend(true);
                    await WaitForRenderAsync();
                    // Exactly one row may sit in the unfinished group, and no row may be in the
                    // connection group at all.
                    var rows = overview.BackendRows.Where(row => row.Group == "unfinished").ToList();
                    Check(rows.Count == 1 && overview.BackendRows.All(row =>
                        row.Group != "connection"),
                        "The unfinished installation is not listed apart from the connect-only rows");
                    Check(HasText(Text("installerHomeUnfinishedInstalls")) &&
                        HasText(Text("installerHomeUnfinishedInstallsHint")),
                        "The section of unfinished installations is not shown");
                    Check(rows[0].Primary == "installerHomeResume" &&
                        rows[0].Menu.Contains("installerUxEnvironmentDetails") &&
                        rows[0].Menu.Contains("installerHomeRename") &&
                        rows[0].Menu.Contains("installerTaskCancelPreparation"),
                        "The unfinished installation lacks its details, rename and cancel items");
                    // First throws when no card offers Resume, which lands in the catch like a
                    // failed check.
                    var card = overview.Cards.First(candidate => candidate.Commands.Any(command =>
                        command.Label == Text("installerHomeResume")));
                    Check(card.Commands.All(command =>
                    command.Label != Text("installerEditorCopy")),
                        "An installation that has no backend yet offers its address to copy");
                    Check(!HasText(Text("installerHomeReadOnly")) &&
                        !HasText(Text("installerHomeNotChecked")) &&
                        HasText(Text("installerHomeTransferPaused")),
                        "The unfinished installation still says it is read only or not checked");
                    steps.Add("unfinished-section");
                    break;
                case "home-client-states":
                {
                    var snapshot = preview.NativeSnapshot;
                    // A healthy baseline, with the client installed and the device service
                    // running; each case below changes one field of it, so each status is tested
                    // on its own.
                    var healthySnapshot = snapshot with
                    {
                        Client = snapshot.Client with { RuntimeState = "installed" },
                        DeviceService = snapshot.DeviceService with { RuntimeState = "running" }
                    };
                    // A failure is held rather than thrown, so the original snapshot can be put
                    // back first; ExceptionDispatchInfo then rethrows it with its original stack
                    // trace.
                    Exception? native = null;
                    try
                    {
                        await AssertHomeServiceStateAsync("healthy", healthySnapshot,
                            Text("installerHomeInstalled"), "installerLaunch");
                        await AssertHomeServiceStateAsync("starting", healthySnapshot with {
                                DeviceService = healthySnapshot.DeviceService with {
                                    RuntimeState = "starting"
                                }
                            }, Text("installerHomeStarting"), "installerLaunch");
                        await AssertHomeServiceStateAsync("stopping", healthySnapshot with {
                                DeviceService = healthySnapshot.DeviceService with {
                                    RuntimeState = "stopping"
                                }
                            }, Text("installerHomeStopping"), "installerLaunch");
                        await AssertHomeServiceStateAsync("files-missing", healthySnapshot with
                            {
                                Client = healthySnapshot.Client with {
                                    RuntimeState = "files-missing"
                                }
                            }, Text("installerHomeClientFilesMissing"),
                            "installerUxRepairClient");
                        await AssertHomeServiceStateAsync("service-unregistered",
                            healthySnapshot with {
                                DeviceService = healthySnapshot.DeviceService with {
                                    RuntimeState = "not-registered"
                                }
                            }, Text("installerHomeServiceUnregistered"),
                            "installerUxRepairClient");
                        await AssertHomeServiceStateAsync("not-installed", healthySnapshot with {
                                Client = new NativeComponent("client", false, "", "", "",
                                    "unknown", "", "", "", "", false, "", ""),
                                DeviceService = new NativeComponent("device-service", false,
                                    "", "", "", "unknown", "", "", "", "", false, "", "")
                            }, Text("installerNotInstalled"), "installerNativeInstallClient");
                    }
                    catch (Exception caught) { native = caught; }
                    // The snapshot is restored on both paths, so later steps do not run against
                    // the last test state.
                    preview.ShowNativeSnapshot(snapshot);
                    ShowHome();
                    await WaitForRenderAsync();
                    if (native is not null) ExceptionDispatchInfo.Capture(native).Throw();
                    break;
                }
                default:
                    break;
            }

            ShowHome();
            overview.ShowBackend(false);
            await WaitForRenderAsync();
            // Refresh is found by automation id, not by label, so the lookup does not depend on
            // the display language.
            var refresh = Mounted<Button>(overview.View)
                .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == "footer-refresh");
            Check(refresh != null, "Home's Refresh has no stable automation id");
            // If focus cannot be placed, or overview cannot report it, the step is recorded as not
            // reportable instead of failing the audit.
            if (refresh!.Focus(FocusState.Programmatic) && overview.FocusedButtonId == "footer-refresh")
            {
                // A keyboard user must keep their place after acting. Refresh rebuilds the
                // dashboard, which must restore focus once the visual tree is ready.
                overview.Refresh();
                // The low-priority queue item runs only after work queued at higher priority;
                // RunContinuationsAsynchronously keeps the rest of the audit from running inside
                // that dispatcher callback.
                var turn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => turn.TrySetResult());
                // WaitAsync throws TimeoutException after ten seconds, which fails the audit
                // through the catch.
                await turn.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Check(overview.FocusedButtonId == "footer-refresh",
                    "The focus did not return to Refresh after the page was rebuilt: " +
                    (overview.FocusedButtonId ?? "nothing"));
                steps.Add("focus-survives-refresh");
            }
            else
            {
                steps.Add("focus-not-reportable");
            }
            // Any change in either counter means some step asked the coordinator to act, which the
            // home audit must never do.
            Check(preview.Coordinator.ApplyCount == initialCalls &&
                preview.Coordinator.WorkCount == initialWorkCalls,
                "The home audit reached the coordinator");
            // A success overwrites the same file a failure would write; CoordinatorCalls reports
            // the apply count only.
            File.WriteAllText(audit + ".flow.json", JsonSerializer.Serialize(new {
                Ok = true, Checks = checks, Steps = steps, Scenario = preview.Scenario,
                AttentionBadge = overview.AttentionBadge,
                CoordinatorCalls = preview.Coordinator.ApplyCount
            }));
        }
        catch (Exception ex)
        {
            // The failure record adds the exception text and leaves out the badge, and throw; then
            // rethrows the same exception to the caller.
            File.WriteAllText(audit + ".flow.json", JsonSerializer.Serialize(new {
                Ok = false, Error = ex.ToString(), Checks = checks, Steps = steps,
                Scenario = preview.Scenario, CoordinatorCalls = preview.Coordinator.ApplyCount
            }));
            throw;
        }
    }

    /// <summary>Lays the page out around a short wait, so work queued by the first pass is measured before it is read.</summary>
    private async Task WaitForRenderAsync()
    {
        // The 150 ms pause is fixed rather than a sign that rendering finished; the second
        // UpdateLayout settles whatever was queued during it.
        root.UpdateLayout();
        await Task.Delay(150);
        root.UpdateLayout();
    }

    /// <summary>A text counts as shown only in a laid-out block.</summary>
    private bool HasText(string text) => Mounted<TextBlock>(overview.View).Any(block => HasText(block, text));

    /// <summary>
    /// Contains makes this a substring match, so a text also counts when it is part of a longer
    /// line; zero width excludes collapsed or not yet measured blocks.
    /// </summary>
    private static bool HasText(TextBlock block, string text) => block.ActualWidth > 0 && block.Text.Contains(text, StringComparison.Ordinal);
}

/*
 * Two audit routines run inside an isolated preview window and drive the real window through its
 * own navigation calls, checking each expectation in order. AuditRecoveryFlow takes a stranded
 * managed row and an SSH bookmark through claim, manage and forget actions, then through a
 * confirmed claim held at the coordinator fixture. AuditStartupRouting checks where startup lands,
 * that a late startup answer leaves the user's page alone, and how the home brand band is laid out
 * under larger text. Each audit keeps a local list of passed checks and stops at the first failing
 * one. In both outcomes it writes a JSON summary beside the preview's audit path and rethrows any
 * failure. Fixture delays and response gates are reset in finally blocks so that later steps see
 * an unblocked coordinator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// The steps share the fixture's cumulative call log, so their order matters: the PlanClaim
    /// count of exactly one is set by the forced claim and is still expected after the bookmark
    /// openings, and the forget step relies on the stranded row still existing.
    /// </summary>
    private async Task AuditRecoveryFlow()
    {
        // Without a preview there is nowhere to write the summary, so the audit refuses to start;
        // the path is the base name for the ".flow.json" output.
        var path = preview?.AuditPath ?? throw new InvalidOperationException("Recovery audit requires an isolated preview");
        var fixture = preview.Coordinator;
        var checks = new List<string>();
        try
        {
            // An agent runtime removed from disk leaves its row stranded: the
            // coordinator's runtime-absent answer marks it so in the catalog
            // and in the backend overview.
            await catalog.ReconcileOwnershipAsync(cancellation: default, checkContents: false);
            // Single throws unless exactly one entry has an "ssh" transport; that throw lands in
            // the catch below and is written out as ok = false.
            var bookmark = catalog.Entries.Single(e => MaintenancePresentation.Text(e.Target, "transport") == "ssh");
            // Calls records coordinator method names in call order, so this proves reconciliation
            // consulted the coordinator rather than judging the row locally.
            Ensure(fixture.Calls.Contains("InspectOwnership") && catalog.IsUndeployedLocal(StrandedRow()),
                "the coordinator's runtime-absent answer marks the stranded row");
            ShowHome();
            overview.ShowBackend(backend: true);
            // SingleOrDefault turns a missing row into null, which the following check reports
            // under its own message instead of a bare exception.
            var stranded = overview.BackendRows.SingleOrDefault(r => r.Key == StrandedRow().Key);
            Ensure(
                stranded is not null
                && stranded.Group == "not-deployed"
                && stranded.Primary == "installerHomeContinueDeploy"
                && stranded.Menu.SequenceEqual([
                    "installerUxEnvironmentDetails",
                    "installerHomeRename",
                    "installerHomeRemoveFromList"]),
                "the stranded row is not under the connection-only group and offers only continue, details, rename and removal");
            var bookmarkRow = overview.BackendRows.SingleOrDefault(r => r.Key == bookmark.Key);
            Ensure(
                bookmarkRow is not null
                && bookmarkRow.Group == "connection"
                && bookmarkRow.Menu.Contains("installerHomeRemoveFromList"),
                "an SSH bookmark stays connection-only and can be removed from the list");
            // A claim entry in any row's menu would mean a claim offered without evidence,
            // whichever row it appears on.
            Ensure(overview.BackendRows.All(r => !r.Menu.Contains("installerClaimTitle")),
                "no row offers a claim without evidence");
            // Forcing a claim onto the stranded row opens the claim page and
            // asks the coordinator for the plan. When the coordinator refuses
            // it, the page shows why, offers nothing to confirm, and neither
            // records the claim nor reports a generic coordinator failure.
            await NavigateEnvironmentAsync("claim", StrandedRow());
            // The new page's elements must be mounted before Mounted can find them in the visual
            // tree.
            root.UpdateLayout();
            Ensure(
                page == "installerClaimTitle"
                && fixture.Calls.Count(c => c == "PlanClaim") == 1
                && !fixture.Calls.Contains("ApplyClaim"),
                "a forced claim opens the claim page and asks the coordinator once");
            // The refusal is matched through the PreviewSay tuple fields as they stand: the shown
            // sentence must equal Item3, Item5 must be true, and Item4 must carry the refusal
            // code.
            Ensure(
                Mounted<TextBlock>(root).Any(t => t.Text == workspace.PreviewOwnership.PreviewSay.Item3)
                && workspace.PreviewOwnership.PreviewSay is { Item5: true } say
                && say.Item4.Contains("CLAIM_RUNTIME_UNAVAILABLE"),
                "the refusal is shown on the claim page in a sentence, and its code on its own line behind the details");
            Ensure(!Mounted<Button>(root).Any(b => b.Tag is string t
                && t is "installerClaimConfirm"),
                "nothing can be confirmed after a refusal");
            // The same sentence must not appear as an InfoBar message, which separates a
            // page-level refusal from the generic failure banner.
            Ensure(!Mounted<InfoBar>(root).Any(b => b.Message == workspace.PreviewOwnership.PreviewSay.Item3),
                "the refusal is not reported as a generic coordinator failure");
            // If the sink is not a MemoryDiagnosticSink, the null-propagating chain yields null
            // and the next check fails. Otherwise the last "prepare-claim" ui.action entry is
            // taken, so an earlier entry cannot satisfy the check.
            var refusal = (DiagnosticJournal.Sink as MemoryDiagnosticSink)?.OfKind("ui.action")
                .Select(e => e.GetProperty("data"))
                .LastOrDefault(d => d.GetProperty("action").GetString() == "prepare-claim");
            // The entry must be a JSON object with result "failed" and a "code" property equal to
            // the refusal code; TryGetProperty keeps a missing code a failed check rather than an
            // exception.
            Ensure(refusal is { ValueKind: JsonValueKind.Object } data
                && data.GetProperty("result").GetString() == "failed"
                && data.TryGetProperty("code", out var code)
                && code.GetString() == "CLAIM_RUNTIME_UNAVAILABLE",
                "the refused claim is journaled as a failed command with its code");
            // An SSH bookmark opens the claim from home; a remote claim is not
            // planned before its button is pressed, so opening it asks nothing.
            foreach (var attempt in new[] { 1, 2 })
            {
                // Each attempt starts from home, so the second opening exercises the same path
                // again and shows that repeated openings still plan nothing.
                ShowHome();
                await NavigateEnvironmentAsync("claim", bookmark);
                root.UpdateLayout();
                Ensure(page == "installerTargets"
                    && Mounted<Button>(root).Any(b => b.Tag is string t
                        && (t == "installerClaimResources" || t == "installerClaimSame")),
                    $"a remote claim from home shows the claim button (opening {attempt})");
            }
            // The single PlanClaim counted here is the one from the forced claim on the stranded
            // row; both bookmark openings added none.
            Ensure(fixture.Calls.Count(c => c == "PlanClaim") == 1,
                "a remote claim from home asks the coordinator only once the claim button is pressed");
            ShowHome();
            // "manage" is the route behind the stranded row's continue-deploy action.
            await NavigateEnvironmentAsync("manage", StrandedRow());
            Ensure(page == "installerResources" && workspace.EnvironmentName == StrandedRow().Name,
                "continue deploying opens the editor for the same row and name");
            Ensure(workspace.PreviewEnvironmentNameText == EnvironmentPresentation.RowTitle(StrandedRow(), Text),
                "the editor shows the row's title, never the automatic distribution name");
            // While a command may be creating the environment, no row reads
            // as not deployed, a home action returns to that command and says
            // so, and removal from the list waits for it. The preparation is
            // held where the fixture answers.
            fixture.PreparationDelayMilliseconds = 60000;
            // An activation code is entered first so the preparation below can start; the
            // fixture's 60-second delay keeps it running while home actions are tried.
            workspace.PreviewTypeUpfrontActivation("preview-code-1");
            try
            {
                // The preparation task is deliberately not awaited here; it is awaited only after
                // the footer cancel.
                var preparing = workspace.PreviewPrepareReview();
                // Polls at most 250 times with a 20 ms pause, about five seconds, for the
                // workspace to report busy.
                for (var elapsed = 0; elapsed < 250 && !workspace.IsBusy; elapsed++) await Task.Delay(20);
                Ensure(workspace.IsBusy, "the preparation runs");
                // The count taken here lets the blocked claim show that it added no PlanClaim
                // call.
                var claimsBefore = fixture.Calls.Count(c => c == "PlanClaim");
                ShowHome();
                overview.ShowBackend(backend: true);
                Ensure(overview.BackendRows.All(r => r.Group != "not-deployed"),
                    "no row reads as not deployed while a command of this window may be creating it");
                await NavigateEnvironmentAsync("claim", StrandedRow());
                root.UpdateLayout();
                Ensure(page == "installerResources"
                    && fixture.Calls.Count(c => c == "PlanClaim") == claimsBefore
                    && Mounted<InfoBar>(root).Any(b => b.Message == Text("installerCommandBlocked")),
                    "a home action while busy returns to the running command and says so, without asking the coordinator");
                ShowHome();
                await NavigateEnvironmentAsync("forget", StrandedRow());
                // At this point the catalog holds the stranded row and the bookmark, so a count of
                // two means the forget request removed nothing.
                Ensure(page == "installerResources" && catalog.Entries.Count == 2,
                    "removal from the list waits for the running command");
                // Cancelling is what ends the held preparation; WaitAsync throws a
                // TimeoutException if it has not settled within ten seconds.
                workspace.PreviewFooterCancel();
                await preparing.WaitAsync(TimeSpan.FromSeconds(10));
                Ensure(!workspace.IsBusy && page == "installerResources",
                    "the footer cancel settles the preparation and keeps the page");
            }
            finally
            {
                // Reset even on failure, so later steps and the failure path are not held by the
                // 60-second delay.
                fixture.PreparationDelayMilliseconds = 0;
            }
            // Removal from the list asks the coordinator again before the row
            // is dropped.
            var inspections = fixture.Calls.Count(c => c == "InspectOwnership");
            var forgettable = StrandedRow();
            // The && short-circuits, so forgetting is attempted only when the catalog still treats
            // the row as undeployed and local.
            var removed = catalog.IsUndeployedLocal(forgettable)
                && await catalog.ForgetUndeployedLocalAsync(forgettable, () => false);
            // Exactly one more InspectOwnership call proves the coordinator was asked again
            // immediately before the row was dropped.
            Ensure(removed && fixture.Calls.Count(c => c == "InspectOwnership") == inspections + 1,
                "removing the row asks the coordinator again before dropping it");
            ShowHome();
            overview.ShowBackend(backend: true);
            Ensure(catalog.Entries.All(e => e.Key != forgettable.Key)
                && overview.BackendRows.All(r => r.Key != forgettable.Key)
                && overview.BackendRows.Any(r => r.Key == bookmark.Key),
                "home no longer lists the removed row and keeps the others");
            // Up to here the audit must leave no trace: no Apply or ApplyClaim call and no
            // controller start.
            Ensure(fixture.ApplyCount == 0
                && !fixture.Calls.Contains("Apply")
                && !fixture.Calls.Contains("ApplyClaim")
                && preview.Controller.StartCount == 0,
                "the audit changes nothing");
            // The confirmed claim: planned, reviewed and confirmed on a fresh
            // row; while ApplyClaim runs the back and cancel buttons are held
            // and the page says why.
            fixture.RejectClaim = null;
            // claiming signals that ApplyClaim has been reached; answer holds ApplyClaim until
            // released. Asynchronous continuations keep TrySetResult from running the waiting code
            // inline inside the gate or the test.
            var claiming = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var answer = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only ApplyClaim is held; every other coordinator method passes through at once.
            fixture.ResponseGate = method =>
            {
                if (method != "ApplyClaim") return Task.CompletedTask;
                claiming.TrySetResult();
                return answer.Task;
            };
            try
            {
                ShowHome();
                // A fresh row is saved against the fixture's local target, so the confirmed claim
                // cannot touch the stranded row removed earlier.
                var reviewed = catalog.SaveTarget(fixture.LocalTarget, "claim-review", "http://127.0.0.1:8280");
                await NavigateEnvironmentAsync("claim", reviewed);
                root.UpdateLayout();
                Ensure(page == "installerClaimTitle" && workspace.PreviewClaimReady,
                    "a claim the coordinator plans reaches its review");
                // The confirmation is not awaited, so the held state can be observed while
                // ApplyClaim is blocked.
                var confirming = workspace.PreviewConfirmClaim("admin", "preview-only");
                await claiming.Task.WaitAsync(TimeSpan.FromSeconds(5));
                Ensure(workspace.PreviewClaimLeaveHeld
                    && Mounted<TextBlock>(root).Any(t => t.Text == Text("installerClaimApplyingNote")),
                    "while ApplyClaim runs, back and cancel are held and the page says so");
                // Leaving is attempted while ApplyClaim is still held; the page must stay put.
                workspace.PreviewLeaveClaim();
                Ensure(page == "installerClaimTitle", "a held back does not leave the claim page");
                // Releasing ApplyClaim lets the confirmation finish, after which the window is
                // expected back on home with the row recorded as managed.
                answer.TrySetResult();
                await confirming.WaitAsync(TimeSpan.FromSeconds(10));
                Ensure(page == "home"
                    && catalog.Entries.SingleOrDefault(e => e.Key == reviewed.Key) is { Managed: true, Name: "claim-review" },
                    "the claim is recorded under the row whose review was confirmed");
            }
            finally
            {
                // A second release is harmless, since TrySetResult does nothing once set, and it
                // keeps a failed check from leaving the fixture blocked.
                answer.TrySetResult();
                fixture.ResponseGate = null;
            }
            Ensure(fixture.ApplyCount == 0
                && !fixture.Calls.Contains("Apply")
                && preview.Controller.StartCount == 0,
                "the claim ran against the memory-only fixture only: nothing was applied or installed");
            // The success summary lists every passed check together with the full coordinator call
            // log and apply count.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = true, checks, calls = fixture.Calls, applies = fixture.ApplyCount }));
        }
        catch (Exception error)
        {
            // The failure summary keeps the checks passed before the failure, so the failing step
            // is the one after the last listed check.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = false, error = error.ToString(), checks, calls = fixture.Calls, applies = fixture.ApplyCount }));
            throw;
        }

        // Records a check that holds, and stops the audit at the first that does not.
        void Ensure(bool condition, string check)
        {
            // The check's sentence becomes the exception message, which is what the failure
            // summary's error field carries.
            if (!condition) throw new InvalidOperationException(check);
            checks.Add(check);
        }

        // The stranded row, found by its placeholder name.
        EnvironmentEntry StrandedRow() => catalog.Entries.Single(e => e.Managed && e.Name == PreviewContext.OldInstallName);
    }

    // Every element currently mounted in a tree.
    private static IEnumerable<T> Mounted<T>(DependencyObject parent) where T : DependencyObject
    {
        // Children are yielded depth-first, each child before its own descendants, and the
        // starting element itself is never yielded. The iterator is lazy, so callers refresh
        // layout before enumerating.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) yield return match;
            foreach (var nested in Mounted<T>(child)) yield return nested;
        }
    }

    /// <summary>
    /// Startup routing is judged only after detection ends, then a held startup observation is
    /// raced against a user navigation, and finally the home brand band is measured at several text
    /// sizes.
    /// </summary>
    private async Task AuditStartupRouting()
    {
        var path = preview?.AuditPath ?? throw new InvalidOperationException("Startup audit requires an isolated preview");
        var checks = new List<string>();
        try
        {
            // The routing is judged once the initial detection has answered.
            if (controller.Snapshot.Phase == InstallPhase.Detecting)
            {
                // Completes when the controller first reports a phase other than Detecting.
                var detected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnChanged(InstallSnapshot snapshot)
                {
                    if (snapshot.Phase != InstallPhase.Detecting) detected.TrySetResult();
                }
                controller.Changed += OnChanged;
                try
                {
                    // Checked again after subscribing, which covers a phase change that happened
                    // before the handler was attached.
                    if (controller.Snapshot.Phase != InstallPhase.Detecting) detected.TrySetResult();
                    // Detection that has not ended within five seconds fails the audit through a
                    // TimeoutException.
                    await detected.Task.WaitAsync(TimeSpan.FromSeconds(5));
                }
                finally
                {
                    // The handler is detached in every outcome so it does not outlive the audit.
                    controller.Changed -= OnChanged;
                }
            }
            // A startup operation on the controller marks an explicit native entry; its absence
            // means startup should land on home.
            var nativeEntry = controller.StartupOperation.HasValue;
            Ensure(page == (nativeEntry ? "installerModules" : "home"),
                "startup destination follows explicit action, never source hints");
            Audit();
            // None of these deployment-related coordinator methods may appear anywhere in the call
            // log after startup.
            Ensure(!preview.Coordinator.Calls.Any(method => method is "FetchChannel" or "ResolveInstallation"
                    or "PrepareResolvedResources" or "PrepareComposite" or "InspectInstallSession" or "Plan" or "Apply"),
                "opening maintenance does not choose, prepare or observe a backend deployment");
            if (nativeEntry)
            {
                Ensure(controller.Snapshot.Operation == controller.StartupOperation
                    && controller.NativeWorkflow?.Review != null,
                    "explicit native entry owns a review before submission");
                // The review must accept the controller's current options unchanged.
                Ensure(controller.UpdateReview(controller.Options) == NativeCommandResult.Accepted,
                    "explicit native review accepts its frozen options");
                // Startup handling is reopened at the current navigation revision, the user then
                // goes home, and the startup snapshot is replayed; home must remain.
                startupHandled = false;
                startupNavigationRevision = navigationRevision;
                ShowHome();
                HandleStartupSnapshot(controller.Snapshot);
                Ensure(page == "home", "late initial detection cannot override a later user navigation");
            }
            // A startup observation held at the coordinator answers only after
            // the user has moved on, and must leave the chosen page alone.
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only InspectOwnership is held, so the startup observation stops at the coordinator
            // while the rest of the window keeps working.
            preview.Coordinator.ResponseGate = method =>
            {
                if (method != "InspectOwnership") return Task.CompletedTask;
                entered.TrySetResult();
                return release.Task;
            };
            try
            {
                // Not awaited: the observation stays pending at the gate while the user moves on.
                var observation = ReconcileStartupAsync();
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // Opening diagnostics stands in for the user's later choice, and that page is
                // recorded before the held answer is released.
                workspace.OpenDiagnostics(null);
                var selectedPage = page;
                release.TrySetResult();
                await observation;
                Ensure(page == selectedPage, "delayed startup observation cannot force a deployment wizard");
            }
            finally
            {
                // Released again in every outcome so the pending observation cannot stay blocked
                // after a failure.
                release.TrySetResult();
                preview.Coordinator.ResponseGate = null;
            }
            ShowHome();
            // The deployment wizard is opened only by this explicit call, in contrast to the
            // startup paths checked above.
            await workspace.OpenDeployment(null, "install");
            Ensure(page == "installerTargets", "the deployment wizard opens after an explicit user action");
            Audit();
            ShowHome();
            Ensure(preview.Controller.StartCount == 0 && preview.Coordinator.ApplyCount == 0,
                "startup and navigation execute no operation");
            // Any open popup holding a ContentDialog counts, so no dialog may be left open.
            Ensure(!VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).Any(popup => popup.Child is ContentDialog),
                "no dialog (the About dialog included) is open after startup and navigation");
            // The home page's brand band, as laid out on the maintenance frame.
            root.UpdateLayout();
            // Layout is refreshed on both sides of a 250 ms pause before the brand band is
            // measured.
            await Task.Delay(250);
            root.UpdateLayout();
            var frame = MountedFrame();
            Ensure(frame != null, "the home page is built on the maintenance frame");
            var productVersion = Text("installerVersion") + " " + ReleaseVersion.Installer;
            // Only rendered text blocks, those with a width above zero, count as showing the
            // version.
            var versions = Mounted<TextBlock>(root)
                .Where(t => t.ActualWidth > 0 && t.Text.Contains(productVersion, StringComparison.Ordinal))
                .ToList();
            Ensure(versions.Count == 0, $"the window shows no version string outside About ({versions.Count} found)");
            // The menu button is found by its automation id, and its label and contents are then
            // checked separately.
            var menu = Mounted<Button>(root).FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "tool-menu");
            Ensure(menu != null
                && Mounted<TextBlock>(menu).Any(t => t.Text == Text("installerMenu"))
                && !Mounted<TextBlock>(menu).Any(t => t.Text.Contains(ReleaseVersion.Installer, StringComparison.Ordinal)),
                "the menu button shows its plain label and no version");
            Ensure(frame.ProductTitle.Text == "DallaRen Installer"
                && AutomationProperties.GetName(frame.BrandBand) == "DallaRen Installer",
                "the brand band is named as the program");
            // An empty automation name together with the Raw accessibility view keeps the icon out
            // of the accessibility tree.
            Ensure(frame.BrandIcon.ActualWidth == 40 && frame.BrandIcon.ActualHeight == 40
                && AutomationProperties.GetName(frame.BrandIcon).Length == 0
                && AutomationProperties.GetAccessibilityView(frame.BrandIcon) == AccessibilityView.Raw,
                "the installer icon is a 40 DIP decoration with no alternative text");
            // Bounds are converted into the frame view's coordinates, so X is the band's left edge
            // within that view. It must lie within 1 DIP of 40, and the height may not exceed
            // 76.5.
            var band = frame.BrandBand.TransformToVisual(frame.View)
                .TransformBounds(new Rect(0, 0, frame.BrandBand.ActualWidth, frame.BrandBand.ActualHeight));
            Ensure(Math.Abs(band.X - 40) <= 1 && frame.BrandBand.ActualHeight <= 76.5,
                "the brand band starts on the 40 DIP line and keeps its 76 DIP row");
            // Larger text keeps the band's text inside the band and the icon at its size.
            var scaled = new[] { frame.ProductTitle }.Where(text => text.IsTextScaleFactorEnabled).ToList();
            // Original font sizes are kept so every factor scales from them and the finally block
            // can restore them.
            var sizes = scaled.Select(text => text.FontSize).ToList();
            try
            {
                foreach (var factor in new[] { 1.5, 2d })
                {
                    // When only the default text scale is wanted, the loop stops before any size
                    // changes.
                    if (PreviewContext.OnlyDefaultTextScale) break;
                    // Factors apply to the original size, not the last one: a 20 DIP title becomes
                    // 30 DIP, then 40 DIP.
                    for (var i = 0; i < scaled.Count; i++) scaled[i].FontSize = sizes[i] * factor;
                    root.UpdateLayout();
                    var bounds = frame.BrandBand.TransformToVisual(frame.View)
                        .TransformBounds(new Rect(0, 0, frame.BrandBand.ActualWidth, frame.BrandBand.ActualHeight));
                    foreach (var text in new[] { frame.ProductTitle }.Where(shown => shown.ActualWidth > 0))
                    {
                        var textBounds = text.TransformToVisual(frame.View)
                            .TransformBounds(new Rect(0, 0, text.ActualWidth, text.ActualHeight));
                        // The text may overrun the band by at most 0.5 DIP at the top or bottom.
                        Ensure(textBounds.Y >= bounds.Y - 0.5 && textBounds.Bottom <= bounds.Bottom + 0.5,
                            $"the brand band's text stays inside the band at {factor} times the text size");
                    }
                    Ensure(frame.BrandIcon.ActualWidth == 40,
                        $"the installer icon stays 40 DIP at {factor} times the text size");
                }
            }
            finally
            {
                // Sizes are restored even after a failed check, so the window is left as it was
                // found.
                for (var i = 0; i < scaled.Count; i++) scaled[i].FontSize = sizes[i];
                root.UpdateLayout();
            }
            // The summary records the preview's entry, passed checks, start count and apply count.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = true, entry = preview.Entry, checks, starts = preview.Controller.StartCount, applies = preview.Coordinator.ApplyCount }));
        }
        catch (Exception error)
        {
            // On failure the same fields are written along with the error text before the
            // exception is rethrown.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = false, entry = preview.Entry, checks, error = error.ToString(), starts = preview.Controller.StartCount, applies = preview.Coordinator.ApplyCount }));
            throw;
        }

        // Records a check that holds, and stops the audit at the first that does not.
        void Ensure(bool condition, string check)
        {
            if (!condition) throw new InvalidOperationException(check);
            checks.Add(check);
        }
    }
}

/*
 * These nested types supply predicates, call hooks and progress relays for auditing the installer
 * window's home page. The Filters methods and the small match classes test rendered rows, plan
 * items, footer entries and text blocks by key, group, action id or on-screen size. The hook
 * classes take a method name string and return a task that is held, delayed, faulted or already
 * complete, depending on whether the name matches. ProgressRelay moves progress updates onto the
 * window's dispatcher, while ProgressStep and ProgressReport apply the same updates on the calling
 * thread. HomeAudit searches the live visual tree, open popups and the activation dialog for
 * expected text, clipped text and off-screen buttons, and it records each failure as an audit
 * issue before throwing.
 */
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using WinRT;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    private sealed partial class Filters
    {
        public bool HasChild(Popup popup) => popup.Child is not null;
        public DependencyObject ChildOf(Popup popup) => popup.Child;
        /// <summary>
        /// Mounted walks the given scope and yields its TextBlock descendants, so blocks in open
        /// popups are only found when the popup child is passed as the scope.
        /// </summary>
        public IEnumerable<TextBlock> TextBlocksIn(DependencyObject scope) => InstallerWindow.Mounted<TextBlock>(scope);
        public IEnumerable<TextBlock> TextBlocksInTree(DependencyObject scope) => InstallerWindow.Mounted<TextBlock>(scope);
        /// <summary>
        /// A block counts as visible only when it has both a laid-out width and non-empty text, so
        /// collapsed or unmeasured blocks (ActualWidth 0) and empty ones are skipped.
        /// </summary>
        public bool IsVisibleText(TextBlock block) => block.ActualWidth > 0 && block.Text.Length > 0;
        public string TextOf(TextBlock block) => block.Text;
        /// <summary>
        /// Both return tasks that have already completed with a fixed answer, for places that
        /// expect an awaitable yes/no reply.
        /// </summary>
        public Task<bool> Declined() => Task.FromResult(false);
        public Task<bool> Accepted() => Task.FromResult(true);
        public bool IsRingShown(ProgressRing ring) => ring.ActualWidth > 0;

        /// <summary>
        /// For "Diagnose" this throws from the call itself instead of returning a faulted task, so
        /// the exception reaches the caller before anything is awaited; every other name gets a
        /// completed task.
        /// </summary>
        public Task FailDiagnose(string method)
        {
            if (method != "Diagnose") return Task.CompletedTask;
            throw new CoordinatorException("CONNECTION_UNAVAILABLE", null, false);
        }

        /// <summary>
        /// A "Diagnose" call waits 30 seconds, long enough to observe the page while the call is
        /// pending; any other name completes at once.
        /// </summary>
        public Task DelayDiagnose(string method) =>
            method == "Diagnose" ? Task.Delay(TimeSpan.FromSeconds(30)) : Task.CompletedTask;

        public Task FailDiagnoseAgain(string method)
        {
            if (method != "Diagnose") return Task.CompletedTask;
            throw new CoordinatorException("CONNECTION_UNAVAILABLE", null, false);
        }

        /// <summary>
        /// True only when the activate action id is absent from both the row's menu and its primary
        /// action.
        /// </summary>
        public bool LacksActivate(OverviewPage.RenderedRow r) =>
            !r.Menu.Contains("installerHomeActivate") && r.Primary != "installerHomeActivate";

        public Task FailActivate(string method)
        {
            if (method != "Activate") return Task.CompletedTask;
            // This path fails with an IOException rather than a CoordinatorException, giving a
            // transport-style failure for "Activate".
            throw new IOException("the coordinator pipe closed");
        }

        public bool IsTileSet((bool, string) tile) => tile.Item1;
        /// <summary>
        /// Only the change values "current" and "keep" count as unchanged; any other value, null
        /// included, gives false.
        /// </summary>
        public bool IsUnchanged(NativePlanItem i) => i.Change is "current" or "keep";
        public bool IsClientUpdate(NativePlanItem i) => i.Change == "update" && i.Id == "client";
        public bool IsClient(NativePlanItem i) => i.Id == "client";
        public UIElement ChildElement(Popup popup) => popup.Child;
        public bool HoldsDialog(Popup popup) => popup.Child is ContentDialog;
        public UIElement DialogChild(Popup popup) => popup.Child;
        public bool IsUnfinished(OverviewPage.RenderedRow row) => row.Group == "unfinished";
        public bool IsNotConnection(OverviewPage.RenderedRow row) => row.Group != "connection";
        public bool ShowsProgress(OverviewPage.RenderedRow row) => row.Primary == "installerHomeViewProgress";
        public bool IsNotResume(OverviewPage.RenderedRow row) => row.Primary != "installerHomeResume";
        public string PrimaryOf(OverviewPage.RenderedRow row) => row.Primary;
        public bool IsFooterRefresh(Button button) => AutomationProperties.GetAutomationId(button) == "footer-refresh";
        /// <summary>
        /// A footer entry counts as shown only when its flag (third item) is set and its button has
        /// a laid-out width.
        /// </summary>
        public bool IsShownFooter((Button, FooterRole, bool) item) => item.Item3 && item.Item1.ActualWidth > 0;
        public FooterRole RoleOf((Button, FooterRole, bool) item) => item.Item2;
        /// <summary>
        /// For example, a Primary entry whose button content is "Install" gives "Primary:Install";
        /// null content gives "Primary:".
        /// </summary>
        public string Describe((Button, FooterRole, bool) item) => item.Item2.ToString() + ":" + item.Item1.Content?.ToString();
        public (FooterRole, bool) RoleShown((Button, FooterRole, bool) item) => (item.Item2, true);
        public bool IsPrimary((Button, FooterRole, bool) item) => item.Item2 == FooterRole.Primary;
        public object ContentOf((Button, FooterRole, bool) item) => item.Item1.Content;
        public bool IsVisiblePart(TextBlock part) => part.ActualWidth > 0 && part.Text.Length > 0;

        /// <summary>
        /// All four conditions must hold: a disabled, non-tab-stop or zero-sized control is not
        /// treated as reachable by keyboard focus.
        /// </summary>
        public bool IsFocusable(Control control) =>
            control.IsTabStop && control.IsEnabled && control.ActualWidth > 0 && control.ActualHeight > 0;

        /// <summary>
        /// Each visible block in the region is paired with that region, so later checks know which
        /// region a block came from.
        /// </summary>
        public IEnumerable<(FrameworkElement, TextBlock)> PartsIn(FrameworkElement region) =>
            InstallerWindow.Mounted<TextBlock>(region)
                .Where(part => part.ActualWidth > 0 && part.Text.Length > 0)
                .Select(part => (region, part));

        /// <summary>
        /// ReadLocalValue returns DependencyProperty.UnsetValue when no local font size is set,
        /// which separates an explicitly set size from one that comes from a style or inheritance.
        /// </summary>
        public (double, object) FontOf((FrameworkElement, TextBlock) item) =>
            (item.Item2.FontSize, item.Item2.ReadLocalValue(TextBlock.FontSizeProperty));

        public bool IsNotPrimary((Button, FooterRole, bool) entry) => entry.Item2 != FooterRole.Primary;
        /// <summary>
        /// Only Collapsed counts; a tab that is laid out but has zero size is not treated as
        /// collapsed.
        /// </summary>
        public bool IsCollapsed((Button, string) tab) => tab.Item1.Visibility == Visibility.Collapsed;
        public bool IsNotClient(NativePlanItem item) => item.Id != "client";
        public bool IsNotPrimaryEntry((Button, FooterRole, bool) entry) => entry.Item2 != FooterRole.Primary;
    }

    private sealed class DialogOpenWatch
    {
        /// <summary>
        /// Must be assigned before the dialog opens; TrySetResult means a second Opened event
        /// leaves the first result in place instead of throwing.
        /// </summary>
        public TaskCompletionSource<ContentDialog> opened;

        public void Watch(ContentDialog dialog)
        {
            dialog.Opened += (_, _) => opened.TrySetResult(dialog);
        }
    }

    private sealed class HeldUninstall
    {
        public TaskCompletionSource held;

        /// <summary>
        /// held must be assigned before a "StartRuntimeUninstall" call arrives; that call then
        /// stays pending until held is completed, and other names complete at once.
        /// </summary>
        public Task Hold(string method) => method == "StartRuntimeUninstall" ? held.Task : Task.CompletedTask;
    }

    private sealed class EntryMatch
    {
        public EnvironmentEntry entry;

        /// <summary>
        /// Entries match by Key alone, so two entries with the same key but different other fields
        /// are treated as the same.
        /// </summary>
        public bool Matches(EnvironmentEntry e) => e.Key == entry.Key;
    }

    private sealed class HintWrite
    {
        public UpdateFacts facts;

        /// <summary>
        /// The second argument to UpdateHintStore.Write is passed as null.
        /// </summary>
        public void Write() => UpdateHintStore.Write(facts, null);
    }

    private sealed class UpdateFeedback
    {
        public InstallerWindow window;
        public UpdateCheckResult result;

        public void ShowFeedback(string titleKey, string message, InfoBarSeverity severity, string hintKey, (string, Action)? action = null)
        {
            // Feedback is always shown against the overview's frame, whatever page is current.
            window.workspace.ShowHomeFeedback(window.overview.Frame, titleKey, message, severity, hintKey, action);
        }

        public void ApplyUpdate() => window.UpdateToolFromHome(result);

        public void UpdateClient() => window.NativeAction("update-client");

        public string RowTitle(EnvironmentEntry entry) => EnvironmentPresentation.RowTitle(entry, window.Text);

        public void ShowBackend()
        {
            // When the window is not on "home", nothing happens.
            if (window.page == "home") window.overview.ShowBackend(true);
        }

        public void OpenCheckUpdates() => window.NavigateEnvironment("check-updates", null);
    }

    private sealed class ProgressRelay
    {
        public InstallerWindow window;
        public ProgressDisplay display;
        public string id;

        public void Step(string key, int? percent)
        {
            // TryEnqueue posts the work to the window's UI thread, so Step can be called from a
            // background thread; engineClosing is read when the queued work runs, not when Step is
            // called.
            window.DispatcherQueue.TryEnqueue(() =>
            {
                if (window.engineClosing) return;
                display.Update(id, key, true, percent, null, true, null, false, null);
                // homeNote takes the localized text for the step key, so the home page shows the
                // step's label rather than its raw key.
                window.homeNote = window.Text(key);
                // The overview is refreshed only while home is the current page.
                if (window.page == "home") window.overview.Refresh();
            });
        }

        /// <summary>
        /// Samples are also marshaled to the UI thread and dropped once the engine is closing.
        /// </summary>
        public void Report(ProgressSample sample)
        {
            window.DispatcherQueue.TryEnqueue(() =>
            {
                if (!window.engineClosing) display.Report(sample);
            });
        }
    }

    private sealed class ProgressStep
    {
        public string key;
        public int? percent;
        public ProgressRelay relay;

        /// <summary>
        /// Does the same update as ProgressRelay.Step, but runs on the calling thread without the
        /// dispatcher hop, reading window and display through the relay.
        /// </summary>
        public void Apply()
        {
            if (relay.window.engineClosing) return;
            relay.display.Update(relay.id, key, true, percent, null, true, null, false, null);
            relay.window.homeNote = relay.window.Text(key);
            if (relay.window.page == "home") relay.window.overview.Refresh();
        }
    }

    private sealed class ProgressReport
    {
        public ProgressSample sample;
        public ProgressRelay relay;

        public void Apply()
        {
            // As in ProgressRelay.Report, a sample is ignored once engineClosing is set.
            if (!relay.window.engineClosing) relay.display.Report(sample);
        }
    }

    // Checks against the home page's live UI tree.
    private sealed class HomeAudit
    {
        public InstallerWindow window;
        public int checks;
        // A failed check is recorded as an audit issue before it throws.
        public void Check(bool condition, string reason)
        {
            // The issue is recorded before throwing, so the first failed check stops the sequence
            // but still leaves a record; checks counts passed checks only.
            if (!condition) { window.preview.RecordAuditIssue(new { Code = "HOME_ACTION", Element = "OverviewPage", Scenario = window.preview.Scenario, Detail = reason }); throw new InvalidOperationException(reason); }
            checks++;
        }

        /// <summary>True if the page shows a block containing this text.</summary>
        public bool Shows(string text) => text.Length > 0 &&
            InstallerWindow.Mounted<TextBlock>(window.overview.View).Any(block =>
                block.Text.Contains(text, StringComparison.Ordinal) && block.ActualWidth > 0);

        public async Task Settle()
        {
            // Layout, a 150 ms wait, then layout again, so that work queued after the first pass
            // is measured before the next check.
            window.root.UpdateLayout();
            await Task.Delay(150);
            window.root.UpdateLayout();
        }

        /// <summary>Asserts that the named page state shows every text in the window's
        /// current tree (the page, open popups and the activation dialog), and that none
        /// is cut off.</summary>
        public void AssertShown(string state, params string[] texts)
        {
            // Layout is forced first so ActualWidth values reflect the current state.
            window.root.UpdateLayout();
            // A popup's content is not part of the root's tree: walk the root's open
            // popups as well.
            var trees = new List<DependencyObject> { window.root };
            if (window.root.XamlRoot is { } tree)
                trees.AddRange(VisualTreeHelper.GetOpenPopupsForXamlRoot(tree)
                    .Where(popup => popup.Child is not null).Select(popup => (DependencyObject)popup.Child));
            // The open activation dialog is walked too.
            if (window.ActivationDialog is not null) trees.Add(window.ActivationDialog);
            foreach (var expected in texts)
            {
                // Zero-width matches are excluded, so a block that holds the text but is collapsed
                // does not count as shown.
                var blocks = trees.SelectMany(InstallerWindow.Mounted<TextBlock>).Where(block =>
                    block.Text.Contains(expected, StringComparison.Ordinal) && block.ActualWidth > 0).ToList();
                // On failure the message lists up to 40 distinct visible texts from all walked
                // trees, plus the feedback bar placement, to show what appeared instead.
                Check(blocks.Count > 0, $"{state}: the text is not shown: {expected} (the window shows: "
                    + string.Join(" | ", trees.SelectMany(InstallerWindow.Mounted<TextBlock>)
                        .Where(block => block.ActualWidth > 0 && block.Text.Length > 0)
                        .Select(block => block.Text).Distinct().Take(40)) + $"; bar {window.workspace.PreviewFeedbackPlacement})");
                foreach (var block in blocks)
                {
                    // Each matching block's natural width is compared with its laid-out size
                    // inside the root; a clipped block is recorded as TEXT_CLIPPED, and the next
                    // Check then throws on that first clipped block.
                    var natural = InstallerWindow.NaturalWidth(block);
                    var clipped = InstallerWindow.TextClipped(block, natural, window.root);
                    if (clipped)
                        window.preview.RecordAuditIssue(new { Code = "TEXT_CLIPPED", Element = "TextBlock", Text = block.Text, State = state, Natural = Math.Round(natural, 1), Actual = Math.Round(block.ActualWidth, 1) });
                    Check(!clipped, $"{state}: the text is cut off: {block.Text}");
                }
            }
        }

        /// <summary>Asserts a page button is shown and wholly inside the window.</summary>
        public void AssertButtonOnScreen(string state, Button? button)
        {
            // Check throws when this fails, so the button is non-null when the bounds are computed
            // below.
            Check(button is not null && button.ActualWidth > 0, $"{state}: the button is not shown");
            // TransformToVisual(null) maps the button's own rectangle into window coordinates.
            var bounds = button!.TransformToVisual(null).TransformBounds(new Windows.Foundation.Rect(0, 0, button.ActualWidth, button.ActualHeight));
            // The XamlRoot size is used when available; otherwise the root element's width is
            // used.
            var windowWidth = window.root.XamlRoot?.Size.Width ?? window.root.ActualWidth;
            // Half a pixel of tolerance on each side: in an 800-wide window, a right edge of 800.4
            // passes and 800.6 fails.
            if (bounds.X < -0.5 || bounds.Right > windowWidth + 0.5)
                window.preview.RecordAuditIssue(new { Code = "ACTION_OFFSCREEN", Element = "Button", Label = button.Content?.ToString(), State = state, Left = Math.Round(bounds.X, 1), Right = Math.Round(bounds.Right, 1), Width = Math.Round(windowWidth, 1) });
            Check(bounds.X >= -0.5 && bounds.Right <= windowWidth + 0.5, $"{state}: the button is off screen: {button.Content}");
        }

        /// <summary>
        /// Only buttons whose Content is a string equal to the label match; buttons with non-string
        /// content never do.
        /// </summary>
        public Button? FindButton(string label) =>
            InstallerWindow.Mounted<Button>(window.root).FirstOrDefault(button => button.Content as string == label && button.ActualWidth > 0);

        public bool FeedbackIs(string expected)
        {
            // The feedback must be visible and its message must match exactly; the third part of
            // the state is ignored.
            var (visible, message, _) = window.workspace.PreviewFeedbackState;
            return visible && message == expected;
        }

        /// <summary>
        /// Counts the exact-name entries in the preview coordinator's recorded call list.
        /// </summary>
        public int CallCount(string method) => window.preview.Coordinator.Calls.Count(call => call == method);
        /// <summary>
        /// First throws when no catalog entry has the "wsl" transport; SshEntry behaves the same
        /// for "ssh".
        /// </summary>
        public EnvironmentEntry WslEntry() => window.catalog.Entries.First(e => MaintenancePresentation.Text(e.Target, "transport") == "wsl");
        public EnvironmentEntry SshEntry() => window.catalog.Entries.First(e => MaintenancePresentation.Text(e.Target, "transport") == "ssh");
        /// <summary>
        /// SshEntry is looked up again on every call, so each row test scans the catalog.
        /// </summary>
        public bool IsSshRow(OverviewPage.RenderedRow r) => r.Key == SshEntry().Key;
        public bool MatchesSsh(OverviewPage.RenderedRow r) => r.Key == SshEntry().Key;
        /// <summary>
        /// The tile text must end with one of the two localized labels, compared ordinally.
        /// </summary>
        public bool ShowsRecordOnly((bool, string) tile) => tile.Item2.EndsWith(window.Text("installerEditorKeep"), StringComparison.Ordinal) ||
            tile.Item2.EndsWith(window.Text("installerEditorNewerThanChannel"), StringComparison.Ordinal);
        public bool IsWslRow(OverviewPage.RenderedRow r) => r.Key == WslEntry().Key;

        public Button? ToolMenuButton() => InstallerWindow.Mounted<Button>(window.overview.View).FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "tool-menu");
        /// <summary>
        /// Returns null when the tool menu button is missing, its flyout is not a MenuFlyout, or no
        /// item has the check-updates text.
        /// </summary>
        public MenuFlyoutItem? CheckUpdatesItem() => (ToolMenuButton()?.Flyout as MenuFlyout)?.Items.OfType<MenuFlyoutItem>()
            .FirstOrDefault(IsCheckUpdates);
        public bool IsCheckUpdates(MenuFlyoutItem i) => i.Text == window.Text("installerHomeCheckUpdates");
        public bool IsAbout(MenuFlyoutItem i) => i.Text == window.Text("installerNativeToolAbout");
        public bool MatchesWsl(OverviewPage.RenderedRow r) => r.Key == WslEntry().Key;
    }

    private sealed class LaunchProbe
    {
        public string? duringStart;
        public bool? disabledDuringStart;
        public HomeAudit audit;
            public void Capture()
            {
                // Snapshots the home note and whether a client launch is in progress at the moment
                // Capture runs.
                duringStart = audit.window.homeNote;
                disabledDuringStart = audit.window.clientLaunching != 0;
            }
    }

    private sealed class HeldActivation
    {
        public EnvironmentEntry local;
        public TaskCompletionSource heldActivation;

        public bool IsLocal(OverviewPage.RenderedRow r) => r.Key == local.Key;
        /// <summary>
        /// heldActivation must be assigned first; an "Activate" call stays pending until it is
        /// completed.
        /// </summary>
        public Task Hold(string method) => method == "Activate" ? heldActivation.Task : Task.CompletedTask;
    }

    private sealed class LocalMatch
    {
        public EnvironmentEntry local;

        public bool IsLocal(OverviewPage.RenderedRow r) => r.Key == local.Key;
    }

    private sealed class MoreLabel
    {
        public bool zh;

        /// <summary>
        /// Exact match against the localized "More" label when zh is set, otherwise against the
        /// English "More".
        /// </summary>
        public bool IsMore(TextBlock t) => t.Text == (zh ? "更多" : "More");
    }

    private sealed class LineMatch
    {
        public string line;

        /// <summary>
        /// Ordinal, case-sensitive containment of the stored line within the given text.
        /// </summary>
        public bool Contains(string t) => t.Contains(line, StringComparison.Ordinal);
    }

    private sealed class TextMatch
    {
        public string? expected;

        /// <summary>
        /// expected must be set: string.Contains throws ArgumentNullException on a null argument.
        /// </summary>
        public bool IsShown(TextBlock block) => block.Text.Contains(expected!, StringComparison.Ordinal) && block.ActualWidth > 0;
    }

    private sealed class LocalRowMatch
    {
        public EnvironmentEntry local;

        public bool IsLocal(OverviewPage.RenderedRow r) => r.Key == local.Key;
    }

    private sealed class HeldStartup
    {
        public EnvironmentEntry local;
        public TaskCompletionSource held;
        public Func<OverviewPage.RenderedRow, bool> firstFilter;
        public Func<OverviewPage.RenderedRow, bool> secondFilter;

        /// <summary>
        /// Every IsLocal variant tests the same thing, key equality with the local entry.
        /// </summary>
        public bool IsLocalFirst(OverviewPage.RenderedRow r) => r.Key == local.Key;
        public bool IsLocalSecond(OverviewPage.RenderedRow r) => r.Key == local.Key;
        public bool IsLocalThird(OverviewPage.RenderedRow r) => r.Key == local.Key;
        public bool IsLocalFourth(OverviewPage.RenderedRow r) => r.Key == local.Key;
        public bool IsLocalFifth(OverviewPage.RenderedRow r) => r.Key == local.Key;
        public bool IsLocalSixth(OverviewPage.RenderedRow r) => r.Key == local.Key;
        public bool IsLocalSeventh(OverviewPage.RenderedRow r) => r.Key == local.Key;
        /// <summary>
        /// Only "SetRuntimeStartup" waits on held; other names complete at once.
        /// </summary>
        public Task HoldStartup(string method) => method == "SetRuntimeStartup" ? held.Task : Task.CompletedTask;
        public bool IsLocalEighth(OverviewPage.RenderedRow r) => r.Key == local.Key;
        public bool IsLocalNinth(OverviewPage.RenderedRow r) => r.Key == local.Key;
        public bool IsLocalTenth(OverviewPage.RenderedRow r) => r.Key == local.Key;
    }

    private sealed class FailingCall
    {
        public string failure;

        /// <summary>
        /// Unlike FailDiagnose, this returns a faulted task, so the CoordinatorException surfaces
        /// when the task is awaited rather than at the call.
        /// </summary>
        public Task Fail(string method) => method == failure ? Task.FromException(new CoordinatorException("MAINTENANCE_UNAVAILABLE", null, false)) : Task.CompletedTask;
    }

    private sealed class HeldDiagnose
    {
        public EnvironmentEntry local;
        public TaskCompletionSource held;
        public EnvironmentEntry remote;

        public bool IsLocal(OverviewPage.RenderedRow r) => r.Key == local.Key;
        /// <summary>
        /// "Diagnose" stays pending until held completes, which leaves the local and remote rows in
        /// their in-progress state.
        /// </summary>
        public Task Hold(string method) => method == "Diagnose" ? held.Task : Task.CompletedTask;
        public bool IsRemote(OverviewPage.RenderedRow r) => r.Key == remote.Key;
    }

    private sealed class DiagnoseProbe
    {
        public string? midway;
        public HomeAudit audit;

        public Task Capture(string method)
        {
            // Reads the footer status at the moment the "Diagnose" call is made, before that call
            // does its work.
            if (method == "Diagnose") midway = audit.window.overview.FooterStatusText;
            return Task.CompletedTask;
        }
    }

    private sealed partial class StepLog
    {
        /// <summary>
        /// checks counts recorded checks, and steps holds step descriptions in the order they were
        /// added.
        /// </summary>
        public int checks;
        public List<string> steps;
        public InstallerWindow window;
    }
}

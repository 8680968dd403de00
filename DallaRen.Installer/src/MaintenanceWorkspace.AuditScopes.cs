/*
 * Nested scope classes hold the state and small callbacks an audit run uses against the
 * maintenance workspace. They provide gate delegates that hold a named coordinator call (Plan,
 * Inspect, InspectConnection, StartRuntimeUninstall, or any method chosen in HoldResponseAsync)
 * until a test completes a release task, predicates that pick text, rows or footer buttons, and
 * short actions that drive the workspace. The usual order is: install a gate, start the work, wait
 * until the gate signals that the call has arrived, act while it is held, then release it. Each
 * field is initialised with null!, so the creator must assign it before any member reads it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Pairs a pending task with the workspace that owns it; VisibleTextScope reaches the
    /// workspace's ModuleName through owner.
    /// </summary>
    private sealed class StaleScope
    {
        public Task stale = null!;
        public MaintenanceWorkspace owner = null!;

        /// <summary>
        /// Returns the stored task unchanged, so it can be passed wherever a task factory is
        /// expected.
        /// </summary>
        internal Task StaleTask () => stale;
    }

    private sealed class DialogOpenedScope
    {
        public TaskCompletionSource opened = null!;

        /// <summary>
        /// The handler is attached here, so call this before the dialog is shown or the first
        /// Opened event can be missed; TrySetResult keeps later Opened events from throwing.
        /// </summary>
        internal void ObserveOpened (ContentDialog dialog) =>
            dialog.Opened += (_, _) => opened.TrySetResult ();
    }

        private sealed class VisibleTextScope
        {
            public bool @managed;
            public List<string> visible = null!;
            public StaleScope staleScope = null!;

            /// <summary>
            /// Builds the prefix from the managed flag: when true it is ModuleName("alchemist")
            /// followed by " 7.5.9", otherwise ModuleName("server") followed by " 7.5.9".
            /// </summary>
            internal bool StartsWithModuleVersion (string t) =>
                t.StartsWith (staleScope.owner.ModuleName (@managed ? "alchemist" : "server") + " 7.5.9");

            /// <summary>
            /// Depth-first walk that appends each TextBlock's text in visual-tree order and keeps
            /// descending below TextBlocks too; visible must be assigned first.
            /// </summary>
            internal void CollectText (DependencyObject node)
            {
                if (node is TextBlock text) visible.Add (text.Text);
                for (var index = 0; index < VisualTreeHelper.GetChildrenCount (node); index++)
                    CollectText (VisualTreeHelper.GetChild (node, index));
            }
        }

private sealed class PlanHoldScope
{
    public bool left;
    public MaintenanceWorkspace workspace = null!;
    public TaskCompletionSource entered = null!;
    public TaskCompletionSource release = null!;

    internal void MarkLeft () => left = true;

    internal bool IsCancelPreparation (string label) =>
        label == workspace.text ("installerResourceCancelPreparation");

    /// <summary>
    /// Only "Plan" is held: the first such call completes entered and waits on release, and once
    /// release is completed later Plan calls pass straight through.
    /// </summary>
    internal Task HoldPlan (string name)
    {
        if (name != "Plan") return Task.CompletedTask;
        entered.TrySetResult ();
        return release.Task;
    }
}

private sealed class ResponseGateScope
{
    public PreviewCoordinatorClient fixture = null!;
    public Func<Func<Task>, string, Task> reject = null!;
    public MaintenanceWorkspace workspace = null!;

    /// <summary>
    /// Starts work, waits until the gate sees the chosen method, runs whileHeld while that response
    /// is suspended, then releases it and either awaits the call or hands it to reject with the
    /// code "PLAN_INPUT_CHANGED".
    /// </summary>
    internal async Task HoldResponseAsync (
        string method, Func<Task> work, Func<Task> whileHeld, bool rejectStale,
        bool failResponse = false)
    {
        // Asynchronous continuations keep the gate and TrySetResult from running waiting code
        // inline on the caller's stack.
        var entered = new TaskCompletionSource (
            TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource (
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first matching call is held; armed is cleared at once, so retries or repeats of
        // the same method pass through.
        var armed = true;
        fixture.ResponseGate = name =>
        {
            if (name != method || !armed) return Task.CompletedTask;
            armed = false;
            entered.TrySetResult ();
            return Detach ();
        };
        // The held call finishes only after release completes; with failResponse it then throws an
        // "SSH_CONNECT_FAILED" CoordinatorException, so the caller sees a failed response rather
        // than a success.
        async Task Detach ()
        {
            await release.Task;
            if (failResponse) throw new CoordinatorException (
                "SSH_CONNECT_FAILED", null, false);
        }
        Task? pending = null;
        try
        {
            pending = work ();
            // Throws a TimeoutException if the gate is not reached within 5 seconds; the finally
            // block still releases and clears the gate.
            await entered.Task.WaitAsync (TimeSpan.FromSeconds (5));
            await whileHeld ();
            release.TrySetResult ();
            if (rejectStale) await reject (
                () => pending!, "PLAN_INPUT_CHANGED");
            else await pending;
        }
        finally
        {
            // Runs on every exit, so a timeout or an exception in whileHeld never leaves the call
            // blocked or the gate installed for later calls.
            release.TrySetResult ();
            fixture.ResponseGate = null;
        }
    }

    internal Task RenameAsync ()
    {
        workspace.RenameEnvironment (workspace.CurrentTarget, "Renamed");
        return Task.CompletedTask;
    }

    internal Task SelectRemoteAsync ()
    {
        workspace.SetTarget (fixture.RemoteTarget);
        return Task.CompletedTask;
    }

    internal Task AdoptRemoteOperationAsync ()
    {
        workspace.SetTarget (fixture.RemoteTarget);
        workspace.operationId.Text = "preview-operation-001";
        // SetTarget runs first so operationTarget records the remote target that the adopted
        // operation id belongs to.
        workspace.operationTarget = workspace.CurrentTarget;
        return Task.CompletedTask;
    }

    internal Task AdoptRemoteOperationAgainAsync ()
    {
        workspace.SetTarget (fixture.RemoteTarget);
        workspace.operationId.Text = "preview-operation-001";
        workspace.operationTarget = workspace.CurrentTarget;
        return Task.CompletedTask;
    }

    internal async Task CancelConnectedAsync ()
    {
        // Unlike CancelAsync, this sets operationConnected before MutateOperation("Cancel") runs.
        workspace.operationConnected = true;
        await workspace.MutateOperation ("Cancel");
    }

    internal Task CancelAsync () => workspace.MutateOperation ("Cancel");

    internal async Task ResumeAsync ()
    {
        // Sends Resume for the current target and operation id, then refreshes so the workspace
        // reads the operation's new state.
        await fixture.CallAsync (
            "Resume", new { target = workspace.CurrentTarget, operationId = workspace.operationId.Text });
        await workspace.RefreshOperation ();
    }
}

private sealed class TaskPageScope
{
    public PreviewContext preview = null!;
    public MaintenanceWorkspace workspace = null!;
    public HashSet<UIElement> progressParts = null!;
    public string phase = null!;
    public Func<string, string> t = null!;

    internal void RecordIssue (string code, string name, string detail) =>
        preview.RecordAuditIssue (new { code, page = "TaskPage", name, detail });

    /// <summary>
    /// True only for elements that are neither the progress control nor one of its recorded parts.
    /// </summary>
    internal bool IsOutsideProgress (UIElement item) =>
        item != workspace.progress && !progressParts.Contains (item);

    internal bool IsPhase (TextBlock block) => block.Text == phase;

    /// <summary>
    /// Matches rows whose automation name ends with the localized attention text, using ordinal
    /// comparison.
    /// </summary>
    internal bool NeedsAttention (FrameworkElement row) =>
        AutomationProperties.GetName (row).EndsWith (t ("installerTaskAttention"), StringComparison.Ordinal);

    internal async Task InspectAndRefreshAsync ()
    {
        await workspace.Inspect ();
        await workspace.RefreshOperation ();
    }
}

/// <summary>
/// Holds two different Inspect calls with separate signal pairs: entered/release for a held call
/// and asked/answer for a second one.
/// </summary>
private sealed class InspectHoldScope
{
    public TaskCompletionSource entered = null!;
    public TaskCompletionSource release = null!;
    public TaskCompletionSource asked = null!;
    public TaskCompletionSource answer = null!;

    internal Task HoldInspect (string name)
    {
        if (name != "Inspect") return Task.CompletedTask;
        entered.TrySetResult ();
        return release.Task;
    }

    internal Task AskInspect (string name)
    {
        if (name != "Inspect") return Task.CompletedTask;
        asked.TrySetResult ();
        return answer.Task;
    }
}

private sealed class InteractionScope
{
    public MaintenanceWorkspace workspace = null!;
    public FrameworkElement root = null!;
    public PreviewContext preview = null!;
    public Func<Task> firstStep = null!;
    public Func<Task> secondStep = null!;
    public Func<Task> thirdStep = null!;
    public Func<Task> fourthStep = null!;

    /// <summary>
    /// Layout is updated, then again after a 60 ms delay, so changes queued after the first pass
    /// are measured before positions are read.
    /// </summary>
    internal async Task SettleLayoutAsync ()
    {
        root.UpdateLayout ();
        await Task.Delay (60);
        root.UpdateLayout ();
    }

    internal Task StopServiceAsync () => workspace.ChangeServiceLifecycle ("stop");

    internal Task StopServiceAgainAsync () => workspace.ChangeServiceLifecycle ("stop");

    internal Task StartServiceAsync () => workspace.ChangeServiceLifecycle ("start");

    internal Task RestartServiceAsync () => workspace.ChangeServiceLifecycle ("restart");

    internal bool IsShowInFolder ((Button Control, FooterRole Role, bool Primary) button) =>
        button.Primary && Equals (button.Control.Content, workspace.text ("installerDiagnosticsShowInFolder"));

    internal bool NamesBackupTime (string fact) => fact.Contains (workspace.text ("installerBackupTime"));

    internal bool NamesBackupSize (string fact) => fact.Contains (workspace.text ("installerRuntimeBackupSize"));

    internal string RowTitle (EnvironmentEntry e) =>
        EnvironmentPresentation.RowTitle (e, workspace.text);

    internal bool IsPurgeStart ((Button Control, FooterRole Role, bool Primary) button) =>
        button.Primary && button.Role == FooterRole.Danger && Equals (button.Control.Content, workspace.text ("installerPurgeStart"));

    internal bool IsPurgeInspect ((Button Control, FooterRole Role, bool Primary) button) =>
        button.Primary && button.Role == FooterRole.Primary && Equals (button.Control.Content, workspace.text ("installerPurgeInspect"));

    internal void SelectLocal (PreviewContext context) =>
        workspace.SetTarget (context.Coordinator.LocalTarget);

    /// <summary>
    /// Throws KeyNotFoundException for an unknown page key and InvalidCastException if the Tag
    /// holds another type.
    /// </summary>
    internal InstallerLayout LayoutOf (string key) =>
        (InstallerLayout) workspace.pages[key].Tag!;
}

private sealed class BodyLineScope
{
    public List<string> steps = null!;
    public PreviewCoordinatorClient fixture = null!;
    public InteractionScope interaction = null!;

    internal void Check (bool condition, string reason)
    {
        // A failed check throws with a snapshot of the page, backup list, selection, command and
        // feedback state; only passing checks are appended to steps.
        if (!condition) throw new InvalidOperationException (reason +
            $" [page {interaction.workspace.CurrentPage}; list {interaction.workspace.backupList}, {interaction.workspace.backups.Items.Count} items, " +
            $"selected {interaction.workspace.selectedBackup != null}, line '{interaction.workspace.backupListLine.Text}'; " +
            $"command {interaction.workspace.commandActive}; feedback {interaction.workspace.feedback.IsOpen} '{interaction.workspace.feedback.Title}']");
        steps.Add (reason);
    }

    internal async Task CheckBodyLineAsync (string key)
    {
        interaction.workspace.SelectPage (key);
        await interaction.SettleLayoutAsync ();
        var page = interaction.workspace.pages[key].Tag as InstallerLayout;
        Check (page?.BodyContent is not null, key + " has a body on the frame");
        // page is non-null here because the Check above throws when the body is missing.
        var left = page!.BodyContent
            .TransformToVisual (interaction.root).TransformPoint (new Point (0, 0));
        // Example: a root 1000 DIP wide expects min(760, 920) = 760, and a root 700 DIP wide
        // expects 620; the left edge must sit at x = 40, with 1 DIP tolerance on both.
        var expectedWidth = Math.Min (760, interaction.root.ActualWidth - 80);
        var ok = Math.Abs (left.X - 40) <= 1
            && Math.Abs (page.BodyContent.ActualWidth - expectedWidth) <= 1;
        // The audit issue is recorded before Check throws, so the measured numbers are kept even
        // though the check fails.
        if (!ok) interaction.preview.RecordAuditIssue (new
        {
            code = "BODY_OFF_LINE", page = nameof (InstallerLayout), name = key,
            detail = $"left {left.X:0.#} of 40, width {page.BodyContent.ActualWidth:0.#} of {expectedWidth:0.#}"
        });
        Check (ok, key + ": the body's left edge is on the 40 DIP line and it is min(760, viewport - 80) wide");
    }

    internal bool IsLocalEntry (EnvironmentEntry e) =>
        EnvironmentCatalog.SameEntry (e.Target, fixture.LocalTarget);
}

private sealed class RemovalHoldScope
{
    public TaskCompletionSource held = null!, checkHeld = null!, startHeld = null!;
    public InstallerLayout removalLayout = null!;

    /// <summary>
    /// Each gate holds only its own method name and lets every other call through at once.
    /// </summary>
    internal Task HoldInspect (string method) =>
        method == "Inspect" ? held.Task : Task.CompletedTask;

    internal Task HoldConnectionCheck (string method) =>
        method == "InspectConnection" ? checkHeld.Task : Task.CompletedTask;

    internal Task HoldUninstallStart (string method) =>
        method == "StartRuntimeUninstall" ? startHeld.Task : Task.CompletedTask;

    /// <summary>
    /// Accepts every non-primary button, and a primary button only if it is the removal layout's
    /// first footer button.
    /// </summary>
    internal bool IsRemovalPrimary ((Button Control, FooterRole Role, bool Primary) button) =>
        !button.Primary || ReferenceEquals (button.Control, removalLayout.FooterButtons[0].Button);
}

private sealed class ProgressReportScope
{
    public TaskCompletionSource reported = null!;

    /// <summary>
    /// The message content is ignored; TrySetResult keeps later reports from throwing.
    /// </summary>
    internal void OnReported (SetupProgressMessage a) => reported.TrySetResult ();
}

    private sealed class RuntimeFactScope
    {
        public JsonElement prior;
        public JsonElement target;

        /// <summary>
        /// Compares the value read for key from the prior and target JSON elements.
        /// </summary>
        internal bool Unchanged (string key) => Value (prior, key) == Value (target, key);
        /// <summary>
        /// The Tag is cast to string, so an item whose Tag is not a string throws
        /// InvalidCastException.
        /// </summary>
        internal bool IsTargetTransport (ComboBoxItem item) => (string) item.Tag == Value (target, "transport");
        internal bool IsTargetPlatform (ComboBoxItem item) => (string) item.Tag == Value (target, "platform");
    }
}

/*
 * These members drive the mounted installer window through an isolated preview and stop at the
 * first broken expectation by throwing InvalidOperationException with that expectation's message.
 * AuditNativePending follows one native attempt through home, a refresh, refused composite
 * changes, an unseen and then seen result, language switching, the Burn gate and the close notice.
 * AuditNativeReview checks that fresh reviews start clean, then covers duplicate submits,
 * cancellation, progress mapping, failed readback and a rolled-back mode change. Steps run in
 * order because each one depends on the window and session state the previous step left. Both
 * audits count passed checks and write them, with the preview's counters, to the audit path plus
 * ".flow.json".
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Text;
using Windows.UI;

namespace DallaRen.Installer;
internal sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Each Check that passes adds one to checks, and a failed one throws. Sections share the
    /// running stamp, the session and the current page, so reordering them changes what later
    /// checks see.
    /// </summary>
    private async Task AuditNativePending()
    {
        // The audit refuses to run when there is no preview or the preview has no AuditPath, so it
        // only ever acts on the preview's controller and coordinator.
        var path = preview?.AuditPath;
        if (path is null) throw new InvalidOperationException("Native pending audit requires an isolated preview");
        var checks = 0;
        // The preview controller's native workflow session, used later to publish snapshots
        // straight to a specific attempt stamp.
        var session = preview.Controller.NativeWorkflow;

        // A running attempt is named on home.
        var running = await NativeAttemptAsync("remove-client");
        // The stamp in running is kept so later checks can confirm that navigation keeps showing
        // this same attempt.
        Check(NativePending && controller.Snapshot.Phase == InstallPhase.Running, "The running attempt is not pending");
        ShowHome();
        // ObserveNative passes the current snapshot to home before the checks read the overview's
        // status and footer.
        await ObserveNative(controller.Snapshot);
        Check(NativePending && overview.OffersView && overview.NativeStatusShown == HomeNativeStatus()
            && overview.FooterStatusText == Text(controller.Snapshot.MessageKey),
            "Home does not name the running operation");
        // The workspace must also report the attempt as pending, because its composite commands
        // are refused on that basis below.
        Check(workspace.NativeWorkflowPending(), "A composite change would not see the running native operation");

        // While home refreshes, the refresh is announced.
        refreshing = true;
        // Both flags are raised and home is refreshed so that the refreshing state is on screen.
        // The finally block lowers them and refreshes again, so later steps see a normal home even
        // when Live throws.
        sweeping = true;
        overview.Refresh();
        try
        {
            // Live requires the refreshing text to sit inside a live region of the home view, not
            // merely to be visible.
            Live("refreshing", overview.View, Text("installerHomeRefreshing"));
        }
        finally
        {
            refreshing = false;
            sweeping = false;
            overview.Refresh();
        }

        // A composite change made beside a running native operation is refused.
        foreach (var command in new System.Action[]
        {
            () => overview.RequestDevice(DeviceAction.Start),
            () => overview.RequestEdit(DeviceMode.Reuse),
        })
        {
            // This starts as a blank marker. A command that returns without refusing leaves it
            // unchanged and fails the check, as does a CoordinatorException carrying any other
            // message.
            string thrown = "";
            try { command(); } catch (CoordinatorException refusal) { thrown = refusal.Message; }
            // The refusal must also leave no composite change marked as running.
            Check(thrown == "NATIVE_OPERATION_PENDING" && !workspace.CompositeNativeRunning,
                "A composite change was not refused beside a running native operation");
        }

        // Every home action returns to the ONE running operation.
        foreach (var action in new[] { "repair-all", "modify", "install-client", "uninstall-all", "launch", "start-device", "view" })
        {
            // Each action is opened from home, so every iteration starts from the same page.
            ShowHome();
            await OpenNativeReview(action);
            // Every action has to land on the modules page, showing the same running stamp and no
            // input error, rather than opening a new review.
            Check(page == "installerModules" && controller.Snapshot.Workflow == running
                && controller.Snapshot.Phase == InstallPhase.Running && nativeInputError is null,
                $"A home action did not return to the running operation: {action}");
        }
        // Both preview counters must still read zero after all this navigation.
        Check(preview.Controller.StartCount == 0 && preview.Coordinator.ApplyCount == 0, "Navigation submitted an operation");
        ShowHome();

        // A terminal result is left unseen: Home names it, and the next
        // action returns to that result instead of starting a fresh review.
        session.Publish(running, new InstallSnapshot(InstallPhase.Failed, "installerFailed", null, InstallOperation.Uninstall, null, 0, false, false, false, null, null, null, default, ErrorCode: "NATIVE_INSTALL_FAILED"));
        await ObserveNative(controller.Snapshot);
        // The page stays on home, the result counts as unviewed, and the footer names the failure.
        Check(page == "home" && nativeResults.Unviewed(controller.Snapshot) && overview.OffersView
            && overview.FooterStatusText == Text("installerFailed"),
            "The failed result was not named on home");
        Check(!NativePending && !workspace.NativeWorkflowPending(), "A settled attempt still counts as pending");
        // Opening the same action while the failure is unviewed shows that failed attempt, not a
        // fresh Ready review.
        await OpenNativeReview("remove-client");
        Check(page == "installerModules" && controller.Snapshot.Phase == InstallPhase.Failed
            && controller.Snapshot.Workflow == running,
            "The unseen failure was replaced by a new review");

        // Once seen from Home, the same action reviews a fresh attempt, and
        // the result stops occupying Home.
        ShowHome();
        // The earlier visit to the result marks it seen, so observing from home should no longer
        // offer a view or show footer text.
        await ObserveNative(controller.Snapshot);
        Check(!overview.OffersView && overview.FooterStatusText.Length == 0 && !nativeResults.Unviewed(controller.Snapshot),
            "A seen result is still named on home");
        // Now the action opens a Ready review under a new stamp.
        await OpenNativeReview("remove-client");
        Check(page == "installerModules" && controller.Snapshot.Phase == InstallPhase.Ready
            && controller.Snapshot.Workflow != running,
            "A seen result did not allow a fresh review");

        // The operation owns the language it runs with.
        {
            // The other language is picked from the two locales in use. A start of zh-CN gives
            // en-US, and any other start gives zh-CN.
            var startLanguage = displayLanguage;
            var otherLanguage = startLanguage == "zh-CN" ? "en-US" : "zh-CN";
            // The close label in the starting language serves as a marker: a change in its text
            // shows the display actually switched.
            var closeLabel = Text("installerClose");

            // A Ready review takes the switched language, both on screen and
            // in the review's own options.
            var ready = session.Review;
            // This relies on the previous section having left a Ready review whose options still
            // carry the starting language.
            Check(ready is not null && controller.Snapshot.Phase == InstallPhase.Ready
                && ready.Request.Options.Language == startLanguage, "No Ready review to switch the language on");
            // Switching while the review is Ready should update the display, the controller
            // options, the review request and NativeOptions together.
            ChooseLanguage(otherLanguage);
            Check(displayLanguage == otherLanguage && Text("installerClose") != closeLabel,
                "The switched language is not shown on a Ready review");
            Check(controller.Options.Language == otherLanguage && session.Review!.Request.Options.Language == otherLanguage
                && NativeOptions().Language == otherLanguage,
                "A Ready review did not take the switched language");
            // The review is submitted in the other language, and languageRun holds the stamp of
            // that attempt.
            var languageRun = await NativeAttemptAsync("remove-client");
            Check(session.Review!.Request.Options.Language == otherLanguage,
                "The submitted review lost the language the user reviewed");

            // A running operation and its result keep the reviewed language;
            // only the display follows the switch.
            ChooseLanguage(startLanguage);
            // Switching back while the attempt runs must change only what the window displays.
            Check(displayLanguage == startLanguage && Text("installerClose") == closeLabel,
                "The window did not show the language chosen while an operation ran");
            // The controller options and the submitted review keep the language that was reviewed,
            // and the workflow is still languageRun.
            Check(controller.Options.Language == otherLanguage && session.Review!.Request.Options.Language == otherLanguage
                && controller.Snapshot.Workflow == languageRun,
                "A running operation took a language nobody reviewed");
            // Failing languageRun gives a settled result, which must also keep its reviewed
            // language.
            session.Publish(languageRun, new InstallSnapshot(InstallPhase.Failed, "installerFailed", null, InstallOperation.Uninstall, null, 0, false, false, false, null, null, null, default, ErrorCode: "NATIVE_INSTALL_FAILED"));
            await ObserveNative(controller.Snapshot);
            // Switching away and back again after the result exists still must not touch the
            // stored options.
            ChooseLanguage(otherLanguage);
            ChooseLanguage(startLanguage);
            Check(controller.Options.Language == otherLanguage && session.Review!.Request.Options.Language == otherLanguage,
                "A result took a language nobody reviewed");
            // The result is opened through "view" and home is observed, which marks it seen. The
            // next remove-client then opens a fresh review that takes the displayed starting
            // language.
            await OpenNativeReview("view");
            ShowHome();
            await ObserveNative(controller.Snapshot);
            await OpenNativeReview("remove-client");
            Check(controller.Snapshot.Phase == InstallPhase.Ready && controller.Snapshot.Workflow != languageRun
                && session.Review!.Request.Options.Language == startLanguage && controller.Options.Language == startLanguage,
                "The next review did not carry the displayed language");
        }

        // Native and composite changes share one serialized owner: a review
        // cannot be submitted while the composite change is launching Burn.
        ShowHome();
        // A Ready review is needed first, so the refused submission can be told apart from one
        // that never reached a review.
        await OpenNativeReview("update-all");
        Check(controller.Snapshot.Phase == InstallPhase.Ready && !NativePending, "No Ready review to submit beside the composite launch");
        // The composite claim receives NativeWorkflowPending as a delegate. The submit runs inside
        // try so the claim is released even when SubmitNativeReview throws.
        workspace.BurnGate.ClaimComposite(workspace.NativeWorkflowPending);
        try { await SubmitNativeReview(InstallOperation.Install); }
        finally { workspace.BurnGate.ReleaseComposite(); }
        // The refusal shows as the nativeInputError key, nothing starts, and the review stays
        // Ready.
        Check(nativeInputError == "installerNativeCompositeRunning"
            && preview.Controller.StartCount == 0 && controller.Snapshot.Phase == InstallPhase.Ready,
            "A native submission ran beside the composite change's Burn launch");
        Check(!workspace.CompositeNativeRunning, "The composite claim was not released");
        // The refusal text must be announced from the window root. ShowRefusal's title and help
        // are then checked the same way, and DismissFeedback clears them before the close checks.
        Live("composite-running", root, Text("installerNativeCompositeRunning"));
        workspace.ShowRefusal("NATIVE_OPERATION_PENDING");
        Live("native-pending refusal", root, Text("installerWorkflowNativePendingTitle"), Text("installerWorkflowNativePendingHelp"));
        workspace.DismissFeedback();

        // Each reason to keep the window open is shown by the close notice.
        foreach (var key in new[] { "installerWorkflowCloseRemovalStep", "installerWorkflowCloseRuntimeRemoval" })
        {
            // Each reason is given in a CloseDecision with its three flags false. Expect presents
            // the dialog and requires it to contain that key's text.
            await Expect("close notice " + key, CloseDialog(new CloseDecision(key, false, false, false)), Text(key));
        }

        // No normal page carries a "close" button.
        Check(workspace.PreviewTaskFooter.All(button => button.Role != FooterRole.Close),
            "The task page offers a close button: only the window's close policy closes the program");

        // Close with a native install actually running. This check drives the
        // REAL button, not CloseDialog and not the workspace methods.
        await NativeAttemptAsync("remove-client");
        // The attempt that was just submitted is left running, so home should treat a close as
        // closing over a running operation.
        ShowHome();
        // The close button is the first mounted Button in the home view named "Footer". The audit
        // throws if home has none.
        var closeButton = Mounted<Button>(overview.View).FirstOrDefault(button => button.Name == "Footer")
            ?? throw new InvalidOperationException("Home has no close button");
        // With RunContinuationsAsynchronously, the awaiting code does not run inline inside the
        // Presenting handler that completes this source.
        var noticeOpened = new TaskCompletionSource<ContentDialog>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is subscribed before the button is invoked, so the notice's presentation
        // cannot be missed.
        DialogGate.Presenting += openedDialog;
        try
        {
            (FrameworkElementAutomationPeer.CreatePeerForElement(closeButton).GetPattern(PatternInterface.Invoke) as IInvokeProvider)?.Invoke();
            // If no dialog is presented within 30 seconds, WaitAsync throws a TimeoutException and
            // ends the audit.
            var opened = await noticeOpened.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Check(InstallerDialog.Texts(opened).Contains(Text("installerHomeCloseNative")),
                "Home's close skipped the close notice for a running Windows operation");
            Live("close notice", opened, Text("installerHomeCloseNative"));
            // Hiding the notice stands in for the user dismissing it. The follow-up checks expect
            // this to change nothing.
            opened.Hide();
        }
        finally
        {
            // The handler is removed in finally, so later dialogs do not try to complete a source
            // that has already finished.
            DialogGate.Presenting -= openedDialog;
        }
        // LastClose is awaited so the window's close handling has finished before its flags are
        // read.
        await LastClose;
        // Dismissing the notice must leave the window open and not closing, with the operation
        // still Running.
        Check(!closeDialog && !engineClosing && controller.Snapshot.Phase == InstallPhase.Running,
            "Closing the notice changed the window or the operation");

        ShowHome();
        await ObserveNative(controller.Snapshot);
        Check(overview.OffersView && workspace.NativeWorkflowPending(), "The final state does not show the pending operation");
        // The progress display is not on screen here, so its timer has to be stopped.
        Check(!progress.TimerRunning, "A progress display that is not on screen keeps a timer running");
        // The flow file records the final check count and both preview counters next to the audit
        // path.
        File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new
        {
            ok = true,
            checks,
            runCount = preview.Controller.StartCount,
            applyCount = preview.Coordinator.ApplyCount,
        }));

        // Check throws with the message when the condition is false. Otherwise it counts the pass
        // in the enclosing checks variable.
        void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
            checks++;
        }

        // TrySetResult keeps the first dialog presented and ignores any later ones.
        void openedDialog(ContentDialog dialog) => noticeOpened.TrySetResult(dialog);
    }

    /// <summary>
    /// Runs the review-side checks. Each block throws its own message on failure and otherwise
    /// counts itself, and the order matters because later blocks reuse the stamps and session state
    /// left by earlier ones.
    /// </summary>
    private async Task AuditNativeReview()
    {
        var path = preview?.AuditPath;
        if (path is null) throw new InvalidOperationException("Native review audit requires an isolated preview");
        var checks = 0;

        // A new removal review never reuses a previous native result.
        foreach (var phase in new[] { InstallPhase.Completed, InstallPhase.Failed, InstallPhase.Cancelled, InstallPhase.RestartRequired })
        {
            // The draft action is cleared on every pass, so only the seeded snapshot could carry
            // over into the review.
            nativeDraftAction = null;
            // Each terminal phase is seeded with the same completed text and a set flag. The
            // review that follows must ignore all of it.
            preview.Controller.SetSnapshot(new InstallSnapshot(phase, "installerCompleted", 100,
                InstallOperation.None, null, 0, true, false, false));
            ShowHome();
            await OpenNativeReview("remove-client");
            // A clean review is Ready and requests RemoveModules, hides the progress and state
            // areas, enables the remove-client button and shows no launch button.
            if (controller.Snapshot.Phase != InstallPhase.Ready || requested != InstallOperation.RemoveModules
                || progress.Visibility != Visibility.Collapsed || nativeState.Visibility != Visibility.Collapsed
                || !nativeLayout.Actions.Children.OfType<Button>().Any(button => button.IsEnabled && object.Equals(button.Content, Text("installerNativeRemoveClient")))
                || nativeLayout.Actions.Children.OfType<Button>().Any(button => object.Equals(button.Content, Text("installerLaunch"))))
                throw new InvalidOperationException($"New removal review reused previous native result: {phase}");
            checks++;
        }

        // Progress, task buttons and navigation belong to one operation. Once
        // anything changes the operation or the client goes back to removal,
        // the old operation reference is gone.
        var navigationStartCount = preview.Controller.StartCount;
        // This baseline has to be zero, so the single run counted later can only come from the
        // explicit submit.
        if (navigationStartCount != 0 || preview.Coordinator.ApplyCount != 0)
            throw new InvalidOperationException("Navigation submitted an operation");
        await OpenNativeReview("update-all");
        // The first real submit, whose stamp is kept in firstAttempt for the late-publication
        // check.
        await SubmitNativeReview(InstallOperation.Install);
        var firstAttempt = controller.Snapshot.Workflow;

        // A genuine second click targets the button that is on screen.
        await SubmitNativeReview(InstallOperation.Install);
        // The second submission must neither start another run nor move the phase past WaitingForExit.
        if (preview.Controller.StartCount != 1 || controller.Snapshot.Phase != InstallPhase.WaitingForExit)
            throw new InvalidOperationException("Mounted native submit accepted duplicate execution");
        checks++;

        // Cancelling and then retrying must return the user to a review, with RetryReview
        // reporting Accepted.
        preview.Controller.Cancel();
        if (preview.Controller.RetryReview() != NativeCommandResult.Accepted)
            throw new InvalidOperationException("Cancelled native attempt could not return to review");
        // Publish returns whether the snapshot was accepted. A Completed snapshot aimed at the
        // replaced firstAttempt stamp has to be rejected.
        if (preview.Controller.NativeWorkflow.Publish(
                firstAttempt, new InstallSnapshot(InstallPhase.Completed, "installerCompleted",
                    null, InstallOperation.None, null, 0, false, false, false)))
            throw new InvalidOperationException("A late cancelled attempt overwrote its replacement review");
        checks++;
        // This is the stamp of the replacement review, which is driven into Cancelling below.
        var cancelling = controller.Snapshot.Workflow;
        preview.Controller.NativeWorkflow.Publish(
            cancelling, new InstallSnapshot(
                InstallPhase.Cancelling, "installerNativeCancelling", null,
                InstallOperation.None, null, 0, false, false, false));
        // Render applies the snapshot to the page, so the buttons checked next reflect Cancelling.
        Render(controller.Snapshot);
        // While the phase is Cancelling, no action button may be enabled, and RetryReview answers
        // Busy instead of Accepted.
        if (nativeLayout.Actions.Children.OfType<Button>().Any(button => button.IsEnabled)
            || preview.Controller.RetryReview() != NativeCommandResult.Busy)
            throw new InvalidOperationException("Pending cancellation exposed another executable native command");
        checks++;
        preview.Controller.NativeWorkflow.Publish(
            cancelling, new InstallSnapshot(
                InstallPhase.Cancelled, "installerCancelled", null,
                InstallOperation.None, null, 0, false, false, false));
        // Once Cancelled is published for the same stamp, RetryReview must report Accepted again.
        if (preview.Controller.RetryReview() != NativeCommandResult.Accepted)
            throw new InvalidOperationException("Settled cancellation did not release the review");
        checks++;
        ShowHome();
        await OpenNativeReview("remove-client");
        // The removal review is rendered first so that its buttons, not those of the cancelled
        // attempt, are the ones checked.
        Render(controller.Snapshot);
        if (controller.Snapshot.Phase != InstallPhase.Ready || controller.Snapshot.Operation != InstallOperation.RemoveModules
            || !nativeLayout.Actions.Children.OfType<Button>().Any(button => button.IsEnabled && object.Equals(button.Content, Text("installerNativeRemoveClient")))
            || nativeLayout.Actions.Children.OfType<Button>().Any(button => object.Equals(button.Content, Text("installerLaunch"))))
            throw new InvalidOperationException("Cancelled retry contaminated a subsequent removal review");
        checks++;

        // A real native command translates its coordinator stamp into engine
        // progress. The mounted progress and percentage both require a 1 to 99
        // transaction range; the session's terminal statuses must never reach
        // the visual percentage path.
        var nativeSession = preview.Controller.NativeWorkflow;
        // BeginAttempt starts from the session's current stamp and hands back the new review
        // through progressReview. Anything other than Accepted stops the audit.
        if (nativeSession.BeginAttempt(nativeSession.Stamp, out var progressReview) != NativeCommandResult.Accepted)
            throw new InvalidOperationException("Progress audit could not begin its isolated attempt");
        // Progress reports and snapshots below are all addressed to this new attempt's stamp.
        var progressAttempt = progressReview!.Stamp;
        nativeSession.Publish(progressAttempt, new InstallSnapshot(
            InstallPhase.Running, "installerPreparing", null, InstallOperation.None,
            null, 0, false, false, false));
        Render(controller.Snapshot);
        // UpdateLayout builds the visual tree so FindProgressBar can reach the bar inside the
        // progress element.
        root.UpdateLayout();
        var progressBar = FindProgressBar(progress);
        // While Running with no progress reported yet, the bar is indeterminate, no action is
        // enabled, and the selection shows the running hint.
        if (!progressBar.IsIndeterminate
            || nativeLayout.Actions.Children.OfType<Button>().Any(button => button.IsEnabled)
            || selection.Text != Text("installerNativeTransactionRunningHint"))
            throw new InvalidOperationException("Silent child fallback or transaction cancellation explanation differs from production");
        checks++;
        // ReportNativeProgress returns whether the session took the report, and this one must be
        // taken. A reported 100 is expected to show as 99 with the phase still Running, keeping
        // within the 1 to 99 range.
        if (!nativeSession.ReportNativeProgress(
            progressAttempt, new SetupProgressMessage("install", 100, 1)))
            throw new InvalidOperationException("Active child progress did not reach the production session");
        Render(controller.Snapshot);
        root.UpdateLayout();
        if (controller.Snapshot.Phase != InstallPhase.Running
            || status.Text != Text("installerNativeUninstalling") || progressBar.IsIndeterminate
            || progressBar.Value != 99 || nativeLayout.Actions.Children.OfType<Button>().Any(button => button.IsEnabled))
            throw new InvalidOperationException("100 percent child telemetry completed the mounted native operation");
        checks++;
        nativeSession.Publish(progressAttempt, new InstallSnapshot(
            InstallPhase.Verifying, "installerNativeCheckingResult", null,
            InstallOperation.None, null, 0, false, false, false));
        // Once Verifying is published, a later progress report for the same stamp must be refused.
        if (nativeSession.ReportNativeProgress(
            progressAttempt, new SetupProgressMessage("install", 80, 2)))
            throw new InvalidOperationException("Late child progress replaced native readback");
        Render(controller.Snapshot);
        root.UpdateLayout();
        // Verifying returns the bar to indeterminate and shows the checking text instead of the
        // last percentage.
        if (!progressBar.IsIndeterminate || status.Text != Text("installerNativeCheckingResult"))
            throw new InvalidOperationException("Mounted readback retained transaction percentage");
        checks++;

        // The engine's result reaches the mounted page through the same
        // production publication path. A failed readback does not leak into
        // the next review.
        nativeSession.Publish(progressAttempt, new InstallSnapshot(
            InstallPhase.Failed, "installerNativeResultUnconfirmed",
            null, InstallOperation.None, null, 0, false, false, false,
            ErrorCode: "NATIVE_READBACK_MISMATCH"));
        // The failed readback is observed, and may be viewed, before home, so the next review is
        // opened after a settled result.
        await ObserveNative(controller.Snapshot);
        ShowHome();
        await OpenNativeReview("remove-client");
        Render(controller.Snapshot);
        // The replacement review must be Ready with the progress area collapsed.
        if (controller.Snapshot.Phase != InstallPhase.Ready || progress.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Failed progress/readback leaked into a replacement review");
        checks++;

        // A rolled-back mode change leaves one isolated retry and no recover
        // command.
        nativeDraftAction = null;
        ShowHome();
        await OpenNativeReview("modify");
        // The rolled-back failure goes to whatever stamp the modify review holds, with its detail
        // string passed through unchanged.
        nativeSession.Publish(nativeSession.Stamp, new InstallSnapshot(
            InstallPhase.Failed, "installerEditorModeRolledBack",
            null, InstallOperation.Modify, "DEVICE_SESSION_EXITED exit=0xC0000409", 0, false,
            false, false, ErrorCode: "NATIVE_MODE_ROLLED_BACK"));
        Render(controller.Snapshot);
        root.UpdateLayout();
        // The page must show the rollback text, offer an enabled retry-mode button and show no
        // recover-mode button.
        if (status.Text != Text("installerEditorModeRolledBack")
            || !nativeLayout.Actions.Children.OfType<Button>().Any(button => button.IsEnabled && object.Equals(button.Content, Text("installerEditorRetryMode")))
            || nativeLayout.Actions.Children.OfType<Button>().Any(button => object.Equals(button.Content, Text("installerRecoverMode"))))
            throw new InvalidOperationException("Rolled-back mode change does not offer the isolated retry");
        checks++;
        // firstNativeRunCount is written as a fixed 1, the start count required after the
        // duplicate submit.
        File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new
        {
            ok = true,
            checks,
            navigationStartCount,
            navigationRunCount = preview.Controller.StartCount,
            firstNativeRunCount = 1,
            applyCount = preview.Coordinator.ApplyCount,
        }));
    }

    /// <summary>
    /// A depth-first search that uses an explicit stack. The parent itself is tested first, and
    /// children are pushed in index order, so the last child is explored first. It returns the
    /// first ProgressBar popped, and throws when the subtree has none.
    /// </summary>
    private static ProgressBar FindProgressBar(DependencyObject parent)
    {
        var pending = new Stack<DependencyObject>();
        pending.Push(parent);
        while (pending.TryPop(out var current))
        {
            if (current is ProgressBar bar) return bar;
            for (var index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(current); index++)
                pending.Push(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(current, index));
        }
        throw new InvalidOperationException("Mounted native progress bar is missing");
    }

    /// <summary>The colours the installer's own theme dictionary declares:
    /// keys starting with "Lab" or "Installer" and the installer's brush
    /// tokens.</summary>
    private static HashSet<Color> LabColours(FrameworkElement scope)
    {
        // High contrast takes priority, and the element's dark or light theme only decides the
        // scheme when it is off.
        var colours = new HashSet<Color>();
        var scheme = InstallerTheme.SystemHighContrast
            ? "HighContrast" : InstallerTheme.ThemeOf(scope) == ElementTheme.Dark ? "Dark" : "Light";
        // Only SolidColorBrush entries whose keys qualify are collected, and the set drops colours
        // that more than one key shares.
        foreach (var entry in (ResourceDictionary)Application.Current.Resources.ThemeDictionaries[scheme])
            if (entry.Key is string key && entry.Value is SolidColorBrush brush
                && (key.StartsWith("Lab", StringComparison.Ordinal) || key.StartsWith("Installer", StringComparison.Ordinal)
                    || InstallerTokens.Brushes.Any(token => token.Key == key)))
                colours.Add(brush.Color);
        return colours;
    }

    /// <summary>Opens the action's review and submits it, answering the attempt it started.</summary>
    private async Task<NativeWorkflowStamp> NativeAttemptAsync(string action)
    {
        // The submit uses whatever operation the opened review shows, and the stamp is read after
        // the submit, so it names the new attempt.
        await OpenNativeReview(action);
        await SubmitNativeReview(controller.Snapshot.Operation);
        return controller.Snapshot.Workflow;
    }

    /// <summary>Each text must be on screen inside a live region, so a screen reader hears it.</summary>
    private void Live(string what, FrameworkElement scope, params string[] texts)
    {
        // Walks from the element up through its visual parents. A live setting other than Off on
        // the element or any ancestor counts as announced.
        static bool Announced(DependencyObject? element)
        {
            for (; element is not null; element = VisualTreeHelper.GetParent(element))
                if (AutomationProperties.GetLiveSetting(element) != AutomationLiveSetting.Off) return true;
            return false;
        }
        // Each requested text only needs to be a substring of some announced block, and the first
        // one missing throws.
        var announced = Mounted<TextBlock>(scope).Where(block => Announced(block)).Select(block => block.Text).ToList();
        foreach (var text in texts.Where(text => !announced.Any(line => line.Contains(text, StringComparison.Ordinal))))
            throw new InvalidOperationException($"{what} does not announce '{text}'");
    }

    /// <summary>A dialog is announced as it opens, so its texts are what is heard.</summary>
    private static void Live(string what, ContentDialog dialog, params string[] texts)
    {
        // A dialog's texts count as announced as they stand, with no check of live settings.
        foreach (var text in texts.Where(text => !InstallerDialog.Texts(dialog).Any(line => line.Contains(text, StringComparison.Ordinal))))
            throw new InvalidOperationException($"{what} does not announce '{text}'");
    }

    /// <summary>Presents the dialog and requires it to say the text.</summary>
    private async Task Expect(string what, ContentDialog dialog, string text)
    {
        // ShowAsync is started without being awaited. PreviewTurn then lets the dialog present
        // before its texts are read. The dialog is hidden and its task awaited before any failure
        // is thrown, so no dialog stays open.
        var shown = DialogGate.ShowAsync(dialog);
        await PreviewTurn();
        var said = InstallerDialog.Texts(dialog).Any(line => line.Contains(text, StringComparison.Ordinal));
        dialog.Hide();
        await shown;
        if (!said) throw new InvalidOperationException($"{what} does not say '{text}'");
    }
}

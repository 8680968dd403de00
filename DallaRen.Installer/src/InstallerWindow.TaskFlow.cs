using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace DallaRen.Installer;

sealed partial class InstallerWindow
{
    /// <summary>
    /// Walks the task page the way an administrator does. It checks the
    /// footer, takes the way home and comes back, and then runs the checks
    /// of the preview's scenario. The outcome is written beside the audit
    /// path.
    /// </summary>
    private async Task AuditTaskNavigation()
    {
        // Without an isolated preview there is no path to write to, so it throws before anything
        // is recorded.
        var path = preview?.AuditPath
            ?? throw new InvalidOperationException("Task navigation audit requires an isolated preview");
        // Taken before the try so the failure record can still write the coordinator's calls.
        var fixture = preview!.Coordinator;
        // Declared outside the try so the failure record holds the same list.
        var checks = new List<string>();
        // Each passed check is listed; the first failure throws into the failure record.
        void Check(bool passed, string description)
        {
            if (!passed) throw new InvalidOperationException(description);
            checks.Add(description);
        }
        // Commands run on the next settle of the workspace, so their result is read after it.
        async Task Settle(Action press)
        {
            var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void MarkSettled() => settled.TrySetResult();
            workspace.CommandSettled += MarkSettled;
            try
            {
                press();
                await settled.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }
            finally { workspace.CommandSettled -= MarkSettled; }
        }
        try
        {
            await OpenPreviewPage("tasks");
            // One turn plus a layout pass, so the footer read below reflects the opened page.
            await PreviewTurn();
            root.UpdateLayout();

            var scenario = preview.Scenario;
            var homeLabel = Text("installerEditorReturn");
            var buttons = workspace.PreviewTaskFooter.Where(button => button.Visible).ToList();
            Check(buttons.Count > 0
                    && buttons.All(button => button.Role != FooterRole.Danger),
                $"the task page has no close button in {scenario}");

            var home = buttons.FirstOrDefault(button => button.Text == homeLabel);
            Check(home.Enabled, $"the way home ({homeLabel}) is visible and enabled in {scenario}");
            Check(buttons.Count(button => button.Text == homeLabel) == 1,
                $"the way home is offered once in {scenario}");
            // Passes only when FooterOrder gives back 0, 1, …, n-1 for the visible roles, so the
            // footer already stands in that order. With three visible buttons it must return 0, 1,
            // 2.
            Check(FramePolicy.FooterOrder(buttons.Select(button => button.Role).ToList())
                    .SequenceEqual(Enumerable.Range(0, buttons.Count)),
                $"the footer is in order: leave, secondary, Danger, Primary");
            Check(buttons.Count(button => button.Role == FooterRole.Primary) <= 1,
                $"at most one Primary");
            // With the earlier no-Danger check, every button but the one Primary is Secondary.
            Check(buttons.Where(button => button.Role != FooterRole.Primary)
                    .All(button => button.Role == FooterRole.Secondary),
                $"cancelling the task is never the accent");
            // First throws when no Secondary button is visible. That exception, too, ends in a
            // failure record.
            Check(buttons.First(button => button.Role == FooterRole.Secondary).Text == homeLabel,
                "the way home is the first ordinary button: " + string.Join(", ",
                    buttons.Select(button => button.Role + " " + button.Text)));

            // Only the activation scenarios show the hint about where the code comes from.
            if (scenario is "activation" or "activation-error")
            {
                var (_, hint) = workspace.PreviewTaskTexts;
                Check(hint == Text("installerTaskActivationHelp"),
                    "the activation step says where the code comes from");
            }
            {
                // Entering the way home changes nothing on the record: no
                // question opens and nothing that changes the task is sent.
                var calls = fixture.Calls.Count;
                // Only the calls made after this count are checked, so whatever was sent while the
                // page opened does not count against the way home.
                Press(FooterButton(homeLabel));
                await PreviewTurn();
                Check(page == "home" && !engineClosing
                        && !closeDialog && !DialogGate.IsBusy(root.XamlRoot),
                    $"the way home leaves the page and opens no close question");
                Check(!fixture.Calls.Skip(calls).Any(
                        call => call is "Cancel" or "Activate" or "Resume" or "Apply"),
                    $"going home asks the coordinator for nothing that changes the task");
            }

            // Back to the task page for the scenario's own checks.
            await OpenPreviewPage("tasks");
            // Another turn and layout pass after returning, so the scenario audits read the
            // reopened page.
            await PreviewTurn();
            root.UpdateLayout();
            // At most one of these scenario audits runs. Any other scenario gets only the footer
            // and home checks above.
            if (scenario == "completed")
                await AuditFinishedClient(Check, WaitUntil);
            if (scenario == "activation")
                await AuditActivationSubmitted(Check, FooterButton, Press, WaitUntil);
            if (scenario == "activation-error")
                await AuditActivationRefused(Check, FooterButton, Press, WaitUntil);
            if (scenario == "tasks-cancel-dialog")
                await AuditCancelDialog(Check, FooterButton, PressAndWaitForDialog, WaitUntil);
            if (scenario == "tasks-reconnect-failed")
                await AuditReconnectFailure(Check, FooterButton, Press, Settle);

            // Ok = true is written only when every step above finished without an exception.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new {
                Ok = true, Checks = checks, Calls = fixture.Calls, ApplyCount = fixture.ApplyCount
            }));
        }
        catch (Exception error)
        {
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new {
                Ok = false, Error = error.ToString(), Checks = checks, Calls = fixture.Calls,
                ApplyCount = fixture.ApplyCount
            }));
            // The failure is written first and then rethrown, so the caller still sees the audit
            // fail.
            throw;
        }
    }

    /// <summary>
    /// What a finished deployment offers in the footer: Install client while
    /// the client is absent, and Open client once the client was installed
    /// from outside during the deployment.
    /// </summary>
    private async Task AuditFinishedClient(Action<bool, string> Check,
        Func<Func<bool>, string, Task> WaitUntil)
    {
        // Kept so the finally block can put back exactly the snapshot the preview prepared.
        var original = preview!.NativeSnapshot;
        try
        {
            // A finished deployment with neither the client nor the device
            // service installed.
            preview.ShowNativeSnapshot(original with {
                Client = new NativeComponent("client", false, "", "", "", "unknown", "", "", "", "", false, "", ""),
                DeviceService = new NativeComponent("device-service", false, "", "", "", "unknown", "", "", "", "", false, "", "")
            });
            workspace.LaunchClient = null;
            await RefreshFooter();
            var offered = FooterTexts();
            Check(offered.Contains(Text("installerNativeInstallClient"))
                    && !offered.Contains(Text("installerLaunch")),
                "a finished deployment with the client really absent offers "
                    + "Install client and not Open client: " + string.Join(", ", offered));

            // The same deployment, except the client is now installed: it
            // may be opened, and it is no longer offered to be installed.
            preview.ShowNativeSnapshot(original with {
                Client = new NativeComponent("client", true, "", "", "", "unknown", "", "", "", "", false, "", "")
            });
            await RefreshFooter();
            var opened = FooterTexts();
            Check(opened.Contains(Text("installerLaunch"))
                    && !opened.Contains(Text("installerNativeInstallClient")),
                "a client installed during the deployment is offered to open "
                    + "and no longer to install: " + string.Join(", ", opened));
        }
        finally
        {
            // The rest of the window reads the same snapshot: it goes back
            // exactly as the isolated preview prepared it.
            preview.ShowNativeSnapshot(original);
            // Observed again after the restore, so the window reflects the restored snapshot and
            // not the altered ones.
            await RefreshNativeObservation(false);
        }
    }

    /// <summary>
    /// Activation on the task page: the typed code is sent with Activate and
    /// continue while the coordinator's answers are held, so the sending
    /// state, the accepted code and the continued task are each observed.
    /// Exactly one Activate is sent, and the activation page gives way to the
    /// running task once the continuation settles.
    /// </summary>
    private async Task AuditActivationSubmitted(Action<bool, string> Check,
        Func<string, Button> FooterButton, Action<Button> Press,
        Func<Func<bool>, string, Task> WaitUntil)
    {
        var fixture = preview!.Coordinator;
        var before = workspace.PreviewActivationPage;
        Check(before.Open && !before.Locked
                && before.Entered.Length == 0 && before.TaskBar,
            "before the click the form is open, empty and unlocked, with the task's own bar");

        var heldActivate = new TaskCompletionSource();
        var heldResume = new TaskCompletionSource();
        var reachedActivate = new TaskCompletionSource();
        var reachedResume = new TaskCompletionSource();
        var settled = new TaskCompletionSource();
        void MarkSettled() => settled.TrySetResult();
        workspace.CommandSettled += MarkSettled;
        // Only Activate and Resume are held. Each first signals that its request arrived and then
        // waits for its own release. Every other method is answered at once.
        fixture.ResponseGate = async method =>
        {
            if (method == "Activate")
            {
                reachedActivate.TrySetResult();
                await heldActivate.Task;
            }
            else if (method == "Resume")
            {
                reachedResume.TrySetResult();
                await heldResume.Task;
            }
        };
        try
        {
            workspace.PreviewTypeActivationCode("preview-code-2");
            // The code must have reached the form before the press, or the press would send an
            // empty entry.
            await WaitUntil(() => workspace.PreviewActivationPage.Entered == "preview-code-2",
                "Activate and continue to take the typed code");
            root.UpdateLayout();
            Press(FooterButton(Text("installerTaskActivate")));
            // WaitAsync throws TimeoutException after 30 seconds. The error then reaches the outer
            // catch and is recorded with Ok = false.
            await reachedActivate.Task.WaitAsync(TimeSpan.FromSeconds(30));
            root.UpdateLayout();

            // The code is being sent: the same page, with the code still
            // shown, one progress display, and nothing in it that reads as
            // a change that stopped on its own.
            var sending = workspace.PreviewActivationPage;
            var (sendTitle, sendHint) = workspace.PreviewTaskTexts;
            Check(sendTitle == Text("installerBusyActivate")
                    && sendHint == Text("installerTaskActivationSubmitted"),
                "while the code is sent the heading says it is being activated: " + sendTitle);
            Check(sending.Open && sending.Entered == "preview-code-2" && sending.Locked,
                "the typed code stays in the form, locked, while it is sent");
            Check(sending.OwnsProgress && !sending.TaskBar,
                "one progress display while the code is sent");
            Check(!sending.PausedVisible
                    && sending.State.All(line => !line.Contains(
                        Text("installerTaskPaused"), StringComparison.Ordinal)),
                "nothing says the change is paused or waits for activation while the code is sent");
            Check(Mounted<Button>(root).Where(button => button.IsLoaded
                        && button.Content is string text && text == Text("installerTaskActivate"))
                    .All(button => !button.IsEnabled),
                "Activate and continue is held while the code is sent");

            // The activation is accepted; the continuation is held until
            // the form is gone.
            heldActivate.TrySetResult();
            // Reaching Resume shows that the accepted activation led on to continuing the task.
            await reachedResume.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await WaitUntil(() => !workspace.PreviewActivationPage.Open,
                "the accepted activation");
            root.UpdateLayout();
            var accepted = workspace.PreviewActivationPage;
            var (_, acceptedHint) = workspace.PreviewTaskTexts;
            Check(acceptedHint == Text("installerTaskActivationDoneHelp")
                    && !accepted.Open && accepted.Entered.Length == 0,
                "once the license accepted the code the form is gone and the code left memory");
            Check(accepted.OwnsProgress && !accepted.TaskBar && !accepted.PausedVisible,
                "one progress display, and no paused sentence, while the task is continued");
            Check(fixture.Calls.Count(call => call == "Activate") == 1,
                "exactly one Activate was sent");

            // The continuation is answered; once the command settles the
            // running task is shown again.
            heldResume.TrySetResult();
            // CommandSettled fires only after Resume was released, so the view read next is the
            // one after the continuation.
            await settled.Task.WaitAsync(TimeSpan.FromSeconds(30));
            root.UpdateLayout();
            var continued = workspace.PreviewActivationPage;
            var (continuedTitle, _) = workspace.PreviewTaskTexts;
            Check(continuedTitle != Text("installerTaskActivationDoneTitle")
                    && continuedTitle != Text("installerTaskActivationTitle")
                    && !continued.Open && continued.TaskBar && !continued.OwnsProgress,
                "when the task continues, the running task view replaces the activation page, "
                    + "with the task's one bar");
        }
        finally
        {
            // Unhooks the event and releases both holds, so no coordinator answer stays blocked
            // when a check throws. TrySetResult does nothing on a source that is already
            // completed.
            workspace.CommandSettled -= MarkSettled;
            heldActivate.TrySetResult();
            heldResume.TrySetResult();
            fixture.ResponseGate = null;
        }
    }

    /// <summary>
    /// A code entered before the task asks for the license: it is sent once
    /// without a click, and when it is refused it stays in the form,
    /// unlocked, the page stays the activation step and the task is not
    /// continued.
    /// </summary>
    private async Task AuditActivationRefused(Action<bool, string> Check,
        Func<string, Button> FooterButton, Action<Button> Press,
        Func<Func<bool>, string, Task> WaitUntil)
    {
        var fixture = preview!.Coordinator;
        var settled = new TaskCompletionSource();
        void MarkSettled() => settled.TrySetResult();
        workspace.CommandSettled += MarkSettled;
        try
        {
            // The count before the entry is the baseline, so the check below asks for exactly one
            // more Activate whatever was sent earlier.
            var activations = fixture.Calls.Count(call => call == "Activate");
            await workspace.PreviewActivationEnteredFirst("preview-code-3");
            await settled.Task.WaitAsync(TimeSpan.FromSeconds(30));
            root.UpdateLayout();
            var open = workspace.PreviewActivationPage;
            var (title, _) = workspace.PreviewTaskTexts;
            Check(fixture.Calls.Count(call => call == "Activate") == activations + 1,
                "the code entered first is sent once when the task asks for the license, without a click");
            Check(open.Open && open.Entered == "preview-code-3" && !open.Locked,
                "a refused code is still in the form, unlocked, to correct");
            // Resume is checked across the whole call log, not only since the code was entered.
            Check(title == Text("installerTaskActivationTitle")
                    && fixture.Calls.Contains("Resume") == false,
                "the page is still the activation step and the task was not continued");
        }
        finally
        {
            workspace.CommandSettled -= MarkSettled;
        }
    }

    /// <summary>
    /// Cancelling a running task: the question says what cancelling does,
    /// offers Cancel task or keeping the task, puts the focus on the safe
    /// answer and shows Cancel task as the Danger answer. Keeping the task
    /// sends nothing; accepting sends exactly one Cancel, the button then
    /// says Cancelling… and is disabled, the heading says the cancellation
    /// is pending, and a second request sends no second Cancel.
    /// </summary>
    private async Task AuditCancelDialog(Action<bool, string> Check,
        Func<string, Button> FooterButton,
        Func<Button, Task<ContentDialog>> PressAndWaitForDialog,
        Func<Func<bool>, string, Task> WaitUntil)
    {
        var fixture = preview!.Coordinator;
        var cancelLabel = Text("installerCancelOperation");
        var cancel = FooterButton(cancelLabel);
        Check(cancel.IsEnabled && cancelLabel == Text("installerCancelOperation"),
            "Cancel task is offered while the task runs");

        var dialog = await PressAndWaitForDialog(cancel);
        // Polls at most 100 times with 20 ms between, about two seconds, for the close answer to
        // take focus. It goes on either way, because the focus check below also accepts the
        // element that holds focus.
        var wait = 0;
        while (wait < 100 && InstallerDialog.CloseFocusGranted != true)
        {
            await Task.Delay(20);
            wait++;
        }
        Check(dialog.Title as string == Text("installerTaskCancelTitle")
                && InstallerDialog.Texts(dialog).Contains(Text("installerTaskCancelBody")),
            "the question says what cancelling does");
        Check(dialog.PrimaryButtonText == cancelLabel
                && dialog.CloseButtonText == Text("installerTaskCancelKeep"),
            "the question offers Cancel task or keeping the task");
        var focused = InstallerLayout.FindPart(dialog, "CloseButton");
        Check(FocusManager.GetFocusedElement(root.XamlRoot) == focused
                || InstallerDialog.CloseFocusGranted == true,
            "the focus is on the safe answer (Keep task running)");
        Check(InstallerLayout.FindPart(dialog, "PrimaryButton")
                is Button {Style: var answerStyle}
                && answerStyle == Application.Current.Resources["LabDialogDanger"],
            "Cancel task is the Danger primary of the question, never the accent");

        // Keeping the task closes the question and sends nothing.
        dialog.Hide();
        // Hiding ends the question without its primary answer, the same outcome as keeping the
        // task.
        await WaitUntil(() => !workspace.PreviewCancelDialogOpen, "the question to end");
        Check(!fixture.Calls.Contains("Cancel")
                && FooterButton(cancelLabel).IsEnabled,
            "keeping the task sends no Cancel and leaves the button where it was");

        // Hold the answer to Cancel so the pending state is seen while the
        // request is still in flight.
        var held = new TaskCompletionSource();
        var reached = new TaskCompletionSource();
        // Only Cancel is held; every other request is answered at once.
        fixture.ResponseGate = method =>
        {
            if (method != "Cancel")
                return Task.CompletedTask;
            reached.TrySetResult();
            return held.Task;
        };
        try
        {
            dialog = await PressAndWaitForDialog(FooterButton(cancelLabel));
            // The primary answer must be loaded and enabled before its automation peer is asked to
            // invoke it.
            await WaitUntil(() =>
            {
                var answer = InstallerLayout.FindPart(dialog, "PrimaryButton");
                return answer is Button {IsLoaded: true, IsEnabled: true};
            }, "the question's Cancel task button");
            // The answer is pressed through its UI Automation Invoke pattern, the way assistive
            // technology would press it. Invoke returns true only so the call can sit inside this
            // condition.
            Check(InstallerLayout.FindPart(dialog, "PrimaryButton")
                    is Button answer
                    && FrameworkElementAutomationPeer
                        .CreatePeerForElement(answer)
                        .GetPattern(PatternInterface.Invoke)
                    is Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider invoke
                    && Invoke(invoke),
                "the question is accepted through its Cancel task button");
            await reached.Task.WaitAsync(TimeSpan.FromSeconds(30));
            root.UpdateLayout();

            // While the answer is held, the button says Cancelling… and can
            // no longer be pressed.
            var pending = Mounted<Button>(root).FirstOrDefault(button =>
                Equals(button.Content, Text("installerTaskCancelling"))
                && button.Visibility == Visibility.Visible);
            Check(pending is {IsEnabled: false},
                "after the answer the button stays, disabled, saying Cancelling…");
            var (heading, _) = workspace.PreviewTaskTexts;
            Check(heading == Text("installerWorkflowCancelPending"),
                "the heading says the cancellation is pending until the record answers");
            Check(fixture.Calls.Count(call => call == "Cancel") == 1,
                "exactly one Cancel was sent");
            // A second cancel request while the first is still pending.
            await workspace.PreviewCancelAgain();
            Check(!DialogGate.IsBusy(root.XamlRoot)
                    && fixture.Calls.Count(call => call == "Cancel") == 1,
                "a second request neither asks again nor sends a second Cancel");
        }
        finally
        {
            // Releasing in finally lets the held Cancel answer complete even when a check above
            // throws.
            held.TrySetResult();
        }

        // Once the answer arrives the cancellation is no longer pending,
        // and still only one Cancel was sent.
        await WaitUntil(() => !workspace.PreviewCancelPending, "the answer to the cancellation");
        // The gate is cleared only after the pending state ended, so the answer was still held
        // while that state was read.
        fixture.ResponseGate = null;
        Check(fixture.Calls.Count(call => call == "Cancel") == 1,
            "still exactly one Cancel after the answer");
    }

    private static bool Invoke(Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider provider)
    {
        provider.Invoke();
        return true;
    }

    /// <summary>
    /// A refused Reconnect: the failure is said on the page with its time,
    /// its reason and the error code, and a local failure on the next
    /// Reconnect says its own reason and code.
    /// </summary>
    private async Task AuditReconnectFailure(Action<bool, string> Check,
        Func<string, Button> FooterButton, Action<Button> Press, Func<Action, Task> Settle)
    {
        var fixture = preview!.Coordinator;
        var shown = workspace.PreviewReconnectFailure;
        // The time must show as two digit pairs around a colon, as in 14:05. The code line must
        // match the formatted text exactly.
        Check(shown.Visible
                && Regex.IsMatch(shown.Failure, @"\d\d:\d\d")
                && shown.Failure.Contains(Text("installerUxAuthorizationError"), StringComparison.Ordinal)
                && shown.Failure.Contains(Text("installerUxAuthorizationHint"), StringComparison.Ordinal)
                && shown.Code == string.Format(Text("installerTaskErrorCode"), "SSH_AUTHENTICATION_FAILED"),
            "a refused Reconnect says when, why (authorization) and the error code");
        // The next inspection fails with this code. The finally block clears it so later steps
        // inspect normally.
        fixture.InspectFailure = "WSL_DISTRIBUTION_NOT_FOUND";
        try
        {
            await Settle(() => Press(FooterButton(Text("installerHomeReconnect"))));
            shown = workspace.PreviewReconnectFailure;
            Check(shown.Visible && shown.Failure.Contains(Text("installerUxInspectionError"),
                        StringComparison.Ordinal)
                    && shown.Code == string.Format(Text("installerTaskErrorCode"),
                        "WSL_DISTRIBUTION_NOT_FOUND"),
                "a local failure says why with its own code");
        }
        finally
        {
            fixture.InspectFailure = null;
        }
        root.UpdateLayout();
        // ActualHeight above zero means the line was laid out on the page, not only placed in the
        // tree. UpdateLayout runs first so the height is current.
        Check(Mounted<TextBlock>(root).Any(block =>
            block.Text == shown.Failure && block.ActualHeight > 0),
            "the line is on the page");
    }

    /// <summary>The mounted, visible footer button with this label; missing throws.</summary>
    private Button FooterButton(string label) => Mounted<Button>(root).First(button => button.IsLoaded
        && button.Visibility == Visibility.Visible && button.Content as string == label);

    /// <summary>Clicks through the automation peer, as a user or screen reader would.</summary>
    private static void Press(Button button) =>
        (FrameworkElementAutomationPeer.CreatePeerForElement(button)
            .GetPattern(PatternInterface.Invoke) as Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)?.Invoke();

    /// <summary>Presses the button and answers the dialog it presents, within 30 seconds.</summary>
    private async Task<ContentDialog> PressAndWaitForDialog(Button button)
    {
        var opened = new TaskCompletionSource<ContentDialog>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Presented(ContentDialog dialog) => opened.TrySetResult(dialog);
        DialogGate.Presenting += Presented;
        try
        {
            Press(button);
            return await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { DialogGate.Presenting -= Presented; }
    }

    /// <summary>Reads the native snapshot again and reopens the task page, so its footer follows.</summary>
    private async Task RefreshFooter()
    {
        await RefreshNativeObservation(false);
        Render(controller.Snapshot);
        await OpenPreviewPage("tasks");
        await PreviewTurn();
        root.UpdateLayout();
    }

    private List<string> FooterTexts() =>
        workspace.PreviewTaskFooter.Where(button => button.Visible).Select(button => button.Text).ToList();
}

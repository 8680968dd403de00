/*
 * Exercises the maintenance workspace's product selection against a scripted preview coordinator:
 * it toggles module checkboxes, the configuration text and the product version, and then reads the
 * resulting flags and texts. Task completion sources inside the fixture's response gate hold each
 * release lookup open, so a response can be made to arrive after the selection that asked for it
 * has already changed. After each edit the method waits on the selection worker before checking
 * the outcome, and every wait times out after ten seconds. Each finally block clears the gate and
 * releases any held reply.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    // Drives the product selection through rapid edits, delayed and rejected answers, and checks
    // that every result stays correlated with the exact user input that created it.
    private async Task VerifyProductSelectionAsync(PreviewCoordinatorClient fixture, Action<bool, string> check)
    {
        // Each entered/reply pair works as a handshake: the gate sets "entered" once a release
        // lookup reaches it, then holds that lookup until the test completes "reply".
        var firstEntered = new TaskCompletionSource();
        var firstReply = new TaskCompletionSource();
        var secondEntered = new TaskCompletionSource();
        var secondReply = new TaskCompletionSource();
        // Start from a known state in which only the server module can stay checked, so the
        // selections below fully decide what is sent.
        foreach (var (name, module) in modules)
        {
            if (name != "server")
            {
                module.IsChecked = false;
            }
        }
        // Let any check triggered by the reset finish first, so it is neither held by the gate nor
        // counted in reads.
        await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
        var reads = 0;
        // The gate runs for every command but only affects ListProductReleases; the
        // closure-captured counter sends the first lookup to the first pair and every later one to
        // the second pair.
        fixture.ResponseGate = async command =>
        {
            if (command != "ListProductReleases")
            {
                return;
            }
            reads++;
            if (reads == 1)
            {
                firstEntered.TrySetResult();
                await firstReply.Task;
            }
            else
            {
                secondEntered.TrySetResult();
                await secondReply.Task;
            }
        };
        try
        {
            // Four edits in a row with a net result of alchemist alone; speech is turned on and
            // off again so the coalescing check below has something to drop.
            modules["server"].IsChecked = false;
            modules["alchemist"].IsChecked = true;
            modules["speech"].IsChecked = true;
            modules["speech"].IsChecked = false;
            // This runs before any lookup has started, so it shows that edits themselves never
            // lock the module list.
            check(!commandActive && modules.Values.All(m => m.IsEnabled) && deploymentCancel.IsEnabled
                && !apply.IsEnabled, "rapid edits stay interactive and hold only the next step");
            await firstEntered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The first request's input.features array must be exactly ["alchemist"], for example
            // not ["alchemist","speech"], which proves the edits were sent as one final check.
            check(reads == 1 && fixture.LastArguments("ListProductReleases")!.Value
                .GetProperty("input").GetProperty("features").EnumerateArray()
                .Select(v => v.GetString()).SequenceEqual(new[] { "alchemist" }),
                "rapid clicks coalesce into one check of the final selection");
            check(productVersionChoice.IsEnabled && releaseChannel.IsEnabled && !commandActive,
                "an in-flight selection check does not lock the version or channel");
            // Change the selection while the first lookup is still held, then release it, so its
            // answer arrives for a selection that no longer exists.
            modules["alchemist"].IsChecked = false;
            modules["speech"].IsChecked = true;
            firstReply.TrySetResult();
            await secondEntered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // By now the second lookup is waiting, so the first answer has come back; server must
            // still be unchecked and the note must still show the checking text.
            check(!productSelectionValid && modules["server"].IsChecked == false && !apply.IsEnabled
                && productSelectionNote.Text == text("installerProductChecking"),
                "a late response cannot validate or project dependencies for an obsolete selection");
            secondReply.TrySetResult();
            await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
            check(productSelectionValid && modules["server"].IsChecked == true && !modules["server"].IsEnabled
                && modules["speech"].IsEnabled,
                "the latest response includes and locks its required core while keeping optional modules editable");
            // SelectedModules holds only the user's explicit picks, so the auto-included server is
            // absent, while its state text names speech as the requester.
            check(SelectedModules().SequenceEqual(new[] { "speech" })
                && moduleStates["server"].Text.Contains(ModuleName("speech")),
                "automatic dependencies name their requester and are not added to explicit user intent");
            check(ActivationCodeRequired, "an automatically included core still requires activation before preparing resources");
        }
        finally
        {
            // Releasing both replies here stops a timed-out wait above from leaving a lookup
            // blocked for the rest of the run.
            fixture.ResponseGate = null;
            firstReply.TrySetResult();
            secondReply.TrySetResult();
        }

        // Appending a space counts as a settings edit and triggers a fresh selection check without
        // touching any checkbox.
        configuration.Text += " ";
        await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
        check(productSelectionValid && modules["server"].IsChecked == true && !modules["server"].IsEnabled
            && SelectedModules().SequenceEqual(new[] { "speech" }),
            "editing settings restores the dependency projection without changing explicit intent");
        // Baseline count of lookups, used below to show that clearing the selection sends no
        // request.
        var releaseCalls = fixture.Calls.Count(c => c == "ListProductReleases");
        modules["speech"].IsChecked = false;
        await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
        check(modules["server"].IsChecked == false && modules["server"].IsEnabled && SelectedModules().Length == 0,
            "removing the last dependent removes its automatic core selection");
        check(fixture.Calls.Count(c => c == "ListProductReleases") == releaseCalls
            && productSelectionNote.Text == text("installerProductChooseModules") && !apply.IsEnabled,
            "an empty selection gives local guidance without a failing remote request");
        // Checking server explicitly before adding alchemist makes server user intent, so dropping
        // alchemist must leave it checked and enabled.
        modules["server"].IsChecked = true;
        modules["alchemist"].IsChecked = true;
        await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
        modules["alchemist"].IsChecked = false;
        await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
        check(modules["server"].IsChecked == true && modules["server"].IsEnabled
            && SelectedModules().SequenceEqual(new[] { "server" }),
            "an explicitly selected core survives removing an optional feature");

        // The fixture refuses the combination while this flag is set; the finally block resets it
        // so later steps see normal answers.
        fixture.RejectSelection = true;
        try
        {
            modules["speech"].IsChecked = true;
            await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
            check(!productSelectionValid && !apply.IsEnabled && modules.Values.All(m => m.IsEnabled)
                && deploymentCancel.IsEnabled, "an incompatible combination stays editable with next step blocked");
            check(productFailureDetails?.Visibility == Visibility.Visible
                && productFailureOutput.Text.Contains("NO_VERIFIED_COMBINATION"),
                "a compatibility refusal exposes the actual diagnostic code on the same card");
        }
        finally
        {
            fixture.RejectSelection = false;
        }
        // Going back to server alone is a combination the fixture accepts, and that success must
        // clear the earlier failure card.
        modules["speech"].IsChecked = false;
        await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
        check(productFailureDetails?.Visibility == Visibility.Collapsed && productFailureOutput.Text.Length == 0,
            "a successful new selection clears obsolete failure details");

        var entered = new TaskCompletionSource();
        var reply = new TaskCompletionSource();
        // Unlike the first gate, this one holds whatever command arrives first, not only release
        // lookups.
        fixture.ResponseGate = async command =>
        {
            entered.TrySetResult();
            await reply.Task;
        };
        try
        {
            modules["alchemist"].IsChecked = true;
            await entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Pick the combo item whose JSON tag has productVersion "0.5.9"; Single throws unless
            // exactly one item matches.
            productVersionChoice.SelectedItem = productVersionChoice.Items.OfType<ComboBoxItem>()
                .Single(i => Value((JsonElement)i.Tag!, "productVersion") == "0.5.9");
            check(chosenProductVersion == "0.5.9" && !commandActive && !productSelectionValid,
                "a product version can change while the previous combination is being checked");
            // Clear the gate before releasing the reply so the re-check for the new version is not
            // held as well.
            fixture.ResponseGate = null;
            reply.TrySetResult();
            await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
            // Every catalog entry must report 7.5.9, so nothing from the answer for the earlier
            // version may survive.
            check(productSelectionValid && ProductPlanPresentation.Catalog(AvailableRelease, inspection.GetValueOrDefault())
                .All(m => m.Version == "7.5.9"), "the latest version wins over a delayed answer from the old product");
        }
        finally
        {
            fixture.ResponseGate = null;
            reply.TrySetResult();
        }
        // Undo the alchemist selection and wait, leaving the explicit server-only selection set up
        // earlier in this method.
        modules["alchemist"].IsChecked = false;
        await productSelectionWorker.WaitAsync(TimeSpan.FromSeconds(10));
    }
}

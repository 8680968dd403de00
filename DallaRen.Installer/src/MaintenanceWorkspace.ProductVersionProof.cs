using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using WixToolset.BootstrapperApplicationApi;
using WinUIWindow = Microsoft.UI.Xaml.Window;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    private async Task TestProductVersionSelectionAsync(string output)
    {
        // The cast throws before the try block, so a non-preview coordinator fails without writing
        // any proof file.
        var preview = coordinator as PreviewCoordinatorClient ?? throw new InvalidOperationException("PREVIEW_REQUIRED");
        var checks = new List<string>();
        preview.ProductVersionsAvailable = true;
        try
        {
            // Reset to an unread, unsupported history first, so the first check sees the note for
            // an unread catalog and not a leftover state.
            productHistoryState = ProductHistoryState.NotRead;
            productHistorySupported = false;
            RenderProductVersions();
            Check(productSelectionNote.Text == text("installerProductHistoryNotRead"),
                "an unread catalog never claims the source has no history");
            await OpenDeployment(null, "install");
            await Inspect();
            // A first deployment is driven as an install. Otherwise it is an upgrade, and the
            // branch at the FirstDeployment check follows the same split.
            SetAction(FirstDeployment ? "install" : "upgrade");
            SelectPage("installerResources");
            await LoadReleaseCatalog(false);
            if (ActivationCodeRequired) AcceptUpfrontActivation("preview-product-code");
            // Force layout so the Visibility and item checks below see the rendered state.
            workspaceRoot.UpdateLayout();
            Check(productHistoryState == ProductHistoryState.Read &&
                  productHistorySupported &&
                  chosenProductVersion == "0.6.1" &&
                  productSelectionValid,
                "the initial target is the channel recommendation after a completed catalog read");
            Check(productVersionChoice.Items.Count == 4 &&
                  productVersionPanel is { Visibility: Visibility.Visible },
                "the product selector shows published history including unavailable entries");
            Check(productVersionChoice.Items.OfType<ComboBoxItem>().Any(i =>
                    !i.IsEnabled && Value((JsonElement)i.Tag, "productVersion") == "0.4.0"),
                "a missing historical release is visible and unavailable");
            Check(AutomationProperties.GetAutomationId(productVersionChoice) == "ProductVersionChoice",
                "the version selector has a stable automation identity");
            if (FirstDeployment)
            {
                Check(installedProduct.Visibility == Visibility.Collapsed &&
                      productSelectionNote.Visibility == Visibility.Collapsed,
                    "a new install omits the redundant installed-version and success explanation lines");
                Check(planTechnicalDetails?.Visibility == Visibility.Collapsed,
                    "an empty technical-details section is hidden before review");
                Check(productVersionChoice.Items.OfType<ComboBoxItem>().All(i =>
                        !((string)i.Content).Contains(text("installerProductPending"), StringComparison.Ordinal)),
                    "version choices contain version facts rather than repeated instructions");
                await VerifyProductSelectionAsync(preview, Check);
                chosenProductVersion = "0.5.9";
                FillProductChoices(chosenProductVersion);
                await SelectProductVersion();
                Check(productSelectionValid &&
                      ProductPlanPresentation.Catalog(AvailableRelease!, inspection.GetValueOrDefault())
                          .All(m => m.Version == "7.5.9"),
                    "choosing an older product changes every offered module to its pinned version");
                await Plan();
                Check(draft.Plan.HasValue && compositeSummary?.ProductVersion == "0.5.9",
                    "review prepares the selected historical product, not the recommendation");
                Check(planTechnicalDetails?.Visibility == Visibility.Visible &&
                      planOutput.Text.Length > 0,
                    "reviewed technical details remain available");
                // If no ResolveInstallation call was recorded, .Value on the empty nullable
                // throws, which fails the test through the outer catch.
                var request = preview.LastArguments("ResolveInstallation")!.Value;
                var resolve = request.GetProperty("input");
                Check(Value(resolve, "mode") == "product-version" &&
                      Value(resolve, "productVersion") == "0.5.9" &&
                      !resolve.TryGetProperty("pins", out _),
                    "the request specifies an exact product without custom component pins");
            }
            else
            {
                // A whole upgrade owns the product contract.
                Check(WholeProductUpgrade &&
                      ProductPlanPresentation.Catalog(AvailableRelease!, inspection.GetValueOrDefault())
                          .Where(m => m.InstalledVersion.Length > 0)
                          .All(m => modules[m.Id].IsChecked == true && !modules[m.Id].IsEnabled),
                    "whole upgrade keeps and locks every installed feature");
                // Use the same selection code as the live ComboBox events a
                // reviewer can operate.
                chosenProductVersion = "0.5.9";
                // Fill the choices before selecting, so the selection runs against items that
                // contain the chosen version.
                FillProductChoices(chosenProductVersion);
                await SelectProductVersion();
                Check(ProductSelectionBlocked &&
                      !apply.IsEnabled,
                    "a historical downgrade is inspectable but cannot be applied");
                // Select the recommendation again.
                chosenProductVersion = "0.6.1";
                FillProductChoices(chosenProductVersion);
                await SelectProductVersion();
            }

            // Captures whichever version the branch left selected: 0.5.9 for a new install, 0.6.1
            // for an upgrade.
            string enteredCode = chosenProductVersion;
            await LoadReleaseCatalog(true);
            Check(chosenProductVersion == enteredCode && productSelectionValid,
                "refresh preserves the explicit target product");
            Check(planOutput.Text.Length == 0 && planTechnicalDetails?.Visibility == Visibility.Collapsed,
                "refreshing a selection clears and hides the discarded plan details");

            preview.ProductVersionRemoved = true;
            try
            {
                await LoadReleaseCatalog(true);
                // Reached only if the load succeeds. An InvalidOperationException is not a
                // CoordinatorException, so the filter below lets it through to the outer catch.
                throw new InvalidOperationException("removed product was accepted");
            }
            catch (CoordinatorException removedProduct) when (removedProduct.Code == "PRODUCT_VERSION_UNAVAILABLE") { }
            Check(chosenProductVersion == enteredCode && ProductSelectionBlocked && !apply.IsEnabled,
                "a removed selection stays named and blocks installation rather than falling back");
            preview.ProductVersionRemoved = false;
            // Clear the removal flag and reload so later steps start from a valid selection.
            await LoadReleaseCatalog(false);

            // Always switch to the channel that is not currently selected, so the recommendation
            // really changes channel.
            SelectChannel(Selected(releaseChannel, "") == "stable" ? "beta" : "stable");
            await channelLoad;
            Check(chosenProductVersion == "0.6.1" && !draft.Plan.HasValue,
                "changing channel selects its recommendation and discards the prior review");

            // Subscribe before opening the dialog so its presentation cannot be missed. The
            // finally unsubscribes even when the wait times out.
            ContentDialog? details = null;
            var opened = new TaskCompletionSource();
            void Presented(ContentDialog dialog)
            {
                details = dialog;
                opened.TrySetResult();
            }
            DialogGate.Presenting += Presented;
            Task shown;
            try
            {
                shown = ShowProductDetails();
                // If no dialog is presented within 10 seconds, WaitAsync throws TimeoutException
                // and the failure proof is written.
                await opened.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally { DialogGate.Presenting -= Presented; }
            try
            {
                Check(details is not null &&
                      InstallerDialog.Texts(details).Contains("DallaRen 0.6.1") &&
                      InstallerDialog.Texts(details).Contains(ModuleName("server")),
                    "component details name the selected product and its readable module names");
            }
            finally
            {
                // Hide the dialog before awaiting its task. Otherwise the await would wait for
                // someone to close it.
                details?.Hide();
                await shown;
            }

            if (!FirstDeployment)
            {
                SetAction("repair");
                await EnsureReleaseCatalog();
                workspaceRoot.UpdateLayout();
                // A same-version Repair is the current authority's catalogue; a
                // version browser must not manufacture an upgrade latch in it.
                Check(chosenProductVersion == "0.6.0" && productSelectionValid &&
                      !productVersionChoice.IsEnabled &&
                      productSelectionNote.Text == text("installerProductRepair"),
                    "repair remains on the installed product and does not describe an upgrade");
                // Return to an upgrade of 0.6.1 so the tool audit and later checks start from the
                // recommendation.
                SetAction("upgrade");
                chosenProductVersion = "0.6.1";
                await SelectProductVersion();
            }

            if (!FirstDeployment)
            {
                await AuditProductTargetTools(preview, Check);
            }
            else
            {
                Check(!preview.Calls.Contains("PrepareTools"),
                    "new environments do not prepare managed-target tools while browsing versions");
            }

            // With versions unavailable, the preview still answers, so the read completes but
            // reports history as unsupported.
            preview.ProductVersionsAvailable = false;
            await LoadReleaseCatalog(true);
            // History and support are separate facts. An unsupported response
            // is a completed read and never a failed query; a failed request
            // remains distinguishable and cannot prepare a selection.
            Check(productHistoryState == ProductHistoryState.Read &&
                  !productHistorySupported &&
                  productSelectionNote.Text == text("installerProductHistoryUnavailable"),
                "a completed unsupported-history response explains recommendations only");
            // Fault only ListProductReleases with UNKNOWN_METHOD. The finally clears the gate even
            // when the load throws, so later calls are not affected.
            preview.ResponseGate = method => method == "ListProductReleases"
                ? Task.FromException(new CoordinatorException("UNKNOWN_METHOD", null))
                : Task.CompletedTask;
            try { await LoadReleaseCatalog(true); }
            finally { preview.ResponseGate = null; }
            Check(productHistoryState == ProductHistoryState.Unsupported &&
                  productSelectionNote.Text == text("installerProductHistoryUnsupported"),
                "an older coordinator is not mistaken for a release source with no history");
            // Each catalog request is failed in turn. A coordinator outage on either one is
            // expected to surface as PREVIEW_CATALOG_UNAVAILABLE.
            foreach (string method in new[] { "FetchChannel", "ListProductReleases" })
            {
                preview.ResponseGate = name => name == method
                    ? Task.FromException(new CoordinatorException("COORDINATOR_UNAVAILABLE", null))
                    : Task.CompletedTask;
                try
                {
                    await LoadReleaseCatalog(true);
                    throw new InvalidOperationException("catalog failure accepted");
                }
                catch (CoordinatorException failedCatalog) when (failedCatalog.Code == "PREVIEW_CATALOG_UNAVAILABLE") { }
                finally { preview.ResponseGate = null; }
                // Re-render the editor so the control state checked below reflects the failed
                // read.
                RenderDeploymentEditor();
                Check(productHistoryState == ProductHistoryState.Failed &&
                      productSelectionNote.Text == text("installerProductCheckFailed") &&
                      !productVersionChoice.IsEnabled && ProductSelectionBlocked &&
                      !apply.IsEnabled,
                    $"a failed {method} blocks preparation and asks to retry versions");
                // Preparation must never fall back to an unrequested release.
                int resolveCalls = preview.Calls.Count(call => call == "ResolveInstallation");
                try { await PrepareEditorSelection(); throw new InvalidOperationException("failed history fell back to recommendations"); }
                catch (CoordinatorException failedPreparation) when (failedPreparation.Code is "PRODUCT_VERSION_SELECTION_REQUIRED" or "OFFICIAL_CATALOG_UNAVAILABLE") { }
                Check(preview.Calls.Count(call => call == "ResolveInstallation") == resolveCalls,
                    "failed history never resolves a recommended release instead of the explicit version");
            }
            // Restore history availability to prove that one successful read clears the Failed
            // state.
            preview.ProductVersionsAvailable = true;
            await LoadReleaseCatalog(true);
            Check(productHistoryState == ProductHistoryState.Read && productHistorySupported,
                "a successful retry clears the version query failure");
            // Reading product releases is neither consent to install nor to activate.
            Check(preview.ApplyCount == 0 && !preview.Calls.Contains("Activate"),
                "version browsing and review perform no installation or activation");
            // The proof lists every check name that passed, together with the apply count.
            string proof = JsonSerializer.Serialize(new { ok = true, checks, applied = preview.ApplyCount }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(output, proof);
        }
        catch (Exception failure)
        {
            // checks already includes the failing check's name, because Check records the name
            // before throwing.
            string proof = JsonSerializer.Serialize(new { ok = false, error = failure.ToString(), checks, applied = preview.ApplyCount }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(output, proof);
            // Re-raise after the proof is durable.
            throw;
        }

        // Records the name first, so a failure proof ends with the check that failed. A failed
        // check throws immediately and stops the run.
        void Check(bool passed, string name)
        {
            checks.Add(name);
            if (!passed) throw new InvalidOperationException(name);
        }
    }
}

/*
 * Loads the release catalog for the chosen channel from the coordinator, fills the release version
 * picker, works out which module checkboxes start checked, and renders the product information,
 * disk space, advisories, review facts and status text that follow from that state.
 * LoadReleaseCatalog resets the selection, calls FetchChannel with a cancellation source kept in
 * releaseCancellation, and drops the result if the workspace closed or the catalog key or target
 * revision changed during the await. It then calls ApplyCatalogVersion, Invalidate,
 * LoadProductVersions and RenderResource in that order. The render methods share fields such as
 * releaseHint, productSelectionNote, the modules checkboxes and resolvedDownload, and mostly
 * switch element visibility from them. The settingRelease and syncingChoices flags are raised
 * around programmatic changes to the picker and checkboxes and reset in finally blocks, so a throw
 * never leaves them set.
 */
using System.Runtime;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using WindowsMenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using WindowsMenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using WindowsMenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using WindowsMessageDialog = Microsoft.UI.Xaml.Controls.ContentDialog;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Only the first Invalidate uses userEdit. The later version invalidation always passes false,
    /// because that change comes from the load itself.
    /// </summary>
    private async Task LoadReleaseCatalog(bool userEdit = false)
    {
        // Resets selection, outcome and catalog state before the fetch, so a failed or cancelled
        // load leaves no previous catalog marked as loaded.
        CancelProductSelection();
        productHistoryState = ProductHistoryState.Reading;
        productSelectionValid = false;
        lastOutcome = null;
        Invalidate(InvalidationReason.Channel, userEdit);
        ClearDistributionSelection();
        loadedCatalogKey = "";
        newerInstalledModules.Clear();
        // Snapshots of the key, channel and revision, taken before any await, are compared after
        // each await to detect that the inputs changed while the call ran.
        var key = ReleaseCatalogKey;
        var channel = Selected(releaseChannel);
        var revision = targetRevision;
        // Cancels any load still in flight. The new source is only stored inside the try, so the
        // finally block can tell whether this call still owns releaseCancellation.
        releaseCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        try
        {
            releaseCancellation = cancellation;
            RenderCancelActions();
            releaseHint.Text = text("installerSelectionLoading");
            var catalog = await coordinator.CallAsync("FetchChannel", new
            {
                channel,
                offlineDirectory = releaseOffline.Text.Trim(),
                installerVersion = ReleaseVersion.Installer
            }, cancellation.Token);
            // A stale or closed result returns quietly. The finally block still clears ownership
            // and resets the Reading state.
            if (closed || key != ReleaseCatalogKey || revision != targetRevision) return;
            // A true updateRequired flag is turned into INSTALLER_UPDATE_REQUIRED, which the
            // matching catch below turns into the installer update help hint.
            if (catalog.TryGetProperty("updateRequired", out var requiredUpdate) &&
                requiredUpdate.ValueKind == JsonValueKind.True)
                throw new CoordinatorException("INSTALLER_UPDATE_REQUIRED");
            var platformId = Selected(platform);
            // Any transport other than "wsl", ssh included, maps to the "linux" runtime profile.
            var runtimeTransport = Transport == "wsl" ? "windows-wsl2" : "linux";
            var stacks = ReleaseCatalogPresentation.Stacks(catalog, platformId, runtimeTransport);
            // A catalog with no components property is also treated as needing a newer installer.
            if (!catalog.TryGetProperty("components", out _))
                throw new CoordinatorException("INSTALLER_UPDATE_REQUIRED");
            if (Supports("prepare-tools")) await PrepareTools(cancellation.Token);
            // Checked again after PrepareTools, this time including cancellation, because a newer
            // load may have cancelled this source during that await.
            if (closed || cancellation.IsCancellationRequested || key != ReleaseCatalogKey ||
                revision != targetRevision) return;
            // Clone gives an element that stays valid on its own after the parsed response it came
            // from is gone, since the catalog is kept in a field.
            releaseCatalog = catalog.Clone();
            catalogModules = null;
            ClearDistributionSelection();
            resource = null;
            recommendedStacks = ReleaseCatalogPresentation.Recommended(
                catalog,
                Selected(platform),
                Transport == "wsl" ? "windows-wsl2" : "linux");
            recommendedProductVersion = ReleaseCatalogPresentation.ProductVersion(recommendedStacks);
            // settingRelease stays raised while the items are rebuilt and SelectedIndex is set,
            // and is reset even if building an item throws.
            settingRelease = true;
            try
            {
                releaseVersion.Items.Clear();
                foreach (var stack in stacks)
                {
                    var childModules = ReleaseCatalogPresentation.Modules(catalog, stack);
                    // The label uses the version of the "server" module in this stack. When the
                    // stack has no such module, the version is empty.
                    var serverVersion = ProductPlanPresentation.Catalog(childModules, default)
                        .FirstOrDefault(module => module.Id == "server")?.Version ?? "";
                    // An unparseable or missing publishedAt gives an empty date, so the label ends
                    // in "· " with nothing after it.
                    var publishedAt = DateTimeOffset.TryParse(Value(stack, "publishedAt"), out var publication)
                        ? publication.ToString("yyyy-MM-dd") : "";
                    ComboBoxItem item = new()
                    {
                        Content = $"{ModuleName("server")} {serverVersion} · {publishedAt}",
                        Tag = stack
                    };
                    ToolTipService.SetToolTip(item, Value(stack, "id"));
                    releaseVersion.Items.Add(item);
                }
                // The first stack, in the order Stacks returned them, becomes the default
                // selection. An empty list leaves nothing selected, and ApplyCatalogVersion then
                // reports that there is no candidate.
                if (releaseVersion.Items.Count > 0)
                    releaseVersion.SelectedIndex = 0;
            }
            finally
            {
                settingRelease = false;
            }
            // The key is recorded only after the picker is filled, so loadedCatalogKey is
            // non-empty only for a catalog that loaded successfully.
            loadedCatalogKey = key;
            // Only a successful stable load clears stableUnpublished. Other channels leave it as
            // it was.
            if (channel == "stable") stableUnpublished = false;
            ApplyCatalogVersion(true);
            Invalidate(InvalidationReason.Version, userEdit: false);
            await LoadProductVersions(cancellation.Token);
            RenderResource();
        }
        catch (OperationCanceledException)
        {
            // A cancelled load only shows the cancelled hint and is not rethrown to the caller.
            releaseHint.Text = text("installerResourceCancelled");
        }
        catch (CoordinatorException error) when (
            UpdateChannelPolicy.StableUnpublished(channel, error.Code))
        {
            // Errors that the channel policy classifies as an unpublished stable channel are
            // rethrown as STABLE_CHANNEL_UNPUBLISHED, which carries the original code, after the
            // release editor is re-rendered.
            releaseHint.Text = "";
            stableUnpublished = true;
            RenderReleaseEditor();
            throw new CoordinatorException("STABLE_CHANNEL_UNPUBLISHED", error.Code);
        }
        catch (CoordinatorException error) when (error.Code == "INSTALLER_UPDATE_REQUIRED")
        {
            releaseHint.Text = text("installerWorkflowInstallerUpdateHelp");
            throw;
        }
        catch
        {
            // The product history is marked Failed only when this load is still the current one
            // and the history is not already Cancelling or Failed, so a stale failure cannot
            // overwrite newer state.
            if (!closed && key == ReleaseCatalogKey && revision == targetRevision &&
                releaseCancellation == cancellation && productHistoryState is not (
                    ProductHistoryState.Cancelling or ProductHistoryState.Failed))
            {
                productHistoryState = ProductHistoryState.Failed;
                RenderProductVersions();
            }
            // Under the official profile the generic failure hint is left empty. The error is
            // still rethrown in both cases.
            releaseHint.Text = OfficialProfile ? "" : text("installerSelectionLoadFailed");
            throw;
        }
        finally
        {
            // Only the load that still owns releaseCancellation clears it. A Reading state left
            // over here falls back to NotRead, for example after an early stale return. The using
            // statement then disposes the source.
            if (releaseCancellation == cancellation)
            {
                releaseCancellation = null;
                if (productHistoryState == ProductHistoryState.Reading)
                {
                    productHistoryState = ProductHistoryState.NotRead;
                    RenderProductVersions();
                }
            }
            RenderCancelActions();
        }
    }
    /// <summary>
    /// Remote is offered outside the official profile, or before any catalog has loaded, or when
    /// the loaded catalog offers the linux host profile for the selected platform.
    /// </summary>
    private bool RemoteOffered => !OfficialProfile || !releaseCatalog.HasValue ||
        ReleaseCatalogPresentation.OffersHostProfile(
            releaseCatalog.Value, Selected(platform), "linux");

    private void RenderRemoteChoice()
    {
        if (remoteChoice is null) return;
        // An ssh transport that is already chosen keeps the remote option enabled even when the
        // catalog does not offer it. The tooltip explains the choice only when it is unavailable.
        var offered = RemoteOffered || Transport == "ssh";
        remoteChoice.IsEnabled = !commandActive && offered;
        ToolTipService.SetToolTip(remoteChoice, offered
            ? null : text("installerDeploymentRemoteUnavailable"));
    }
    /// <summary>
    /// Picks the module set for the catalog: the recommended stacks under the official profile, or
    /// the stack in the selected picker item's Tag otherwise. Every missing case sets
    /// catalogModules to null, writes a hint and returns early.
    /// </summary>
    private void ApplyCatalogVersion(bool initial)
    {
        if (!releaseCatalog.HasValue)
        {
            catalogModules = null;
            releaseHint.Text = text("installerReleaseNoCandidate");
            return;
        }
        var catalog = releaseCatalog.Value;
        if (OfficialProfile)
        {
            if (recommendedStacks.Length == 0)
            {
                catalogModules = null;
                releaseHint.Text = text(Transport == "ssh"
                    ? "installerCompositeRemoteUnavailable"
                    : "installerCompositeRecommendedUnavailable");
                return;
            }
            catalogModules = ReleaseCatalogPresentation.RecommendedModules(
                catalog, recommendedStacks);
        }
        else
        {
            // Matches only a ComboBoxItem whose Tag is a JsonElement, which is what
            // LoadReleaseCatalog stores for each stack.
            if (releaseVersion.SelectedItem is not ComboBoxItem { Tag: JsonElement selected })
            {
                catalogModules = null;
                releaseHint.Text = text("installerReleaseNoCandidate");
                return;
            }
            catalogModules = ReleaseCatalogPresentation.Modules(catalog, selected);
        }
        resolvedDownload = null;
        ClearDistributionSelection();
        resource = null;
        // A remembered module selection is applied once and then cleared, so later calls do not
        // apply it again.
        if (rememberedCatalogModules is { } remembered)
        {
            syncingChoices = true;
            try
            {
                foreach (var (id, checkbox) in modules)
                    checkbox.IsChecked = remembered.Contains(id);
            }
            finally
            {
                syncingChoices = false;
            }
            rememberedCatalogModules = null;
        }
        if (initial)
        {
            // If nothing is checked, "server" is checked as the starting point, when that checkbox
            // exists.
            if (!modules.Values.Any(checkbox => checkbox.IsChecked == true))
            {
                syncingChoices = true;
                try
                {
                    if (modules.TryGetValue("server", out var agent))
                        agent.IsChecked = true;
                }
                finally
                {
                    syncingChoices = false;
                }
            }
        }
        if (initial)
        {
            // catalogModules is non-null here because each path that nulls it has already
            // returned. The recommendations replace every checkbox state, unchecking ids they do
            // not contain.
            var recommendations = moduleRecommendations.ApplyInitialDefaults(
                ProductPlanPresentation.Catalog(catalogModules.Value, inspection.GetValueOrDefault()),
                modules.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key),
                Action);
            syncingChoices = true;
            try
            {
                foreach (var (id, checkbox) in modules)
                    checkbox.IsChecked = recommendations.Contains(id);
            }
            finally { syncingChoices = false; }
        }
        releaseHint.Text = BrowseHint();
    }
    private void SetReleaseWorking(bool working)
    {
        // Only the flag is stored here. RenderInputLock applies it to the controls.
        releaseWorking = working;
        RenderInputLock();
    }
    private void RenderDownloadSummary()
    {
        if (sizesSection is null) return;
        sizesSection.TitleBlock.Text = text("installerModuleSpace");
        sizesSection.Content.Children.Clear();
        // The second argument is true when an offline directory is set. The plan's resource bytes
        // default to 0 when there is no plan summary.
        foreach (var (label, bytes) in DeploymentFlowPresentation.MeasuredSizes(
            resolvedDownload, releaseOffline.Text.Trim().Length > 0,
            PlanSummary()?.ResourcesBytes ?? 0))
        {
            sizesSection.Content.Children.Add(InstallerParts.FactRow(
                text(label), ByteSize.Format(bytes)));
        }
        // The sizes section and the advisory panel are each hidden when they end up with no rows.
        sizesSection.Visibility = sizesSection.Content.Children.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        if (advisoryPanel is null) return;
        advisoryPanel.Children.Clear();
        foreach (var line in PreflightPresentation.Advisories(resolvedAdvisories, text))
            advisoryPanel.Children.Add(InstallerParts.StatusLine(
                StatusKind.Caution, line));
        advisoryPanel.Visibility = advisoryPanel.Children.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }
    private FrameworkElement BuildReleaseInformation()
    {
        // The section wraps the shared installedProduct, releaseHint and productSelectionNote
        // elements. The failure details are appended only when they exist.
        releaseInformation = InstallerParts.Section(
            text("installerProductDetails"), null,
            installedProduct, releaseHint, productSelectionNote);
        if (productFailureDetails is not null)
            releaseInformation.Content.Children.Add(productFailureDetails);
        AutomationProperties.SetAutomationId(releaseInformation,
            "ReleaseSelectionInformation");
        RenderReleaseInformation();
        return releaseInformation;
    }
    /// <summary>
    /// Cuts the text at the earliest newline (dropped), "。" (kept) or ". " (period kept, space
    /// dropped). For example, "Catalog abc. Details\nmore" ends at index 12, not 20, giving
    /// "Catalog abc.". An empty string gives "".
    /// </summary>
    private static string ReleaseInformationSummary(string value)
    {
        // Keep the immutable catalog identity visible. The complete machine text
        // remains available on demand rather than as an equivalent visible suffix.
        var end = value.Length;
        foreach (var boundary in (string[])["\n", "。", ". "])
        {
            var index = value.IndexOf(boundary, StringComparison.Ordinal);
            if (index >= 0) end = Math.Min(end, index + (boundary == "\n" ? 0 : 1));
        }
        return value[..end].Trim();
    }
    private void RenderReleaseInformation()
    {
        // The summaries are the always-visible short forms. The full texts appear only when they
        // add something beyond the summary.
        var hintText = releaseHint.Text;
        var productText = productSelectionNote.Text;
        releaseHintSummary.Text = ReleaseInformationSummary(hintText);
        productSelectionSummary.Text = ReleaseInformationSummary(productText);
        if (hintRow is not null)
            hintRow.Visibility = hintText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Product details apply only under the official profile and only for the install, upgrade
        // and repair actions.
        var productDetailsActive = OfficialProfile && Action is "install" or "upgrade" or "repair";
        // First-time installation produces the install title and subject. Repeating
        // the absent "not recorded" history under that display name is unhelpful.
        installedProduct.Visibility = productDetailsActive && !FirstDeployment
            ? Visibility.Visible : Visibility.Collapsed;
        if (productFailureDetails is not null)
            productFailureDetails.Visibility = productDetailsActive &&
                productFailureOutput.Text.Length > 0
                    ? Visibility.Visible : Visibility.Collapsed;
        // The full hint is shown only when the summary cut something off. Otherwise the summary
        // already shows the whole text.
        var hintVisible = hintText.Length > 0 && hintText != releaseHintSummary.Text;
        // When product history is unsupported, any non-empty note is shown. Otherwise it is shown
        // only when the summary is visible and shorter than the note.
        var productVisible = productDetailsActive && productText.Length > 0 &&
            (!productHistorySupported || (productSelectionSummary.Visibility == Visibility.Visible &&
                productText != productSelectionSummary.Text));
        releaseHint.Visibility = hintVisible ? Visibility.Visible : Visibility.Collapsed;
        productSelectionNote.Visibility = productVisible
            ? Visibility.Visible : Visibility.Collapsed;
        // The complete catalog identity is useful on demand, not noise before the
        // user has chosen the product. Keep one visible confirmation for it.
        AutomationProperties.SetHelpText(releaseHintSummary, hintText);
        AutomationProperties.SetHelpText(productSelectionSummary, productText);
        ToolTipService.SetToolTip(releaseHintSummary, hintText);
        ToolTipService.SetToolTip(productSelectionSummary, productText);
        if (releaseInformation is null) return;
        releaseInformation.TitleBlock.Text = text("installerProductDetails");
        // The section appears only when the release card is visible and at least one of its parts
        // is visible.
        releaseInformation.Visibility = releaseCard?.Visibility == Visibility.Visible &&
            (installedProduct.Visibility == Visibility.Visible || hintVisible ||
             productVisible || productFailureDetails?.Visibility == Visibility.Visible)
            ? Visibility.Visible : Visibility.Collapsed;
    }
    private FrameworkElement BuildResourceDetails()
    {
        // Both parts start collapsed. RenderDownloadSummary shows them once they have rows.
        sizesSection = InstallerParts.Section(text("installerModuleSpace"), null);
        sizesSection.Visibility = Visibility.Collapsed;
        advisoryPanel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        StackPanel panel = new() { Spacing = 24 };
        panel.Children.Add(sizesSection);
        panel.Children.Add(advisoryPanel);
        return panel;
    }
    private void RenderReviewPane()
    {
        var plan = PlanSummary();
        if (planTechnicalDetails is not null)
            planTechnicalDetails.Visibility = planOutput.Text.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;
        if (detailsSection is not null)
            detailsSection.TitleBlock.Text = text(draft.Plan is null
                ? "installerSelectedModules" : "installerEditorDetails");
        if (beforeSection is not null)
        {
            beforeSection.TitleBlock.Text = text("installerReviewBeforeTitle");
            beforeSection.Content.Children.Clear();
            // The facts are listed only when a plan summary exists. Otherwise the section is
            // emptied and collapsed.
            if (plan is { } planned)
                foreach (var fact in DeploymentFlowPresentation.BeforeYouStart(
                    Transport, compositeSummary?.HasNativeDelivery == true,
                    FirstDeployment, planned.Permission, planned.RequiresBackup,
                    planned.ServiceInterruption, planned.AiRuns))
                    beforeSection.Content.Children.Add(InstallerParts.FactRow(
                        text(fact.TitleKey), text(fact.TextKey)));
            beforeSection.Visibility = beforeSection.Content.Children.Count == 0
                ? Visibility.Collapsed : Visibility.Visible;
        }
        RenderDownloadSummary();
    }
    private void RenderResourcePresentation()
    {
        deploymentLayout.Resources.Visibility = Visibility.Collapsed;
        var plan = PlanSummary();
        // Without a plan there are no risk lines, so the notice falls back to whatever NoticeText
        // returns for an empty list.
        var riskTexts = plan is null
            ? (IReadOnlyList<string>)[]
            : DeploymentFlowPresentation.RiskLines(
                plan.RequiresBackup, plan.ServiceInterruption,
                compositeSummary?.HasNativeDelivery == true, plan.AiRuns, text);
        var discardedNotice = planDiscardedNotice &&
            draft.Plan is null;
        // The plan-discarded notice takes priority over the risk notice whenever no draft plan
        // remains.
        deploymentLayout.Notice.Text = discardedNotice
            ? DeploymentFlowPresentation.WithLabel(text("installerWorkflowPlanDiscarded"), PrimaryLabel())
            : DeploymentFlowPolicy.NoticeText(riskTexts);
        // An empty notice is marked Busy, the discarded notice Info, and a risk notice Caution.
        deploymentLayout.NoticeKind = deploymentLayout.Notice.Text.Length == 0
            ? StatusKind.Busy : discardedNotice
                ? StatusKind.Info
                : StatusKind.Caution;
        var restoreNotHarmful = Action == "restore";
        // Restore counts restore selections and restore items. Every other action counts modules,
        // where a module counts as selectable only if it is allowed and not a plan dependency.
        var selected = restoreNotHarmful ? RestoreSelection().Length : SelectedModules().Length;
        var loadedSelectableModules = restoreNotHarmful
            ? restoreModules.Items.Count > 0
            : modules.Keys.Any(id => ModuleAllowed(id) && !planDependencies.ContainsKey(id));
        var key = CompositeEditorKey();
        // When the editor gives no key, the first matching condition in this chain decides the
        // status. Running commands come first, then blocking operations, target inspection,
        // ownership, outcome, license, activation, product checks, and finally the module status.
        if (key is null)
        {
            if (commandActive)
                key = applying ? "installerApplyChecking"
                    : targetInspectionFresh ? "installerCoordinatorWorking" : "installerUxDetecting";
            else if (HasBlockingOperation())
                key = "installerEditorLocked";
            else if (!targetInspectionFresh)
                key = UsabilityPresentation.RuntimeUnavailable(targetErrorCode)
                    ? UsabilityPresentation.FailureTitle(targetErrorCode)
                    : "installerEditorTargetPending";
            else if (inspection is { } observed &&
                     MaintenancePresentation.IsExternalOrUnowned(observed))
                key = "installerHomeReadOnly";
            else if (ActiveOutcome?.TitleKey is { } activeTitle)
                key = activeTitle;
            else if (LicenseBlocksChange)
                key = "installerEditorLicensePending";
            else if (ActivationCodeMissing)
                key = "installerEditorActivationRequired";
            else if (productSelectionChecking)
                key = "installerProductChecking";
            else if (ProductSelectionBlocked)
                key = SelectedModules().Length == 0
                    ? "installerProductChooseModules"
                    : "installerProductSelectionRequired";
            else
                key = DeploymentFlowPresentation.ModuleStatusKey(draft.Plan is not null,
                    selected, loadedSelectableModules);
        }
        // The module-review-pending key deliberately produces an empty target line.
        deploymentLayout.Target.Text = key == "installerModuleReviewPending"
            ? "" : DeploymentFlowPresentation.Say(key, text, PrimaryLabel());
        RenderReviewPane();
    }
    internal string CompositeFactsText => string.Join("\n", compositeFactLines);
    internal NativeBurnGate BurnGate => burnGate;
    internal bool CompositeNativeRunning => burnGate.CompositeClaimed;
    internal async Task<JsonElement?> InspectDistributionCache()
    {
        // Any failure, cancellation included, yields null. The call is made with
        // CancellationToken.None.
        try
        {
            return await coordinator.CallAsync(
                "InspectDistributionCache", new { }, CancellationToken.None);
        }
        catch (Exception) { return null; }
    }
    internal async Task<string> PurgeDistributionCache()
    {
        try
        {
            // The coordinator result is mapped to a failure key. Any exception reports the purge
            // as skipped instead of throwing.
            return NativeRemovalNotice.PurgeFailureKey(await coordinator.CallAsync(
                "PurgeDistributionCache", new { }, CancellationToken.None));
        }
        catch (Exception)
        {
            return "installerNativeCachePurgeSkipped";
        }
    }
    /// <summary>
    /// Defaults to reporting that no native workflow is pending until a caller assigns a delegate.
    /// </summary>
    internal Func<bool> NativeWorkflowPending { get; set; } = () => false;
    /// <summary>
    /// A copy of setupOptions with the channel and trimmed offline directory replaced by the
    /// current UI values.
    /// </summary>
    internal SetupLaunchOptions CurrentSource =>
        setupOptions with
        {
            Channel = Selected(releaseChannel),
            OfflineDirectory = releaseOffline.Text.Trim()
        };
    private async Task OpenResourceTools()
    {
        ReleaseCatalogDialog dialog = new(coordinator, text, workspaceRoot.XamlRoot,
            Selected(platform), Selected(releaseChannel), releaseOffline.Text.Trim());
        await dialog.Show();
    }
    /// <summary>
    /// Adds nothing when there is no distribution plan digest. If the directory field no longer
    /// matches the directory the digest was made for, it throws a stale-input error instead of
    /// sending a digest for other input. Existing keys are overwritten through the indexer.
    /// </summary>
    private void AddDistributionParameters(Dictionary<string, object?> parameters)
    {
        if (distributionPlanDigest.Length == 0) return;
        if (distributionResourceDirectory != releaseDirectory.Text.Trim())
            throw StaleInput.Changed(StaleInputSite.DistributionDirectory,
                [StaleInputChange.Directory]);
        parameters["distributionPlanDigest"] = distributionPlanDigest;
        parameters["distributionOfflineDirectory"] = distributionOfflineDirectory;
    }
}

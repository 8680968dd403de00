/*
 * Drives the product-version picker of the maintenance workspace. BuildProductVersions wires a
 * combo box whose user selections queue a debounced check. LoadProductVersions and
 * LoadMoreProductVersions page release history from the coordinator's ListProductReleases method
 * into productReleases, and FillProductChoices rebuilds the combo items from that list.
 * SelectProductVersion calls the same method with the chosen version, modules and target, then
 * stores the returned catalog, recommended stacks and plan availability. After each await, results
 * are dropped if the catalog key, target revision, request counter or closed flag changed, so a
 * late response never overwrites newer state.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    private FrameworkElement BuildProductVersions()
    {
        productVersionChoice.HorizontalAlignment = HorizontalAlignment.Stretch;
        productVersionChoice.MinWidth = 144;
        // The automation id gives UI automation a fixed handle on the combo box, and
        // accessibleFields pairs the control with its localization key.
        AutomationProperties.SetAutomationId(productVersionChoice, "ProductVersionChoice");
        accessibleFields.Add((productVersionChoice, "installerProductTarget"));
        lockedInputs.Add(productVersionChoice);
        productDetails = LocalizedButton("installerProductDetails", async () => await ShowProductDetails());
        // Loading further pages goes through Run with a busy key, so the next page is fetched
        // under the workspace's progress handling.
        moreProductVersions = LocalizedButton("installerProductMore", async () =>
            await Run(LoadMoreProductVersions, true, busyKey: "installerProgressWorking"));
        lockedInputs.Add(moreProductVersions);
        // The star column lets the combo box take the remaining width, while the auto column sizes
        // the details button to its content.
        var versionRow = new Grid { ColumnSpacing = 12 };
        versionRow.ColumnDefinitions.Add(new ColumnDefinition());
        versionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        versionRow.Children.Add(productVersionChoice);
        Grid.SetColumn(productDetails, 1);
        versionRow.Children.Add(productDetails);
        productVersionPanel = new() { Spacing = 8 };
        // The failure expander starts collapsed; SetProductFailure shows it only when given
        // non-empty details.
        productFailureDetails = Details("installerProductFailureDetails", productFailureOutput);
        productFailureDetails.Visibility = Visibility.Collapsed;
        productVersionPanel.Children.Add(LabelledField("installerProductTarget", versionRow));
        productVersionPanel.Children.Add(productSelectionSummary);
        productVersionPanel.Children.Add(moreProductVersions);
        // Any write to productSelectionNote.Text, from any method, re-renders the release
        // information without each caller doing it.
        productSelectionNote.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => RenderReleaseInformation());
        productVersionChoice.SelectionChanged += (_, _) =>
        {
            // FillProductChoices sets settingProductVersion while it repopulates the list, so
            // programmatic selection never queues a check. Items whose Tag is not a JsonElement
            // are ignored.
            if (settingProductVersion ||
                productVersionChoice.SelectedItem is not ComboBoxItem { Tag: JsonElement release })
            {
                return;
            }
            chosenProductVersion = Value(release, "productVersion");
            // The choice is marked invalid before the debounced check runs, so nothing treats the
            // old plan as valid for the new version.
            productSelectionValid = false;
            Invalidate(InvalidationReason.Version);
            QueueProductSelection();
        };
        return productVersionPanel;
    }

    private void RenderProductVersions()
    {
        if (productVersionPanel is null) return;
        // The `is` pattern binds to Action only. The panel also shows when history is unsupported
        // but a fallback item was added, for example the recommended version after UNKNOWN_METHOD.
        productVersionPanel.Visibility = OfficialProfile && Action is "install" or "upgrade" or "repair" &&
            (productHistorySupported || productVersionChoice.Items.Count > 0)
            ? Visibility.Visible : Visibility.Collapsed;
        // The version from the target inspection wins; productCurrentVersion, reported by the
        // server in LoadProductVersions, is used only when inspection has none.
        var installed = inspection is { } inspected ? Value(inspected, "productVersion") : "";
        if (installed.Length == 0) installed = productCurrentVersion;
        installedProduct.Text = text(!targetInspectionFresh && installed.Length > 0
            ? "installerProductLastConfirmed" : "installerProductCurrent") + "：" +
            (FirstDeployment ? text("installerNotInstalled")
                : installed.Length > 0 ? "DallaRen " + installed : text("installerProductUnknown"));
        installedProduct.Visibility = FirstDeployment ? Visibility.Collapsed : Visibility.Visible;
        // The summary is hidden when history is unsupported, or once a valid selection exists that
        // is not a whole-product upgrade.
        productSelectionSummary.Visibility = !productHistorySupported ||
            ProductSelection && productSelectionValid && !WholeProductUpgrade
            ? Visibility.Collapsed : Visibility.Visible;
        // Repair, and install over an existing deployment, pin the installed version (see
        // SelectProductVersion), so the combo box is disabled for them.
        productVersionChoice.IsEnabled = ProductSelection && productHistoryState == ProductHistoryState.Read &&
            !commandActive && !releaseWorking && Action != "repair" && (Action != "install" || FirstDeployment);
        if (moreProductVersions is not null)
            moreProductVersions.Visibility = productHistorySupported && productHistoryPage + 1 < productHistoryPages
                ? Visibility.Visible : Visibility.Collapsed;
        if (productDetails is not null)
            productDetails.IsEnabled = catalogModules.HasValue && !releaseWorking;
        // A supported, read history yields null, which leaves the note text written by
        // SelectProductVersion in place.
        var noteKey = productHistoryState switch
        {
            ProductHistoryState.NotRead => "installerProductHistoryNotRead",
            ProductHistoryState.Reading => "installerSelectionLoading",
            ProductHistoryState.Failed => "installerProductCheckFailed",
            ProductHistoryState.Unsupported => "installerProductHistoryUnsupported",
            _ when !productHistorySupported => "installerProductHistoryUnavailable",
            _ => null,
        };
        if (noteKey is not null) productSelectionNote.Text = text(noteKey);
        RenderReleaseInformation();
    }

    /// <summary>
    /// The anonymous object is passed as `input` to ListProductReleases. hostProfile uses the same
    /// Transport mapping as the stack filter in SelectProductVersion, and a preview coordinator
    /// gets a fixed release identity.
    /// </summary>
    private object ProductVersionInput() => new
    {
        mode = "product-version",
        productVersion = chosenProductVersion,
        environment = "",
        platformKind = "windows/amd64",
        productPlatform = platform.Selected(""),
        hostProfile = Transport == "wsl" ? "windows-wsl2" : "linux",
        features = SelectedModules(),
        releaseIdentity = coordinator is PreviewCoordinatorClient ? "preview-installation" : ReleaseSelectionIdentity.Get(),
        action = Action,
        addons = Array.Empty<string>(),
        productDependencies = new Dictionary<string, object>(),
    };

    private async Task LoadProductVersions(CancellationToken cancellation)
    {
        if (!OfficialProfile) return;
        // The key and target revision are captured before awaiting; if either changes meanwhile,
        // the response belongs to a different catalog and is discarded.
        var key = ReleaseCatalogKey;
        var target = targetRevision;
        // The previous choice survives only when the history already loaded came from the same
        // catalog key.
        var keep = productHistoryKey == key ? chosenProductVersion : "";
        // State is reset before the call, so any render during the wait shows the Reading state
        // and an empty list.
        productHistorySupported = false;
        productHistoryState = ProductHistoryState.Reading;
        productSelectionValid = false;
        productReleases.Clear();
        productHistoryPage = productHistoryPages = 0;
        JsonElement response, versions;
        try
        {
            response = await coordinator.CallAsync("ListProductReleases", new
            {
                channel = releaseChannel.Selected(""),
                offlineSource = releaseOffline.Text.Trim(),
                connection = new { target = Target(), credentials = Credentials() },
                page = 0
            }, cancellation);
        }
        catch (CoordinatorException error) when (error.Code is "UNKNOWN_METHOD" or "METHOD_NOT_FOUND")
        {
            // A coordinator without this method leaves productReleases empty, so
            // FillProductChoices shows the recommended version as its single fallback item.
            if (closed || target != targetRevision || key != ReleaseCatalogKey) return;
            productHistoryState = ProductHistoryState.Unsupported;
            chosenProductVersion = recommendedProductVersion;
            FillProductChoices(chosenProductVersion);
            RenderProductVersions();
            return;
        }
        if (closed || target != targetRevision || key != ReleaseCatalogKey) return;
        productHistoryState = ProductHistoryState.Read;
        productHistoryKey = key;
        // Only a JSON literal true counts as supported; `versions` is reused as a scratch variable
        // for both lookups.
        productHistorySupported = response.TryGetProperty("supported", out versions) && versions.ValueKind == JsonValueKind.True;
        ReadProductPage(response);
        var current = inspection is { } inspected ? Value(inspected, "productVersion") : "";
        // A non-empty currentProductVersion from the server overrides the version from inspection.
        if (response.TryGetProperty("currentProductVersion", out versions) && versions.ValueKind == JsonValueKind.String &&
            versions.GetString() is { Length: > 0 } readCurrent) current = readCurrent;
        productCurrentVersion = current;
        // Repair and reinstall keep the installed version; otherwise the earlier choice is kept,
        // or else the recommended version.
        chosenProductVersion = Action == "repair" || (Action == "install" && !FirstDeployment)
            ? current : keep.Length > 0 ? keep : recommendedProductVersion;
        FillProductChoices(chosenProductVersion);
        RenderModuleAvailability();
        RenderProductVersions();
        // In selection mode the chosen version is validated right away, without the debounce.
        if (ProductSelection) await SelectProductVersion(cancellation);
    }

    private void ReadProductPage(JsonElement response)
    {
        // Page fields are overwritten only when present, so a response without them keeps the
        // previous counts.
        if (response.TryGetProperty("pages", out var pages)) productHistoryPages = pages.GetInt32();
        if (response.TryGetProperty("page", out var page)) productHistoryPage = page.GetInt32();
        // Rows are appended with duplicate productVersion values skipped, so overlapping pages
        // don't repeat items. Clone lets each row outlive the response's document.
        if (response.TryGetProperty("releases", out var releases) && releases.ValueKind == JsonValueKind.Array)
            foreach (var row in releases.EnumerateArray())
                if (!productReleases.Any(release => Value(release, "productVersion") == Value(row, "productVersion")))
                    productReleases.Add(row.Clone());
    }

    private void FillProductChoices(string selected)
    {
        // The flag makes SelectionChanged ignore every item change made here; the finally block
        // clears it even if building an item throws.
        settingProductVersion = true;
        try
        {
            productVersionChoice.Items.Clear();
            foreach (var release in productReleases)
            {
                var version = Value(release, "productVersion");
                var unavailableReason = Value(release, "unavailableReason");
                // A version that is both recommended and installed gets both suffixes, then the
                // publication date as yyyy-MM-dd when it parses.
                var label = version +
                    (version == recommendedProductVersion ? " · " + text("installerProductRecommended") : "");
                if (version == productCurrentVersion) label += " · " + text("installerProductInstalled");
                if (DateTimeOffset.TryParse(Value(release, "publishedAt"), out var published))
                    label += " · " + published.ToString("yyyy-MM-dd");
                // Each known reason code maps to one of three messages and any other code to the
                // missing-resources text; such items are disabled below.
                if (unavailableReason.Length > 0)
                    label += " · " + text(unavailableReason switch
                    {
                        "PUBLICATION_NOT_CONFIRMED" => "installerProductNotConfirmed",
                        "ARTIFACT_REVOKED" or "RELEASE_BLOCKED" => "installerProductWithdrawn",
                        "END_OF_SUPPORT" or "DEPRECATED_RELEASE" => "installerProductUnsupported",
                        _ => "installerProductMissingResources",
                    });
                var item = new ComboBoxItem
                {
                    Content = label,
                    ContentTemplate = productVersionLabelTemplate,
                    Tag = release,
                    IsEnabled = unavailableReason.Length == 0,
                };
                ToolTipService.SetToolTip(item, label);
                AutomationProperties.SetName(item, label);
                productVersionChoice.Items.Add(item);
                if (version == selected) productVersionChoice.SelectedItem = item;
            }
            // A selected version missing from the loaded pages gets a synthetic item whose Tag
            // holds only productVersion, so Value still reads it.
            if (productVersionChoice.SelectedItem is null && selected.Length > 0)
            {
                var label = "DallaRen " + selected;
                var fallback = new ComboBoxItem
                {
                    Content = label,
                    ContentTemplate = productVersionLabelTemplate,
                    Tag = JsonSerializer.SerializeToElement(new { productVersion = selected }),
                };
                ToolTipService.SetToolTip(fallback, label);
                AutomationProperties.SetName(fallback, label);
                productVersionChoice.Items.Add(fallback);
                productVersionChoice.SelectedItem = fallback;
            }
        }
        finally { settingProductVersion = false; }
    }

    private async Task LoadMoreProductVersions()
    {
        // Does nothing unless history is supported and another page remains.
        if (!productHistorySupported || productHistoryPage + 1 >= productHistoryPages) return;
        var key = ReleaseCatalogKey;
        var target = targetRevision;
        var response = await coordinator.CallAsync("ListProductReleases", new
        {
            channel = releaseChannel.Selected(""),
            offlineSource = releaseOffline.Text.Trim(),
            connection = new { target = Target(), credentials = Credentials() }, page = productHistoryPage + 1,
        });
        // This call carries no cancellation token, so staleness is checked only through the closed
        // flag, catalog key and target revision.
        if (closed || key != ReleaseCatalogKey || target != targetRevision) return;
        ReadProductPage(response);
        // Refilling with chosenProductVersion keeps the current choice selected across pages.
        FillProductChoices(chosenProductVersion);
        RenderProductVersions();
    }

    private async Task SelectProductVersion(CancellationToken cancellation = default)
    {
        // Each call takes a new request number. Current() turns false once a later call or
        // QueueProductSelection bumps the counter, or on cancel or close.
        var request = ++productCheckRequest;
        bool Current() => !closed && !cancellation.IsCancellationRequested && request == productCheckRequest;
        SetProductFailure("");
        ClearPlanDependencies();
        productSelectionValid = false;
        productSelectionAction = Action;
        productSelectionNote.Text = text("installerProductChecking");
        // For repair and reinstall the version always comes from the inspected installation,
        // whatever was picked.
        if ((Action == "repair" || (Action == "install" && !FirstDeployment)) && inspection is { } current)
        {
            chosenProductVersion = Value(current, "productVersion");
            FillProductChoices(chosenProductVersion);
        }
        if (!ProductSelection || chosenProductVersion.Length == 0)
        {
            productSelectionNote.Text = text("installerProductUnknown");
            return;
        }
        // With no modules selected there is nothing to plan, so the coordinator isn't called and
        // the checking flag is cleared.
        if (SelectedModules().Length == 0)
        {
            productSelectionChecking = false;
            productSelectionNote.Text = text("installerProductChooseModules");
            RenderDeploymentEditor();
            return;
        }
        var version = chosenProductVersion;
        var key = ReleaseCatalogKey;
        var selectedAction = Action;
        var target = targetRevision;
        var draftRevision = draft.Revision;
        productSelectionChecking = true;
        RenderDeploymentEditor();
        try
        {
            // Passing `input` asks ListProductReleases to evaluate this version against the
            // selected modules and target.
            var response = await coordinator.CallAsync("ListProductReleases", new
            {
                channel = releaseChannel.Selected(""),
                offlineSource = releaseOffline.Text.Trim(),
                connection = new { target = Target(), credentials = Credentials() },
                input = ProductVersionInput(),
            }, cancellation);
            if (!Current()) return;
            if (response.TryGetProperty("catalog", out var catalog))
            {
                releaseCatalog = catalog.Clone();
                var stacks = ReleaseCatalogPresentation.Stacks(catalog, platform.Selected(""), Transport == "wsl" ? "windows-wsl2" : "linux");
                // When the catalog lists productReleaseStacks, a stack is kept only if a role not
                // marked "absent" in it maps to a listed stack id. When the list is missing,
                // allowed is null, `?.Overlaps` gives null, `!= false` is true, and every stack is
                // kept.
                HashSet<string> allowed = catalog.TryGetProperty("productReleaseStacks", out var files) && files.ValueKind == JsonValueKind.Array
                    ? files.EnumerateArray().Select(id => id.GetString()).ToHashSet(StringComparer.Ordinal) : null;
                recommendedStacks = stacks.Where(stack =>
                    allowed?.Overlaps(Enum.GetValues<ServerRole>().Where(role => !string.Equals(ProductRoleEvidence.ServerRole(stack, role), "absent", StringComparison.Ordinal))
                        .Select(role => ProductRoleEvidence.ReleaseStackId(version, role))) != false).ToArray();
                catalogModules = ReleaseCatalogPresentation.RecommendedModules(
                    catalog,
                    recommendedStacks);
            }
            if (response.TryGetProperty("availability", out var availability))
            {
                // The selection is valid only when availability carries a plan object; otherwise
                // the explanation goes to the failure expander.
                var planned = availability.TryGetProperty("plan", out var plan) && plan.ValueKind == JsonValueKind.Object;
                DiagnosticJournal.Write(ProductSelectionEvent.From(
                    availability, version, releaseChannel.Selected(""), Transport));
                // Dependencies are ticked only when a catalog was stored, from this or an earlier
                // response.
                if (planned && releaseCatalog is { } selectedCatalog) ProjectProductDependencies(selectedCatalog, plan);
                productSelectionValid = planned;
                if (!planned)
                    SetProductFailure(ReleaseExplanation.Format(availability, text));
                productSelectionNote.Text = productSelectionValid
                    ? text(Action == "repair" ? "installerProductRepair"
                        : WholeProductUpgrade ? "installerProductWholeUpgrade"
                        : "installerProductCombinationFixed")
                    : ReleaseExplanation.ForUser(availability, text, PreflightPresentation.FormatBytes);
            }
            FillProductChoices(chosenProductVersion);
            RenderModuleAvailability();
            RenderProductVersions();
        }
        catch (CoordinatorException error)
        {
            // A stale failure is swallowed. A current one updates the note and details, then is
            // rethrown as a new CoordinatorException with the same code and safe message.
            if (!Current()) return;
            productSelectionNote.Text = text(error.Code == "PRODUCT_VERSION_UNAVAILABLE"
                ? "installerProductUnavailable" : "installerProductCheckFailed");
            SetProductFailure(error.Code);
            throw new CoordinatorException(error.Code, error.SafeMessage, false);
        }
        catch
        {
            if (!Current()) return;
            productSelectionValid = false;
            productSelectionNote.Text = text("installerProductCheckFailed");
            throw;
        }
        finally
        {
            // Only the latest request clears the checking flag; a superseded call leaves it for
            // the newer one.
            if (Current())
            {
                productSelectionChecking = false;
                RenderDeploymentEditor();
            }
        }
    }

    /// <summary>Ticks the modules the selected plan adds that are not installed yet.</summary>
    private void ProjectProductDependencies(JsonElement catalog, JsonElement plan)
    {
        // Only install projects dependencies. The plan is reshaped into a stack-plan element for
        // ReleaseCatalogPresentation.Modules; without an inspection, a default JsonElement is
        // passed.
        if (Action != "install") return;
        var stackPlan = JsonSerializer.SerializeToElement(new
        {
            id = Value(plan, "stackId"),
            components = plan.GetProperty("components"),
            profile = new { target = platform.Selected("") },
        });
        var catalogModules = ReleaseCatalogPresentation.Modules(
            catalog,
            stackPlan);
        var presented = ProductPlanPresentation.Catalog(
            catalogModules, inspection ?? default);
        productSelectionAddsServer = presented.Any(module =>
            module.Id == "server" && module.InstalledVersion.Length == 0 && module.Available);
        // QueueProductSelection returns early while syncingChoices is set, so ticking boxes here
        // doesn't start another check.
        syncingChoices = true;
        try
        {
            foreach (var module in presented.Where(module => module.InstalledVersion.Length == 0 && module.Available))
            {
                if (!modules.TryGetValue(module.Id, out var checkbox)) continue;
                // Boxes the user already ticked are skipped, so only modules added by the plan get
                // dependency reasons.
                if (checkbox.IsChecked == true) continue;
                planDependencies[module.Id] = false;
                checkbox.IsChecked = true;
                // The reason list names every presented module whose DependsOn contains this id,
                // compared ordinally.
                productDependencyReasons[module.Id] = presented
                    .Where(needer => needer.DependsOn.Contains(module.Id, StringComparer.Ordinal))
                    .Select(needer => needer.Id).ToArray();
            }
        }
        finally { syncingChoices = false; }
    }

    /// <summary>Starts one bounded check for the user's settled product selection.</summary>
    private void QueueProductSelection()
    {
        // Bumping the revision restarts a running worker's debounce, and bumping the request
        // counter makes any in-flight SelectProductVersion drop its result.
        if (!ProductSelection || commandActive || syncingChoices) return;
        SetProductFailure("");
        productSelectionRevision++;
        productCheckRequest++;
        productSelectionValid = false;
        productSelectionChecking = true;
        productSelectionNote.Text = text("installerProductChecking");
        RenderDeploymentEditor();
        // A worker that is still running picks up the new revision itself, so none is started
        // beside it.
        if (!productSelectionWorker.IsCompleted) return;
        var cancellation = new CancellationTokenSource();
        productSelectionCancellation = cancellation;
        productSelectionWorker = CheckQueuedProductSelection(cancellation);
    }

    private async Task CheckQueuedProductSelection(CancellationTokenSource cancellation)
    {
        try
        {
            // Debounce loop: the revision is read, then 250 ms pass. If the user changed the
            // choice meanwhile, the loop waits again, so a check runs only after 250 ms without
            // changes. While a command is active it keeps waiting.
            while (!closed && !cancellation.IsCancellationRequested)
            {
                var revision = productSelectionRevision;
                await Task.Delay(250, cancellation.Token);
                if (revision != productSelectionRevision) continue;
                if (!ProductSelection) return;
                if (commandActive) continue;
                var draftRevision = draft.Revision;
                // Coordinator errors were already shown by SelectProductVersion and are ignored
                // here. Other errors are journaled and shown only if the revision is still
                // current.
                try { await SelectProductVersion(cancellation.Token); }
                catch (CoordinatorException) { }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                catch (Exception error)
                {
                    DiagnosticJournal.Write(UnhandledErrorEvent.From("product-selection", error));
                    if (!closed && revision == productSelectionRevision)
                        productSelectionNote.Text = text("installerProductCheckFailed");
                }
                // The worker exits only when no newer revision arrived and the draft did not
                // change during the check; otherwise it checks again.
                if (revision == productSelectionRevision && draftRevision == draft.Revision) return;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally
        {
            // Only the worker that still owns the shared source clears it and the checking flag;
            // its own source is disposed in every case.
            if (ReferenceEquals(productSelectionCancellation, cancellation))
            {
                productSelectionCancellation = null;
                productSelectionChecking = false;
                if (!closed) RenderDeploymentEditor();
            }
            cancellation.Dispose();
        }
    }

    private void CancelProductSelection()
    {
        SetProductFailure("");
        // Bumping both counters makes a running worker and any in-flight check ignore their
        // results. Resetting the worker task lets the next queue start a new worker immediately.
        productSelectionRevision++;
        productCheckRequest++;
        var cancellation = productSelectionCancellation;
        productSelectionCancellation = null;
        cancellation?.Cancel();
        productSelectionWorker = Task.CompletedTask;
        productSelectionChecking = false;
    }

    private void SetProductFailure(string details)
    {
        // Empty details hide the expander, and every call collapses it.
        productFailureOutput.Text = details;
        if (productFailureDetails is not null)
        {
            productFailureDetails.IsExpanded = false;
            productFailureDetails.Visibility = details.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }
        RenderReleaseInformation();
    }

    private static bool OfficialProfile => InstallerLayout.Tier == ReleaseTier.Official;
    private string BrowseHint() => "";
    private JsonElement AvailableRelease => catalogModules ?? resource ?? default;
    /// <summary>
    /// Joins channel, offline source, platform and transport with '|'. A change in any of them
    /// makes the history and check results compare unequal and be discarded.
    /// </summary>
    private string ReleaseCatalogKey => releaseChannel.Selected("") + "|" +
        releaseOffline.Text.Trim() + "|" + platform.Selected("") + "|" + Transport;
    /// <summary>
    /// The `is` pattern applies to Action only, so the catalog is used only for these four actions
    /// once catalog modules exist.
    /// </summary>
    private bool UsesCatalog => catalogModules is not null && Action is "install" or "upgrade" or "rollback" or "repair";
}

/*
 * Builds and maintains the release-selection card: the update-channel picker, the release-version
 * list, the offline source field, the activation field and the resource-package buttons.
 * Programmatic changes to the channel, release and product-version lists are bracketed by the
 * flags settingChannel, settingRelease and settingProductVersion, so their change handlers do not
 * treat them as the operator's choice. A channel or source change goes through
 * CatalogSourceChanged, which drops the loaded catalog, cancels pending loads and invalidates the
 * plan; EnsureReleaseCatalog or LoadChosenChannel then reload it. Upgrade module ticking is
 * tracked across tickedByUpgrade and newerInstalledModules, so that later corrections untick only
 * boxes the upgrade itself ticked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
	private FrameworkElement BuildReleaseEditor()
	{
		releaseChannel.HorizontalAlignment = HorizontalAlignment.Left;
		releaseChannel.VerticalAlignment = VerticalAlignment.Center;
		releaseChannel.MinWidth = 144;
		SyncChannelChoices();
		var picker = new Grid { ColumnSpacing = 12 };
		// Four columns: the channel box, the refresh button, a star spacer that pushes column 3 to
		// the right edge, and column 3, which holds both the packages button and its icon-only
		// twin.
		foreach (var width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
			picker.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
		var channelLabel = InstallerTheme.Text(text("installerUpdateChannel"));
		channelLabel.VerticalAlignment = VerticalAlignment.Center;
		textLabels.Add((channelLabel, "installerUpdateChannel"));
		accessibleFields.Add((releaseChannel, "installerUpdateChannel"));
		AutomationProperties.SetName(releaseChannel, text("installerUpdateChannel"));
		picker.Children.Add(releaseChannel);
		refreshRelease = new Button
		{
			Content = new FontIcon { Glyph = "\uE72C", FontSize = 16, IsTextScaleFactorEnabled = false },
			MinWidth = 32,
			MinHeight = 32,
			Padding = new Thickness(),
			VerticalAlignment = VerticalAlignment.Center
		};
		refreshRelease.Click += async (_, __) => await Run(
			() => LoadReleaseCatalog(true), true, "load-release-catalog", false);
		Grid.SetColumn(refreshRelease, 1);
		picker.Children.Add(refreshRelease);
		packagesButton = LocalizedButton("installerResourcePackages", async () => await OpenResourceTools(), false);
		packagesButton.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(packagesButton, 3);
		picker.Children.Add(packagesButton);
		// Both package controls go into lockedInputs, as does the icon below.
		lockedInputs.Add(packagesButton);
		packagesIcon = new Button
		{
			Content = new FontIcon { Glyph = "\uE8B7", FontSize = 16, IsTextScaleFactorEnabled = false },
			MinWidth = 32,
			MinHeight = 32,
			Padding = new Thickness(),
			VerticalAlignment = VerticalAlignment.Center,
			Visibility = Visibility.Collapsed
		};
		// The button and this icon share column 3; ArrangeChannelRow shows at most one of them,
		// depending on the card width.
		packagesIcon.Click += async (_, __) => await OpenResourceTools();
		Grid.SetColumn(packagesIcon, 3);
		picker.Children.Add(packagesIcon);
		lockedInputs.Add(packagesIcon);

		hintRow = new Grid { ColumnSpacing = 8, Visibility = Visibility.Collapsed };
		hintRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		hintRow.ColumnDefinitions.Add(new ColumnDefinition());
		if (InstallerParts.Badge(StatusKind.Info, 16) is FrameworkElement badge)
		{
			badge.VerticalAlignment = VerticalAlignment.Top;
			hintRow.Children.Add(badge);
		}
		Grid.SetColumn(releaseHintSummary, 1);
		hintRow.Children.Add(releaseHintSummary);
		((DependencyObject)releaseHint).RegisterPropertyChangedCallback(TextBlock.TextProperty,
			delegate { RenderReleaseInformation(); });

		releaseVersion.HorizontalAlignment = HorizontalAlignment.Left;
		releaseVersion.VerticalAlignment = VerticalAlignment.Center;
		releaseVersion.MinWidth = 144;
		versionLabel = InstallerTheme.Text(text("installerSelectionVersion"));
		versionLabel.VerticalAlignment = VerticalAlignment.Center;
		textLabels.Add((versionLabel, "installerSelectionVersion"));
		accessibleFields.Add((releaseVersion, "installerSelectionVersion"));
		AutomationProperties.SetName(releaseVersion, text("installerSelectionVersion"));
		versionRow = new Grid { ColumnSpacing = 12 };
		versionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		versionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		versionRow.Children.Add(versionLabel);
		Grid.SetColumn(releaseVersion, 1);
		versionRow.Children.Add(releaseVersion);
		releaseOffline.Text = setupOptions.OfflineDirectory;
		var manualSource = new StackPanel { Spacing = 12 };
		manualSource.Children.Add(LabelledField("installerReleaseOffline", releaseOffline));
		var details = Details("installerSelectionSource", manualSource);
		advancedRow = details;
		channelField = new StackPanel { Spacing = 8 };
		channelField.Children.Add(channelLabel);
		channelField.Children.Add(picker);
		licenseChannelRow = new Grid { ColumnSpacing = 16, RowSpacing = 12 };
		licenseChannelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		licenseChannelRow.ColumnDefinitions.Add(new ColumnDefinition());
		licenseChannelRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		licenseChannelRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		licenseChannelRow.Children.Add(BuildUpfrontActivation());
		licenseChannelRow.Children.Add(channelField);
		// The card's sections are given in display order: activation and channel, product
		// versions, the hint, the release version, then the collapsible manual source.
		releaseCard = InstallerParts.Card(licenseChannelRow, BuildProductVersions(), hintRow, versionRow, details);
		releaseCard.SizeChanged += (_, e) => ArrangeChannelRow(e.NewSize.Width);
		releaseChannel.SelectionChanged += (_, __) =>
		{
			// Set while SyncChannelChoices rebuilds the items, whose selection reset must not
			// count as a choice.
			if (settingChannel) return;
			// The order matters: the preference is remembered first, the stale catalog is then
			// dropped, and only then may the new channel's catalog load.
			ChannelChosen(); CatalogSourceChanged(true); LoadChosenChannel();
		};
		((DependencyObject)releaseOffline).RegisterPropertyChangedCallback(TextBox.TextProperty,
			delegate { CatalogSourceChanged(true); });
		releaseVersion.SelectionChanged += (_, __) =>
		{
			// Skips the resets caused when CatalogSourceChanged clears the list.
			if (settingRelease) return;
			ApplyCatalogVersion(false);
			Invalidate(InvalidationReason.Version, true);
			RenderResource();
		};
		return releaseCard;
	}

	// Below 560px, while the activation field is shown, the channel field
	// moves to the second row and spans both columns.
	private void ArrangeChannelRow(double cardWidth)
	{
		// The layout part needs all three elements; the package-button part below runs even when
		// they are missing.
		if (licenseChannelRow != null && channelField != null && upfrontActivationField != null)
		{
			var present = upfrontActivationField.Visibility == Visibility.Visible;
			// Example: with activation visible, width 500 is stacked (row 1, column 0, span 2, row
			// spacing 12), while width 700 is not (row 0, column 1, span 1, spacing 0). With
			// activation hidden, the field sits in row 0, column 0 and spans both columns.
			var stacked = present && cardWidth < 560;
			licenseChannelRow.RowSpacing = stacked ? 12 : 0;
			Grid.SetColumn(channelField, present && !stacked ? 1 : 0);
			Grid.SetRow(channelField, stacked ? 1 : 0);
			Grid.SetColumnSpan(channelField, present && !stacked ? 1 : 2);
		}

		var compact = DeploymentFlowPolicy.ChannelRowCompact(cardWidth);
		var showItemPackages = !OfficialProfile;
		if (packagesButton == null || packagesIcon == null) return;
		// Under the official profile neither package control is shown; otherwise a compact width
		// swaps the labelled button for the icon.
		packagesButton.Visibility = showItemPackages && !compact ? Visibility.Visible : Visibility.Collapsed;
		packagesIcon.Visibility = showItemPackages && compact ? Visibility.Visible : Visibility.Collapsed;
		packagesButton.HorizontalAlignment = packagesIcon.HorizontalAlignment = HorizontalAlignment.Right;
	}

	// Replacing the collection resets the selection, which must not read as
	// the operator's choice; a catalog loaded for a different channel is
	// dropped by CatalogSourceChanged.
	private void SyncChannelChoices()
	{
		var choices = UpdateChannelPolicy.Choices(InstallerLayout.Tier);
		// An unchanged list returns here, so a repeated render keeps the current selection.
		if (channelChoices.SequenceEqual(choices)) return;
		var previous = Selected(releaseChannel);
		var initial = UpdateChannelPolicy.Initial(
			chosenChannel ?? setupOptions.Channel, InstallerLayout.Tier, true);
		settingChannel = true;
		try
		{
			releaseChannel.Items.Clear();
			foreach (var item in choices)
				Option(releaseChannel, item, UpdateChannelPolicy.LabelKey(item));
			releaseChannel.SelectedItem = releaseChannel.Items.OfType<ComboBoxItem>()
				.First(i => (string?)i.Tag == initial);
		}
		finally { settingChannel = false; }
		channelChoices = choices;
		// An empty previous selection, as on the first build, does not reset the catalog; neither
		// does a rebuild that keeps the same channel.
		if (previous.Length > 0 && previous != initial) CatalogSourceChanged();
	}

	// Only an explicit choice is remembered as a preference.
	private void ChannelChosen()
	{
		var selected = Selected(releaseChannel);
		if (selected.Length == 0) return;
		chosenChannel = selected;
		// Under the preview coordinator the choice is kept only for this session and is not
		// persisted.
		if (coordinator is PreviewCoordinatorClient) return;
		try { Program.RememberChannel(selected); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
			or ArgumentException or InvalidDataException or JsonException)
		{
			// The error code and detail are cleared before the feedback is shown. Failures of any
			// type other than the listed ones propagate to the caller.
			lastErrorCode = "";
			lastErrorDetail = "";
			ShowFeedbackKeys("installerChannelSaveFailed", "installerChannelSaveFailedHint",
				InfoBarSeverity.Error);
		}
	}

	/// <summary>
	/// The Preview members expose the current texts and actions for the preview coordinator client.
	/// </summary>
	internal string PreviewReleaseHint => releaseHint.Text;
	internal string PreviewEnvironmentNameText => environmentName.Text;
	internal string PreviewReviewAction => FirstDeployment ? "install" : "upgrade";
	internal (string Summary, string Next) PreviewTaskTexts => (operationSummary.Text, operationNext.Text);

	public Task PreviewUpdateReview(string action = "upgrade")
	{
		// Only the preview coordinator may drive this; any other coordinator gets
		// InvalidOperationException.
		if (coordinator is not PreviewCoordinatorClient) throw new InvalidOperationException("PREVIEW_REQUIRED");
		// The server module is ticked only when its box exists, and planning runs inside Run like
		// an operator action.
		return Run(async () => { SetAction(action); if (modules.TryGetValue("server", out var server)) server.IsChecked = true; await Plan(); }, true);
	}

	private void RenderReleaseEditor()
	{
		SyncChannelChoices();
		RenderProductVersions();
		// The official profile hides the version row, the manual source, the package settings and
		// the base resource fields.
		var official = OfficialProfile ? Visibility.Collapsed : Visibility.Visible;
		if (versionRow != null) versionRow.Visibility = official;
		if (advancedRow != null) advancedRow.Visibility = official;
		if (packageSettings != null) packageSettings.Visibility = official;
		if (baseResourceFields != null) baseResourceFields.Visibility = official;
		ArrangeChannelRow(releaseCard?.ActualWidth ?? 0);
		// The card appears only for actions that need a release: install, upgrade, rollback and
		// repair.
		if (releaseCard != null) releaseCard.Visibility = Action is "install" or "upgrade" or "rollback" or "repair"
			? Visibility.Visible : Visibility.Collapsed;
		if (refreshRelease != null)
		{
			// Icon-only buttons get their accessible name and tooltip again on each render, so a
			// language change reaches them too.
			var label = text("installerSelectionRefresh");
			AutomationProperties.SetName(refreshRelease, label);
			ToolTipService.SetToolTip(refreshRelease, label);
		}
		if (packagesIcon != null)
		{
			var label = text("installerResourcePackages");
			AutomationProperties.SetName(packagesIcon, label);
			ToolTipService.SetToolTip(packagesIcon, label);
		}
		foreach (var item in releaseChannel.Items.OfType<ComboBoxItem>().Where(i => (string?)i.Tag == "stable"))
			item.Content = text(UpdateChannelPolicy.SetupLabelKey("stable", !stableUnpublished));
		RenderReleaseInformation();
	}

	// Installed modules whose version differs from the catalog's and that the
	// newer deployment covers are recorded; the boxes the upgrade ticked for
	// them are cleared again.
	private void MarkNewerInstalled((bool WholeProduct, IReadOnlySet<string> Modules) newer)
	{
		// Example: a module installed at 1.2 and listed at 1.3 is recorded if the whole product or
		// that module is covered; one installed at 1.3 and listed at 1.3 is not.
		foreach (var module in ProductPlanPresentation.Catalog(AvailableRelease, inspection.GetValueOrDefault()))
			if (module.InstalledVersion.Length > 0 && module.Version.Length > 0 && module.Version != module.InstalledVersion
				&& (newer.WholeProduct || newer.Modules.Contains(module.Id))) newerInstalledModules.Add(module.Id);
		syncingChoices = true;
		try
		{
			foreach (var (id, box) in modules)
				if (newerInstalledModules.Contains(id) && tickedByUpgrade.Contains(id)) box.IsChecked = false;
		}
		finally { syncingChoices = false; }
		// Clearing the record means a later call cannot untick boxes the operator has since
		// ticked.
		tickedByUpgrade.Clear();
		RenderModuleAvailability();
	}

	// For an upgrade, ticks exactly the installed, available modules whose
	// catalog version differs from the installed one, once the catalog is known.
	private void TickInstalledForUpgrade()
	{
		if (!tickInstalledForUpgrade) return;
		// The one-shot flag is consumed before the checks, so it is spent even when the action is
		// not upgrade or no catalog is loaded yet.
		tickInstalledForUpgrade = false;
		if (Action != "upgrade" || catalogModules == null) return;
		// A whole-product upgrade selects no individual modules; only availability is redrawn.
		if (WholeProductUpgrade) { RenderModuleAvailability(); return; }
		syncingChoices = true;
		try
		{
			// Example: installed 1.2 with catalog 1.3 and available is ticked; installed 1.3 with
			// catalog 1.3, a module not installed, or one in newerInstalledModules is not.
			var ticked = ProductPlanPresentation.Catalog(AvailableRelease, inspection.GetValueOrDefault())
				.Where(m => m.InstalledVersion.Length > 0 && m.Available
					&& m.Version.Length > 0 && m.Version != m.InstalledVersion
					&& !newerInstalledModules.Contains(m.Id))
				.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
			// Each box is set, so a box outside the ticked set is cleared even if the operator
			// ticked it.
			foreach (var (id, box) in modules) box.IsChecked = ticked.Contains(id);
			tickedByUpgrade.Clear();
			foreach (var id in ticked) tickedByUpgrade.Add(id);
		}
		finally { syncingChoices = false; }
		// Changing the module selection voids any chosen distribution and resolved download.
		ClearDistributionSelection();
		resolvedDownload = null;
		Invalidate(InvalidationReason.Modules, false);
		RenderResource();
		RenderDeploymentEditor();
	}

	private void CatalogSourceChanged(bool userEdit = false)
	{
		// This runs before the settingRelease guard, so the newer-installed record is cleared even
		// during programmatic release changes.
		newerInstalledModules.Clear();
		if (settingRelease) return;
		// Product version history survives only while the catalog key is unchanged; a new key
		// clears the chosen version and the list.
		if (productHistoryKey != ReleaseCatalogKey)
		{
			chosenProductVersion = "";
			productHistorySupported = false;
			productHistoryState = ProductHistoryState.NotRead;
			productSelectionValid = false;
			productReleases.Clear();
			settingProductVersion = true;
			try { productVersionChoice.Items.Clear(); }
			finally { settingProductVersion = false; }
		}
		// The selection is saved before catalogModules is cleared, so it can be restored once a
		// new catalog loads.
		if (catalogModules != null) rememberedCatalogModules = SelectedModules();
		CancelProductSelection();
		// Cancelling first stops an in-flight load from filling in the catalog that is about to be
		// cleared.
		releaseCancellation?.Cancel();
		// An empty loadedCatalogKey never equals a real key, so EnsureReleaseCatalog loads again.
		loadedCatalogKey = ""; catalogModules = null; releaseCatalog = null;
		settingRelease = true;
		try { releaseVersion.Items.Clear(); }
		finally { settingRelease = false; }
		ClearDistributionSelection(); resource = null; resolvedDownload = null;
		Invalidate(InvalidationReason.Source, userEdit); RenderResource();
	}

	// On the resources page, with a fresh target inspection and an action that
	// prepares resources, the catalog for the chosen channel is loaded at once.
	private void LoadChosenChannel()
	{
		// The load task is kept in channelLoad; otherwise loading waits for EnsureReleaseCatalog
		// to be called later.
		if (targetInspectionFresh && CurrentPage == "installerResources"
			&& DeploymentFlowPresentation.PreparesResources(Action))
			channelLoad = Run(EnsureReleaseCatalog);
	}

	private void ClearDistributionSelection()
	{
		distributionPlanDigest = ""; distributionResourceDirectory = "";
		selectedDistribution = null; compositeSummary = null; toolUpdateOffer = null;
		// The hint falls back to the browse text only when a catalog is loaded.
		if (catalogModules != null) releaseHint.Text = BrowseHint();
	}

	private async Task EnsureReleaseCatalog()
	{
		if (Action is not ("install" or "upgrade" or "rollback" or "repair")) return;
		// A catalog already loaded for this key is reused; only the product version is selected
		// again, if the action changed since that selection was made.
		if (loadedCatalogKey != ReleaseCatalogKey) await LoadReleaseCatalog(false);
		else if (ProductSelection && productSelectionAction != Action)
			await SelectProductVersion(CancellationToken.None);
	}
}

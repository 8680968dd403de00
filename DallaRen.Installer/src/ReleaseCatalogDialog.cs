/*
 * Runs a dialog that loads a release channel's catalog from the coordinator, lists the profiles
 * built for the target platform, and lets the user pick modules and preview, download, export or
 * import a resource package. Load fills catalogStacks and the profile list, and selecting a
 * profile rebuilds the module checkboxes; package actions then look up a stack from that catalog.
 * Shared state ties the steps together: revision is bumped whenever inputs change or the dialog
 * closes, and async work drops its result if revision moved. The working flag blocks overlapping
 * operations, packagePreview caches the preview whose selectionDigest later download or export
 * calls send, and packageCancellation lets the stop button and closing cancel the running call.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal sealed class ReleaseCatalogDialog
{
    private readonly ICoordinatorClient coordinator;
    /// <summary>
    /// Maps a resource key to display text; every label, message and button caption goes through
    /// it.
    /// </summary>
    private readonly Func<string, string> text;
    private readonly string targetPlatform;
    private readonly ProgressDisplay progress;
    private readonly ContentDialog dialog;
    private readonly InstallerComboBox channel = new();
    private readonly InstallerComboBox profile = new();
    private readonly TextBox offline = new();
    private readonly TextBox details = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 200 };
    /// <summary>
    /// Regenerated each time work starts; progress callbacks compare their captured copy against it
    /// so samples from an earlier operation are dropped.
    /// </summary>
    private string progressId = "";
    private readonly StackPanel moduleChoices = new() { Spacing = 8 };
    /// <summary>
    /// Checkboxes keyed by module id, rebuilt for each selected profile; SelectedModules reads the
    /// checked keys.
    /// </summary>
    private readonly Dictionary<string, CheckBox> resourceModules = [];
    private readonly TextBox packageOutput = new();
    private readonly List<Button> packageButtons = [];
    private Button? loadButton;
    /// <summary>
    /// True from SetWorking(true) to SetWorking(false); Load and ResourcePackageAction return at
    /// once while it is set.
    /// </summary>
    private bool working;
    /// <summary>
    /// Bumped by Reset and on closing; async methods capture it before awaiting and discard their
    /// result if it has changed since.
    /// </summary>
    private int revision;
    private readonly string preferredProfile;
    private Button? stopButton;
    /// <summary>
    /// Cloned result of the last preview call, cleared whenever channel, offline folder, profile,
    /// modules or output text change, so download and export never reuse a digest for a different
    /// selection.
    /// </summary>
    private JsonElement? packagePreview;
    /// <summary>
    /// Token source of the running operation, or null when idle; cancelled by the stop button and
    /// by closing the dialog.
    /// </summary>
    private CancellationTokenSource? packageCancellation;
    /// <summary>
    /// When null, new module checkboxes default to checking only "server"; otherwise an id is
    /// checked if it appears in this list.
    /// </summary>
    private string[]? preferredModules;
    /// <summary>
    /// Cloned stacks from the last fetch for every target; PackageStack searches this, not the
    /// combo box.
    /// </summary>
    private JsonElement[] catalogStacks = [];

    public ReleaseCatalogDialog(ICoordinatorClient coordinator, Func<string, string> text, XamlRoot root,
        string targetPlatform, string defaultChannel = "stable", string defaultOfflineDirectory = "", string preferredProfile = "",
        string[]? defaultModules = null)
    {
        this.coordinator = coordinator;
        this.text = text;
        progress = new ProgressDisplay(text);
        this.targetPlatform = targetPlatform;
        preferredModules = defaultModules;
        this.preferredProfile = preferredProfile;
        List<DialogPart> parts = [];
        foreach (var value in UpdateChannelPolicy.Choices(InstallerLayout.Tier))
            channel.Items.Add(new ComboBoxItem { Content = text(UpdateChannelPolicy.LabelKey(value)), Tag = value });
        // First requires the value from UpdateChannelPolicy.Initial to be among the Choices added
        // above; otherwise it throws.
        channel.SelectedItem = channel.Items.OfType<ComboBoxItem>().First(i => (string?)i.Tag
            == UpdateChannelPolicy.Initial(defaultChannel, InstallerLayout.Tier, true));
        offline.Text = defaultOfflineDirectory;
        parts.Add(InstallerDialog.Field(text("installerUpdateChannel"), channel));
        parts.Add(InstallerDialog.Field(text("installerReleaseOffline"), offline));
        loadButton = InstallerTheme.Button(text("installerReleaseLoad"), async () => await Load());
        loadButton.HorizontalAlignment = HorizontalAlignment.Left;
        parts.Add(new DialogPart(loadButton));
        parts.Add(InstallerDialog.Field(text("installerReleaseProfile"), profile));
        AddResourceControls(parts);
        parts.Add(new DialogPart(progress));
        AutomationProperties.SetName(details, text("installerDetails"));
        parts.Add(new DialogPart(details));
        dialog = InstallerDialog.Create(root, Title(), DialogKind.Info, parts, null, text("installerClose"));
        // Channel and offline-folder changes make the catalog stale, so profiles are cleared; a
        // profile change keeps the list but rebuilds modules.
        channel.SelectionChanged += (_, _) => Reset(true);
        profile.SelectionChanged += (_, _) => { RenderResourceModules(); Reset(false); };
        offline.TextChanged += (_, _) => Reset(true);
        // Bumping revision here makes any pending Load or package result be ignored, and the
        // cancel stops the running coordinator call.
        dialog.Closing += (_, _) =>
        {
            revision++;
            packageCancellation?.Cancel();
        };
    }

    internal IReadOnlyList<string> PreviewProfiles =>
        profile.Items.OfType<ComboBoxItem>().Select(item => item.Content as string ?? "").ToArray();

    internal bool PreviewLoadEnabled => loadButton?.IsEnabled ?? false;

    internal bool PreviewStopVisible => stopButton?.Visibility == Visibility.Visible;

    internal string PreviewCloseText => dialog.CloseButtonText;

    internal string PreviewDetails => details.Text;

    internal Task PreviewLoad() => Load();

    private string Title()
    {
        // Reuses the resource-packages label without its trailing ellipsis, so "X…" becomes "X".
        return text("installerResourcePackages").TrimEnd('…');
    }

    public ContentDialog Dialog => dialog;

    private static string Selected(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// With catalog false only in-flight results and the cached preview are invalidated; true also
    /// empties the profile list.
    /// </summary>
    private void Reset(bool catalog)
    {
        revision++;
        packagePreview = null;
        if (catalog) profile.Items.Clear();
    }

    public async Task Show()
    {
        // Load runs each time the dialog opens, so the catalog is fetched without the user
        // pressing the load button.
        dialog.Opened += async (_, _) => await Load();
        await DialogGate.ShowAsync(dialog);
    }

    private async Task Load()
    {
        if (working) return;
        // Reset runs before revision is captured, so current equals the freshly bumped value and
        // only later changes invalidate this load.
        Reset(true);
        var current = revision;
        using var cancellation = new CancellationTokenSource();
        packageCancellation = cancellation;
        SetWorking(true);
        var request = progressId;
        // Samples are marshalled onto the progress control's dispatcher and shown only while this
        // same operation is still running.
        using var telemetry = CoordinatorProgressScope.Begin(sample => progress.DispatcherQueue.TryEnqueue(() =>
        {
            if (working && request == progressId) progress.Report(sample);
        }));
        try
        {
            var result = await coordinator.CallAsync("FetchChannel", new
            {
                channel = Selected(channel),
                offlineDirectory = offline.Text.Trim(),
                installerVersion = ReleaseVersion.Installer
            }, cancellation.Token);
            // Channel or folder changed, or the dialog closed, during the fetch; the result is
            // discarded without touching the UI.
            if (current != revision) return;
            // The coordinator says this installer is too old; only the minimum version is shown
            // and the profile list stays empty.
            if (result.TryGetProperty("updateRequired", out var required) && required.ValueKind == JsonValueKind.True)
            {
                details.Text = text("installerReleaseInstallerUpdate") + " "
                    + result.GetProperty("minimumInstallerVersion").GetString();
                return;
            }
            // Clone lets the elements outlive the JSON document behind the call result.
            catalogStacks = result.GetProperty("stacks").EnumerateArray().Select(s => s.Clone()).ToArray();
            // Stacks for other targets are skipped; the rest are grouped by (profile id, host
            // profile) so each pair becomes one combo box entry.
            var groups = catalogStacks
                .Where(s => s.GetProperty("profile").GetProperty("target").GetString() == targetPlatform)
                .GroupBy(s => (
                    Id: s.GetProperty("profile").GetProperty("id").GetString() ?? "",
                    Host: s.GetProperty("profile").GetProperty("hostProfile").GetString() ?? ""))
                .ToArray();
            foreach (var group in groups)
            {
                // The stack with the most selectedFeatures represents the group, so its profile's
                // features become the offered modules.
                var selected = group.OrderByDescending(s => s.GetProperty("profile").GetProperty("selectedFeatures").GetArrayLength()).First();
                var profileJson = selected.GetProperty("profile").Clone();
                profile.Items.Add(new ComboBoxItem
                {
                    Content = ReleaseCatalogPresentation.ProfileLabel(group.Key.Host, group.Key.Id,
                        groups.Count(other => other.Key.Host == group.Key.Host), text),
                    Tag = profileJson
                });
            }
            // Prefers the profile whose id matches preferredProfile, else the first; the selection
            // change then renders the module checkboxes.
            if (profile.Items.Count > 0)
                profile.SelectedItem = profile.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => ((JsonElement)i.Tag).GetProperty("id").GetString() == preferredProfile)
                    ?? profile.Items[0];
            details.Text = text(profile.Items.Count > 0 ? "installerReleaseLoaded" : "installerReleaseNoCandidate");
        }
        catch (OperationCanceledException)
        {
            details.Text = text("installerResourceCancelled");
        }
        catch (CoordinatorException exception)
        {
            details.Text = ResourcePackageFailure.Message(exception.Code, text);
        }
        catch
        {
            details.Text = text("installerCoordinatorRefreshFailed");
        }
        finally
        {
            // Runs before the using block disposes the token source, so the stop button never
            // cancels a disposed source.
            packageCancellation = null;
            SetWorking(false);
        }
    }

    /// <summary>
    /// Locks or unlocks every input together; a new progress id is made only when starting, so the
    /// stop update reuses the running id.
    /// </summary>
    private void SetWorking(bool value)
    {
        working = value;
        if (value) progressId = Guid.NewGuid().ToString("N");
        progress.Update(progressId, "installerProgressWorking", value);
        foreach (var button in packageButtons) button.IsEnabled = !value;
        foreach (var box in resourceModules.Values) box.IsEnabled = !value;
        packageOutput.IsEnabled = !value;
        channel.IsEnabled = profile.IsEnabled = offline.IsEnabled = !value;
        if (loadButton is not null) loadButton.IsEnabled = !value;
        if (stopButton is not null) stopButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        // While working, closing doubles as stop, matching the Closing handler that cancels the
        // token.
        dialog.CloseButtonText = text(value ? "installerResourceStopAndClose" : "installerClose");
    }

    private string ModuleLabel(string id)
    {
        var module = MaintenancePresentation.Modules.FirstOrDefault(m => m.Id == id);
        // Ids without a known module fall back to the raw id.
        return module is null ? id : text(module.LabelKey);
    }

    /// <summary>
    /// Sorted so the same set of checked modules always yields the same array order.
    /// </summary>
    private string[] SelectedModules() =>
        resourceModules.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key).Order().ToArray();

    /// <summary>
    /// Picks a stack id for the selected profile from all catalog stacks with the same id and host
    /// profile: most features first, then the publishedAt string that sorts highest, so of two
    /// three-feature stacks the later-sorting one wins. Returns "" with no profile or no match.
    /// </summary>
    private string PackageStack()
    {
        if (profile.SelectedItem is not ComboBoxItem { Tag: JsonElement selected }) return "";
        return catalogStacks
            .Where(candidate => candidate.GetProperty("profile").GetProperty("id").GetString() == selected.GetProperty("id").GetString()
                && candidate.GetProperty("profile").GetProperty("hostProfile").GetString() == selected.GetProperty("hostProfile").GetString())
            .OrderByDescending(candidate => candidate.GetProperty("profile").GetProperty("selectedFeatures").GetArrayLength())
            .ThenByDescending(candidate => candidate.GetProperty("publishedAt").GetString())
            .Select(candidate => candidate.GetProperty("id").GetString()).FirstOrDefault() ?? "";
    }

    private void AddResourceControls(List<DialogPart> parts)
    {
        parts.Add(new DialogPart(InstallerParts.Section(text("installerResourceModules"), null, moduleChoices)));
        var controls = new StackPanel { Spacing = 8 };
        controls.Children.Add(InstallerParts.Field(text("installerResourceOutput"), packageOutput));
        StackPanel buttons = new() { Spacing = 8, Orientation = Orientation.Horizontal };
        // Each button carries the coordinator method name it calls; ResourcePackageAction branches
        // on that name.
        foreach ((string key, string method) in new[] {
            ("installerResourcePreview", "PreviewResourcePackage"),
            ("installerResourceDownload", "DownloadResourcePackage"),
            ("installerResourceExport", "ExportResourcePackage"),
            ("installerResourceImport", "ImportResourcePackage") })
        {
            var button = InstallerTheme.Button(text(key), async () => await ResourcePackageAction(method));
            packageButtons.Add(button);
            buttons.Children.Add(button);
        }
        controls.Children.Add(new ScrollViewer { Content = buttons,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        // Hidden until SetWorking(true) shows it; it cancels whichever operation currently owns
        // packageCancellation.
        stopButton = InstallerTheme.Button(text("installerCancel"), () => packageCancellation?.Cancel());
        stopButton.Visibility = Visibility.Collapsed;
        controls.Children.Add(stopButton);
        parts.Add(new DialogPart(new Expander { Header = Title(), Content = controls, HorizontalAlignment = HorizontalAlignment.Stretch }));
        // A new output path makes the cached preview unusable for the next action.
        packageOutput.TextChanged += (_, _) => packagePreview = null;
    }

    /// <summary>
    /// Rebuilds checkboxes from the selected profile's selectedFeatures; with no profile selected
    /// the list just stays empty.
    /// </summary>
    private void RenderResourceModules()
    {
        moduleChoices.Children.Clear();
        resourceModules.Clear();
        packagePreview = null;
        if (profile.SelectedItem is not ComboBoxItem { Tag: JsonElement selected }) return;
        var modules = selected.GetProperty("selectedFeatures");
        foreach (var module in modules.EnumerateArray())
        {
            var id = module.GetString()!;
            CheckBox box = new() { Content = ModuleLabel(id), IsChecked = preferredModules is null
                ? id == "server" : preferredModules.Contains(id) };
            // Reset(false) also bumps revision, so a running preview's result is discarded once
            // the selection changes.
            box.Checked += (_, _) => { packagePreview = null; Reset(false); };
            box.Unchecked += (_, _) => { packagePreview = null; Reset(false); };
            resourceModules[id] = box;
            moduleChoices.Children.Add(box);
        }
    }

    /// <summary>
    /// Builds a multi-line summary from a coordinator result: a missing name list shows empty, a
    /// missing or non-integer size shows "?".
    /// </summary>
    private string PackageSummary(JsonElement value)
    {
        string Names(string name) => value.TryGetProperty(name, out var names)
            ? string.Join(", ", names.EnumerateArray().Select(v => ModuleLabel(v.GetString() ?? "")))
            : "";
        long Number(string name) => value.TryGetProperty(name, out var number) && number.TryGetInt64(out var parsed) ? parsed : 0;
        string Size(string name) => value.TryGetProperty(name, out var number) && number.TryGetInt64(out _)
            ? ByteSize.Format(Number(name)) : "?";
        var text = this.text("installerResourceModules") + ": " + Names("modules") + "\n"
            + this.text("installerResourceDependencies") + ": " + Names("dependencies") + "\n"
            + this.text("installerResourceTotal") + ": " + Size("totalBytes") + " · "
            + this.text("installerResourceCached") + ": " + Size("cachedBytes") + "\n"
            + this.text("installerResourceRemaining") + ": " + Size("downloadBytes") + " · "
            + this.text("installerResourceExpanded") + ": " + Size("expandedBytes");
        // Per-module lines appear only when moduleResources is an array; missing fields there
        // throw, which the caller's catch-all reports.
        if (value.TryGetProperty("moduleResources", out var resources) && resources.ValueKind == JsonValueKind.Array)
        {
            text += "\n";
            foreach (var resource in resources.EnumerateArray())
            {
                // Any state other than available or partial is shown as missing.
                var state = resource.GetProperty("state").GetString() switch
                {
                    "available" => "installerResourceCacheAvailable",
                    "partial" => "installerResourceCachePartial",
                    _ => "installerResourceCacheMissing"
                };
                text += "\n" + ModuleLabel(resource.GetProperty("moduleId").GetString() ?? "") + " · "
                    + this.text(state) + " · " + ByteSize.Format(resource.GetProperty("cachedBytes").GetInt64())
                    + " / " + ByteSize.Format(resource.GetProperty("totalBytes").GetInt64()) + " · "
                    + this.text("installerResourceRemaining") + ": "
                    + ByteSize.Format(resource.GetProperty("downloadBytes").GetInt64());
            }
        }
        return text;
    }

    /// <summary>
    /// Flow: validate the selection, lock the UI, get or reuse a preview, stop if only previewing,
    /// then call the chosen method with the preview's selectionDigest. Import skips the preview and
    /// sends just the channel and offline folder.
    /// </summary>
    private async Task ResourcePackageAction(string method)
    {
        if (working) return;
        var stack = PackageStack();
        var source = offline.Text.Trim();
        var destination = packageOutput.Text.Trim();
        var selectedChannel = Selected(channel);
        var selected = SelectedModules();
        // Import reads an existing package, so it needs no module selection; every other action
        // does.
        if (method != "ImportResourcePackage" && selected.Length == 0)
        {
            details.Text = text("installerSelectModules");
            return;
        }
        var current = revision;
        using var cancellation = new CancellationTokenSource();
        packageCancellation = cancellation;
        SetWorking(true);
        var progressRequest = progressId;
        using var telemetry = CoordinatorProgressScope.Begin(sample => progress.DispatcherQueue.TryEnqueue(() =>
        {
            if (working && progressRequest == progressId) progress.Report(sample);
        }));
        try
        {
            if (method == "ImportResourcePackage")
            {
                var imported = await coordinator.CallAsync(method, new { channel = selectedChannel, outputDirectory = source }, cancellation.Token);
                if (current != revision) return;
                // The coordinator may report the folder it used; if the text changes, TextChanged
                // runs Reset(true), which clears the loaded profiles.
                if (imported.TryGetProperty("outputDirectory", out var detectedOutput)) offline.Text = detectedOutput.GetString() ?? source;
                details.Text = PackageSummary(imported) + "\n" + text("installerResourceReady");
                return;
            }
            // A cached preview is reused only if nothing it depends on changed; otherwise it is
            // fetched first.
            if (packagePreview is null)
            {
                // For download and export the preview's progress samples are marked Preliminary; a
                // plain preview reports through the outer scope.
                using var preliminaryProgress = method == "PreviewResourcePackage" ? null :
                    CoordinatorProgressScope.Begin(sample => progress.DispatcherQueue.TryEnqueue(() =>
                    {
                        if (working && progressRequest == progressId) progress.Report(sample with { Preliminary = true });
                    }));
                var preview = await coordinator.CallAsync("PreviewResourcePackage", new { channel = selectedChannel, stack, modules = selected, outputDirectory = source }, cancellation.Token);
                packagePreview = preview.Clone();
            }
            // Checked after the preview as well, since the preview can come back after the
            // selection changed.
            if (current != revision) return;
            details.Text = PackageSummary(packagePreview.Value);
            if (method == "PreviewResourcePackage") return;
            // Export needs an absolute path such as "C:\out"; "out" is rejected and the preview
            // stays cached.
            if (method == "ExportResourcePackage" && !Path.IsPathFullyQualified(destination))
            {
                details.Text += "\n" + text("installerResourceOutputRequired");
                return;
            }
            // selectionDigest ties the action to the exact selection the preview summarised.
            var result = await coordinator.CallAsync(method, new
            {
                channel = selectedChannel,
                stack,
                modules = selected,
                outputDirectory = source,
                destination,
                selectionDigest = packagePreview.Value.GetProperty("selectionDigest").GetString()
            }, cancellation.Token);
            // On success the preview is dropped so the next action previews again against the new
            // cache state.
            if (current == revision)
            {
                details.Text = PackageSummary(result) + "\n" + text("installerResourceReady");
                packagePreview = null;
            }
        }
        catch (OperationCanceledException)
        {
            details.Text = text("installerResourceCancelled");
        }
        catch (CoordinatorException exception)
        {
            details.Text = ResourcePackageFailure.Message(exception.Code, text);
        }
        catch
        {
            details.Text = text("installerCoordinatorRefreshFailed");
        }
        finally
        {
            packageCancellation = null;
            SetWorking(false);
        }
    }
}

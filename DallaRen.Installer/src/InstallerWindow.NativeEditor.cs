/*
 * Builds and refreshes the native-installation editor in the installer window: a removal summary,
 * the device runtime-mode fields, the component tree and the module tile grid. RenderNativeEditor
 * is the central refresh. It reads the original snapshot, the controller snapshot, the requested
 * operation and nativePlan, sets texts and visibility, and then calls RenderNativePlan,
 * RenderNativeRemoval and LayoutNativeModules in that order. The remaining members serve a preview
 * audit: they check menu order, walk the preview pages and write a JSON result next to the
 * preview's audit path.
 */
using DallaRen.Installer;
using System.Text.Json;
using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Windows.UI.Core;
using WinRT.Interop;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DallaRen.Installer;

sealed partial class InstallerWindow : Window
{
    /// <summary>
    /// Arranges the shared heading and list fields into "removed" and "kept" columns.
    /// RenderNativeRemoval fills them later, so building this panel once is enough.
    /// </summary>
    FrameworkElement BuildNativeRemoval()
    {
        var removes = new StackPanel { Spacing = 8 };
        removes.Children.Add(nativeRemovedHeading);
        removes.Children.Add(nativeRemovedList);
        var keeps = new StackPanel { Spacing = 8 };
        keeps.Children.Add(nativeKeptHeading);
        keeps.Children.Add(nativeKeptList);
        var columns = new Grid { ColumnSpacing = 24, RowSpacing = 12 };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(keeps, 1);
        columns.Children.Add(removes);
        columns.Children.Add(keeps);
        // Below 580 px the kept column moves under the removed one, and both then span two
        // columns. At a width of 500, keeps goes to row 1, column 0, span 2; at 600 it returns to
        // row 0, column 1.
        columns.SizeChanged += (_, e) => {
            var collapsed = e.NewSize.Width < 580;
            Grid.SetColumn(keeps, collapsed ? 0 : 1);
            Grid.SetRow(keeps, collapsed ? 1 : 0);
            Grid.SetColumnSpan(removes, collapsed ? 2 : 1);
            Grid.SetColumnSpan(keeps, collapsed ? 2 : 1);
        };
        nativeRemoval.Children.Add(InstallerParts.Card(columns));
        foreach (FrameworkElement item in new FrameworkElement[] { nativeCloseNote, nativeRuntimeNote, nativeCacheNote, nativePurgeBox })
            nativeRemoval.Children.Add(item);
        // The purge box stays hidden until RenderNativeRemoval finds a retained cache.
        nativePurgeBox.Visibility = Visibility.Collapsed;
        var outer = new Grid();
        // A single star column capped at 760 px keeps the panel from stretching across wide
        // windows.
        outer.ColumnDefinitions.Add(new ColumnDefinition {
            Width = new GridLength(1, GridUnitType.Star),
            MaxWidth = 760,
        });
        outer.Children.Add(nativeRemoval);
        return outer;
    }

    /// <summary>
    /// Returns early in preview mode and leaves both fields unchanged. Otherwise a missing
    /// registration, or a value that is absent or not a string, sets that field to an empty string.
    /// </summary>
    void LoadDeviceModePaths()
    {
        if (preview is not null) return;
        // The 64-bit registry view is opened explicitly, so the same key is read whatever the
        // bitness of the process.
        using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = local.OpenSubKey(@"Software\DallaRen\DeviceService");
        var registration = InstallationCatalog.Registration(key);
        deviceConfig.Text = registration?.GetValue("ConfigPath") as string ?? "";
        deviceState.Text = registration?.GetValue("StateDirectory") as string ?? "";
    }

    /// <summary>
    /// True only when the device module is checked and the chosen mode differs from the current
    /// one. An uninstalled device service counts as "service". For example, with the service not
    /// installed, choosing session gives true and choosing service gives false.
    /// </summary>
    bool ModeChanged(NativeInstallationSnapshot original) => deviceModule.IsChecked == true &&
        SelectedDeviceMode != (original.DeviceService.Installed ? original.DeviceService.RuntimeMode : "service");

    /// <summary>
    /// Only index 1 means session; every other index, including -1 for no selection, maps to
    /// service.
    /// </summary>
    string SelectedDeviceMode =>
        deviceMode.SelectedIndex == 1 ? "session" : "service";

    /// <summary>
    /// Uses the not-installed text when the plan has no item with this component's id. Otherwise it
    /// joins the change label and the shown version with " · ".
    /// </summary>
    string NativeTileState(NativeComponent component)
    {
        var item = nativePlan.Items.FirstOrDefault(i => i.Id == component.Id);
        return item is null
            ? Text("installerNotInstalled")
            : Text(NativePlanPresentation.ChangeKey(item.Change)) + " · " + NativePlanPresentation.ShownVersion(item, component);
    }

    /// <summary>
    /// Any id other than "client" or "device-service", including an unknown one, resolves to the
    /// maintenance component.
    /// </summary>
    static NativeComponent ComponentOf(NativeInstallationSnapshot snapshot, string id) => id switch {
        "client" => snapshot.Client,
        "device-service" => snapshot.DeviceService,
        _ => snapshot.Maintenance,
    };

    void CancelNativeDraft()
    {
        nativeDraftAction = null;
        ShowHome();
    }

    string NativeIdentity(NativeInstallationSnapshot snapshot) => NativeWorkflowSession.InstallationIdentity(snapshot);

    void RenderNativeEditor(NativeInstallationSnapshot original, NativeWorkflowViewState view)
    {
        // Returns without touching any control until initialized is set.
        if (!initialized) return;
        foreach (var (textBlock, key) in nativeLabels) textBlock.Text = Text(key);
        nativeClientState.Text = NativeTileState(original.Client);
        nativeDeviceState.Text = NativeTileState(original.DeviceService);
        var title = Text(view.StatusKey);
        var kind = NativeCompletionPresentation.StateKind(controller.Snapshot, controller.DeliveryType, original, nativeInputError is not null);
        // Calls Set only when the kind or the title actually differs, so an unchanged status is
        // not set again.
        if (nativeState.Kind != kind || nativeState.TitleBlock.Text != title) nativeState.Set(kind, title);
        // The status stays hidden only in the Ready phase with no input error.
        nativeState.Visibility = controller.Snapshot.Phase == InstallPhase.Ready && nativeInputError is null ? Visibility.Collapsed : Visibility.Visible;
        var removal = requested is InstallOperation.RemoveTool or InstallOperation.Uninstall;
        var terminal = controller.Snapshot.Phase == InstallPhase.Completed;
        // A plan that still removes something counts as a removal workflow even when another
        // operation was requested, unless the phase is Completed.
        var removalWorkflow = !terminal && nativePlan.Removed.Count > 0;
        nativeLayout.Title.Text = Text(view.TitleKey);
        // In preview mode a fixed label replaces the real machine name; RenderNativePlan does the
        // same.
        nativeLayout.HeaderMetadata.Text = preview is null ? Environment.MachineName : "LAB-PC";
        nativeLayout.Resources.Visibility = Visibility.Collapsed;
        nativeFolderFact.Label.Text = Text("installerFolder");
        nativeFolderFact.Value.Text = folder.Text;
        nativeFolderFact.Visibility = removal || original.Client.Installed ? Visibility.Collapsed : Visibility.Visible;
        nativeInstalledFact.Label.Text = Text("installerFolder");
        nativeInstalledFact.Value.Text = folder.Text;
        nativeInstalledNote.Text = Text("installerUxInstalledLocation");
        nativeInstalledFact.Visibility = nativeInstalledNote.Visibility = original.Client.Installed ? Visibility.Visible : Visibility.Collapsed;
        // The key is chosen in this order: any removal gives the removal description, then Repair,
        // then Upgrade (update notice if the plan has changes, up-to-date text if not), and
        // otherwise the missing-device text.
        nativeOperationNote.Text = Text(removal || removalWorkflow
            ? NativePlanPresentation.RemovalDescriptionKey(nativePlan)
            : requested == InstallOperation.Repair ? "installerUxRepairScope"
            : requested == InstallOperation.Upgrade ? nativePlan.HasChanges ? "installerNativeUpdateNotice" : "installerNativeUpToDate"
            : "installerHomeDeviceMissing");
        // For a maintenance-only delivery, RemoveTool overrides the key chosen above.
        if (requested == InstallOperation.RemoveTool && controller.DeliveryType == "maintenance-only")
            nativeOperationNote.Text = Text("installerNativeRemoveToolDescription");
        // Because && binds tighter than ||, the Upgrade test is one clause: Upgrade, not terminal,
        // and Ready. The note shows when any clause holds.
        nativeOperationNote.Visibility = (removal && !terminal) || removalWorkflow || requested == InstallOperation.Repair ||
            requested == InstallOperation.Upgrade && !terminal && controller.Snapshot.Phase == InstallPhase.Ready ||
            UsabilityPresentation.MissingDevice(original)
            ? Visibility.Visible : Visibility.Collapsed;
        nativeModuleGrid.Visibility = removal ? Visibility.Collapsed : Visibility.Visible;
        nativeModeSection.TitleBlock.Text = Text("installerEditorRuntimeMode");
        // Error codes take priority: an unavailable helper first, then the three mode failure
        // codes through FailureKey. After that a pending mode change gives the apply text, and the
        // permission text is the fallback.
        nativeLayout.Notice.Text = Text(controller.Snapshot.ErrorCode == "NATIVE_MODE_HELPER_UNAVAILABLE"
            ? "installerEditorModeHelperUnavailable"
            : controller.Snapshot.ErrorCode is "NATIVE_MODE_CONFIGURATION_FAILED" or "NATIVE_MODE_RECOVERY_REQUIRED" or "NATIVE_MODE_ROLLED_BACK"
                ? NativeModeWorkflow.FailureKey(controller.Snapshot.ErrorCode, original)
            : ModeChanged(original) ? "installerEditorModeApply"
            : "installerEditorNativePermission");
        // Once RemoveTool has completed, the completion footer replaces the notice chosen above.
        if (controller.Snapshot.Phase == InstallPhase.Completed && requested is InstallOperation.RemoveTool)
            nativeLayout.Notice.Text = Text(NativeCompletionPresentation.FooterKey(controller.Snapshot, controller.DeliveryType, original));
        sessionMode.Content = Text("installerModeSession");
        serviceMode.Content = Text("installerModeService");
        // Editing means the Ready phase with no busy view. It gates the mode radios and the folder
        // controls below.
        var editing = controller.Snapshot.Phase == InstallPhase.Ready && !view.Busy;
        nativeModeSection.Visibility = deviceModule.IsChecked == true && !removal ? Visibility.Visible : Visibility.Collapsed;
        serviceMode.IsEnabled = editing;
        sessionMode.IsEnabled = editing && clientModule.IsChecked == true;
        // Session mode depends on the client module, so unchecking the client while session is
        // selected switches the choice to service.
        if (clientModule.IsChecked != true && sessionMode.IsChecked == true) serviceMode.IsChecked = true;
        RenderNativePlan(original, removal);
        RenderNativeRemoval(original, removalWorkflow);
        // Each tab gets its text and a matching automation name, is hidden during removal, and is
        // marked selected when its key equals nativeTab.
        foreach (var (tab, key) in nativeTabs) {
            tab.Content = Text(key);
            AutomationProperties.SetName(tab, Text(key));
            tab.Visibility = removal ? Visibility.Collapsed : Visibility.Visible;
            InstallerLayout.SelectTab(tab, key == nativeTab);
        }
        // The settings tab shows settings and hides workloads. Any other tab, and removal too,
        // leaves the workloads panel visible.
        nativeSettings.Visibility = nativeTab == "installerEditorSettings" && !removal ? Visibility.Visible : Visibility.Collapsed;
        nativeWorkloads.Visibility = nativeTab == "installerEditorSettings" && !removal ? Visibility.Collapsed : Visibility.Visible;
        nativeFolderRow!.Visibility = original.Client.Installed ? Visibility.Collapsed : Visibility.Visible;
        desktop.Visibility = original.Client.Installed ? Visibility.Collapsed : Visibility.Visible;
        // Folder, browse and desktop controls are enabled only while editing, for a client not yet
        // installed, and outside removal.
        browse.IsEnabled = folder.IsEnabled = desktop.IsEnabled = editing && !original.Client.Installed && !removal;
        // Runs last, after every visibility change above, so tile columns are computed from the
        // current grid.
        LayoutNativeModules();
    }

    /// <summary>
    /// Rebuilds the tree from nativePlan.Items on every render. A depth-0 item becomes a root and
    /// the current parent. A deeper item attaches to the most recent root, or becomes a root itself
    /// if none exists yet. Depths 0,1,1,0,1 give two roots with two children and one child.
    /// </summary>
    void RenderNativePlan(NativeInstallationSnapshot original, bool removal)
    {
        nativeTree.Visibility = removal ? Visibility.Collapsed : Visibility.Visible;
        nativeMachineFact.Visibility = removal ? Visibility.Visible : Visibility.Collapsed;
        nativeMachineFact.Label.Text = Text("installerHomeLocalTarget");
        nativeMachineFact.Value.Text = preview is null ? Environment.MachineName : "LAB-PC";
        nativeTree.RootNodes.Clear();
        Microsoft.UI.Xaml.Controls.TreeViewNode? parent = null;
        foreach (var item in nativePlan.Items) {
            var node = InstallerTree.Node(nativeTree, Text(NativePlanPresentation.ComponentKey(item.Id)) + " " +
                NativePlanPresentation.ShownVersion(item, ComponentOf(original, item.Id)) + " · " + Text(NativePlanPresentation.ChangeKey(item.Change)), item.Depth);
            if (item.Depth > 0 && parent is not null) parent.Children.Add(node);
            else { nativeTree.RootNodes.Add(node); parent = node; }
        }
        InstallerTree.Refresh(nativeTree);
    }

    void RenderNativeRemoval(NativeInstallationSnapshot original, bool removes)
    {
        // Removal lines show the component label and the display form of the item's version,
        // without the change label.
        string Line(NativePlanItem item) => Text(NativePlanPresentation.ComponentKey(item.Id)) + " " + ReleaseVersion.Display(item.Version);
        void Fill(StackPanel list, IEnumerable<string> lines)
        {
            list.Children.Clear();
            foreach (var line in lines) list.Children.Add(InstallerTheme.Text(line));
        }
        // When nothing is removed, the panel is hidden and its contents are left as they were.
        nativeRemoval.Visibility = removes ? Visibility.Visible : Visibility.Collapsed;
        if (!removes) return;
        nativeRemovedHeading.Text = Text("installerWorkflowWillRemove");
        nativeKeptHeading.Text = Text("installerUxPreservedHeading");
        Fill(nativeRemovedList, nativePlan.Removed.Select(Line));
        // Items marked "keep" are followed by a fixed closing line, so the kept list always has at
        // least one entry.
        Fill(nativeKeptList, nativePlan.Items.Where(i => i.Change == "keep").Select(Line).Append(Text("installerNativeRemovalKept")));
        // Maintenance counts as removed only when the plan removes it and the delivery is a
        // maintenance delivery. This gates the runtime and cache notes.
        var removeMaintenance = nativePlan.RemovesMaintenance && MaintenanceDelivery;
        // Outside maintenance delivery the text is empty, which hides the note below.
        nativeCloseNote.Text = MaintenanceDelivery
            ? Text(nativePlan.RemovesMaintenance ? "installerNativeSelfRemovalHint" : "installerNativeHandoffHint")
            : "";
        nativeCloseNote.Visibility = nativeCloseNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // True when any managed catalog entry targets the "wsl" transport and is not an undeployed
        // local entry.
        var runtimeRetained = catalog.Entries.Any(e => e.Managed &&
            MaintenancePresentation.Text(e.Target, "transport") == "wsl" && !catalog.IsUndeployedLocal(e));
        // A null result from LocalRuntime becomes an empty string, which hides the note.
        nativeRuntimeNote.Text = removeMaintenance
            ? NativeRemovalNotice.LocalRuntime(runtimeRetained, Text) ?? ""
            : "";
        nativeRuntimeNote.Visibility = nativeRuntimeNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The cache note and the purge option appear together, and only when maintenance is
        // removed and the cache info reports it as retained.
        var cache = removeMaintenance && nativeCacheInfo?.Retained == true;
        nativeCacheNote.Text = cache ? nativeCacheInfo!.Value.Display : "";
        nativeCacheNote.Visibility = cache ? Visibility.Visible : Visibility.Collapsed;
        nativePurgeBox.Content = Text("installerNativeCachePurgeOption");
        nativePurgeBox.Visibility = cache ? Visibility.Visible : Visibility.Collapsed;
        // The purge choice can change only in the Ready phase and while no native submission is in
        // progress.
        nativePurgeBox.IsEnabled = controller.Snapshot.Phase == InstallPhase.Ready && !submittingNative;
    }

    void LayoutNativeModules()
    {
        // The column count comes from the grid's width and its number of children. The rebuild is
        // skipped when the columns and the ceiling row count already match. For example, 5
        // children in 2 columns need (5+1)/2 = 3 rows.
        var columns = PartsPolicy.TileColumns(nativeModuleGrid.ActualWidth, nativeModuleGrid.Children.Count);
        if (nativeModuleGrid.ColumnDefinitions.Count == columns && nativeModuleGrid.RowDefinitions.Count == (nativeModuleGrid.Children.Count + columns - 1) / columns) return;
        nativeModuleGrid.ColumnDefinitions.Clear();
        nativeModuleGrid.RowDefinitions.Clear();
        for (var i = 0; i < columns; i++) nativeModuleGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // Children are placed row-major, and a new row starts at every multiple of columns. With 2
        // columns, child 3 goes to column 1, row 1.
        for (var i = 0; i < nativeModuleGrid.Children.Count; i++) {
            if (i % columns == 0) nativeModuleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn((FrameworkElement)nativeModuleGrid.Children[i], i % columns);
            Grid.SetRow((FrameworkElement)nativeModuleGrid.Children[i], i / columns);
        }
    }

    /// <summary>
    /// Checks that every menu item appears in the fixed order list and that their positions never
    /// decrease. An unknown item maps to -1 and fails. Duplicates give equal positions and still
    /// pass. For example, Repair then Upgrade gives positions 8,7, which sort to 7,8 and fail.
    /// </summary>
    static void MenuOrder(string[] menu, Action<bool, string> require)
    {
        string[] order = [
            "installerServicesRestart", "installerRuntimeShutdown", "installerHomeAutostart", "installerDiagnostics",
            "installerUxCheckEnvironment", "installerHomeActivate", "installerHomeModifyModules", "installerUpgrade",
            "installerRepair", "installerBackupsView", "installerRuntimeBackups", "installerUxEnvironmentDetails",
            "installerHomeRename", "installerClaimTitle", "installerTaskCancelPreparation", "installerRuntimeUninstall",
            "installerHomeRemoveFromList",
        ];
        var positions = menu.Select(item => Array.IndexOf(order, item)).ToArray();
        require(positions.All(position => position >= 0) && positions.SequenceEqual(positions.Order()),
            "The server row's menu is out of order: " + string.Join(", ", menu));
    }

    Task NativeActionAsyncForAudit(string action) => OpenNativeReview(action);

    /// <summary>
    /// Needs a preview with an audit path and throws otherwise. It visits the pages listed for the
    /// scenario, or only "home" by default, measures each one, and then adds the theme-follow
    /// checks. The docked-feedback checks are added only for the "local-remote" scenario. The
    /// result is written to the audit path plus ".flow.json".
    /// </summary>
    async System.Threading.Tasks.Task AuditLayoutConsistency()
    {
        var path = preview?.AuditPath;
        if (path is null) throw new InvalidOperationException("Layout consistency audit requires an isolated preview");
        var checks = 0;
        var visited = new List<object>();
        try {
            ShowHome();
            foreach (var name in LayoutAuditPages.GetValueOrDefault(preview!.Scenario, ["home"])) {
                if (name == "home") ShowHome();
                else await OpenPreviewPage(name);
                // A layout pass, a 250 ms wait, a second pass and then SettleLoading let the page
                // finish loading before it is measured.
                root.UpdateLayout();
                await System.Threading.Tasks.Task.Delay(250);
                root.UpdateLayout();
                await SettleLoading();
                // Counting findings before and after MeasureFrame records how many findings this
                // page added, stored as "eaten".
                var before = preview.LayoutFindings.Count;
                checks += MeasureFrame(name);
                visited.Add(new { page = name, eaten = preview.LayoutFindings.Count - before,
                    stops = lastTabStops, offToken = lastOffToken });
            }
            var frameChecks = checks;
            checks = frameChecks + await AuditThemeFollow();
            if (preview.Scenario == "local-remote") checks += await AuditDockedFeedback(visited);
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = true,
                invariants = new[] { "LAYOUT_OFF_TOKEN", "ACTION_OFFSCREEN", "TEXT_CLIPPED", "SHELL_RIGHT_EDGE" },
                pages = checks, visited, eaten = preview.LayoutFindings.Count, applies = preview.Coordinator.ApplyCount }));
        }
        catch (Exception ex) {
            // On any failure the file gets ok=false with the error and the progress so far, and
            // the exception is rethrown.
            File.WriteAllText(path + ".flow.json", JsonSerializer.Serialize(new { ok = false, error = ex.ToString(),
                pages = checks, visited, applies = preview!.Coordinator.ApplyCount }));
            throw;
        }
    }

    /// <summary>
    /// Polls every 50 ms, at most 100 times (about 5 s), while any mounted element has a nonzero
    /// size but is not yet loaded. It ends with a layout pass and does not throw when the limit is
    /// reached.
    /// </summary>
    async System.Threading.Tasks.Task SettleLoading()
    {
        var wait = 0;
        while (wait < 100 && Mounted<FrameworkElement>(root).Any(element => element.ActualWidth > 0 &&
            element.ActualHeight > 0 && !element.IsLoaded)) { await Task.Delay(50); wait++; }
        root.UpdateLayout();
    }
}

namespace DallaRen.Installer;

using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

sealed partial class InstallerWindow
{
    async Task CheckForUpdatesAsync()
    {
        if (UpdateCheckForbidden)
        {
            ShowUpdateCheckBusy();
            return;
        }
        // The busy flag and the checking note are set before the first await. The finally block
        // clears both even when the read throws, so a failed read never leaves the screen stuck as
        // busy.
        updateWork = true;
        homeNote = Text("installerCheckUpdatesChecking");
        workspace.DismissFeedback();
        overview.Refresh();
        UpdateCheckResult result;
        try
        {
            result = await ReadUpdateCheckAsync();
        }
        finally
        {
            updateWork = false;
            homeNote = null;
        }
        // The window may have started closing during the await. Return before storing the result,
        // writing the journal or touching any control.
        if (engineClosing)
        {
            return;
        }
        LastUpdateCheck = result;
        if (result.Facts is { } facts)
        {
            updateFacts = facts;
            // Only the real installer writes the hint; a preview never does. Task.Run keeps the
            // file write off the UI thread.
            if (preview is null)
            {
                // The check must not depend on a prior visit to Home. The nearby
                // coordination fact is temporary; if it disappears, updateclient
                // falls back to the selected release channel during prepare.
                await Task.Run(() => UpdateHintStore.Write(facts, null));
            }
        }

        // Any outcome not listed, including Unreadable, maps to "unreadable".
        string outcome = result.Outcome switch
        {
            UpdateCheckOutcome.ToolUpdate => "tool-update",
            UpdateCheckOutcome.ToolUpdateRequired => "tool-update-required",
            UpdateCheckOutcome.ClientUpdate => "client-update",
            UpdateCheckOutcome.ServerUpdate => "server-update",
            UpdateCheckOutcome.Current => "current",
            UpdateCheckOutcome.NoChannel => "no-channel",
            _ => "unreadable"
        };
        // Only Unreadable counts as a failure. NoChannel and every update outcome are journaled as
        // Completed.
        var failed = result.Outcome == UpdateCheckOutcome.Unreadable;
        // Two events are written. The general one carries the code only when it is a recognised
        // diagnostic code and is empty otherwise; the per-outcome event carries no code.
        DiagnosticJournal.Write(new UiActionEvent(
            "check-updates",
            "home",
            failed ? UiActionResult.Failed : UiActionResult.Completed,
            DiagnosticCode.IsCode(result.Code) ? result.Code : ""));
        DiagnosticJournal.Write(new UiActionEvent(
            "check-updates-" + outcome,
            "home",
            failed ? UiActionResult.Failed : UiActionResult.Completed));

        // The refresh at the start showed the checking note. This one removes it, but only when
        // home is the visible page.
        if (page == "home")
        {
            overview.Refresh();
        }
        ShowUpdateCheck(result);
    }

    async Task<UpdateCheckResult> ReadUpdateCheckAsync()
    {
        var options = preview is null ? Program.SetupOptions : setupOptions;
        // Captured before any await, so the decision uses the moment the check began, not the time
        // the slow reads finished.
        var now = DateTimeOffset.UtcNow;
        JsonElement? answer = null;
        var failure = "";
        // The development screenshot path uses deterministic catalog data and must
        // never create the coordinator or reach the release channel.
        if (UpdateCheckPolicy.NoChannelCode(InstallerLayout.Tier, options) is null)
        {
            // Only the listed exception types become failure codes; any other type propagates to
            // the caller. Any cancellation, not only the 30 second timeout, is reported as
            // CHANNEL_READ_TIMEOUT.
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                answer = await homeCoordinator.CallAsync(
                    "FetchChannel",
                    new
                    {
                        channel = options.Channel,
                        offlineDirectory = options.OfflineDirectory,
                        installerVersion = ReleaseVersion.Installer
                    },
                    timeout.Token);
            }
            catch (CoordinatorException exception)
            {
                // Only a recognised diagnostic code is passed through. Any other coordinator text
                // collapses to the generic code, so it never reaches the journal.
                failure = DiagnosticCode.IsCode(exception.Code)
                    ? exception.Code
                    : "CHANNEL_READ_FAILED";
            }
            catch (OperationCanceledException)
            {
                failure = "CHANNEL_READ_TIMEOUT";
            }
            catch (Exception exception) when (
                exception is JsonException or IOException or KeyNotFoundException or
                InvalidOperationException or InvalidDataException)
            {
                failure = "CHANNEL_READ_FAILED";
            }
        }

        // Installation facts answer the separate question "which content is
        // installed?". They never satisfy a channel read or manufacture channel
        // versions; both reads are mandatory before deciding whether every
        // product is current.
        var installation = await RefreshNativeObservation(true);
        var identity = controller.BuildIdentity;
        return UpdateCheckPolicy.Decide(
            InstallerLayout.Tier,
            options,
            answer,
            failure,
            installation,
            catalog.Entries,
            identity.HasProduct ? identity.ProductVersion : "",
            controller.Version,
            now);
    }

    void ShowUpdateCheck(UpdateCheckResult result)
    {
        var product = BuildIdentityPresentation.ProductLine(Text, result.Version, result.Channel);
        switch (result.Outcome)
        {
            case UpdateCheckOutcome.ToolUpdate:
                Notify(
                    "installerCheckUpdatesToolTitle",
                    string.Format(Text("installerCheckUpdatesToolHelp"), product),
                    InfoBarSeverity.Informational,
                    "installerCheckUpdatesToolHelp",
                    ("installerCheckUpdatesToolAction", () => UpdateToolFromHome(result)));
                break;
            case UpdateCheckOutcome.ToolUpdateRequired:
                Notify(
                    "installerWorkflowInstallerUpdateTitle",
                    Text("installerWorkflowInstallerUpdateHelp"),
                    InfoBarSeverity.Warning,
                    "installerWorkflowInstallerUpdateHelp");
                break;
            case UpdateCheckOutcome.ClientUpdate:
                Notify(
                    "installerCheckUpdatesClientTitle",
                    string.Format(Text("installerCheckUpdatesClientHelp"), product),
                    InfoBarSeverity.Informational,
                    "installerCheckUpdatesClientHelp",
                    ("installerCheckUpdatesClientAction", () => NativeAction("update-client")));
                break;
            case UpdateCheckOutcome.ServerUpdate:
                // The servers' row titles are joined with a middle dot.
                var servers = string.Join(
                    " · ",
                    result.Servers.Select(server => EnvironmentPresentation.RowTitle(server, Text)));
                Notify(
                    "installerCheckUpdatesServerTitle",
                    string.Format(Text("installerCheckUpdatesServerHelp"), servers),
                    InfoBarSeverity.Informational,
                    "installerCheckUpdatesServerHelp",
                    ("installerCheckUpdatesServerAction", () => { if (page == "home") overview.ShowBackend(true); }));
                break;
            case UpdateCheckOutcome.Current:
                Notify(
                    "installerCheckUpdatesCurrentTitle",
                    product,
                    InfoBarSeverity.Success,
                    "installerCheckUpdatesCurrentTitle");
                break;
            case UpdateCheckOutcome.NoChannel:
                // Only UPDATE_CHECK_OFFLINE shows the offline help. Every other no-channel code
                // shows the development help.
                var key = result.Code == "UPDATE_CHECK_OFFLINE"
                    ? "installerCheckUpdatesOfflineHelp"
                    : "installerCheckUpdatesDevelopmentHelp";
                Notify(
                    "installerCheckUpdatesNoChannelTitle",
                    Text(key),
                    InfoBarSeverity.Informational,
                    key);
                break;
            default:
                // This branch covers Unreadable and any outcome not listed above. Retry starts a
                // fresh check and discards its task.
                var unpublishedStable = UpdateChannelPolicy.StableUnpublished(
                    result.Channel,
                    result.Code);
                var unreadableKey = unpublishedStable
                    ? "installerCheckUpdatesStableUnpublishedHelp"
                    : "installerCheckUpdatesUnreadableHelp";
                Notify(
                    "installerCheckUpdatesUnreadableTitle",
                    Text(unreadableKey),
                    InfoBarSeverity.Warning,
                    unreadableKey,
                    ("installerRetry", () => _ = CheckForUpdatesAsync()));
                break;
        }
    }

    /// <summary>
    /// This is async void so a notice action can call it directly. Nothing awaits it, so every
    /// exception must be caught here, or it escapes to the dispatcher unobserved.
    /// </summary>
    async void UpdateToolFromHome(UpdateCheckResult result)
    {
        try
        {
            await UpdateToolFromHomeAsync(result);
        }
        catch (Exception exception)
        {
            updateWork = false;
            // Dispatcher callers catch Exception themselves. Explicit async
            // ownership still observes failures that occur before the caller
            // can await or reach dispatcher exception handling.
            DiagnosticJournal.Write(UnhandledErrorEvent.From("tool-update-home", exception));
        }
    }

    async Task UpdateToolFromHomeAsync(UpdateCheckResult result)
    {
        // A result without an offer throws before any dialog or busy state. The wrapper journals
        // it as an unhandled error.
        var offer = result.Offer
                    ?? throw new InvalidOperationException("UPDATE_OFFER_REQUIRED");
        // Tested before the dialog so a busy window never asks for confirmation. The offer check
        // above runs first, so a result without an offer throws even while busy.
        if (UpdateCheckForbidden)
        {
            ShowUpdateCheckBusy();
            return;
        }
        var product = BuildIdentityPresentation.ProductLine(
            Text,
            result.Version,
            result.Channel);
        // A same-revision pass is a bounded repair/completion of the manifest and
        // must remain available even when Windows reports the same installer
        // version.
        DiagnosticJournal.Write(new UiActionEvent(
            "update-tool",
            "home",
            UiActionResult.Started));
        // Any result other than Primary, including closing the dialog, counts as a cancel and is
        // journaled as Cancelled.
        if (await InstallerDialog.Show(
                root.XamlRoot,
                Text("installerCheckUpdatesToolAction"),
                DialogKind.Confirm,
                [InstallerDialog.Paragraph(string.Format(
                    Text("installerCheckUpdatesToolConfirmHelp"),
                    product))],
                Text("installerCheckUpdatesToolConfirm"),
                Text("installerCancel")) != ContentDialogResult.Primary)
        {
            DiagnosticJournal.Write(new UiActionEvent(
                "update-tool",
                "home",
                UiActionResult.Cancelled));
            return;
        }
        // The guard is checked again after the dialog because another check or update can start
        // while the confirmation is open; without it, two updates could share the busy flag.
        if (UpdateCheckForbidden)
        {
            ShowUpdateCheckBusy();
            return;
        }
        // Reuse the same transition and active-progress rendering as the editor.
        // The home page changes from the observation surface to its maintenance
        // operation, while progress proves that work continues after hand-off.
        updateWork = true;
        workspace.DismissFeedback();
        ProgressDisplay display = ProgressDisplay.Request(Text);
        // A fresh 32-hex-digit id with no hyphens. It ties the local phase updates and the
        // coordinator samples to this one run.
        var operation = Guid.NewGuid().ToString("N");
        overview.Frame.ProgressHost.Content = display;
        // A null percent shows indeterminate progress.
        void ShowToolProgress(string phase, int? percent = null)
        {
            // Same-revision repair also traverses the client phase. The stage
            // label remains truthful even though the home card summarizes both.
            display.Update(
                operation,
                phase,
                true,
                percent);
        }
        ShowToolProgress("installerToolUpdatePreparing");
        // The scope forwards coordinator samples to the same display until the method returns. It
        // is disposed only after the finally block and the journal write.
        using var telemetry = CoordinatorProgressScope.Begin(sample => display.Report(operation, sample));
        var outcome = UiActionResult.Completed;
        var code = "";
        try
        {
            await workspace.UpdateToolOnly(offer, ShowToolProgress);
        }
        catch (CoordinatorException exception)
        {
            outcome = UiActionResult.Failed;
            code = DiagnosticCode.IsCode(exception.Code) ? exception.Code : "TOOL_UPDATE_FAILED";
            // When no specific presentation exists for the code, the generic failure title and
            // help are used.
            var presentation = CoordinatorFailurePresentation.Keys(
                exception.Code,
                exception.SafeMessage)
                ?? ("installerToolUpdateFailedTitle", "installerToolUpdateFailedHelp");
            if (!engineClosing)
            {
                workspace.ShowHomeFeedback(
                    overview.Frame,
                    presentation.Item1,
                    Text(presentation.Item2),
                    MaintenanceWorkspace.Severity(CoordinatorFailurePresentation.Severity(exception.Code)),
                    presentation.Item2);
            }
        }
        catch (Exception exception) when (
            exception is IOException or JsonException or Win32Exception or
            InvalidOperationException or OperationCanceledException)
        {
            outcome = UiActionResult.Failed;
            code = "TOOL_UPDATE_FAILED";
            if (!engineClosing)
            {
                workspace.ShowHomeFeedback(
                    overview.Frame,
                    "installerToolUpdateFailedTitle",
                    Text("installerToolUpdateFailedHelp"),
                    InfoBarSeverity.Error,
                    "installerToolUpdateFailedHelp");
            }
        }
        finally
        {
            updateWork = false;
            homeNote = null;
            if (!engineClosing)
            {
                // The last update passes false where active updates passed true. The host is then
                // emptied, so the home card stops showing progress.
                display.Update(
                    operation,
                    "installerToolUpdateHandoff",
                    false);
                overview.Frame.ProgressHost.Content = null;
                if (page == "home")
                {
                    overview.Refresh();
                }
            }
        }
        DiagnosticJournal.Write(new UiActionEvent(
            "update-tool",
            "home",
            outcome,
            code));
    }

    /// <summary>
    /// The catalog read runs on the thread pool. Installed requires both an empty error code and a
    /// policy match on the expected revision.
    /// </summary>
    async Task ConfirmToolUpdateAsync(string revision)
    {
        // The elevated tool owns this fact. Product manifests remain unchanged.
        var observedTask = Task.Run(InstallationCatalog.Read);
        NativeInstallationSnapshot observed = await observedTask;
        var installed = observed.ErrorCode.Length == 0 &&
            MaintenanceSelfUpdatePolicy.UpdateInstalled(observed.Maintenance, revision);
        // Falls back to the revision argument when there is no product version, and to the
        // selected channel when there is no channel.
        var identity = controller.BuildIdentity;
        // Prefer the freshly installed manifest. The revision argv remains an
        // identity cross-check and a fallback for displays without an adjacent
        // manifest.
        var product = BuildIdentityPresentation.ProductLine(
            Text,
            identity.HasProduct ? identity.ProductVersion : revision,
            identity.HasChannel ? identity.Channel : setupOptions.Channel);
        DiagnosticJournal.Write(new UiActionEvent(
            "tool-updated",
            "home",
            installed ? UiActionResult.Completed : UiActionResult.Failed,
            installed ? "" : "TOOL_UPDATE_NOT_INSTALLED"));

        // Retirement is offered whatever page is showing, and its task is discarded. Only the
        // feedback below depends on the home page.
        if (installed && !engineClosing)
        {
            _ = workspace.OfferRetirementAsync(root.XamlRoot);
        }
        if (engineClosing || page != "home")
        {
            return;
        }
        if (installed)
        {
            workspace.ShowHomeFeedback(
                overview.Frame,
                "installerCheckUpdatesDoneTitle",
                string.Format(Text("installerCheckUpdatesDoneHelp"), product),
                InfoBarSeverity.Success,
                "installerCheckUpdatesDoneHelp");
        }
        else
        {
            workspace.ShowHomeFeedback(
                overview.Frame,
                "installerCheckUpdatesNotDoneTitle",
                Text("installerCheckUpdatesNotDoneHelp"),
                InfoBarSeverity.Warning,
                "installerCheckUpdatesNotDoneHelp");
        }
    }

    // Localized labels need an explicit invalidation point because page builders
    // are cheap but running again on every dialog move is avoidable churn.
    Microsoft.UI.Xaml.Controls.TextBlock NativeNote(string key, bool secondary = true)
    {
        // Each call registers another label under its key for the next re-localisation. Two calls
        // with the same key give two entries.
        var text = InstallerTheme.Text(Text(key), secondary);
        nativeLabels.Add((text, key));
        return text;
    }

    // Navigation and modal ownership have exactly one page surface, while every
    // page method still keeps a stable path to the native shell's header block.
    Microsoft.UI.Xaml.Controls.TextBlock status => nativeState.TitleBlock;

    // The development screenshot path believes it owns the only coordinator that
    // can deliver a cancellation. Native transactions use that signal, but
    // development previews and retained compatibility coordinators must retain
    // normal close ownership.
    bool MaintenanceDelivery => controller is MaintenanceController || preview is not null;

    /// <summary>
    /// Children and handlers are added here, not replaced, so a second call on the same controls
    /// would duplicate them.
    /// </summary>
    void BuildNativeEditor()
    {
        nativeLayout.SetBack(ShowHome, Text("installerEditorReturn"));
        nativeFocus = new InstallerFocus(nativeLayout.View);

        foreach (var key in new[]
        {
            "installerEditorModules",
            "installerEditorSettings"
        })
        {
            // The foreach variable is fresh per iteration, so each tab records its own key.
            var tab = InstallerLayout.Tab(Text(key), () =>
            {
                nativeTab = key;
                Render(controller.Snapshot);
            });
            nativeTabs.Add((tab, key));
            nativeLayout.Tabs.Children.Add(tab);
        }
        folder.Text = controller.Options.InstallFolder;
        desktop.IsChecked = controller.Options.DesktopShortcut;
        // One logical module spans both browser and device runtimes. Its independent
        // device checkbox keeps the generated command identical to unattended setup
        // while allowing either runtime to be selected or retained alone.
        clientModule.IsChecked = controller.Options.Client;
        deviceModule.IsChecked = controller.Options.Client;
        deviceMode.Items.Add(new ComboBoxItem { Tag = "service" });
        deviceMode.Items.Add(new ComboBoxItem { Tag = "session" });
        deviceMode.SelectedIndex = 0;
        // The installed mode comes only from a preview snapshot. Otherwise the option value
        // decides. Only the exact value "session" selects index 1, and anything else, including
        // null, selects service at index 0, matching the item order above.
        var installedMode = preview?.NativeSnapshot.DeviceService;
        deviceMode.SelectedIndex = (installedMode is { Installed: true }
            ? installedMode.RuntimeMode
            : controller.Options.DeviceRuntimeMode) == "session" ? 1 : 0;
        // The radios are set before their handlers are attached, so the initial state does not
        // raise a draft change.
        sessionMode.IsChecked = deviceMode.SelectedIndex == 1;
        serviceMode.IsChecked = deviceMode.SelectedIndex == 0;
        serviceMode.Checked += (_, _) =>
        {
            deviceMode.SelectedIndex = 0;
            NativeDraftChanged();
        };
        sessionMode.Checked += (_, _) =>
        {
            deviceMode.SelectedIndex = 1;
            NativeDraftChanged();
        };
        // Draft changes fire for the client module, folder text and desktop shortcut. The device
        // checkbox and the combo box get no handler here.
        clientModule.Checked += (_, _) => NativeDraftChanged();
        clientModule.Unchecked += (_, _) => NativeDraftChanged();
        folder.TextChanged += (_, _) => NativeDraftChanged();
        desktop.Checked += (_, _) => NativeDraftChanged();
        desktop.Unchecked += (_, _) => NativeDraftChanged();

        clientModule.Content = Text("installerClientModule");
        nativeModuleGrid.Children.Add(InstallerModuleVisual.Attach(
            clientModule, "client", NativeNote("installerEditorClientPurpose"), nativeClientState));
        nativeWorkloads.Children.Add(nativeOperationNote);
        nativeWorkloads.Children.Add(nativeModuleGrid);
        nativeWorkloads.Children.Add(BuildNativeRemoval());

        nativeModeSection.Content.Children.Add(InstallerParts.RadioGroup(
            false, sessionMode, serviceMode));
        nativeModeSection.Content.Children.Add(NativeNote("installerEditorModeHint"));
        nativeSettings.Children.Add(nativeModeSection);
        // A retained pre-separation executable can expose runtime modes under the
        // unattended device-service policy. Those modes are not hash-exact module
        // state, so the installed device-service row carries durable repair
        // guidance while its runtime Radios remain blocked.
        nativeSettings.Children.Add(nativeInstalledFact);
        nativeSettings.Children.Add(nativeInstalledNote);

        // The web UI intentionally keeps path customization behind its medium
        // window-size rule; native editor's visibility alone owns that behavior.
        folder.Header = Text("installerFolder");
        browse.Content = Text("installerBrowse");
        nativeFolderRow = InstallerParts.FieldRow(
            InstallerParts.Field(Text("installerFolder"), folder), browse);
        nativeSettings.Children.Add(nativeFolderRow);
        nativeSettings.Children.Add(desktop);

        // Only management actions remain in the global footer. Editing is always
        // confined to this page, where the actions, plan, audit, and history are
        // available together for reviewed execution.
        browse.Click += async (_, _) =>
        {
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
            picker.FileTypeFilter.Add("*");
            // A desktop picker needs the owning window handle. Without it, picking fails.
            InitializeWithWindow.Initialize(
                picker,
                WindowNative.GetWindowHandle(this));
            // Null means the picker was cancelled, and the folder stays as it was. A chosen folder
            // gets the product id and then the channel appended, e.g. picking D:\Apps gives
            // D:\Apps\<ProductId>\<Channel>. Setting the text raises a draft change.
            var folderFile = await picker.PickSingleFolderAsync();
            if (folderFile is not null)
            {
                folder.Text = Path.Combine(
                    folderFile.Path,
                    InstallerBranding.ProductId,
                    setupOptions.Channel);
            }
        };

        var diagnosticStack = new StackPanel { Spacing = 8 };
        diagnosticStack.Children.Add(modeNotice);
        diagnosticStack.Children.Add(deviceConfig);
        diagnosticStack.Children.Add(deviceState);
        diagnosticStack.Children.Add(recoverMode);
        diagnosticStack.Children.Add(detail);
        diagnosticStack.Children.Add(log);
        diagnostic.Content = diagnosticStack;
        nativeSettings.Children.Add(diagnostic);
        recoverMode.Click += async (_, _) => await SwitchDeviceMode(true, true);
        log.Click += (_, _) =>
        {
            // Opens the log only outside a preview and only when the file exists; otherwise the
            // click does nothing. ArgumentList quotes paths that contain spaces.
            if (preview is null && controller.LogPath is { } path && File.Exists(path))
            {
                Process.Start(new ProcessStartInfo("notepad.exe") { ArgumentList = { path } });
            }
        };

        progress.Margin = new Thickness(0, 0, 0, 16);
        var panes = new Grid();
        panes.Children.Add(nativeWorkloads);
        panes.Children.Add(nativeSettings);
        var leftPane = new StackPanel();
        leftPane.Children.Add(nativeState);
        leftPane.Children.Add(progress);
        leftPane.Children.Add(panes);
        // The tree is the primary editor object. Facts remain beside its actions,
        // which keeps the left/right editing scan independent of overview status.
        InstallerTree.Configure(nativeTree);
        var details = InstallerParts.Section(
            Text("installerEditorDetails"),
            null,
            nativeTree,
            nativeFolderFact,
            nativeMachineFact);
        nativeLayout.SetBody(BodyKind.Split, leftPane, details);
        nativeLayout.UseEditorNavigation();
        // Every size change of the view re-renders the whole snapshot.
        nativeLayout.View.SizeChanged += (_, _) => Render(controller.Snapshot);
        nativeModuleGrid.SizeChanged += (_, _) => LayoutNativeModules();
        LoadDeviceModePaths();
    }

    /// <summary>Update-check results are home feedback; the workspace looks the action's label key up.</summary>
    void Notify(string titleKey, string message, InfoBarSeverity severity, string hintKey) =>
        workspace.ShowHomeFeedback(overview.Frame, titleKey, message, severity, hintKey);

    void Notify(string titleKey, string message, InfoBarSeverity severity, string hintKey, (string LabelKey, Action Activate) action) =>
        workspace.ShowHomeFeedback(overview.Frame, titleKey, message, severity, hintKey, (action.LabelKey, action.Activate));
}

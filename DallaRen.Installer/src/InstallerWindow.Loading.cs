/*
 * Runs the window's startup sequence on Loaded, keeps the theme and language buttons in step with
 * the current state, and manages a custom title bar. OnLoaded starts publishing the release tier
 * in the background, then observes native state, renders, reconciles and reads the local runtime,
 * starts a quiet update check, and outside preview sweeps leftover files and resumes or confirms a
 * tool update. Theme and language changes refresh glyphs, accessible names, tooltips and menu
 * checks, and are written to the diagnostic journal. The title bar's caption and passthrough
 * rectangles are recomputed from its insets and the rasterization scale on every layout, scale or
 * window change. They are sent to the non-client pointer source only when they differ from the
 * last values stored in captionRegions and passthrough.
 */
using DallaRen.Installer;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    Button themeButton;
    Button languageButton;
    ToggleMenuFlyoutItem chinese;
    ToggleMenuFlyoutItem english;
    Grid header;
    StackPanel utilities;
    /// <summary>
    /// Caption rectangles last sent to the pointer source, kept so RefreshCaptionRegions can skip
    /// unchanged updates.
    /// </summary>
    RectInt32[] captionRegions;

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (preview is not null)
        {
            await PreviewTurn();
            PreviewCollect();
        }
        // Not awaited here, so publishing the release tier overlaps the work below; it is awaited
        // before any sweep or resume.
        Task releaseTier = PublishReleaseTier(coordinator);
        await RefreshNativeObservation(false);
        Render(controller.Snapshot);
        overview.Refresh();
        await ReconcileStartupAsync();
        await ReadLocalRuntime();
        // The awaits above can outlast the window, so the refresh is skipped once the engine is
        // closing.
        if (!engineClosing) overview.Refresh();
        // Kept in updateCheck and not awaited, so loading goes on while the channel is asked.
        updateCheck = CheckForUpdateHintAsync();
        await releaseTier;
        // Installer-private temporary residue is swept at Loaded.
        if (preview is null) await Task.Run(() => ToolUpdateResumeStore.Sweep(ToolUpdateResumeStore.DefaultDirectory, DateTimeOffset.UtcNow));
        // A resume id wins over UpdatedTo; at most one of the two runs, and neither runs in
        // preview.
        if (preview is null && setupOptions.ResumeId is { } resumeId) await ResumeToolUpdateAsync(resumeId);
        else if (preview is null && setupOptions.UpdatedTo is { } updatedTo) await ConfirmToolUpdateAsync(updatedTo);
        if (preview is not null) await NavigatePreview();
        Audit();
        // Queued at low priority so the capture waits behind pending higher-priority dispatcher
        // work such as layout.
        if (preview?.CapturePath is not null)
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, async () => await PreviewCapture.Capture(this, preview, null));
    }

    /// <summary>
    /// The launch check is quiet: it asks the channel at most once a day (the hint store keeps the
    /// last answer), keeps only facts that were read for home's upgrade offers, and says nothing
    /// when the channel cannot be read.
    /// </summary>
    private async Task CheckForUpdateHintAsync()
    {
        // Preview reads the window's own setupOptions; a normal launch reads Program.SetupOptions.
        var channel = ReleaseTierPolicy.Canonical((preview is null ? Program.SetupOptions : setupOptions).Channel);
        var now = DateTimeOffset.UtcNow;
        // In preview the store is neither read here nor written below, so cached starts as null.
        var cached = preview is null ? await Task.Run(() => UpdateHintStore.Read(null)) : null;
        var facts = cached;
        if (UpdateHintPolicy.Due(cached, channel, now))
        {
            var result = await ReadUpdateCheckAsync();
            if (engineClosing) return;
            // Fresh facts win; on an Unreadable outcome AfterFailure derives facts from the cached
            // entry; any other outcome leaves null, so nothing is written and the method returns
            // below.
            facts = result.Facts ?? (result.Outcome == UpdateCheckOutcome.Unreadable
                ? UpdateHintPolicy.AfterFailure(cached, channel, now) : null);
            if (preview is null && facts is not null) await Task.Run(() => UpdateHintStore.Write(facts, null));
        }
        // Only facts whose Outcome is Read are kept, and home is redrawn only when it is the
        // current page.
        if (engineClosing || facts is not { Outcome: UpdateFacts.Read }) return;
        updateFacts = facts;
        if (page == "home") overview.Refresh();
    }

        /// <summary>
        /// Index 0 is Chinese and index 1 is English, matching the journal words and the menu
        /// checks in UpdateTheme.
        /// </summary>
        void SelectChinese(object a, RoutedEventArgs b) => language.SelectedIndex = 0;

        void SelectEnglish(object a, RoutedEventArgs b) => language.SelectedIndex = 1;

    void UpdateTheme()
    {
        // Label and glyph offer the opposite of the theme now shown, so dark shows the
        // switch-to-light text.
        string switchText = Text(root.ActualTheme == ElementTheme.Dark ? "installerSwitchToLight" : "installerSwitchToDark");
        ((FontIcon)themeButton.Content).Glyph = root.ActualTheme == ElementTheme.Dark ? "\uE706" : "\uE708";
        AutomationProperties.SetName(themeButton, switchText);
        ToolTipService.SetToolTip(themeButton, switchText);
        AutomationProperties.SetName(languageButton, Text("installerLanguage"));
        ToolTipService.SetToolTip(languageButton, Text("installerLanguage"));
        // Check marks follow SelectedIndex, which is why a language change also calls UpdateTheme.
        chinese.IsChecked = language.SelectedIndex == 0;
        english.IsChecked = language.SelectedIndex == 1;
        diagnostics.RefreshLabels();
    }

    void ToggleTheme(object a, RoutedEventArgs b)
    {
        // Flips from ActualTheme, so from the Default theme it switches away from whatever is
        // currently displayed.
        root.RequestedTheme = root.ActualTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
        DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)(root.RequestedTheme == ElementTheme.Dark ? "theme-dark" : "theme-light"), (DiagnosticWord)page, UiActionResult.Accepted));
    }

    void LanguageChanged(object a, SelectionChangedEventArgs b) =>
        DiagnosticJournal.Write(new UiActionEvent((DiagnosticWord)(language.SelectedIndex == 0 ? "language-zh-CN" : "language-en-US"), (DiagnosticWord)page, UiActionResult.Accepted));

    void ThemeChangedRefresh(FrameworkElement sender, object e) => UpdateTheme();

    void LanguageSelectionRefresh(object sender, SelectionChangedEventArgs e) => UpdateTheme();

    /// <summary>
    /// Pads the header by the title bar's left and right insets so content clears the system
    /// caption buttons.
    /// </summary>
    void UpdateHeaderInset()
    {
        // Insets are physical pixels; dividing by the scale gives view units, e.g. 144 DPI gives
        // 1.5 and a 138 px right inset becomes a 92 margin.
        double scale = root.XamlRoot?.RasterizationScale ?? GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
        Thickness margin = new(AppWindow.TitleBar.LeftInset / scale, 0, AppWindow.TitleBar.RightInset / scale, 0);
        // Assigning only on change avoids invalidating layout again, since HeaderLayout calls this
        // from SizeChanged.
        if (header.Margin != margin) header.Margin = margin;
    }

    void HeaderLayout(object? sender, SizeChangedEventArgs? e) => UpdateHeaderInset();
    Task CaptionProof() => PreviewCaptionAudit.Run(this, root, header, utilities, preview);

    void RefreshCaptionRegions()
    {
        // Before load, without a XamlRoot, or at zero width the visual positions are not usable
        // yet.
        if (!root.IsLoaded || root.XamlRoot is not { } xamlRoot || root.ActualWidth <= 0) return;
        UpdateHeaderInset();
        double scale = xamlRoot.RasterizationScale;
        // y is the top band rounded up and bottom the lower edge rounded down; at scale 1.25, y is
        // 40 and bottom is 155.
        int width = AppWindow.ClientSize.Width, y = (int)Math.Ceiling(32 * scale), bottom = (int)Math.Floor(124 * scale);
        Point utilityOrigin = utilities.TransformToVisual(root).TransformPoint(new(0, 0));
        // Left edge of the utility buttons, converted to physical pixels.
        int utilityLeft = (int)Math.Floor(utilityOrigin.X * scale);
        (int leftStart, int leftWidth) = FramePolicy.CaptionInterval(
            width, AppWindow.TitleBar.LeftInset, AppWindow.TitleBar.RightInset, AppWindow.TitleBar.LeftInset, utilityLeft);
        // A rectangle is added only when its width or height is positive, so a collapsed interval
        // adds nothing.
        List<RectInt32> caption = new();
        if (leftWidth > 0) caption.Add(new(leftStart, 0, leftWidth, y));
        if (bottom > y) caption.Add(new(0, y, width, bottom - y));
        InputNonClientPointerSource pointerSource = InputNonClientPointerSource.GetForWindowId(AppWindow.Id);
        RectInt32[] nextCaption = caption.ToArray();
        // The passthrough spans the utilities' horizontal extent in the top band so their buttons
        // receive clicks instead of dragging the window.
        double utilityRight = utilityOrigin.X + utilities.ActualWidth;
        (int rightStart, int rightWidth) = FramePolicy.CaptionInterval(
            width, AppWindow.TitleBar.LeftInset, AppWindow.TitleBar.RightInset, utilityLeft, (int)Math.Ceiling(utilityRight * scale));
        RectInt32[] nextPassthrough = rightWidth > 0 ? [new(rightStart, 0, rightWidth, y)] : Array.Empty<RectInt32>();
        // Comparing with the last sent arrays skips redundant native region updates.
        if (!captionRegions.AsSpan().SequenceEqual(nextCaption))
        {
            pointerSource.SetRegionRects(NonClientRegionKind.Caption, nextCaption);
            captionRegions = nextCaption;
        }
        if (!nextPassthrough.AsSpan().SequenceEqual(passthrough))
        {
            pointerSource.SetRegionRects(NonClientRegionKind.Passthrough, nextPassthrough);
            passthrough = nextPassthrough;
        }
    }

    void SubscribeRasterizationScale(object? sender, RoutedEventArgs? e)
    {
        // Relies on XamlRoot being set at Loaded; the handler refreshes insets and regions when
        // the scale changes.
        root.XamlRoot!.Changed += OnXamlRootChanged;
        UpdateHeaderInset();
        RefreshCaptionRegions();
    }

    void UnsubscribeRasterizationScale(object? sender, RoutedEventArgs? e)
    {
        if (root.XamlRoot is { } xamlRoot)
            xamlRoot.Changed -= OnXamlRootChanged;
    }

    void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
    {
        UpdateHeaderInset();
        RefreshCaptionRegions();
    }

    void HeaderPassthroughLayout(object? sender, SizeChangedEventArgs? e) => RefreshCaptionRegions();
    void UtilityPassthroughLayout(object? sender, SizeChangedEventArgs? e) => RefreshCaptionRegions();
    void LayoutPassthrough(object? sender, object? e) => RefreshCaptionRegions();
    /// <summary>
    /// Defers the refresh to a later dispatcher turn instead of running it inside the window event.
    /// </summary>
    void AppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args) =>
        DispatcherQueue.TryEnqueue(RefreshCaptionRegions);
    void FollowNativeCaption() => RefreshCaptionRegions();
    void UnsubscribeCaptionChanges(object? sender, WindowEventArgs e) =>
        AppWindow.Changed -= AppWindowChanged;

    /// <summary>
    /// Sets the same fixed title whatever the selection is.
    /// </summary>
    void RestoreTitle(object sender, SelectionChangedEventArgs e) => Title = "DallaRen Installer";

    void UpdateCaptionButtons()
    {
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        // Foregrounds come from theme brushes, which must be SolidColorBrush for this cast to
        // succeed.
        AppWindow.TitleBar.ButtonForegroundColor = ((SolidColorBrush)InstallerTheme.Brush(root, "LabTextBrush")).Color;
        AppWindow.TitleBar.ButtonInactiveForegroundColor = ((SolidColorBrush)InstallerTheme.Brush(root, "LabTextBrush")).Color;
        // High contrast uses the accent brush for hover and pressed backgrounds with accent text;
        // otherwise hover and pressed brushes with normal text.
        string hoverBrush = InstallerTheme.SystemHighContrast ? "LabAccentBrush" : "LabHoverBrush";
        string pressedBrush = InstallerTheme.SystemHighContrast ? "LabAccentBrush" : "LabPressedBrush";
        string hoverForeground = InstallerTheme.SystemHighContrast ? "LabAccentTextBrush" : "LabTextBrush";
        AppWindow.TitleBar.ButtonHoverBackgroundColor = ((SolidColorBrush)InstallerTheme.Brush(root, hoverBrush)).Color;
        AppWindow.TitleBar.ButtonPressedBackgroundColor = ((SolidColorBrush)InstallerTheme.Brush(root, pressedBrush)).Color;
        AppWindow.TitleBar.ButtonHoverForegroundColor = ((SolidColorBrush)InstallerTheme.Brush(root, hoverForeground)).Color;
        AppWindow.TitleBar.ButtonPressedForegroundColor = ((SolidColorBrush)InstallerTheme.Brush(root, hoverForeground)).Color;
    }

    void CaptionButtonsThemeChanged(FrameworkElement sender, object args) => UpdateCaptionButtons();

    /// <summary>
    /// Builds a click handler that opens the given preview destination, then closes this window.
    /// </summary>
    RoutedEventHandler OpenPreviewDestination(string scenario, string destination) => (_, _) =>
    {
        PreviewWindowNavigation.Open(preview, scenario, destination);
        Close();
    };

    /// <summary>
    /// Captures the action and dispatches its Command only when the returned delegate is invoked.
    /// </summary>
    Action DispatchLater(NativeViewAction action) => () => DispatchNativeAction(action.Command);

}

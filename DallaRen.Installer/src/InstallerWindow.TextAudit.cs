using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Storage.Pickers;
using static DallaRen.Installer.Ui;

namespace DallaRen.Installer;

internal sealed partial class InstallerWindow : Window
{
    private int MeasureFrame(string name)
    {
        var layout = MountedFrame();
        var checks = 0;
        // Reset before the lookup so that a missing frame cannot leave the previous frame's
        // off-token count behind; the failed lookup is returned as one check.
        lastOffToken = 0;
        if (layout is null)
        {
            Fail("FRAME_NOT_FOUND", "no mounted InstallerLayout");
            return 1;
        }

        var windowWidth = layout.View.ActualWidth;

        // 8. The body starts at the shell's left edge and is its published width. Each
        // body kind has exactly one definition of its width (FramePolicy), so the audit
        // follows from the kind the layout published. A body that was never shown or has
        // no width yet promises nothing.
        if (layout.BodyContent is { ActualWidth: > 0 } body
            && layout.ShownBodyKind is { } bodyKind)
        {
            var bodyFrame = Frame(body);
            checks++;
            if (Math.Abs(bodyFrame.X - 40) > 1)
                Fail("BODY_LEFT_EDGE", $"x={bodyFrame.X:0.#}");
            // Only kinds with a width rule are measured; -1 marks the rest as unchecked.
            var expected = bodyKind switch
            {
                BodyKind.List => FramePolicy.ListWidth(layout.Body.ActualWidth),
                BodyKind.Column => FramePolicy.ColumnWidth(layout.Body.ActualWidth),
                _ => -1.0,
            };
            if (expected >= 0)
            {
                checks++;
                if (Math.Abs(bodyFrame.Width - expected) > 1)
                    Fail("BODY_COLUMN_WIDTH", $"width={bodyFrame.Width:0.#} expected={expected:0.#}");
            }
        }

        // 8. Nothing in the content area extends past the shell's right edge. The right edge
        // is checked against the shell rather than against the page's own edge, so the
        // header's toolbar and its action row are inside the window too. A header region
        // with no width contributes nothing.
        var shellRight = FramePolicy.ContentRight(windowWidth);
        if (layout.HeaderToolbar.ActualWidth > 0)
            HeaderClear("the header's toolbar", Frame(layout.HeaderToolbar).Right);
        // The header's actions are audited only while the navigation row is shown.
        if (layout.NavigationRow.Visibility == Visibility.Visible
            && layout.HeaderActions.ActualWidth > 0)
            HeaderClear("the header's actions", Frame(layout.HeaderActions).Right);
        if (layout.BodyContent is { ActualWidth: > 0 } shown)
        {
            switch (layout.ShownBodyKind)
            {
                case BodyKind.List:
                    HeaderClear("the list", Frame(shown).Right);
                    break;
                case BodyKind.Split
                    when layout.Body.Content is Grid grid
                    && grid.Children is { Count: 1 }
                    && grid.Children[0] is FrameworkElement pane:
                    checks++;
                    // A split pane runs to the shell's full width, not to the content's right edge
                    // used for the other kinds.
                    if (Math.Abs(Frame(pane).Right - FramePolicy.ShellWidth(windowWidth)) > 1)
                        Fail("SHELL_RIGHT_EDGE",
                            $"the split ends at {Frame(pane).Right:0.#}, the shell is {FramePolicy.ShellWidth(windowWidth):0.#} wide");
                    break;
                case BodyKind.Column:
                    checks++;
                    if (Frame(shown).Right > shellRight + 1)
                        Fail("SHELL_RIGHT_EDGE",
                            $"the column ends at {Frame(shown).Right:0.#}, past the shell's right edge {shellRight:0.#}");
                    break;
            }
        }

        // 9. Visible footer buttons have at least the normal MinHeight, the fixed 8 px gaps
        // and the order their roles call for. At most one primary action is visible, and no
        // button passes the window's right edge.
        var footerButtons = layout.FooterButtons
            .Where(item => item.Visible && item.Button.ActualWidth > 0)
            .ToList();
        foreach (var item in footerButtons)
        {
            checks++;
            // The declared MinHeight is checked, not the rendered height.
            if (item.Button.MinHeight < 36)
                Fail("FOOTER_BUTTON_HEIGHT", $"{item.Button.MinHeight:0.#} for {item.Button.Content}");
        }
        for (var i = 1; i < footerButtons.Count; i++)
        {
            checks++;
            var gap = Frame(footerButtons[i].Button).X - Frame(footerButtons[i - 1].Button).Right;
            if (Math.Abs(gap - 8) > 1)
                Fail("FOOTER_BUTTON_GAP", $"{gap:0.#} before {footerButtons[i].Button.Content}");
        }
        checks++;
        // FooterOrder returns an ordering of the given roles. It passes only when it is the
        // identity 0..n-1, that is, when the visible buttons already stand in role order.
        if (!FramePolicy.FooterOrder(footerButtons.Select(item => item.Role).ToList()).SequenceEqual(Enumerable.Range(0, footerButtons.Count)))
            Fail("FOOTER_ORDER", string.Join(",", footerButtons.Select(item => $"{item.Role}:{item.Button.Content}")));
        checks++;
        // Every entry is marked visible because the list was already filtered to visible, laid-out
        // buttons.
        if (!FramePolicy.AtMostOnePrimary(footerButtons.Select(item => (item.Role, Visible: true))))
            Fail("FOOTER_PRIMARY_COUNT", string.Join(",", footerButtons.Where(item => item.Role == FooterRole.Primary).Select(item => item.Button.Content)));

        var footerScroll = layout.FooterScroll;
        if (footerButtons.Count > 0)
        {
            // The last visible button is the one held to the content's right edge. That test is
            // skipped when the footer can scroll, because the footer's width then no longer pins
            // where the button ends.
            var primary = Frame(footerButtons[^1].Button);
            var windowRight = windowWidth;
            var footerFrame = Frame(footerScroll);
            checks++;
            if (footerScroll.ScrollableWidth < 1 && Math.Abs(primary.Right - FramePolicy.ContentRight(windowWidth)) > 1)
                Fail("FOOTER_RIGHT_EDGE", $"right={primary.Right:0.#} expected={FramePolicy.ContentRight(windowWidth):0.#}",
                    (Math.Round(footerScroll.ActualWidth, 1), footerScroll.MaxWidth, Math.Round(footerScroll.ScrollableWidth, 1),
                        Math.Round(layout.FooterRow.ActualWidth, 1)));
            checks++;
            // The button must lie within the window, with 0.5 DIP slack, and within the footer's
            // scroll frame, with 1 DIP slack.
            if (primary.Right > windowRight + 0.5 || primary.X < -0.5 || primary.Right > footerFrame.Right + 1
                || primary.X < footerFrame.X - 1)
                Fail("ACTION_OFFSCREEN", $"{footerButtons[^1].Button.Content} at {primary.X:0.#}..{primary.Right:0.#} in window {windowRight:0.#}");
            foreach (var item in footerButtons)
            {
                var frame = Frame(item.Button);
                // A check is counted only when a button fails, so each off-screen button adds one
                // check and one failure.
                if (frame.Right > windowRight + 0.5)
                {
                    checks++;
                    Fail("ACTION_OFFSCREEN", $"{item.Button.Content} at {frame.X:0.#}..{frame.Right:0.#} in window {windowRight:0.#}");
                }
            }
        }

        // 7. The footer's facts row is centred on the footer row, and an open feedback bar
        // does not overlap the body unless it is stacked. A footer with no facts claims
        // nothing.
        if (layout.FactsRow.Visibility == Visibility.Visible && layout.FactsRow.ActualHeight > 0)
        {
            checks++;
            var row = Frame(layout.FactsRow);
            var gap = Frame(layout.FooterRow);
            // The vertical centres are compared. For example, facts at Y 10 with height 20 centre
            // at 20, as does a footer at Y 0 with height 40.
            if (Math.Abs(row.Y + row.Height / 2 - (gap.Y + gap.Height / 2)) > 1.5)
                Fail("FOOTER_STATUS_CENTRE", $"facts centre {row.Y + row.Height / 2:0.#} for footer centre {gap.Y + gap.Height / 2:0.#}");
        }
        if (layout.FeedbackHost.Content is InfoBar { IsOpen: true } feedback)
        {
            checks++;
            var bar = Frame(layout.FeedbackHost);
            var region = Frame(layout.Body);
            // Unless stacked, the bar must begin at or below the body's bottom, with 1 DIP slack.
            if (layout.FeedbackPlacement != FeedbackMode.Stacked && bar.Y < region.Bottom - 1)
                Fail("FEEDBACK_OVERLAP", $"bar at {bar.Y:0.#}, body ends at {region.Bottom:0.#}");
            // This failure shares the overlap check's count.
            if (feedback.ActualHeight <= 0)
                Fail("FEEDBACK_NOT_SHOWN", "the bar is open without a height");
            // 4. The bar's close button carries the localized close name.
            checks++;
            if (InstallerLayout.FindPart(feedback, "CloseButton") is { } closeButton)
            {
                var said = AutomationProperties.GetName(closeButton);
                if (said != Text("installerClose"))
                    Fail("FEEDBACK_CLOSE_NAME", $"'{said}' for '{Text("installerClose")}'");
            }
            else
            {
                Fail("FEEDBACK_CLOSE_NAME", "the bar has no CloseButton part to name");
            }
        }

        // 5. No title in the leading slot is trimmed.
        if (layout.LeadingSlot.Visibility == Visibility.Visible && layout.LeadingSlot.ActualWidth > 0)
        {
            foreach (var part in Mounted<TextBlock>(layout.LeadingSlot).Where(part => part.ActualWidth > 0 && part.Text.Length > 0))
            {
                checks++;
                if (part.IsTextTrimmed)
                    Fail("TITLE_TRIMMED", part.Text, (Math.Round(part.ActualWidth, 1), Math.Round(layout.LeadingSlot.ActualWidth, 1)));
            }
        }

        // 10. The off-token audit runs on the mounted view; its result is kept, and an
        // error in it is reported.
        checks++;
        try { lastOffToken = AuditOffToken(layout.View, Fail); }
        catch (Exception exception) { Fail("OFF_TOKEN_AUDIT_ERROR", $"{exception.GetType().Name}: {exception.Message}"); }

        // 11. The keyboard tab stops the page offers are counted and kept; the module page
        // must stay within its range.
        var controls = Mounted<Control>(layout.View).Where(control => control.IsTabStop && control.IsEnabled && control.ActualWidth > 0 && control.ActualHeight > 0).ToList();
        checks++;
        lastTabStops = controls.Count;
        // The count is kept for every frame, but only the "native" frame is held to the module
        // page's range.
        if (name == "native" && (controls.Count < ModulePageTabStops.Minimum || controls.Count > ModulePageTabStops.Maximum))
        {
            Fail("TAB_STOP_COUNT", $"{controls.Count} tab stops, expected {ModulePageTabStops.Minimum}..{ModulePageTabStops.Maximum}");
            preview.RecordAuditIssue(("TAB_STOP_COUNT", "InstallerLayout", name, $"{controls.Count} tab stops, expected {ModulePageTabStops.Minimum}..{ModulePageTabStops.Maximum}"));
        }

        // Reliability: the checker itself. A check that cannot be shown to fire on a known
        // violation proves nothing; the clipping check must flag a title with no room, or
        // the audit says so instead of reporting a pass.
        checks++;
        // If a known clipped title is not flagged, the passes below would prove nothing.
        if (!ClipCheckFires(layout))
            Fail("AUDIT_SELFTEST", "the clipping check did not flag a 20 DIP box around 40 DIP text");

        // Localization: at text scales above the default, every text in the header, the
        // footer and the body is measured again and its clipped parts are reported.
        foreach (var scale in new[] { 1.0, 1.5, 2.0 })
        {
            // With only the default scale requested, the enlarged passes are skipped and the 1.0
            // pass still runs.
            if (PreviewContext.OnlyDefaultTextScale && scale > 1) continue;
            var regions = new List<FrameworkElement> { layout.HeaderRow, layout.FooterRow };
            if (layout.BodyContent is not null) regions.Add(layout.BodyContent);
            var parts = regions.SelectMany(region => Mounted<TextBlock>(region)
                .Where(part => part.ActualWidth > 0 && part.Text.Length > 0)
                .Select(part => (region, part))).ToList();
            // Restore every text block however the measurement ends, so that later scales
            // start from the original sizes.
            var saved = parts.Select(item => (Size: item.part.FontSize, Source: item.part.ReadLocalValue(TextBlock.FontSizeProperty))).ToList();
            // The saved list keeps both the effective size and the local value. The finally block
            // needs the local value to tell whether to restore a size or clear one.
            try
            {
                if (scale > 1)
                {
                    for (var index = 0; index < parts.Count; index++)
                    {
                        // Only blocks that honour the system text scale are enlarged, which
                        // mirrors what the system does. At 1.5x a 14 px block becomes 21 px.
                        if (parts[index].part.IsTextScaleFactorEnabled)
                            parts[index].part.FontSize = saved[index].Size * scale;
                    }
                    // Frames and ActualWidth report the old layout until it is run again, so the
                    // measurement would see the unscaled sizes.
                    root.UpdateLayout();
                }
                foreach (var (region, part) in parts)
                {
                    checks++;
                    var rect = Frame(part);
                    var regionRect = Frame(region);
                    // Body texts are not held to the region's top and bottom, only to the clipping
                    // and width tests. The width test applies only where text can neither wrap nor
                    // show an ellipsis, since only then does overflow lose characters.
                    if ((!ReferenceEquals(region, layout.BodyContent)
                            && (rect.Y < regionRect.Y - 0.5 || rect.Bottom > regionRect.Bottom + 0.5))
                        || ClippedVertically(part, region)
                        || part.TextWrapping == TextWrapping.NoWrap && part.TextTrimming == TextTrimming.None
                            && part.ActualWidth > SlotWidth(part) + 1)
                        Fail("TEXT_CLIPPED", $"{part.Text} at {scale}x", (Math.Round(rect.Y, 1), Math.Round(rect.Bottom, 1),
                            Math.Round(regionRect.Y, 1), Math.Round(regionRect.Bottom, 1), part.ActualHeight, SlotHeight(part),
                            ClippingElement(part, region) is { } clipping
                                ? clipping.GetType().Name + " " + clipping.Name + " " + Math.Round(clipping.ActualHeight, 1) + " in " + Math.Round(SlotHeight(clipping), 1)
                                : "width " + Math.Round(part.ActualWidth, 1) + " in " + Math.Round(SlotWidth(part), 1)));
                }
            }
            finally
            {
                if (scale > 1)
                {
                    for (var index = 0; index < parts.Count; index++)
                    {
                        // A size that came from a style or inheritance is cleared rather than
                        // written back. Writing it back would pin a local value and change how the
                        // block reacts to later scaling.
                        if (ReferenceEquals(saved[index].Source, DependencyProperty.UnsetValue))
                            parts[index].part.ClearValue(TextBlock.FontSizeProperty);
                        else
                            parts[index].part.FontSize = saved[index].Size;
                    }
                    root.UpdateLayout();
                }
            }
        }

        return checks;
    }

    // Walks the managed PC task page through each refusal and close notice and writes what
    // it counted beside the audit path.
    private async Task AuditManagedPc()
    {
        // The flow file is written beside the audit path, so without an isolated preview there is
        // nowhere to write it.
        var path = preview?.AuditPath ?? throw new InvalidOperationException("The managed PC audit requires an isolated preview");
        var checks = 0;
        void Check(bool ok, string detail) { checks++; if (!ok) Fail("MANAGED_PC_AUDIT", detail); }

        // The target is set before the task on it is opened.
        workspace.SetTarget(preview.Coordinator.RemoteTarget);
        await workspace.OpenTask(preview.Coordinator.RemoteTarget, "preview-operation-001");

        // 5. Each refusal has an explanation of its own, and the page shows its message and
        // its detail.
        foreach (var code in new[] {"HOST_PORT_OTHER_ACCOUNT", "HOST_IDENTITY_RECOVERY_REQUIRED", "RUNTIME_NOT_OWNED",
            "RUNTIME_OWNER_NOT_DESKTOP_USER", "RUNTIME_JOB_START_FAILED", "BACKEND_AUTHORIZATION_RELEASE_FAILED",
            "RUNTIME_MAINTENANCE_ACTIVE", "BACKEND_AUTHORIZATION_EXPIRED", "RUNTIME_OPERATION_NOT_STARTED",
            "DISTRIBUTION_UNREACHABLE", "METADATA_REQUEST_TIMEOUT", "METADATA_READ_FAILED", "RESTART_REQUIRED",
            "DEVICE_SERVICE_START_NOT_REQUESTED"})
        {
            var keys = CoordinatorFailurePresentation.Keys(code);
            // Falling back to the generic failure key means the code has no explanation of its
            // own.
            Check(keys.HasValue && keys.Value.Item1 != "installerCoordinatorFailed", code + " has no explanation of its own");
            workspace.ShowRefusal(code);
            AuditTexts("refusal " + code, root, Text(keys.Value.Item1), Text(keys.Value.Item2));
            // Dismissed so the next refusal's texts are not read alongside this one's.
            workspace.DismissFeedback();
        }

        // Each close notice shows its own text.
        foreach (var notice in new[] { "installerWorkflowCloseTargetTask", "installerWorkflowClosePreparing" })
        {
            await AuditTextsAsync("close notice " + notice, CloseDialog(new CloseDecision(notice, false, false, false)), Text(notice));
        }

        // While the status is read again the page says so with a running badge, and a task
        // the target has no record of is named as missing.
        workspace.PreviewPollRetrying();
        AuditTexts("poll retrying", root,
            Text("installerWorkflowPollRetrying"), Text("installerWorkflowPollRetryingHint"));
        // Both the badge kind and the heading text must match.
        Check(workspace.PreviewTaskHeading == (StatusKind.Running, Text("installerWorkflowPollRetrying")),
            "a page that reads the status again says so with a running badge, never as a failure");
        workspace.PreviewTaskMissing();
        AuditTexts("task missing", root, Text("installerTaskMissing"), Text("installerTaskMissingHint"));
        Check(workspace.PreviewTaskHeading.Item2 == Text("installerTaskMissing"),
            "the task page's heading says the target has no record of the task");

        // For a path "out/audit" this writes "out/audit.flow.json", with the check count beside
        // the controller's and coordinator's counters.
        File.WriteAllText(path + ".flow.json", System.Text.Json.JsonSerializer.Serialize(new { Signature = true, checks, preview.Controller.StartCount, preview.Coordinator.ApplyCount }));
    }

    /// <summary>A layout finding; the audits count them per page instead of stopping at the first.</summary>
    private void Fail(string code, string message, object? detail = null) =>
        preview?.RecordLayoutFinding(new { code, message, detail = detail?.ToString() ?? "" });

    /// <summary>Header parts must end inside the shell's content edge.</summary>
    private void HeaderClear(string what, double right)
    {
        var shellRight = FramePolicy.ContentRight(MountedFrame()?.View.ActualWidth ?? 0);
        if (right > shellRight + 1)
            Fail("SHELL_RIGHT_EDGE", $"{what} ends at {right:0.#}, past the shell's right edge {shellRight:0.#}");
    }

    /// <summary>Each text must be on screen somewhere under the scope.</summary>
    private void AuditTexts(string what, FrameworkElement scope, params string[] texts)
    {
        var shown = Mounted<TextBlock>(scope).Where(block => block.ActualHeight > 0).Select(block => block.Text).ToList();
        foreach (var text in texts.Where(text => !shown.Any(line => line.Contains(text, StringComparison.Ordinal))))
            Fail("TEXT_MISSING", $"{what}: '{text}' is not on screen");
    }

    /// <summary>Presents the dialog, checks it says the text, and closes it again.</summary>
    private async Task AuditTextsAsync(string what, ContentDialog dialog, string text)
    {
        var shown = DialogGate.ShowAsync(dialog);
        await PreviewTurn();
        if (!InstallerDialog.Texts(dialog).Any(line => line.Contains(text, StringComparison.Ordinal)))
            Fail("TEXT_MISSING", $"{what}: '{text}' is not in the dialog");
        dialog.Hide();
        await shown;
    }
}

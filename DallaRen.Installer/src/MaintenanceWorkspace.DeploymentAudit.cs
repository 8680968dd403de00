/*
 * Checks the installer window's deployment pages during a preview run against a list of named
 * layout and wording rules. AuditDeploymentPage forwards to PreviewPrepareDeploymentAsync. That
 * method needs a preview coordinator, lets layout settle, then branches on the preview page. The
 * "targets" page gets destination checks and returns early. Every other page gets checks for the
 * release card, the module stepper, resource scenarios and the plan review. Each rule goes through
 * AssertPreview, which throws on the first failure. Some checks change shared state (the editor
 * tab, the feedback bar, the resolved download) and restore it in finally blocks.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using WinRT;
using WixToolset.BootstrapperApplicationApi;

namespace DallaRen.Installer;

internal sealed partial class MaintenanceWorkspace : IAsyncDisposable
{
    /// <summary>The window's deployment pages (targets, resources, review) are audited here.</summary>
    internal Task AuditDeploymentPage(PreviewContext preview) => PreviewPrepareDeploymentAsync(preview);

    /// <summary>A broken rule stops the audit; the finally blocks put the page back first.</summary>
    private static void AssertPreview(bool condition, string rule, string language, string detail)
    {
        // The message reads "rule (language): detail". AuditLayout passes an empty language, so
        // its failures start with "LAYOUT_ONE_PRIMARY ():".
        if (!condition) throw new InvalidOperationException($"{rule} ({language}): {detail}");
    }

    /// <summary>Every page keeps one accent in its footer.</summary>
    private static void AuditLayout(InstallerLayout layout) =>
        AssertPreview(layout.FooterButtons.Count(b => b.Visible && b.Role == FooterRole.Primary) <= 1,
            "LAYOUT_ONE_PRIMARY", "", $"the footer of '{layout.Title.Text}' has more than one primary");

    /// <summary>
    /// Only visible descendants are walked, so text in a collapsed part of the panel never counts
    /// as trimmed.
    /// </summary>
    private static bool IsTrimmed(Panel panel) =>
        VisibleDescendants(panel).OfType<TextBlock>().Any(block => block.IsTextTrimmed);

    /// <summary>
    /// Maps the element's own rectangle, from its origin to its actual size, into the root's
    /// coordinates. Callers compare the resulting Bottom with a fixed window height.
    /// </summary>
    private static Windows.Foundation.Rect BoundsIn(FrameworkElement element, UIElement root) =>
        element.TransformToVisual(root).TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));

    /// <summary>
    /// Runs every rule for one preview page in a fixed order and stops at the first failed rule.
    /// Before it returns or throws, the state it changed for a check is rendered back.
    /// </summary>
    private async Task PreviewPrepareDeploymentAsync(PreviewContext preview)
    {
        // Outside a preview coordinator the audit refuses to run at all, before any UI is touched.
        if (coordinator is not PreviewCoordinatorClient)
        {
            throw new InvalidOperationException("PREVIEW_REQUIRED");
        }
        // The pause and the forced layout pass come first because nearly every rule below reads
        // ActualWidth, ActualHeight or trimming state, which are only meaningful after layout.
        await Task.Delay(150);
        workspaceRoot.UpdateLayout();
        var language = preview.Language;
        // The targets page has its own layout and its own rules; it returns at the end of this
        // block, so none of the deployment checks below apply to it.
        if (preview.Page == "targets")
        {
            AuditLayout(targetLayout);
            // The local choice must carry the "recommended" wording exactly when the remote
            // destination is offered. The remote choice must carry the Linux wording.
            AssertPreview(
                localChoice is not null
                && remoteChoice is not null
                && Equals(localChoice.Content, text(RemoteOffered ? "installerTargetThisPcRecommended" : "installerTargetThisPc"))
                && Equals(remoteChoice.Content, text("installerTargetLinux")),
                "DEPLOY_TARGET_CHOICES", language,
                "the destinations are not named for the user, or this PC is recommended while the other is not offered");
            // With the ssh transport the note depends on RemoteOffered: it uses the support text
            // when remote is offered and the unavailable text when not. Any other transport
            // expects the this-PC note. In every case the note must also be visible.
            AssertPreview(
                targetNote.Text == text(Transport == "ssh"
                    ? RemoteOffered ? "installerDeploymentRemoteSupport" : "installerDeploymentRemoteUnavailable"
                    : "installerTargetThisPcNote")
                && targetNote.Visibility == Visibility.Visible,
                "DEPLOY_TARGET_NOTE", language,
                "the note under the destinations does not say what the chosen one needs");
            // The header must be the name text and the description a wrapping TextBlock with the
            // name note. The placeholder only has to be non-empty.
            AssertPreview(environmentName.Header as string == text("installerEditorTargetName")
                && environmentName.Description is TextBlock nameNote
                && nameNote.Text == text("installerEditorTargetNameNote")
                && nameNote.TextWrapping == TextWrapping.Wrap
                && environmentName.PlaceholderText.Length > 0,
                "DEPLOY_NAME_FIELD", language, "the environment name has no header, example or note");
            // The footer's target line names what is still unchecked: the server for ssh, this PC
            // otherwise.
            AssertPreview(targetLayout.Target.Text
                == text(Transport == "ssh"
                    ? "installerDeploymentUncheckedServer" : "installerDeploymentUncheckedThisPc"),
                "DEPLOY_UNCHECKED_LINE", language, $"the footer does not say what is unchecked: {targetLayout.Target.Text}");
            // Distribution and shell names are matched ignoring case, but "Stdio" is matched
            // exactly, so only that casing fails the rule.
            AssertPreview(!VisibleTexts(targetLayout.View).Any(value =>
                    value.Contains("Ubuntu-24.04", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("PowerShell", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("Stdio", StringComparison.Ordinal)),
                "DEPLOY_TARGET_ID", language, "the page shows the WSL distribution name or the old destination label");
            return;
        }
        // The remaining pages share deploymentLayout. The shared state checks get a lambda that
        // fixes the language, so their failures read like the ones here.
        AuditLayout(deploymentLayout);
        AuditDeploymentStatePage(
            preview,
            (condition, rule, detail) => AssertPreview(
                condition, rule, language, detail));
        if (releaseCard?.Visibility == Visibility.Visible)
        {
            // Only the hint row's height above one line counts as feedback allowance, floored at
            // zero. For example, a 50 DIP row with a 20 DIP line height would allow 30 DIP.
            var hints = Math.Max(0d, hintRow is null ? 0d : hintRow.ActualHeight - HintLineHeight);
            // The version panel adds its height plus 12 DIP of spacing. A channel field moved to
            // grid row 1 adds 90 DIP. For example, a 300 DIP card with 30 DIP of hints, the
            // channel on row 1 and a 40 DIP version panel gives 270 against 134 + 90 + 52 = 276,
            // and passes.
            var versionHeight = productVersionPanel is { Visibility: Visibility.Visible }
                ? productVersionPanel.ActualHeight + 12d : 0d;
            var channelGap = channelField is not null && Grid.GetRow(channelField) == 1 ? 90 : 0;
            // The height limit applies only to the official profile; any development card passes.
            AssertPreview(
                releaseCard.ActualHeight - hints <= 134d + channelGap + versionHeight || !OfficialProfile,
                "DEPLOY_CHANNEL_CARD_HEIGHT", language,
                "the license/channel card exceeds its labelled rows and feedback allowance");
            // The side-by-side rule is checked only when activation is shown, a channel field
            // exists and the card is at least 560 DIP wide. Narrower cards may stack.
            if (upfrontActivationField is { Visibility: Visibility.Visible }
                && channelField is not null
                && releaseCard.ActualWidth >= 560)
            {
                AssertPreview(Grid.GetColumn(channelField) == 1
                        && Grid.GetRow(channelField) == 0,
                    "DEPLOY_LICENSE_CHANNEL_ROW", language,
                    "the channel must sit to the right of activation");
            }
            // The expected state follows from the profile and the width. An official build shows
            // neither the packages button nor the icon. A development build shows the text button
            // on a wide channel row and the icon on a compact one. The icon must exist and carry
            // the packages name in every case.
            var compactChannel = DeploymentFlowPolicy.ChannelRowCompact(releaseCard.ActualWidth);
            var compactPackages = !OfficialProfile;
            AssertPreview(packagesButton is { Visibility: Visibility.Visible } == (compactPackages && !compactChannel)
                    && packagesIcon is { Visibility: Visibility.Visible } == (compactPackages && compactChannel)
                    && packagesIcon is { } && AutomationProperties.GetName(packagesIcon) == text("installerResourcePackages"),
                "DEPLOY_CHANNEL_ROW_COMPACT", language,
                "the packages command is not its text exactly while the card is 620 DIP or wider "
                + "(development only), or the icon has no name");
            // A null section counts as not visible. In an official build a missing settings or
            // base-folder section passes, while in development both must be present and visible.
            AssertPreview(OfficialProfile == (packageSettings?.Visibility != Visibility.Visible)
                    && OfficialProfile == (baseResourceFields?.Visibility != Visibility.Visible),
                "DEPLOY_OFFICIAL_RESOURCE_TOOLS", language,
                "the resource package settings or the base folder follow the delivery profile wrongly: "
                + "an official build hides them");
            // The card must not offer its own cancel, because the footer already holds one.
            AssertPreview(!VisibleButtons(releaseCard).Contains(text("installerResourceCancelPreparation")),
                "DEPLOY_CARD_CANCEL", language, "the channel card has a cancel of its own beside the footer's");
            // The refresh control shows only an icon, so its automation name is the only label
            // screen readers get.
            AssertPreview(refreshRelease is not null
                    && AutomationProperties.GetName(refreshRelease) == text("installerSelectionRefresh"),
                "DEPLOY_REFRESH_NAME", language, "the icon button that checks the versions again has no name");
            // The version row must be collapsed in an official build and anything else in
            // development.
            AssertPreview(OfficialProfile == (versionRow?.Visibility == Visibility.Collapsed),
                "DEPLOY_PROFILE_ROWS", language, "the version row does not follow the delivery profile");
        }
        if (modulesStepper is { Visibility: Visibility.Visible })
        {
            // The one DIP of slack absorbs rounding between the stepper's and the column's
            // measured widths.
            AssertPreview(modulesStepper.ActualWidth <= workloadPage.ActualWidth + 1,
                "DEPLOY_STEPPER_CLIPPED", language,
                $"the stepper above the modules is {modulesStepper.ActualWidth:0} DIP wide in a "
                + $"{workloadPage.ActualWidth:0} DIP column");
            // The toolbar width comes from the whole view, as in the header's stepper. Each step
            // is then asked whether it shows a label at that width, and the visible label count
            // must match.
            var toolbar = FramePolicy.ToolbarWidth(deploymentLayout.View.ActualWidth);
            AssertPreview(modulesStepper.VisibleLabels
                    == modulesStepper.Steps.Count(step => PartsPolicy.StepShowsLabel(step.State, toolbar)),
                "DEPLOY_STEPPER_LABELS", language,
                "the stepper above the modules does not follow the compact rule of the header's: "
                + $"{modulesStepper.VisibleLabels} labels at {toolbar:0} DIP");
        }
        if (preview.Page == "resources")
        {
            var introPanel = integrationIntro;
            // Runs only when the intro panel exists and the modules tab is active. Any other tab
            // leaves this check out.
            if (introPanel is not null && editorTab == "installerEditorModules")
            {
                // The settings tab is not where the intro page opens, so open it once to read its wrap.
                editorTab = "installerEditorSettings";
                RenderDeploymentEditor();
                workspaceRoot.UpdateLayout();
                try
                {
                    var intro = VisibleTexts(introPanel);
                    AssertPreview(intro.Contains(text("installerIntegrationHeading"))
                        && intro.Contains(text("installerIntegrationHint")),
                        "DEPLOY_SETTINGS_INTRO", language,
                        "the settings tab does not show the integration heading and hint");
                    AssertPreview(introPanel.ActualWidth <= settingsPage.ActualWidth + 1
                            && !IsTrimmed(introPanel),
                        "DEPLOY_SETTINGS_FIT", language,
                        "the integration heading or hint is "
                        + $"{introPanel.ActualWidth:0} DIP wide in a {settingsPage.ActualWidth:0} DIP "
                        + "column, or trimmed");
                    // The advanced options are only measured when they are visible; a collapsed or
                    // missing panel passes.
                    AssertPreview(deploymentAdvanced is not { Visibility: Visibility.Visible }
                            || deploymentAdvanced.ActualWidth <= settingsPage.ActualWidth + 1,
                        "DEPLOY_SETTINGS_FIT", language,
                        "the folded advanced options are wider than the settings column");
                }
                finally
                {
                    // Restoring in finally returns the editor to the modules tab even when an
                    // intro rule has thrown.
                    editorTab = "installerEditorModules";
                    RenderDeploymentEditor();
                    workspaceRoot.UpdateLayout();
                }
            }
        }
        // Any visible text still carrying the older "cannot estimate" phrasing fails the page.
        AssertPreview(
            !VisibleTexts(deploymentLayout.View).Any(value => value.Contains("After this step, estimate permanent", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("does not estimate", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("After the module composition", StringComparison.OrdinalIgnoreCase)),
            "DEPLOY_PERMANENT_ESTIMATE", language, "the page still says the size cannot be estimated");
        // A block must be visible exactly when it has content. A missing size section compares
        // false on both sides and passes.
        AssertPreview((planSummary.Visibility == Visibility.Visible) == (planSummary.Text.Length > 0)
                && (sizesSection?.Visibility == Visibility.Visible) == (sizesSection?.Content.Children.Count > 0),
            "DEPLOY_EMPTY_BLOCKS", language, "an empty summary or size section still takes room");
        // These checks cover the resources page before a plan exists, while module tiles are still
        // unresolved.
        if (preview.Page == "resources" && draft.Plan is null)
        {
            // Every visible module tile counts as unresolved here.
            var unresolved = moduleCards.Values.Where(tile => tile.Visibility == Visibility.Visible).ToList();
            // Read before the preview feedback bar is opened below, so introRows reflects the bar
            // as the page had it.
            var feedbackOpen = feedback.IsOpen;
            if (unresolved.Count > 0 && deploymentLayout.Body.ActualHeight > 0)
            {
                var fixedRows = deploymentLayout.View.ActualHeight - deploymentLayout.Body.ActualHeight;
                double TileBottom(CheckBox tile) => BoundsIn(tile, workspaceRoot).Bottom;
                // Tiles in view are counted before the feedback bar opens. The first-tile rule
                // below is measured with the bar open.
                var inView = unresolved.Count(tile => TileBottom(tile) <= 812);
                // Opening the bar and laying out again lets the first tile's bottom be measured
                // with the bar taking room. The finally block closes the bar whatever the outcome.
                PreviewFeedbackOpen("preview", "preview");
                workspaceRoot.UpdateLayout();
                try
                {
                    fixedRows = deploymentLayout.View.ActualHeight - deploymentLayout.Body.ActualHeight;
                    AssertPreview(
                        TileBottom(unresolved[0]) <= 812,
                        "DEPLOY_FIRST_TILE_ROW_HIDDEN", language,
                        $"the first tile row ends at {TileBottom(unresolved[0]):0} "
                        + "DIP with the feedback bar open, below the 812 DIP window");
                    var wideCard = workspaceRoot.ActualWidth >= 1200;
                    // One row is expected if the feedback bar was already open, the version panel
                    // shows, or the hint row is taller than 42 DIP. Otherwise official builds
                    // expect 5 rows at 1200 DIP or wider for a first deployment without a required
                    // activation code, 4 rows at that width in other cases, and 2 rows narrower.
                    // Development builds expect 4 rows wide and 1 row narrow. For example,
                    // official, wide and first deployment with no code gives 5.
                    var introRows =
                        feedbackOpen || productVersionPanel is { Visibility: Visibility.Visible } || hintRow is { ActualHeight: > 42 } ? 1
                        : OfficialProfile ? wideCard ? !FirstDeployment || ActivationCodeRequired ? 4 : 5 : 2
                        : wideCard ? 4 : 1;
                    // The expectation is capped at the number of tiles. For example, 5 expected
                    // rows with 3 unresolved tiles needs all 3 in view.
                    AssertPreview(
                        inView >= Math.Min(introRows, unresolved.Count),
                        "DEPLOY_TILES_IN_VIEW", language,
                        $"{inView} of {unresolved.Count} tiles are in view at {workspaceRoot.ActualWidth:0} x 820"
                        + $", at least {introRows} expected (tiles end at "
                        + string.Join(", ", unresolved.Select(tile => TileBottom(tile).ToString("0")))
                        + $" DIP; the card is {(releaseCard?.ActualHeight ?? 0d):0} high)");
                }
                finally
                {
                    PreviewFeedbackClose();
                }
            }
            // The advisory is checked twice: once with the real resolution, then with the
            // resolution cleared and re-rendered. The finally block puts the saved resolution back
            // and renders again.
            if (preview.Scenario == "preflight-memory")
            {
                var resolved = resolvedDownload;
                try
                {
                    AssertPreview(advisoryPanel is { Visibility: Visibility.Visible } && advisoryPanel.Children.Count > 0,
                        "DEPLOY_ADVISORY", language, "the memory advisory of the resolution is not shown");
                    resolvedDownload = null;
                    RenderDownloadSummary();
                    AssertPreview(advisoryPanel is { Visibility: Visibility.Visible } && advisoryPanel.Children.Count > 0
                            && sizesSection is { Visibility: Visibility.Collapsed },
                        "DEPLOY_ADVISORY_WITHOUT_SIZES", language,
                        "the memory advisory is hidden when the resolution measured no size, or the empty size section took room");
                }
                finally
                {
                    resolvedDownload = resolved;
                    RenderDownloadSummary();
                }
            }
            if (preview.Scenario == "channel-stable-unpublished")
            {
                // The Stable item is found by its tag, not its text, because its text is the thing
                // under test.
                var stable = releaseChannel.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == "stable");
                AssertPreview(stable is not null && Equals(stable.Content, text("installerChannelStableUnavailable")),
                    "DEPLOY_STABLE_UNPUBLISHED", language,
                    $"the Stable choice does not say it is not released: {stable?.Content}");
                // The card may add no hint of its own, and at most one visible text may mention
                // Stable.
                AssertPreview(PreviewReleaseHint.Length == 0
                        && !(VisibleTexts(deploymentLayout.View).Count(value => value.Contains("Stable", StringComparison.OrdinalIgnoreCase)) > 1),
                    "DEPLOY_UNPUBLISHED_ONCE", language,
                    $"the unpublished state is said twice or the card adds a sentence: {PreviewReleaseHint}");
            }
            if (preview.Scenario == "resources-no-compatible")
            {
                var refusal = PreviewReleaseHint;
                // The refusal must be exactly three lines: the reasons heading, a disk reason with
                // this scenario's byte count formatted and rounded up, and the installer-update
                // help.
                var lines = refusal.Split('\n');
                AssertPreview(
                    lines.Length == 3 && refusal.StartsWith(text("installerReleaseNoCandidateReasons"))
                        && refusal.Contains(PreflightPresentation.FormatBytes(42949672960L,
                            SizeRounding.Up), StringComparison.Ordinal)
                        && refusal.Contains(text("installerWorkflowInstallerUpdateHelp"), StringComparison.Ordinal),
                    "DEPLOY_REASONS", language,
                    $"the refusal does not give the disk and the installer-update reasons in plain words: {refusal}");
                // Fails on the " · " separator or on any run like "ABC_DEF": three or more
                // capitals, an underscore, then more capitals or underscores.
                AssertPreview(
                    !refusal.Contains(" · ") && !Regex.IsMatch(refusal, "[A-Z]{3,}_[A-Z_]+"), "DEPLOY_REASON_CODES", language,
                    $"the refusal shows a raw code: {refusal}");
            }
        }
        // Once a plan exists, the page is treated as the review and its risks, facts and primary
        // button are checked.
        if (draft.Plan is not null)
        {
            var risks = PlanSummary();
            // A plan is risky if it needs a backup, interrupts the service, or has a composite
            // summary with native delivery.
            var hasRisk = risks is not null
                && (risks.RequiresBackup || risks.ServiceInterruption
                    || compositeSummary is { HasNativeDelivery: true });
            // The notice must hold at most three lines. It must have text and warning kind exactly
            // when there is a risk. It must never carry the "no backup" or "no interruption"
            // phrases, which belong in the before-you-start block.
            AssertPreview(deploymentLayout.Notice.Text.Split('\n').Length <= 3
                    && (deploymentLayout.Notice.Text.Length > 0) == hasRisk
                    && (deploymentLayout.NoticeKind == StatusKind.Warning) == hasRisk
                    && !deploymentLayout.Notice.Text.Contains(text("installerWorkflowBackupNotRequired"))
                    && !deploymentLayout.Notice.Text.Contains(text("installerWorkflowNoInterruption")),
                "DEPLOY_NOTICE_RISK", language,
                $"the notice band does not hold exactly the plan's real risks: {deploymentLayout.Notice.Text}");
            // Because && binds tighter than ||, this passes when there is no risk summary.
            // Otherwise each absent risk needs a fact row stating its absence.
            AssertPreview(risks is null
                    || (risks.RequiresBackup
                        || beforeSection.Content.Children.OfType<InstallerParts.FactRowPart>().Any(row =>
                            row.Value.Text == text("installerWorkflowBackupNotRequired")))
                    && (risks.ServiceInterruption
                        || beforeSection.Content.Children.OfType<InstallerParts.FactRowPart>().Any(row =>
                            row.Value.Text == text("installerWorkflowNoInterruption"))),
                "DEPLOY_NO_RISK_FACTS", language,
                "a change without a backup or an interruption does not say so in the before-you-start block");
            // A privilege row must be present whether or not the change is risky.
            AssertPreview(beforeSection?.Visibility == Visibility.Visible
                    && beforeSection.Content.Children.OfType<InstallerParts.FactRowPart>().Any(row =>
                        row.Label.Text == text("installerWorkflowPrivilege")),
                "DEPLOY_BEFORE_BLOCK", language,
                "the review does not name the permission the change needs");
            // Only a change with native delivery needs the privilege value to mention the approval
            // text.
            AssertPreview(compositeSummary is not { HasNativeDelivery: true }
                    || beforeSection.Content.Children.OfType<InstallerParts.FactRowPart>().Any(row =>
                        row.Label.Text == text("installerWorkflowPrivilege")
                        && row.Value.Text.Contains(text("installerWorkflowPrivilegeNeed"))),
                "DEPLOY_ADMIN_APPROVAL", language,
                "the review of a change with a Windows half does not say that administrator approval is needed");
            AssertPreview(sizesSection?.Visibility == Visibility.Visible, "DEPLOY_SIZES", language, "the review shows no measured size");
            // The label must be the action-specific one from PrimaryLabelKey, never the generic
            // apply-changes text.
            AssertPreview(FooterPrimaryText() == text(DeploymentFlowPresentation.PrimaryLabelKey(Action, true))
                    && FooterPrimaryText() != text("installerHomeApplyChanges"),
                "DEPLOY_PRIMARY_NAME", language, $"the button does not name its action: {FooterPrimaryText()}");
            // The primary must be as wide as its widest label, with one DIP of rounding slack.
            AssertPreview(apply.ActualWidth >= PrimaryMinWidth() - 1,
                "DEPLOY_PRIMARY_WIDTH", language,
                $"the primary is narrower than its widest label ({apply.ActualWidth:0})");
            // While applying, the footer line may say something else. Otherwise it must quote the
            // primary's label in curly quotes.
            AssertPreview(applying || deploymentLayout.Target.Text.Contains($"“{FooterPrimaryText()}”"), "DEPLOY_FOOTER_QUOTE", language,
                $"the footer line does not quote the button: {deploymentLayout.Target.Text}");
            // The composite review must also name the Windows half in its facts and show the
            // no-rollback warning in the notice.
            if (preview.Page == "composite-review")
            {
                AssertPreview(compositeSummary is { HasNativeDelivery: true }
                        && CompositeFactsText.Contains(text("installerReleaseNativeImpact"))
                        && deploymentLayout.Notice.Text.Contains(text("installerCompositeNoRollback")),
                    "DEPLOY_COMPOSITE_FACTS", language,
                    "the composite review does not name the Windows half and its no-rollback fact");
            }
        }
    }
}

/*
 * Checks the sizing, contrast, placement, dialog and step rules in PartsPolicy, FramePolicy and
 * DeploymentFlowPolicy by giving them plain numbers, flags and enums and comparing the results
 * with pinned values. Each fact calls only static methods, so no state passes between cases and
 * they can run in any order. The last fact reads the English resource file from the solution tree
 * and checks that related strings stay in step with one another, so a wording change that breaks
 * one of those links fails here.
 */
using System.Xml.Linq;
using Xunit;

namespace DallaRen.Installer.Tests;

/// <summary>The layout, dialog and flow rules the UI parts draw a screen from, without WinUI.</summary>
public class UiPartsRulesTests
{
    [Fact]
    public void PartsPolicySizesDialogsAndColumns()
    {
        Assert.Equal(96, PartsPolicy.DialogContentMaxHeight(250));
        Assert.Equal(520, PartsPolicy.DialogContentMaxHeight(700));
        Assert.Equal(320, PartsPolicy.DialogContentWidth(400));
        Assert.Equal(480, PartsPolicy.DialogContentWidth(1200));
        // Labels round up before the chrome is added; menu labels need 32 more.
        Assert.Equal(144, PartsPolicy.CommandColumnWidth([100.2], []));
        // 114.1 gives 145 while the narrower 100.2 still gives 144, so 144 is a floor that a small
        // label cannot go under.
        Assert.Equal(145, PartsPolicy.CommandColumnWidth([114.1], []));
        // A menu label of 100 gives 162, against 145 for a plain label of 114.1: the extra 32
        // carries it well past the floor.
        Assert.Equal(162, PartsPolicy.CommandColumnWidth([], [100]));
        // Two columns start at exactly 580, and one pixel less falls back to a single column.
        Assert.Equal(1, PartsPolicy.TileColumns(579, 2));
        Assert.Equal(2, PartsPolicy.TileColumns(580, 2));
        // The second argument caps the count, so a wide 900 still gives one column when only one
        // is allowed.
        Assert.Equal(1, PartsPolicy.TileColumns(900, 1));
    }

    [Fact]
    public void PartsPolicyContrastIsSymmetricAndFollowsWcag()
    {
        (byte, byte, byte) black = (0, 0, 0), white = (255, 255, 255);
        // By the WCAG formula, (1.0 + 0.05) / (0 + 0.05) is 21 for white against black, the
        // largest ratio there is. The last argument is the number of decimal places Assert.Equal
        // compares.
        Assert.Equal(21, PartsPolicy.Contrast(black, white), 6);
        // Swapping the two colours must not change the ratio.
        Assert.Equal(21, PartsPolicy.Contrast(white, black), 6);
        // Two identical colours give the smallest ratio, 1.
        Assert.Equal(1, PartsPolicy.Contrast(white, white), 6);
        // #767676 on white is the classic 4.54:1, just above AA for body text.
        Assert.Equal(4.54, PartsPolicy.Contrast((0x76, 0x76, 0x76), white), 2);
    }

    [Fact]
    public void PartsPolicyPlacesTabsLabelsStepsAndNamesTiles()
    {
        // In both cases the second value is 2, the count of true flags. Asking for index 2, whose
        // flag is true, keeps it.
        Assert.Equal((2, 2), PartsPolicy.TabPlace([true, false, true], 2));
        // Asking for index 1, whose flag is false, moves the placement to index 0.
        Assert.Equal((0, 2), PartsPolicy.TabPlace([true, false, true], 1));
        // A compact header (toolbar under 960) keeps labels only on the current and failed steps.
        Assert.False(PartsPolicy.StepShowsLabel(StepState.Done, 959));
        // 960 is the first width that is not compact, so a done step keeps its label there.
        Assert.True(PartsPolicy.StepShowsLabel(StepState.Done, 960));
        Assert.True(PartsPolicy.StepShowsLabel(StepState.Failed, 959));
        Assert.True(PartsPolicy.StepShowsLabel(StepState.Current, 400));
        // The arrow in the detail is replaced by the given joiner, and the detail follows the name
        // after a comma.
        Assert.Equal("Client, 7.5.0 to 7.6.0", PartsPolicy.TileName("Client", "7.5.0 → 7.6.0", " to "));
        // An empty detail leaves the bare name, with no trailing comma.
        Assert.Equal("Client", PartsPolicy.TileName("Client", "", " to "));
        // Only the case where the first argument is below the second counts as an orphan. Equal
        // values, including 1 and 1, do not.
        Assert.True(PartsPolicy.LastLineIsOrphan(1, 2));
        Assert.False(PartsPolicy.LastLineIsOrphan(2, 2));
        Assert.False(PartsPolicy.LastLineIsOrphan(1, 1));
    }

    [Fact]
    public void FramePolicyClampsCaptionAndColumn()
    {
        // The result reads as start and width: the span starts after the 48 left inset, and 1000 −
        // 48 − 138 leaves 814.
        Assert.Equal((48, 814), FramePolicy.CaptionInterval(1000, 48, 138, 0, 1000));
        // A negative right inset counts as none; a span past the right inset, or insets that
        // overlap in a narrow window, leave nothing.
        Assert.Equal((48, 952), FramePolicy.CaptionInterval(1000, 48, -5, 0, 1000));
        // The right inset begins at 862 (1000 − 138), so a span from 900 to 950 lies wholly past
        // it and the width is 0.
        Assert.Equal(0, FramePolicy.CaptionInterval(1000, 48, 138, 900, 950).Width);
        // In a 100-wide window the insets add up to 186, more than the width, so the start stays
        // at 48 and the width is held at 0 instead of going negative.
        Assert.Equal((48, 0), FramePolicy.CaptionInterval(100, 48, 138, 0, 100));
        // 1000 is held at 760 while 600 gives 520, and 50 gives 0, so the column has a ceiling and
        // never goes negative.
        Assert.Equal(760, FramePolicy.ColumnWidth(1000));
        Assert.Equal(520, FramePolicy.ColumnWidth(600));
        Assert.Equal(0, FramePolicy.ColumnWidth(50));
    }

    [Fact]
    public void FramePolicyOrdersFooterAndAllowsOnePrimary()
    {
        FooterRole[] roles = [FooterRole.Primary, FooterRole.Leave, FooterRole.Secondary, FooterRole.Danger, FooterRole.Secondary];
        // Leave comes first, the two Secondary roles follow in their given order (2, then 4),
        // Danger comes next and Primary goes last. The result lists the original indices in
        // display order.
        Assert.Equal([1, 2, 4, 3, 0], FramePolicy.FooterOrder(roles));
        Assert.True(FramePolicy.AtMostOnePrimary([]));
        // The flag in each pair decides whether a Primary counts: two Primary entries with one
        // flag false pass, and a flagged Danger is not a Primary.
        Assert.True(FramePolicy.AtMostOnePrimary([(FooterRole.Primary, true), (FooterRole.Primary, false), (FooterRole.Danger, true)]));
        Assert.False(FramePolicy.AtMostOnePrimary([(FooterRole.Primary, true), (FooterRole.Primary, true)]));
    }

    [Fact]
    public void FramePolicyPlacesFeedbackByBodyHeight()
    {
        // When the first flag is false, the feedback is docked even with a small body.
        Assert.Equal(FeedbackMode.Docked, FramePolicy.Feedback(false, 50, 0));
        Assert.Equal(FeedbackMode.Docked, FramePolicy.Feedback(true, 160, 0));
        // With the same body of 120, a third argument of 40 gives a one-line notice and 30 stacks,
        // so that argument chooses between them.
        Assert.Equal(FeedbackMode.NoticeOneLine, FramePolicy.Feedback(true, 120, 40));
        Assert.Equal(FeedbackMode.Stacked, FramePolicy.Feedback(true, 120, 30));
    }

    [Theory]
    [InlineData(DialogKind.Info, PartsPolicy.DialogNeutralStyle, DialogDefault.None, true, false)]
    [InlineData(DialogKind.Confirm, PartsPolicy.DialogPrimaryStyle, DialogDefault.Primary, false, true)]
    [InlineData(DialogKind.ConfirmSafe, PartsPolicy.DialogPrimaryStyle, DialogDefault.Close, true, true)]
    [InlineData(DialogKind.Destructive, PartsPolicy.DialogDangerStyle, DialogDefault.None, true, true)]
    public void DialogPlanFollowsKind(DialogKind kind, string primaryStyle, DialogDefault enter, bool focusClose, bool hasPrimary)
    {
        // Each row pins one kind. Info has no primary and focuses Close. Confirm lets Enter
        // trigger the primary. ConfirmSafe gives both Enter and the opening focus to Close.
        // Destructive uses the danger style and has no Enter default.
        var plan = PartsPolicy.Dialog(kind);
        Assert.Equal(primaryStyle, plan.PrimaryStyle);
        Assert.Equal(enter, plan.Default);
        Assert.Equal(focusClose, plan.FocusCloseOnOpen);
        Assert.Equal(hasPrimary, plan.HasPrimary);
    }

    [Fact]
    public void DeploymentFlowPolicyProjectsSteps()
    {
        // With one argument the flow has three steps: steps before the index are done, the index
        // is current and the rest are pending.
        Assert.Equal([StepState.Done, StepState.Current, StepState.Pending], DeploymentFlowPolicy.FlowSteps(1));
        // The second argument sets the number of steps, here two.
        Assert.Equal([StepState.Current, StepState.Pending], DeploymentFlowPolicy.FlowSteps(0, 2));
        // An index of 3 is past the last of three steps, so every step is done.
        Assert.All(DeploymentFlowPolicy.FlowSteps(3), step => Assert.Equal(StepState.Done, step));
        // A verified result wins over a stop.
        Assert.Equal(StepState.Done, DeploymentFlowPolicy.TaskFlowSteps(true, true)[2]);
        // A stop without a verified result fails only the last step; the first two stay done.
        Assert.Equal([StepState.Done, StepState.Done, StepState.Failed], DeploymentFlowPolicy.TaskFlowSteps(false, true));
        // With neither flag set, the last step is still current.
        Assert.Equal(StepState.Current, DeploymentFlowPolicy.TaskFlowSteps(false, false)[2]);
    }

    [Fact]
    public void DeploymentFlowPolicyCompactsRowsAndTrimsNotices()
    {
        // A width of 0 is not compact, 619.5 is, and compact ends at 620.
        Assert.False(DeploymentFlowPolicy.ChannelRowCompact(0));
        Assert.True(DeploymentFlowPolicy.ChannelRowCompact(619.5));
        Assert.False(DeploymentFlowPolicy.ChannelRowCompact(620));
        // Empty lines take no slot; a blank-looking line does.
        Assert.Equal("a\nb\n ", DeploymentFlowPolicy.NoticeText(["a", "", "b", " ", "c"]));
        // Lines that are all empty give an empty string, not a run of newlines.
        Assert.Equal("", DeploymentFlowPolicy.NoticeText(["", ""]));
    }

    [Fact]
    public void EnglishStringsHoldWhatThePreviewAuditsCheck()
    {
        // Starts in the test output directory and climbs one parent at a time to the folder that
        // holds the solution file, so the resource path points into the source tree.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "DallaRen.Installer.sln"))) root = root.Parent!;
        // Each data element becomes a name-to-value entry. ToDictionary throws on a repeated name,
        // so a duplicated key fails the whole fact.
        var values = XDocument.Load(Path.Combine(root.FullName, "DallaRen.Installer", "Strings", "en-US", "Resources.resw"))
            .Root!.Elements("data").ToDictionary(data => (string)data.Attribute("name")!, data => (string)data.Element("value")!);
        // A missing key throws KeyNotFoundException, so a renamed resource fails here as well.
        string T(string key) => values[key];
        const StringComparison Exact = StringComparison.Ordinal;
        // The before-you-start rows are found by the privilege label; the admin row names the need.
        Assert.Equal(T("installerWorkflowPrivilege"), T("installerReviewPermissionTitle"));
        Assert.Equal(T("installerWorkflowPrivilege"), T("installerReviewAdminTitle"));
        Assert.Contains(T("installerWorkflowPrivilegeNeed"), T("installerReviewAdminText"), Exact);
        Assert.Contains(T("installerDiagnosticsExport"), T("installerTaskSupportPath"), Exact);
        // The placeholder must sit inside typographic double quotes (U+201C and U+201D), not
        // straight ones.
        Assert.Contains("\u201c{0}\u201d", T("installerModulePlanReady"), Exact);
        // The attention text is formatted with a count of 1 before it is searched, so the check
        // runs against the text as shown.
        Assert.Contains(T("installerHomeBackendMaintenance"), string.Format(T("installerHomeBackendAttention"), 1), Exact);
        Assert.Contains(T("installerHomeThisComputer"), T("installerHomeClientStartFailedPage"), Exact);
        // Each progress label must end with the single ellipsis character U+2026, not three dots.
        Assert.All(new[] { "installerSetupCheckingResources", "installerSetupPreparing", "installerSetupVerifying", "installerSetupPreparingTool",
            "installerSetupVerifyingTool", "installerSetupInstalling", "installerSetupOpening" }, key => Assert.EndsWith("\u2026", T(key), Exact));
        // An unpublished Stable is said once, by the channel choice.
        Assert.Contains("stable", T("installerChannelStableUnavailable"), StringComparison.OrdinalIgnoreCase);
        // The title and the hint must not contain the word in any casing, because the channel
        // choice already says it.
        Assert.All(new[] { "installerChannelStableUnpublishedTitle", "installerChannelStableUnpublishedHint" },
            key => Assert.DoesNotContain("stable", T(key), StringComparison.OrdinalIgnoreCase));
    }
}

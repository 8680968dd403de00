/*
 * Builds the installer window's page frame in code. It is a six-row grid holding the header,
 * progress, body, feedback, notice band and footer, each row capped to a maximum width. Callers
 * fill it through SetBody, SetActions, the navigation setters and HostFeedback, while
 * property-changed callbacks on the notice and fact text blocks keep visibility, tooltips and
 * badges in step. A static list of weak references lets PublishTier push a release tier and
 * localizer to every live layout. Update re-runs feedback placement and tier wording for the
 * layouts in one XamlRoot. ApplyFeedbackMode uses measured heights to choose whether feedback is
 * docked, clamped or stacked over the body, and whether the two notices share one line.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer;

/// <summary>
/// Each instance owns one View grid, and View.Tag points back to the instance so code holding only
/// the grid can reach the layout.
/// </summary>
sealed class InstallerLayout
{
    /// <summary>
    /// Shared metrics in DIPs, several of them reused for other sizes: OuterInset also sizes the
    /// brand icon and the toolbar's minimum height, and HeaderTopInset also sets tab font size,
    /// badge size and spacing.
    /// </summary>
    public const double OuterInset = 40;
    public const double PaneInset = 24;
    public const double FooterHeight = 72;
    public const double ActionHeight = 36;
    public const double CaptionHeight = 32;
    public const double HeaderTopInset = 16;
    public const double BrandHeight = 76;
    /// <summary>The diagnostic detail keeps to a few 20 DIP lines, so a long error never pushes the footer off a short window.</summary>
    public const double DetailLines = 4;
    /// <summary>
    /// Four lines of 20 DIPs give 80 DIPs.
    /// </summary>
    public const double DetailHeight = DetailLines * 20;
    /// <summary>
    /// FooterGap separates the facts column from the commands; ButtonGap spaces the buttons, and
    /// ButtonGap plus 4 gives the footer 12 DIPs of vertical padding.
    /// </summary>
    const double FooterGap = 24, ButtonGap = 8;
    static Thickness PagePadding => new(OuterInset, PaneInset, OuterInset, PaneInset);
    /// <summary>
    /// In a split body the main pane keeps the outer inset on the window edge and only the pane
    /// inset against the divider; the detail pane's padding mirrors this.
    /// </summary>
    static Thickness MainPanePadding => new(OuterInset, PaneInset, PaneInset, PaneInset);
    static Thickness DetailPanePadding => new(PaneInset, PaneInset, OuterInset, PaneInset);
    public Grid View { get; } = new();
    /// <summary>
    /// These hosts stretch their content and are not tab stops themselves, so focus goes straight
    /// to the hosted control.
    /// </summary>
    public ContentControl ProgressHost { get; } = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    public ContentControl FeedbackHost { get; } = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    public TextBlock ProductTitle { get; } = InstallerTheme.Heading("DallaRen Installer", CaptionHeight);
    /// <summary>
    /// Two columns: the icon at auto width, then the title stack filling the rest.
    /// </summary>
    readonly Grid brandBand = new() { ColumnSpacing = HeaderTopInset, VerticalAlignment = VerticalAlignment.Center };
    readonly Image brandIcon = InstallerIcon(OuterInset);
    internal FrameworkElement BrandBand => brandBand;
    internal Image BrandIcon => brandIcon;
    /// <summary>
    /// Three columns: leading context row, scrolling center, and metadata; the outer two get their
    /// max widths from FramePolicy whenever the toolbar resizes.
    /// </summary>
    readonly Grid subpageToolbar = new() { ColumnSpacing = 24, MinHeight = OuterInset };
    readonly ContentControl leadingSlot = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, MinWidth = 200, IsTabStop = false };
    /// <summary>
    /// A wide center strip pans horizontally with a hidden bar instead of widening the toolbar;
    /// vertical scrolling is disabled so it keeps one row.
    /// </summary>
    readonly ScrollViewer centerSlot = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollMode = ScrollMode.Disabled, HorizontalContentAlignment = HorizontalAlignment.Left, IsTabStop = false };
    readonly ContentControl metadataSlot = new() { VerticalAlignment = VerticalAlignment.Center, IsTabStop = false };
    public TextBlock HeaderMetadata { get; } = InstallerTheme.Text("", secondary: true);
    public Grid NavigationRow { get; } = new() { MinHeight = OuterInset };
    public TextBlock Title { get; } = InstallerTheme.Text("");
    Button contextBack => contextRow.Back;
    readonly InstallerBackHeader contextRow;
    public StackPanel Tabs { get; } = new() { Orientation = Orientation.Horizontal, Spacing = HeaderTopInset };
    public StackPanel HeaderActions { get; } = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
    public ContentControl Body { get; } = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, IsTabStop = false };
    public TextBlock Target { get; } = InstallerTheme.Text("");
    /// <summary>
    /// Target changes are announced only when this gate's Changed returns true for the "target"
    /// key.
    /// </summary>
    readonly AnnouncementGate footerAnnouncements = new();
    public TextBlock Resources { get; } = InstallerTheme.Text("", secondary: true);
    public TextBlock Notice { get; } = InstallerTheme.Text("", secondary: true);
    /// <summary>
    /// Stays collapsed until UpdateNoticeBadge sees a non-default kind together with non-empty
    /// Notice text.
    /// </summary>
    readonly ContentControl noticeBadge = new() { VerticalAlignment = VerticalAlignment.Top, IsTabStop = false, Visibility = Visibility.Collapsed };
    StatusKind noticeKind;
    public StatusKind NoticeKind
    {
        get => noticeKind;
        set
        {
            // Setting the same kind returns early, so the badge element is not rebuilt.
            if (noticeKind == value) return;
            noticeKind = value;
            noticeBadge.Content = InstallerParts.Badge(value, HeaderTopInset);
            UpdateNoticeBadge();
        }
    }
    /// <summary>
    /// Called from the NoticeKind setter and from Changed, so the badge follows changes both to the
    /// kind and to the notice text.
    /// </summary>
    void UpdateNoticeBadge() =>
        noticeBadge.Visibility = noticeKind != default(StatusKind) && !string.IsNullOrEmpty(Notice.Text)
            ? Visibility.Visible : Visibility.Collapsed;
    public TextBlock TierNotice { get; } = InstallerTheme.Text("", secondary: true);
    /// <summary>
    /// tierSentence and tierShort hold the localized tier texts; SetTierText picks one of them
    /// based on noticesShareLine.
    /// </summary>
    string tierSentence = "", tierShort = "";
    bool noticesShareLine;
    /// <summary>
    /// Static, so one published tier applies to every layout, including layouts created later.
    /// </summary>
    static ReleaseTier tier = default;
    public static ReleaseTier Tier => tier;
    static Func<string, string>? localize;
    /// <summary>
    /// Weak references keep this list from holding closed layouts alive; every access to it happens
    /// under a lock on the list itself.
    /// </summary>
    static readonly List<WeakReference<InstallerLayout>> instances = [];
    public static event Action? TierChanged;

    /// <summary>
    /// Stores the tier and localizer before applying them, so a layout constructed afterwards picks
    /// them up in its own constructor, and TierChanged fires only after every live layout has been
    /// updated.
    /// </summary>
    public static void PublishTier(ReleaseTier value, Func<string, string> text)
    {
        tier = value;
        localize = text;
        ApplyToAll();
        TierChanged?.Invoke();
    }

    static void ApplyToAll()
    {
        lock (instances)
        {
            // Dead references are pruned here before the remaining layouts are updated.
            instances.RemoveAll(reference => !reference.TryGetTarget(out _));
            foreach (var reference in instances)
                if (reference.TryGetTarget(out var instance))
                    instance.ApplyTier();
        }
    }

    /// <summary>
    /// A resize can move the notices onto one line or apart, so the layouts shown in that window
    /// settle their feedback placement and tier wording before the labels are refreshed.
    /// </summary>
    public static void Update(XamlRoot? root)
    {
        // Matches layouts by XamlRoot only, so a null root reaches the layouts that are not yet in
        // any tree.
        lock (instances)
            foreach (var reference in instances)
                if (reference.TryGetTarget(out var instance) && instance.View.XamlRoot == root)
                {
                    // Feedback placement runs first because it can flip noticesShareLine, which
                    // ApplyTier's SetTierText then reads.
                    instance.ApplyFeedbackMode();
                    instance.ApplyTier();
                }
    }

    /// <summary>
    /// An element's bottom edge in the window, in inches (DIPs over 96), so the window's DPI turns
    /// it into physical pixels; an element outside the caption's XamlRoot has none.
    /// </summary>
    internal static double BottomBounds(FrameworkElement element, UIElement root, FrameworkElement utilities) =>
        element.XamlRoot != utilities.XamlRoot ? 0
            : element.TransformToVisual(root).TransformPoint(new(0, element.ActualHeight)).Y / 96;

    /// <summary>
    /// Either key may be null, and without a published localizer both texts stay empty, so
    /// TierNotice is blank and Changed collapses it. The automation name always gets the full
    /// sentence, even when the short label is the one shown.
    /// </summary>
    void ApplyTier()
    {
        tierSentence = ReleaseTierPolicy.NoticeKey(tier) is { } key && localize is not null ? localize(key) : "";
        tierShort = ReleaseTierPolicy.BadgeKey(tier) is { } shortKey && localize is not null ? localize(shortKey) : "";
        SetTierText();
        AutomationProperties.SetName(TierNotice, tierSentence);
    }

    void SetTierText()
    {
        // One-line layout shows only the short badge.
        var shown = noticesShareLine && tierShort.Length > 0 ? tierShort : tierSentence;
        if (TierNotice.Text != shown) TierNotice.Text = shown;
    }
    public StackPanel Actions { get; } = new() { Orientation = Orientation.Horizontal, Spacing = ButtonGap, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The notice line puts Notice in a star column and tierSlot in an auto column; tierSlot holds
    /// TierNotice only while the notices share one line.
    /// </summary>
    readonly Grid noticeLine = new();
    readonly Border tierSlot = new();
    readonly StackPanel noticeStack = new() { Spacing = 4 };
    readonly TextBlock metadataLine = InstallerTheme.Text("", secondary: true);
    /// <summary>
    /// The presence borders for Target, Resources and metadataLine, in that order; RefreshFacts
    /// indexes them in the same order.
    /// </summary>
    readonly List<Border> facts = [];
    /// <summary>
    /// Buttons in the order SetActions received them, used by ArrangeActions to break ties within a
    /// role.
    /// </summary>
    readonly List<Button> declaredActions = [];
    readonly Border noticeBand;
    readonly Border headerBorder;
    readonly Border footerBorder;
    readonly Border factsHost;
    readonly ScrollViewer commandScroll;
    /// <summary>
    /// The capped wrapper around FeedbackHost; ApplyFeedbackMode moves it between grid rows 3 and
    /// 2.
    /// </summary>
    Grid feedbackSlot;
    Button? leaveButton;
    TextBlock? metadataSource;
    /// <summary>
    /// Registration token used to detach the text callback from the previous metadata source.
    /// </summary>
    long metadataToken;
    /// <summary>
    /// Last measured toolbar width, which RefreshFacts passes to FramePolicy.
    /// </summary>
    double toolbarWidth;
    FeedbackMode feedbackMode;
    /// <summary>
    /// Notice band height measured while docked and unclamped, so the height estimate keeps using
    /// the full height after the lines are clamped to one.
    /// </summary>
    double fullNoticeHeight;
    InfoBar? feedbackBar;
    /// <summary>
    /// View rows: 0 header, 1 progress, 2 body (the only star row), 3 feedback, 4 notice band, 5
    /// footer.
    /// </summary>
    public InstallerLayout()
    {
        View.Tag = this;
        // Announces only once the view is loaded and has a XamlRoot, so text set before the page
        // is shown is not spoken.
        Target.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) =>
            { if (View.IsLoaded && View.XamlRoot is not null && footerAnnouncements.Changed("target", Target.Text, false)) InstallerTheme.Announce(Target, Target.Text, false, "footer-target"); });
        // Resources starts hidden; RefreshFacts counts it only when a caller makes it visible and
        // gives it text.
        Resources.Visibility = Visibility.Collapsed;
        InstallerTheme.BindBrush(View, Panel.BackgroundProperty, "LabSurfaceBrush");
        View.RowDefinitions.Add(new() { Height = GridLength.Auto });
        View.RowDefinitions.Add(new() { Height = GridLength.Auto });
        View.RowDefinitions.Add(new());
        View.RowDefinitions.Add(new() { Height = GridLength.Auto });
        View.RowDefinitions.Add(new() { Height = GridLength.Auto });
        View.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid headerContent = new()
        {
            Padding = new(OuterInset, HeaderTopInset, OuterInset, 0)
        };
        // Header rows: the brand band, then row 1, which the subpage toolbar and the navigation
        // row share and take turns showing.
        headerContent.RowDefinitions.Add(new() { Height = GridLength.Auto, MinHeight = BrandHeight });
        headerContent.RowDefinitions.Add(new() { Height = GridLength.Auto, MinHeight = OuterInset });
        ProductTitle.Visibility = Visibility.Visible;
        // The icon is raw with an empty name and the band is named after the product title, so a
        // screen reader reads the title once.
        AutomationProperties.SetAccessibilityView(brandIcon, AccessibilityView.Raw);
        AutomationProperties.SetName(brandIcon, "");
        brandBand.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        brandBand.ColumnDefinitions.Add(new());
        StackPanel title = new() { VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(ProductTitle);
        Grid.SetColumn(title, 1);
        brandBand.Children.Add(brandIcon);
        brandBand.Children.Add(title);
        AutomationProperties.SetName(brandBand, ProductTitle.Text);
        headerContent.Children.Add(brandBand);
        // The context row wraps Title with a back button that stays hidden until SetBack.
        contextRow = new(Title);
        contextBack.Visibility = Visibility.Collapsed;
        subpageToolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        subpageToolbar.ColumnDefinitions.Add(new());
        subpageToolbar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        leadingSlot.Content = contextRow;
        subpageToolbar.Children.Add(leadingSlot);
        Grid.SetColumn(centerSlot, 1);
        subpageToolbar.Children.Add(centerSlot);
        HeaderMetadata.TextWrapping = TextWrapping.NoWrap;
        HeaderMetadata.TextTrimming = TextTrimming.CharacterEllipsis;
        metadataSlot.Content = HeaderMetadata;
        Grid.SetColumn(metadataSlot, 2);
        subpageToolbar.Children.Add(metadataSlot);
        Grid.SetRow(subpageToolbar, 1);
        headerContent.Children.Add(subpageToolbar);
        // On a toolbar resize the leading and metadata widths are recomputed, metadata collapses
        // when FramePolicy reports a compact header, and RefreshFacts may then move the metadata
        // text into the footer.
        subpageToolbar.SizeChanged += (_, e) =>
        {
            toolbarWidth = e.NewSize.Width;
            leadingSlot.MaxWidth = FramePolicy.LeadingMaxWidth(toolbarWidth);
            metadataSlot.MaxWidth = FramePolicy.MetadataMaxWidth(toolbarWidth);
            metadataSlot.Visibility = FramePolicy.CompactHeader(toolbarWidth)
                ? Visibility.Collapsed : Visibility.Visible;
            RefreshFacts();
        };
        // NavigationRow starts collapsed, so the subpage toolbar is the one shown until
        // UseHomeNavigation.
        var content = NavigationRow;
        content.Visibility = Visibility.Collapsed;
        content.ColumnDefinitions.Add(new());
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.Children.Add(Tabs);
        Grid.SetColumn(HeaderActions, 1);
        content.Children.Add(HeaderActions);
        Grid.SetRow(content, 1);
        headerContent.Children.Add(content);
        // Header content is capped at 1520 DIPs and underlined by a one-DIP bottom border.
        headerBorder = Line(Capped(headerContent, 1520), new Thickness(0, 0, 0, 1));
        View.Children.Add(headerBorder);
        ProgressHost.Margin = new(OuterInset, 0, OuterInset, 0);
        var progressContent = Capped(ProgressHost, 1520);
        Grid.SetRow(progressContent, 1);
        View.Children.Add(progressContent);
        Grid.SetRow(Body, 2); View.Children.Add(Body);
        // The feedback row is the capped wrapper, not FeedbackHost itself, so moving it between
        // rows keeps the width cap.
        feedbackSlot = Capped(FeedbackHost, 1520);
        Grid.SetRow(feedbackSlot, 3);
        View.Children.Add(feedbackSlot);
        noticeLine.ColumnDefinitions.Add(new());
        noticeLine.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        noticeLine.Children.Add(Notice);
        Grid.SetColumn(tierSlot, 1);
        noticeLine.Children.Add(tierSlot);
        noticeLine.Visibility = Visibility.Collapsed;
        noticeStack.Children.Add(noticeLine);
        noticeStack.Children.Add(TierNotice);
        Grid noticeContent = new() { ColumnSpacing = 8 };
        noticeContent.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        noticeContent.ColumnDefinitions.Add(new());
        noticeBadge.Margin = new(0, 2, 0, 0);
        noticeContent.Children.Add(noticeBadge);
        Grid.SetColumn(noticeStack, 1);
        noticeContent.Children.Add(noticeStack);
        // The notice band caps at 1440 DIPs, narrower than the other rows' 1520, and carries a top
        // border.
        noticeBand = Line(Capped(noticeContent, 1440), new Thickness(0, 1, 0, 0));
        noticeBand.Padding = new(OuterInset, 10, OuterInset, 10);
        noticeBand.Visibility = Visibility.Collapsed;
        // Both notice texts go through Changed, which derives visibility and tooltips and then
        // re-measures placement.
        Notice.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => Changed());
        TierNotice.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => Changed());
        // Registered before ApplyTier runs at the end, so a tier published from here on also
        // reaches this layout.
        lock (instances) instances.Add(new(this));
        Grid.SetRow(noticeBand, 4);
        View.Children.Add(noticeBand);
        Grid footerContent = new()
        {
            ColumnSpacing = FooterGap,
            Padding = new(OuterInset, ButtonGap + 4, OuterInset, ButtonGap + 4),
            MinHeight = FooterHeight
        };
        // Facts take the remaining width with a 160 DIP minimum; the commands column sizes to its
        // content.
        footerContent.ColumnDefinitions.Add(new() { MinWidth = 160 });
        footerContent.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        StackPanel factsPanel = new() { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // Each fact line stays on one line with an ellipsis, and any change to its text or
        // visibility re-runs RefreshFacts.
        foreach (var line in new[] { Target, Resources, metadataLine })
        {
            line.TextWrapping = TextWrapping.NoWrap;
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            // Native tooltip for the trimmed text, plus a refresh of the facts row.
            line.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) =>
            {
                ToolTipService.SetToolTip(line, line.Text);
                RefreshFacts();
            });
            line.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => RefreshFacts());
            // The presence border is what RefreshFacts shows or hides, so the line's own
            // Visibility stays free as a signal from callers.
            var presence = new Border { Child = line, Visibility = Visibility.Collapsed };
            facts.Add(presence);
            factsPanel.Children.Add(presence);
        }
        factsHost = new Border { Child = factsPanel, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        footerContent.Children.Add(factsHost);
        // Buttons that overflow the footer pan horizontally inside this scroller instead of being
        // clipped.
        commandScroll = new ScrollViewer
        {
            Content = Actions,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsTabStop = false
        };
        Grid.SetColumn(commandScroll, 1);
        footerContent.Children.Add(commandScroll);
        View.SizeChanged += (_, e) =>
        {
            // Hold to content width inside the capped footer; the ScrollViewer then only scrolls
            // when that becomes too narrow.
            commandScroll.MaxWidth = FramePolicy.FooterCommandMaxWidth(FramePolicy.ShellWidth(e.NewSize.Width), PaneInset);
            ScrollActionsToEnd();
        };
        // Any change in the scroller's or the buttons' size scrolls back to the rightmost button;
        // a change in the buttons' size first enforces their minimum height.
        commandScroll.SizeChanged += (_, _) => ScrollActionsToEnd();
        Actions.SizeChanged += (_, _) => { NormalizeButtons(); ScrollActionsToEnd(); };
        footerBorder = Line(Capped(footerContent, 1520), new Thickness(0, 1, 0, 0));
        Grid.SetRow(footerBorder, 5); View.Children.Add(footerBorder);
        // Placement is re-checked whenever the view or the feedback host changes size.
        View.SizeChanged += (_, _) => ApplyFeedbackMode();
        FeedbackHost.SizeChanged += (_, _) => ApplyFeedbackMode();
        // Applies any tier published before this layout was created.
        ApplyTier();
    }
    /// <summary>
    /// Only raises each button's minimum height to 36 DIPs and never lowers a larger value.
    /// </summary>
    void NormalizeButtons()
    {
        foreach (var child in Actions.Children)
            if (child is Button button && button.MinHeight < ActionHeight)
                button.MinHeight = ActionHeight;
    }
    /// <summary>
    /// Scrolls to ScrollableWidth with animation disabled, so the rightmost buttons stay in view.
    /// </summary>
    void ScrollActionsToEnd()
    {
        // With no dispatcher queue there is nothing to schedule, so the scroll is skipped.
        if (commandScroll.DispatcherQueue is null) return;
        // Queued separately from widening: the scroller must fold to the full command
        // width before it seeks the final step.
        commandScroll.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            commandScroll.ChangeView(commandScroll.ScrollableWidth, null, null, true));
    }
    /// <summary>
    /// Each call replaces the whole body. A Split body needs a detail element or
    /// ArgumentNullException is thrown, and each of its panes scrolls on its own. Other kinds get
    /// one padded, scrolling star column capped at 760 DIPs for Column and 1440 otherwise.
    /// </summary>
    public void SetBody(BodyKind kind, FrameworkElement content, FrameworkElement? detail = null)
    {
        ShownBodyKind = kind;
        BodyContent = content;
        if (kind == BodyKind.Split)
        {
            ArgumentNullException.ThrowIfNull(detail);
            Body.Content = Split(Scroll(Pane(content, MainPanePadding)),
                Scroll(Pane(detail, DetailPanePadding)));
            return;
        }
        var frame = new Grid { Padding = PagePadding };
        frame.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star), MaxWidth = kind == BodyKind.Column ? 760 : 1440 });
        content.HorizontalAlignment = HorizontalAlignment.Stretch;
        frame.Children.Add(content);
        Body.Content = Scroll(frame);
    }
    static Grid Pane(FrameworkElement content, Thickness padding)
    {
        Grid frame = new() { Padding = padding };
        frame.Children.Add(content);
        return frame;
    }
    /// <summary>
    /// Buttons are placed as leave, secondaries, danger, then primary, and that order is recorded
    /// as the declared order.
    /// </summary>
    public void SetActions(Button leave, IEnumerable<Button> secondaries, Button? danger = null, Button? primary = null)
    {
        leaveButton = leave;
        Actions.Children.Clear();
        if (leave is not null) Actions.Children.Add(leave);
        foreach (var button in secondaries) Actions.Children.Add(button);
        if (danger is not null) Actions.Children.Add(danger);
        if (primary is not null) Actions.Children.Add(primary);
        declaredActions.Clear();
        declaredActions.AddRange(Actions.Children.OfType<Button>());
        NormalizeButtons();
    }
    /// <summary>
    /// Stable sort by the numeric value of each child's role, then by declared position;
    /// non-buttons and undeclared buttons rank after every declared one. Each child is then moved
    /// into place. For example, with children X, Y, Z and a desired order of Z, X, Y, Z moves from
    /// index 2 to 0 and the other two are already in place.
    /// </summary>
    public void ArrangeActions()
    {
        // Snapshot, because Move changes the live collection during the loop.
        var children = Actions.Children.ToList();
        var roles = children.Select(child => child is not Button button ? FooterRole.Secondary
            : ReferenceEquals(button, leaveButton) ? FooterRole.Leave : InstallerTheme.RoleOf(button)).ToList();
        var desired = Enumerable.Range(0, children.Count)
            .OrderBy(index => (int)roles[index])
            .ThenBy(index => children[index] is Button button
                ? declaredActions.IndexOf(button) is var match && match >= 0 ? match : declaredActions.Count + index
                : declaredActions.Count + index)
            .ToList();
        for (int target = 0; target < desired.Count; target++)
        {
            int current = Actions.Children.IndexOf(children[desired[target]]);
            if (current != target)
                Actions.Children.Move((uint)current, (uint)target);
        }
    }
    internal IReadOnlyList<(Button Button, FooterRole Role, bool Visible)> FooterButtons =>
        Actions.Children.OfType<Button>().Select(button => (button,
                ReferenceEquals(button, leaveButton) ? FooterRole.Leave : InstallerTheme.RoleOf(button),
                button.Visibility == Visibility.Visible)).ToList();
    internal ScrollViewer FooterScroll => commandScroll;
    internal BodyKind? ShownBodyKind { get; private set; }
    internal FrameworkElement? BodyContent { get; private set; }
    internal FrameworkElement FooterRow => footerBorder;
    internal FrameworkElement HeaderRow => headerBorder;
    /// <summary>
    /// Returns whichever header row is currently in use.
    /// </summary>
    internal FrameworkElement HeaderToolbar => subpageToolbar.Visibility == Visibility.Visible
        ? subpageToolbar : NavigationRow;
    internal FrameworkElement LeadingSlot => leadingSlot;
    internal FrameworkElement FactsRow => factsHost;
    internal FeedbackMode FeedbackPlacement => feedbackMode;
    internal bool NoticesShareLine => noticesShareLine;
    /// <summary>
    /// Metadata is mirrored into the footer only in subpage mode when FramePolicy.MetadataInFooter
    /// allows it; otherwise metadataLine is emptied. Each fact's border follows
    /// FramePolicy.FactVisible, and the facts host collapses when no fact is visible.
    /// </summary>
    void RefreshFacts()
    {
        bool noticed = Resources.Visibility == Visibility.Visible && !string.IsNullOrEmpty(Resources.Text);
        string? source = metadataSource?.Text;
        string sourceShown =
            subpageToolbar.Visibility == Visibility.Visible
            && FramePolicy.MetadataInFooter(toolbarWidth, noticed, source)
            ? source! : "";
        if (metadataLine.Text != sourceShown) metadataLine.Text = sourceShown;
        bool anyFact = false;
        TextBlock[] lines = [Target, Resources, metadataLine];
        for (int i = 0; i < lines.Length; i++)
        {
            var visibility = FramePolicy.FactVisible(lines[i].Text, lines[i].Visibility == Visibility.Visible)
                ? Visibility.Visible : Visibility.Collapsed;
            if (facts[i].Visibility != visibility) facts[i].Visibility = visibility;
            anyFact |= visibility == Visibility.Visible;
        }
        var block = anyFact ? Visibility.Visible : Visibility.Collapsed;
        if (factsHost.Visibility != block) factsHost.Visibility = block;
    }
    void ApplyFeedbackMode()
    {
        // Notice text can change before the constructor assigns footerBorder, and until then there
        // are no rows to measure.
        if (footerBorder is null) return;
        bool feedbackOpen = feedbackBar?.IsOpen == true;
        const double noticePadding = 10, noticeGap = 4;
        // The full notice height is recorded only while docked, visible and unclamped (MaxLines
        // 0).
        if (feedbackMode == FeedbackMode.Docked && noticeBand.Visibility == Visibility.Visible
            && Notice.MaxLines == 0)
            fullNoticeHeight = noticeBand.ActualHeight;
        // Height taken by the header, progress and footer rows.
        double around = headerBorder.ActualHeight + ProgressHost.ActualHeight + footerBorder.ActualHeight;
        double feedbackHeight = feedbackBar?.DesiredSize.Height ?? 0;
        double noticeClamp = noticeBand.Visibility == Visibility.Visible
            ? Math.Max(fullNoticeHeight, noticeBand.ActualHeight) : 0;
        // For example, a 600 DIP view with 180 DIPs around, a 60 DIP notice and an open 50 DIP bar
        // leaves 310 DIPs for the body.
        double bodyHeight = View.ActualHeight - around - noticeClamp - (feedbackOpen ? feedbackHeight : 0);
        // The budget is what the notice band holds beyond its padding, lines and gaps. At font
        // size 14 the line height is 21, so two lines need 20 + 42 + 4 = 66 DIPs, and an 80 DIP
        // band leaves 14. With no lines, one line is still reserved.
        int noticeLines = (Notice.Visibility == Visibility.Visible ? 1 : 0)
            + (TierNotice.Visibility == Visibility.Visible ? 1 : 0);
        double lineHeight = Notice.FontSize * 1.5;
        double budget = Math.Max(0, noticeClamp - (2 * noticePadding
            + Math.Max(1, noticeLines) * lineHeight + Math.Max(0, noticeLines - 1) * noticeGap));
        // A view that has not been laid out yet (zero height) stays Docked.
        var mode = View.ActualHeight <= 0 ? FeedbackMode.Docked
            : FramePolicy.Feedback(feedbackOpen, bodyHeight, budget);
        bool bothVisible = Notice.Visibility == Visibility.Visible && TierNotice.Visibility == Visibility.Visible;
        double lineReserve = Math.Max(Notice.FontSize * 1.5,
            mode == FeedbackMode.Docked ? 0 : Notice.ActualHeight);
        double availableWidth = View.ActualHeight - around - (2 * noticePadding + lineReserve)
            - (bothVisible ? noticeGap + lineReserve : 0);
        bool share = View.ActualHeight > 0
            && FramePolicy.NoticesShareLine(mode, bothVisible, availableWidth);
        // TierNotice moves only when sharing flips. An element can have only one parent, so it
        // leaves the stack before becoming the slot's child.
        if (share != noticesShareLine)
        {
            noticesShareLine = share;
            if (share)
            {
                // The tier note rides right-aligned beside the notice and names itself with its
                // short label rather than the whole sentence, so it leaves the stack.
                noticeStack.Children.Remove(TierNotice);
                tierSlot.Child = TierNotice;
                tierSlot.Margin = new Thickness(12, 0, 0, 0);
            }
            else
            {
                tierSlot.Child = null;
                tierSlot.Margin = new Thickness(0);
                if (!noticeStack.Children.Contains(TierNotice)) noticeStack.Children.Add(TierNotice);
            }
            SetTierText();
        }
        // Line clamping and row placement are reapplied only when the mode actually changes.
        if (mode == feedbackMode) return;
        feedbackMode = mode;
        bool clamp = mode != FeedbackMode.Docked;
        // MaxLines 0 lets the notices wrap freely in Docked mode; the other modes clamp them to
        // one line with an ellipsis.
        int lines = clamp ? 1 : 0;
        foreach (var line in new[] { Notice, TierNotice })
        {
            if (line.MaxLines != lines) line.MaxLines = lines;
            line.TextTrimming = lines == 0 ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        }
        // When Stacked, the feedback slot shares the body's row at its bottom edge, and because it
        // was added after Body it draws over the body's end; otherwise it keeps its own row.
        bool stacked = mode == FeedbackMode.Stacked;
        Grid.SetRow(feedbackSlot, stacked ? 2 : 3);
        feedbackSlot.VerticalAlignment = stacked ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
    }
    /// <summary>
    /// The content is assigned only if it differs, and the bar's parts are named before placement
    /// is re-measured with the new bar's height.
    /// </summary>
    public void HostFeedback(InfoBar bar, string closeName)
    {
        feedbackBar = bar;
        if (FeedbackHost.Content != bar) FeedbackHost.Content = bar;
        NameFeedbackParts(bar, closeName);
        ApplyFeedbackMode();
    }
    /// <summary>
    /// Clears the host and the field only if they still hold this bar, so releasing an older bar
    /// leaves a newer one in place.
    /// </summary>
    public void ReleaseFeedback(InfoBar bar)
    {
        if (FeedbackHost.Content == bar) FeedbackHost.Content = null;
        if (ReferenceEquals(feedbackBar, bar)) feedbackBar = null;
        ApplyFeedbackMode();
    }
    /// <summary>
    /// Naming runs up to three times: now, once on Loaded (the handler removes itself), and in a
    /// low-priority dispatcher pass. Repeating it only sets the same values again.
    /// </summary>
    public static void NameFeedbackParts(InfoBar bar, string closeName)
    {
        void Name()
        {
            if (FindPart(bar, "CloseButton") is { } button)
            {
                AutomationProperties.SetName(button, closeName);
                ToolTipService.SetToolTip(button, closeName);
            }
            // The severity icon and motif only repeat the message's meaning for sight: hide
            // them from the accessibility tree (UIA Raw) so a screen reader announces the
            // message text alone, not "alert. <message>".
            if (FindPart(bar, "StandardIcon") is { } icon)
                AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        }
        Name();
        // The template is instantiated on the bar's Loaded pass; the dispatcher pass below is
        // the fallback when the bar is already loaded or its parts resolve deferred.
        RoutedEventHandler? loaded = null;
        loaded = (_, _) => { Name(); bar.Loaded -= loaded; };
        bar.Loaded += loaded;
        bar.DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, Name);
    }
    /// <summary>
    /// Depth-first search of the realized visual tree that returns the first element with the name
    /// in child order, or null when none is found.
    /// </summary>
    internal static FrameworkElement? FindPart(DependencyObject root, string name)
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement element && element.Name == name) return element;
            if (FindPart(child, name) is { } found) return found;
        }
        return null;
    }
    /// <summary>
    /// The header switches to the tab row, and RefreshFacts then drops the footer copy of the
    /// metadata, since it shows only in subpage mode.
    /// </summary>
    public void UseHomeNavigation()
    {
        subpageToolbar.Visibility = Visibility.Collapsed;
        NavigationRow.Visibility = Visibility.Visible;
        RefreshFacts();
    }

    /// <summary>
    /// The text callback moves from the previous metadata TextBlock to the new one. Metadata that
    /// is not a TextBlock leaves no source, so nothing is mirrored into the footer.
    /// </summary>
    public void SetSubpageNavigation(FrameworkElement leading, UIElement center, FrameworkElement metadata)
    {
        subpageToolbar.Visibility = Visibility.Visible;
        NavigationRow.Visibility = Visibility.Collapsed;
        leadingSlot.Content = leading;
        centerSlot.Content = center;
        metadataSlot.Content = metadata;
        if (metadataSource is not null)
            metadataSource.UnregisterPropertyChangedCallback(TextBlock.TextProperty, metadataToken);
        metadataSource = metadata as TextBlock;
        if (metadataSource is not null)
            metadataToken = metadataSource.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => RefreshFacts());
        RefreshFacts();
    }
    public UIElement? NavigationCenter => centerSlot.Content as UIElement;
    public void SetNavigationCenter(UIElement center)
    {
        if (!ReferenceEquals(centerSlot.Content, center)) centerSlot.Content = center;
    }
    /// <summary>
    /// Shows the back button and gives it the label as both its accessible name and tooltip.
    /// </summary>
    public void SetBack(Action callback, string label)
    {
        contextBack.Visibility = Visibility.Visible;
        contextBack.Click += (_, _) => callback();
        AutomationProperties.SetName(contextBack, label);
        ToolTipService.SetToolTip(contextBack, label);
    }
    public void RenameBack(string label)
    {
        AutomationProperties.SetName(contextBack, label);
        ToolTipService.SetToolTip(contextBack, label);
    }
    public bool BackEnabled { get => contextBack.IsEnabled; set => contextBack.IsEnabled = value; }
    /// <summary>
    /// Tabs is removed from NavigationRow first because an element can have only one parent, then
    /// it becomes the center of the subpage toolbar, between the context row and HeaderMetadata.
    /// </summary>
    public void UseEditorNavigation()
    {
        NavigationRow.Children.Remove(Tabs);
        SetSubpageNavigation(contextRow, Tabs, HeaderMetadata);
    }
    /// <summary>
    /// Notice, the notice line and TierNotice show only with non-empty text, and the band shows
    /// when either of the two has text.
    /// </summary>
    void Changed()
    {
        Notice.Visibility =
            string.IsNullOrEmpty(Notice.Text) ? Visibility.Collapsed : Visibility.Visible;
        noticeLine.Visibility = Notice.Visibility;
        UpdateNoticeBadge();
        TierNotice.Visibility =
            string.IsNullOrEmpty(TierNotice.Text) ? Visibility.Collapsed : Visibility.Visible;
        noticeBand.Visibility = string.IsNullOrEmpty(Notice.Text) && string.IsNullOrEmpty(TierNotice.Text)
            ? Visibility.Collapsed : Visibility.Visible;
        // Both lines trim, so a cut on either one needs the full text back to read.
        ToolTipService.SetToolTip(Notice, Notice.Text.Length == 0 ? null : Notice.Text);
        // The tier tooltip uses the full sentence even while the short label is shown.
        ToolTipService.SetToolTip(TierNotice, tierSentence.Length == 0 ? null : tierSentence);
        ApplyFeedbackMode();
    }
    /// <summary>
    /// Wraps a child in a single star column whose width never exceeds maxWidth.
    /// </summary>
    internal static Grid Capped(FrameworkElement child, double maxWidth)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star), MaxWidth = maxWidth });
        grid.Children.Add(child);
        return grid;
    }
    /// <summary>
    /// The border brush is bound to the theme resource, so the separator follows theme changes.
    /// </summary>
    public static Border Line(UIElement child, Thickness thickness)
    {
        var border = new Border { Child = child, BorderThickness = thickness };
        InstallerTheme.BindBrush(border, Border.BorderBrushProperty, "LabBorderBrush");
        return border;
    }
    /// <summary>
    /// Both images load from the Assets folder under the app's base directory.
    /// </summary>
    public static Image InstallerIcon(double size) => new()
    {
        Width = size,
        Height = size,
        Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Installer.png")))
    };
    public static Image Logo(double size = 28) => new()
    {
        Width = size,
        Height = size,
        Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.png")))
    };
    /// <summary>
    /// The detail column starts at 360 DIPs and is resized by FramePolicy.DetailWidth on every size
    /// change; a one-DIP left border divides the panes.
    /// </summary>
    static Grid Split(FrameworkElement left, FrameworkElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(360) });
        grid.RowDefinitions.Add(new());
        var column = Line(right, new Thickness(1, 0, 0, 0));
        grid.Children.Add(left);
        Grid.SetColumn(column, 1); grid.Children.Add(column);
        grid.SizeChanged += (_, e) => grid.ColumnDefinitions[1].Width = new GridLength(FramePolicy.DetailWidth(e.NewSize.Width));
        return Capped(grid, 1520);
    }
    /// <summary>
    /// Scrolls vertically only, with the content stretched to the viewport width.
    /// </summary>
    public static ScrollViewer Scroll(UIElement child) => new()
    {
        Content = child,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };
    /// <summary>
    /// Tab labels use 16 DIP text with a 40 DIP minimum height and no minimum width.
    /// </summary>
    public static Button Tab(string label, Action clicked)
    {
        var button = new InstallerTabButton { Content = label, Style = (Style)Application.Current.Resources["InstallerTabStyle"] };
        button.Click += (_, _) => clicked();
        button.MinWidth = 0;
        button.FontSize = HeaderTopInset;
        button.MinHeight = OuterInset;
        return button;
    }
    /// <summary>
    /// Flat underline styling: a transparent background, a 2 DIP bottom border and square corners,
    /// with the padding applied last.
    /// </summary>
    public static void SelectTab(Button button, bool selected)
    {
        button.Background = new SolidColorBrush(Colors.Transparent);
        button.BorderThickness = new Thickness(0, 0, 0, 2);
        button.CornerRadius = new CornerRadius(0);
        InstallerTheme.SelectTab(button, selected);
        if (button is InstallerTabButton tab) tab.SetSelected(selected);
        button.Padding = new Thickness(0, ButtonGap, 2, ButtonGap);
    }
}

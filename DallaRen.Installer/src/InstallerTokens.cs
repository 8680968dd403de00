/*
 * Holds the fixed sizes, gaps, breakpoints, ratios and font sizes that the installer's layout
 * reads as constants, together with a table of named brush tokens. Each token gives one value for
 * each of three themes, named Light, Dark and HighContrast like the theme dictionaries
 * InstallerTheme.Brush picks from. FontItem is the default size of InstallerTheme.Heading, and
 * CardPadding is the default padding of InstallerTheme.Card.
 */
namespace DallaRen.Installer;

internal static class InstallerTokens
{
    /// <summary>
    /// The record struct gives value equality and read-only fields. Light and Dark hold hex colors,
    /// some with a leading alpha byte, or Transparent, while HighContrast holds Windows system
    /// color names such as Window or Highlight.
    /// </summary>
    internal readonly record struct BrushToken(string Key, string Light, string Dark, string HighContrast);

    public const double SpaceXs = 4;
    public const double SpaceS = 8;
    public const double SpaceM = 12;
    public const double SpaceL = 16;
    public const double SpaceXl = 24;
    public const double PageInset = 40;
    public const double PaneInset = 24;
    public const double FooterMinHeight = 72;
    public const double ActionHeight = 36;
    public const double ControlHeight = 32;
    public const double NavigationRowHeight = 40;
    public const double BrandRowHeight = 76;
    public const double CaptionHeight = 32;
    public const double HeaderTopInset = 16;
    public const double ColumnMaxWidth = 760;
    public const double ListMaxWidth = 1440;
    public const double ShellMaxWidth = 1520;
    public const double DetailPaneWidth = 360;
    public const double DetailPaneNarrowWidth = 280;
    /// <summary>
    /// The two breakpoints differ, so a width from 900 up to 960 lies above the split breakpoint
    /// but below the compact-header one.
    /// </summary>
    public const double SplitBreakpoint = 900;
    public const double CompactHeaderBreakpoint = 960;
    public const double LeadingSlotMinWidth = 200;
    /// <summary>
    /// Values below 1 are ratios, not lengths: 0.45 of a 1000-wide area is 450, while
    /// LeadingSlotMinWidth stays a length of 200.
    /// </summary>
    public const double LeadingSlotMaxFraction = 0.45;
    public const double MetadataMaxFraction = 0.26;
    // Footer actions may shrink inside their own surface, but not below this readable status floor.
    public const double FooterStatusMinWidth = 160;
    public const double FeedbackMinBodyHeight = 160;
    public const double FontCaption = 12;
    public const double FontBody = 14;
    /// <summary>
    /// FontStrong equals FontBody, so strong text differs from body text in its style, not its
    /// size.
    /// </summary>
    public const double FontStrong = 14;
    public const double FontItem = 18;
    public const double FontTitle = 20;
    public const double FontNavigation = 16;
    public const double FontBrand = 32;
    public const double RadiusControl = 4;
    public const double RadiusOverlay = 8;
    public const double CardPadding = 16;
    public const double IconBox = 40;
    public const double IconGlyph = 24;
    public const double StateBadgeSize = 20;
    public const double StatusBadgeSize = 16;
    public const double PendingCircleSize = 12;
    public const double StepCircleSize = 20;
    public const double SelectionIndicatorSize = 20;
    public const double ChevronSize = 12;
    public const double CommandColumnMinWidth = 144;
    public const double StatusValueMaxWidth = 260;
    public const double FactNarrowWidth = 360;
    public const double FactLabelMaxFraction = 0.4;
    public const double DialogMaxWidth = 480;
    public const double DialogHeightReserve = 180;
    public const double TreeIndent = 16;
    public const double ModuleTileMinHeight = 116;
    public const double SelectTileMinHeight = 48;
    public const double ItemCommandGap = 32;
    public const double TileSplitWidth = 580;

    /// <summary>
    /// Some tokens share values: LabSuccessBrush matches LabAccentBrush in every theme, and the
    /// Danger and Critical pairs differ only in Dark. Keys without the Lab prefix are WinUI control
    /// theme resource names; PaintAction reads AccentButtonBackgroundPointerOver and
    /// AccentButtonBackgroundPressed for primary hover and pressed states. In high contrast, accent
    /// and danger both map to Highlight, so the two roles share a color there.
    /// </summary>
    public static readonly IReadOnlyList<BrushToken> Brushes =
    [
        new("LabSurfaceBrush", "#FFFFFF", "#222B2B", "Window"),
        new("LabBorderBrush", "#D8D8D8", "#3B4846", "WindowText"),
        new("LabTextBrush", "#202020", "#ECF3F1", "WindowText"),
        new("LabSecondaryTextBrush", "#656565", "#AFBFBC", "WindowText"),
        new("LabAccentBrush", "#007F78", "#75D9C8", "Highlight"),
        new("LabAccentTextBrush", "#FFFFFF", "#102C28", "HighlightText"),
        new("LabDangerBrush", "#C42B1C", "#FFB4AB", "Highlight"),
        new("LabDangerTextBrush", "#FFFFFF", "#4F0802", "HighlightText"),
        new("LabSuccessBrush", "#007F78", "#75D9C8", "Highlight"),
        new("LabCautionBrush", "#9D5D00", "#F2C94C", "WindowText"),
        new("LabCriticalBrush", "#C42B1C", "#FF99A4", "Highlight"),
        new("LabCriticalTextBrush", "#FFFFFF", "#4F0802", "HighlightText"),
        new("LabDangerSurfaceBrush", "#FDF2F1", "#3D2827", "Window"),
        new("LabInverseTextBrush", "#FFFFFF", "#1C1C1C", "HighlightText"),
        new("LabStrongStrokeBrush", "#72000000", "#8BFFFFFF", "WindowText"),
        new("LabDisabledTextBrush", "#5C000000", "#5DFFFFFF", "GrayText"),
        new("LabHoverBrush", "#F1F7F6", "#303A38", "Window"),
        new("LabPressedBrush", "#E8F3F1", "#36433F", "Window"),
        new("LabModuleBlueBrush", "#1888DC", "#60B8F0", "WindowText"),
        new("LabModulePurpleBrush", "#673AB7", "#B39DDB", "WindowText"),
        new("LabModuleOrangeBrush", "#D75400", "#FF9F5A", "WindowText"),
        new("LabModuleGreenBrush", "#107C10", "#6CCB5F", "WindowText"),
        new("LabProgressTrackBrush", "#D8D8D8", "#3B4846", "Window"),
        new("LabProgressTrackBorderBrush", "Transparent", "Transparent", "WindowText"),
        new("AccentButtonBackground", "#007F78", "#75D9C8", "Highlight"),
        new("AccentButtonBackgroundPointerOver", "#096C65", "#8CE2D3", "Highlight"),
        new("AccentButtonBackgroundPressed", "#0A605A", "#5BC9B7", "Highlight"),
        new("AccentButtonForeground", "#FFFFFF", "#102C28", "HighlightText"),
        new("AccentButtonForegroundPointerOver", "#FFFFFF", "#102C28", "HighlightText"),
        new("AccentButtonForegroundPressed", "#FFFFFF", "#102C28", "HighlightText"),
        new("CheckBoxCheckBackgroundFillChecked", "#007F78", "#75D9C8", "Highlight"),
        new("CheckBoxCheckBackgroundFillCheckedPointerOver", "#096C65", "#8CE2D3", "Highlight"),
        new("RadioButtonOuterEllipseFillChecked", "#007F78", "#75D9C8", "Highlight"),
        new("RadioButtonOuterEllipseFillCheckedPointerOver", "#096C65", "#8CE2D3", "Highlight"),
        new("TextControlHeaderForeground", "#202020", "#ECF3F1", "WindowText"),
        new("SystemControlDescriptionTextForegroundBrush", "#656565", "#AFBFBC", "WindowText")
    ];
}

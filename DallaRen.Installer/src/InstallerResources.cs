/*
 * Builds, from XAML text at run time, the resources an App.xaml would otherwise hold. Load fills
 * the Light, Dark and HighContrast theme dictionaries from InstallerTokens.Brushes, then merges
 * one dictionary of styles. Theme turns each token into a SolidColorBrush element and adds alias
 * keys. Styles concatenates the text, card, button, dialog, select and tile styles, with Set,
 * Brush, Group, ButtonTemplate and Tile producing the fragments. Every fragment is parsed through
 * Dictionary. The order of calls matters: XamlControlsResources must already be merged, and the
 * theme dictionaries must exist before the styles are added.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace DallaRen.Installer;

/// <summary>
/// What an App.xaml would hold: the brush tokens of each theme and the styles the views look up by
/// key. It is read from XAML text at run time because only XAML can write a ThemeResource
/// reference, which keeps a brush following the theme and the user's contrast scheme.
/// </summary>
internal static class InstallerResources
{
    /// <summary>
    /// Each parsed fragment needs both declarations: the default namespace resolves element names
    /// such as Style and SolidColorBrush, and the x prefix supplies x:Key and x:Name.
    /// </summary>
    private const string Namespaces = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    /// <summary>Keys the code reads beside the tokens; each shares its token's brush.</summary>
    private static readonly (string Key, string Token)[] Aliases =
    [
        ("LabPrimaryTextBrush", "LabTextBrush"),
        ("InstallerActionHoverBrush", "LabHoverBrush"),
        ("InstallerActionPressedBrush", "LabPressedBrush")
    ];

    /// <summary>
    /// Runs after XamlControlsResources is merged, since the dialog styles build on its button
    /// styles; the theme dictionaries come first so the styles' references find them.
    /// </summary>
    public static void Load(ResourceDictionary resources)
    {
        // Light and Dark pass the token's colour text through unchanged, so the XAML parser
        // converts it.
        resources.ThemeDictionaries["Light"] = Theme(token => token.Light);
        resources.ThemeDictionaries["Dark"] = Theme(token => token.Dark);
        // High contrast nests a ThemeResource to a system colour, so the brush follows the user's
        // contrast scheme. For example, a HighContrast value of WindowText becomes {ThemeResource
        // SystemColorWindowTextColor}. The doubled braces in the interpolated string produce
        // single literal braces.
        resources.ThemeDictionaries["HighContrast"] = Theme(token => $"{{ThemeResource SystemColor{token.HighContrast}Color}}");
        // The styles go in a merged dictionary added after the theme dictionaries. Their
        // ThemeResource lookups resolve by key against whichever theme is active.
        resources.MergedDictionaries.Add(Dictionary(Styles()));
    }

    /// <summary>
    /// Wraps a fragment in a ResourceDictionary root that carries the namespaces, so callers pass
    /// only inner elements. The cast holds because that root element is fixed here.
    /// </summary>
    private static ResourceDictionary Dictionary(string body)
        => (ResourceDictionary)XamlReader.Load($"<ResourceDictionary {Namespaces}>{body}</ResourceDictionary>");

    /// <summary>The XAML parser reads the tokens' hex and named colours itself.</summary>
    private static ResourceDictionary Theme(Func<InstallerTokens.BrushToken, string> colour)
    {
        // Produces one brush element per token, keyed by the token's Key, with the colour chosen
        // by the caller's selector.
        var theme = Dictionary(string.Concat(InstallerTokens.Brushes.Select(token =>
            $"<SolidColorBrush x:Key=\"{token.Key}\" Color=\"{colour(token)}\"/>")));
        // Aliases are added after parsing because they reuse brushes already in the dictionary.
        // For example, LabPrimaryTextBrush gets the object stored under LabTextBrush in the same
        // theme, so both keys change together.
        foreach (var (key, token) in Aliases)
            theme[key] = theme[token];
        return theme;
    }

    /// <summary>
    /// Builds a visual-state setter that names a template element and property through Target, such
    /// as Root.Background, rather than a style setter's Property.
    /// </summary>
    private static string Set(string target, string value) => $"<Setter Target=\"{target}\" Value=\"{value}\"/>";

    /// <summary>
    /// Wraps the key in a ThemeResource reference, so the state's brush is looked up again when the
    /// theme changes. Brush("Root.Background", "LabHoverBrush") yields a Setter with
    /// Value="{ThemeResource LabHoverBrush}".
    /// </summary>
    private static string Brush(string target, string key) => Set(target, $"{{ThemeResource {key}}}");

    /// <summary>A state given no setters shows the template's own values.</summary>
    private static string Group(string name, params (string State, string Setters)[] states)
        => $"<VisualStateGroup x:Name=\"{name}\">"
           + string.Concat(states.Select(state =>
               $"<VisualState x:Name=\"{state.State}\"><VisualState.Setters>{state.Setters}</VisualState.Setters></VisualState>"))
           + "</VisualStateGroup>";

    /// <summary>
    /// A flat button. Its hover and pressed fills are looked up by key when the template is
    /// applied, so the per-button brushes InstallerTheme.PaintAction puts in button.Resources win.
    /// Disabled matches PaintAction's disabled look.
    /// </summary>
    private static string ButtonTemplate(string hover, string pressed) => $$"""
        <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
          <ContentPresenter x:Name="Root" Content="{TemplateBinding Content}" ContentTemplate="{TemplateBinding ContentTemplate}"
              Background="{TemplateBinding Background}" Foreground="{TemplateBinding Foreground}" BorderBrush="{TemplateBinding BorderBrush}"
              BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="{TemplateBinding CornerRadius}" Padding="{TemplateBinding Padding}"
              HorizontalContentAlignment="{TemplateBinding HorizontalContentAlignment}" VerticalContentAlignment="{TemplateBinding VerticalContentAlignment}"
              AutomationProperties.AccessibilityView="Raw">
            <VisualStateManager.VisualStateGroups>{{Group("CommonStates",
                ("Normal", ""),
                ("PointerOver", Brush("Root.Background", hover)),
                ("Pressed", Brush("Root.Background", pressed)),
                ("Disabled", Brush("Root.Background", "LabSurfaceBrush") + Brush("Root.Foreground", "LabDisabledTextBrush")
                    + Brush("Root.BorderBrush", "LabDisabledTextBrush")))}}</VisualStateManager.VisualStateGroups>
          </ContentPresenter>
        </ControlTemplate></Setter.Value></Setter>
        """;

    /// <summary>
    /// A selectable tile. Its DataContext is the TileVisual InstallerParts.Attach sets, which gives
    /// the glyph and the two lines under the title. Checked draws a 2 DIP accent border.
    /// </summary>
    private static string Tile(string key, string type, double minHeight, string states) => $$"""
        <Style x:Key="{{key}}" TargetType="{{type}}">
          <Setter Property="Background" Value="{ThemeResource LabSurfaceBrush}"/>
          <Setter Property="Foreground" Value="{ThemeResource LabTextBrush}"/>
          <Setter Property="BorderBrush" Value="{ThemeResource LabBorderBrush}"/>
          <Setter Property="BorderThickness" Value="1"/>
          <Setter Property="CornerRadius" Value="{{InstallerTokens.RadiusControl}}"/>
          <Setter Property="Padding" Value="{{InstallerTokens.CardPadding}}"/>
          <Setter Property="MinHeight" Value="{{minHeight}}"/>
          <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="{{type}}">
            <Grid x:Name="Root" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}"
                BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="{TemplateBinding CornerRadius}"
                Padding="{TemplateBinding Padding}" ColumnSpacing="{{InstallerTokens.SpaceM}}">
              <VisualStateManager.VisualStateGroups>{{states}}</VisualStateManager.VisualStateGroups>
              <Grid.ColumnDefinitions><ColumnDefinition Width="Auto"/><ColumnDefinition/></Grid.ColumnDefinitions>
              <ContentPresenter Content="{Binding Icon}" VerticalAlignment="Top"/>
              <StackPanel Grid.Column="1" Spacing="{{InstallerTokens.SpaceXs}}">
                <ContentPresenter Content="{TemplateBinding Content}" FontWeight="SemiBold"/>
                <ContentPresenter Content="{Binding Description}"/>
                <ContentPresenter Content="{Binding State}"/>
              </StackPanel>
            </Grid>
          </ControlTemplate></Setter.Value></Setter>
        </Style>
        """;

    /// <summary>
    /// The result uses a $$ raw string, so single braces stay literal XAML markup extensions and
    /// doubled braces interpolate. BasedOn uses StaticResource, so each base style must appear
    /// earlier in the text than the styles built on it. DefaultButtonStyle and AccentButtonStyle
    /// come from XamlControlsResources.
    /// </summary>
    private static string Styles()
    {
        // Recolours the tile border with the accent but keeps its 1 DIP thickness. The check
        // tile's unchecked hover and pressed states use this on its own.
        var accent = Brush("Root.BorderBrush", "LabAccentBrush");
        // The checked look: the accent border widened to 2 DIP.
        var marked = accent + Set("Root.BorderThickness", "2");
        // Radio tiles fill on hover only: leaving PointerOver must not undo Checked's border.
        var radio = Group("CommonStates", ("Normal", ""), ("PointerOver", Brush("Root.Background", "LabHoverBrush")),
                        ("Pressed", Brush("Root.Background", "LabPressedBrush")), ("Disabled", ""))
                    + Group("CheckStates", ("Checked", marked), ("Unchecked", ""));
        // CheckBox tiles use one combined group, where the check state and the pointer state form
        // a single visual state. Because of this, every Checked state repeats marked, and hovering
        // or pressing a checked tile keeps its 2 DIP border. Unchecked hover and pressed add the
        // fill plus the 1 DIP accent border.
        var check = Group("CombinedStates", ("UncheckedNormal", ""),
            ("UncheckedPointerOver", Brush("Root.Background", "LabHoverBrush") + accent),
            ("UncheckedPressed", Brush("Root.Background", "LabPressedBrush") + accent), ("UncheckedDisabled", ""),
            ("CheckedNormal", marked), ("CheckedPointerOver", marked), ("CheckedPressed", marked), ("CheckedDisabled", marked));
        // LabHeadingStyle adds nothing to LabItemTextStyle, so the two keys render alike.
        // InstallerTabStyle keeps the action template but replaces the border with a 2 DIP bottom
        // line that starts transparent. LabDialogDanger passes LabDangerBrush for both hover and
        // pressed, so its fill stays the danger colour. The two tile styles are appended after the
        // raw string.
        return $$"""
            <Style x:Key="LabBodyTextStyle" TargetType="TextBlock">
              <Setter Property="FontSize" Value="{{InstallerTokens.FontBody}}"/>
              <Setter Property="Foreground" Value="{ThemeResource LabPrimaryTextBrush}"/>
              <Setter Property="TextWrapping" Value="Wrap"/>
            </Style>
            <Style x:Key="LabSecondaryTextStyle" TargetType="TextBlock" BasedOn="{StaticResource LabBodyTextStyle}">
              <Setter Property="Foreground" Value="{ThemeResource LabSecondaryTextBrush}"/>
            </Style>
            <Style x:Key="LabCaptionTextStyle" TargetType="TextBlock" BasedOn="{StaticResource LabSecondaryTextStyle}">
              <Setter Property="FontSize" Value="{{InstallerTokens.FontCaption}}"/>
            </Style>
            <Style x:Key="LabStrongTextStyle" TargetType="TextBlock" BasedOn="{StaticResource LabBodyTextStyle}">
              <Setter Property="FontSize" Value="{{InstallerTokens.FontStrong}}"/>
              <Setter Property="FontWeight" Value="SemiBold"/>
            </Style>
            <Style x:Key="LabItemTextStyle" TargetType="TextBlock" BasedOn="{StaticResource LabStrongTextStyle}">
              <Setter Property="FontSize" Value="{{InstallerTokens.FontItem}}"/>
            </Style>
            <Style x:Key="LabTitleTextStyle" TargetType="TextBlock" BasedOn="{StaticResource LabStrongTextStyle}">
              <Setter Property="FontSize" Value="{{InstallerTokens.FontTitle}}"/>
            </Style>
            <Style x:Key="LabHeadingStyle" TargetType="TextBlock" BasedOn="{StaticResource LabItemTextStyle}"/>
            <Style x:Key="LabCodeTextStyle" TargetType="TextBlock" BasedOn="{StaticResource LabBodyTextStyle}">
              <Setter Property="FontFamily" Value="Cascadia Mono,Consolas"/>
            </Style>
            <Style x:Key="LabCardStyle" TargetType="Border">
              <Setter Property="Background" Value="{ThemeResource LabSurfaceBrush}"/>
              <Setter Property="BorderBrush" Value="{ThemeResource LabBorderBrush}"/>
              <Setter Property="BorderThickness" Value="1"/>
              <Setter Property="CornerRadius" Value="{{InstallerTokens.RadiusOverlay}}"/>
              <Setter Property="Padding" Value="{{InstallerTokens.CardPadding}}"/>
            </Style>
            <Style x:Key="InstallerActionStyle" TargetType="Button">
              <Setter Property="Background" Value="{ThemeResource LabSurfaceBrush}"/>
              <Setter Property="Foreground" Value="{ThemeResource LabTextBrush}"/>
              <Setter Property="BorderBrush" Value="{ThemeResource LabBorderBrush}"/>
              <Setter Property="BorderThickness" Value="1"/>
              <Setter Property="CornerRadius" Value="{{InstallerTokens.RadiusControl}}"/>
              <Setter Property="Padding" Value="14,0"/>
              <Setter Property="MinHeight" Value="{{InstallerTokens.ActionHeight}}"/>
              {{ButtonTemplate("InstallerActionHoverBrush", "InstallerActionPressedBrush")}}
            </Style>
            <Style x:Key="InstallerTabStyle" TargetType="Button" BasedOn="{StaticResource InstallerActionStyle}">
              <Setter Property="Background" Value="Transparent"/>
              <Setter Property="BorderBrush" Value="Transparent"/>
              <Setter Property="BorderThickness" Value="0,0,0,2"/>
              <Setter Property="CornerRadius" Value="0"/>
              <Setter Property="Padding" Value="{{InstallerTokens.SpaceS}},0"/>
            </Style>
            <Style x:Key="LabDialogNeutral" TargetType="Button" BasedOn="{StaticResource DefaultButtonStyle}"/>
            <Style x:Key="LabDialogPrimary" TargetType="Button" BasedOn="{StaticResource AccentButtonStyle}"/>
            <Style x:Key="LabDialogDanger" TargetType="Button" BasedOn="{StaticResource InstallerActionStyle}">
              <Setter Property="Background" Value="{ThemeResource LabDangerBrush}"/>
              <Setter Property="Foreground" Value="{ThemeResource LabDangerTextBrush}"/>
              <Setter Property="BorderBrush" Value="{ThemeResource LabDangerBrush}"/>
              {{ButtonTemplate("LabDangerBrush", "LabDangerBrush")}}
            </Style>
            <Style x:Key="InstallerSelectStyle" TargetType="ComboBox">
              <Setter Property="MinHeight" Value="{{InstallerTokens.ControlHeight}}"/>
            </Style>
            """
            + Tile("InstallerModuleStyle", "CheckBox", InstallerTokens.ModuleTileMinHeight, check)
            + Tile("InstallerTileRadioStyle", "RadioButton", InstallerTokens.SelectTileMinHeight, radio);
    }
}

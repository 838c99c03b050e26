/*
 * Keeps one registry of named color themes and pushes the selected theme into the running Avalonia
 * application's resource dictionary. The constructor registers four built-in themes and selects
 * the lanretro-light entry, but it writes no resources, so nothing visible changes until
 * ApplyTheme runs. ApplyTheme resolves an Id through GetRequiredTheme, publishes the theme as
 * CurrentTheme, sets the light or dark variant, and then overwrites a long list of brush, color,
 * shadow, thickness and spacing keys. The first keys copy the theme's palette directly. A second
 * group chooses between LanretroLightSemanticTokens and palette or fixed fallbacks, and a final
 * group is the same for every theme. The ITheme overload goes back through the Id, so it applies
 * whatever entry is registered under that Id and throws for an unregistered one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Themes;

/// <summary>
/// Manages theme switching at runtime
/// </summary>
public partial class ThemeManager : ObservableObject
{
    /// <summary>
    /// Backing field for the lazily created shared manager. It stays null until Instance is first
    /// read.
    /// </summary>
    private static ThemeManager? _instance;
    /// <summary>
    /// The first read runs the private constructor and caches the result, so every later read
    /// returns that same manager and registry.
    /// </summary>
    public static ThemeManager Instance => _instance ??= new ThemeManager();

    /// <summary>
    /// The toolkit generates a public CurrentTheme property from this field that raises
    /// PropertyChanged when it is assigned. The constructor writes the field directly, so setting
    /// the initial default raises no notification.
    /// </summary>
    [ObservableProperty]
    private ITheme _currentTheme;

    /// <summary>
    /// Builds a new list from the registry on every read. Callers get a snapshot that later
    /// Register calls do not change, and each access allocates.
    /// </summary>
    public IReadOnlyList<ITheme> AvailableThemes => _themes.Values.ToList();

    /// <summary>
    /// IDs compare case-insensitively, so "Lanretro-Light" and "lanretro-light" name the same
    /// entry.
    /// </summary>
    private readonly Dictionary<string, ITheme> _themes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The default lookup below requires one of these themes to have the Id "lanretro-light".
    /// Otherwise construction throws and Instance cannot be created.
    /// </summary>
    private ThemeManager()
    {
        // Register built-in themes
        Register(new LanretroLightTheme());
        Register(new LanretroDarkTheme());
        Register(new VelmeToTheme());
        // Registration has to finish before the default lookup that follows. That lookup uses the
        // dictionary indexer, which throws KeyNotFoundException when the key is absent.
        Register(new NormeTiaTheme());

        // Set default theme
        _currentTheme = _themes["lanretro-light"];
    }

    /// <summary>
    /// Register a theme
    /// </summary>
    public void Register(ITheme theme)
    {
        // The indexer adds or replaces, so a theme whose Id matches an existing one ignoring case
        // overwrites it without throwing. Replacing an entry does not change CurrentTheme or the
        // application resources; ApplyTheme must be called again to show the new colors.
        _themes[theme.Id] = theme;
    }

    /// <summary>
    /// Get a theme by ID
    /// </summary>
    public ITheme GetRequiredTheme(string themeId)
    {
        // A null themeId makes TryGetValue throw ArgumentNullException, so the unknown-theme path
        // below is never reached for null.
        if (_themes.TryGetValue(themeId, out var theme))
        {
            return theme;
        }

        // The message carries the Id as the caller passed it, for example "Unknown theme: foo",
        // and names themeId as the offending parameter.
        throw new ArgumentException($"Unknown theme: {themeId}", nameof(themeId));
    }

    /// <summary>
    /// The lookup runs first, so an unknown Id throws before CurrentTheme or any resource changes.
    /// After a successful lookup the property is always updated. Resources are rewritten only when
    /// an application instance exists.
    /// </summary>
    public void ApplyTheme(string themeId)
    {
        var theme = GetRequiredTheme(themeId);
        // Assigning the property raises PropertyChanged before the resources below are rewritten.
        // Handlers that read application brushes during that notification still see the previous
        // theme's values.
        CurrentTheme = theme;

        // With no current application, only CurrentTheme changes and the call returns without
        // touching any variant or resource.
        if (Application.Current is { } app)
        {
            // The variant follows IsDark alone, independent of the lanretro-light check below.
            app.RequestedThemeVariant = theme.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;

            // Every write below is an indexer set, so existing keys are replaced and missing keys
            // are added. Each call creates new brush objects instead of changing the old ones, so
            // anything still holding a previous brush object keeps the old color.
            if (app.Resources is { } res)
            {
                // Apply theme colors to application resources
                res["PrimaryBrush"] = new SolidColorBrush(theme.Primary);
                res["PrimaryHoverBrush"] = new SolidColorBrush(theme.PrimaryHover);
                res["PrimaryPressedBrush"] = new SolidColorBrush(theme.PrimaryPressed);
                res["AccentBrush"] = new SolidColorBrush(theme.Accent);
                res["BackgroundBrush"] = new SolidColorBrush(theme.Background);
                res["BackgroundSecondaryBrush"] = new SolidColorBrush(theme.BackgroundSecondary);
                res["CardBackgroundBrush"] = new SolidColorBrush(theme.CardBackground);
                res["TextBrush"] = new SolidColorBrush(theme.Text);
                res["TextSecondaryBrush"] = new SolidColorBrush(theme.TextSecondary);
                res["TextDisabledBrush"] = new SolidColorBrush(theme.TextDisabled);
                res["TextOnPrimaryBrush"] = new SolidColorBrush(theme.TextOnPrimary);
                res["BorderBrush"] = new SolidColorBrush(theme.Border);
                res["NeutralHoverBrush"] = new SolidColorBrush(theme.NeutralHover);
                res["NeutralPressedBrush"] = new SolidColorBrush(theme.NeutralPressed);
                res["SelectedBrush"] = new SolidColorBrush(theme.Selected);
                res["SuccessBrush"] = new SolidColorBrush(theme.Success);
                res["SuccessBackgroundBrush"] = new SolidColorBrush(theme.SuccessBackground);
                res["WarningBrush"] = new SolidColorBrush(theme.Warning);
                res["WarningBackgroundBrush"] = new SolidColorBrush(theme.WarningBackground);
                res["ErrorBrush"] = new SolidColorBrush(theme.Error);
                res["ErrorBackgroundBrush"] = new SolidColorBrush(theme.ErrorBackground);
                res["InfoBrush"] = new SolidColorBrush(theme.Info);
                res["InfoBackgroundBrush"] = new SolidColorBrush(theme.InfoBackground);
                res["SecondaryButtonBackgroundBrush"] = new SolidColorBrush(theme.SecondaryButtonBackground);
                res["SecondaryButtonHoverBrush"] = new SolidColorBrush(theme.SecondaryButtonHover);
                res["SecondaryButtonPressedBrush"] = new SolidColorBrush(theme.SecondaryButtonPressed);
                // Everything from PrimaryBrush down to this scrim copies the palette for every
                // theme. Only the semantic block further down looks at the lanretro-light check.
                res["ScrimBrush"] = new SolidColorBrush(theme.Scrim);

                // Plain Color values are stored for just these four palette entries, next to their
                // brushes, for consumers that need a Color rather than a brush.
                res["PrimaryColor"] = theme.Primary;
                res["AccentColor"] = theme.Accent;
                res["BackgroundColor"] = theme.Background;
                res["SuccessColor"] = theme.Success;

                // Only the theme whose Id is "lanretro-light" gets the light semantic tokens. It
                // uses the same case-insensitive match as the registry. Every other theme,
                // LanretroDarkTheme included, takes the second value in each LightOr, SetShadow
                // and ternary below.
                var isLanretroLight = string.Equals(theme.Id, "lanretro-light", StringComparison.OrdinalIgnoreCase);

                // Wraps the color in a new SolidColorBrush and stores it in the res dictionary
                // captured from the enclosing scope.
                void SetBrush(string key, Color color)
                {
                    res[key] = new SolidColorBrush(color);
                }

                // The first argument applies to lanretro-light, the second to every other theme.
                Color LightOr(Color lightColor, Color compatibilityColor) =>
                    isLanretroLight ? lightColor : compatibilityColor;

                // Parses the chosen string with BoxShadows.Parse on each call.
                // AccessControlFabShadow, for example, gets "0 4 12 0 #14000000" under
                // lanretro-light and "0 4 12 0 #40000000" for any other theme.
                void SetShadow(string key, string lightValue, string darkValue) =>
                    res[key] = BoxShadows.Parse(isLanretroLight ? lightValue : darkValue);

                // These four shadows come from the theme for every Id. Only
                // CompatibilityCardShadow depends on the check, and other themes get the default
                // value of its type.
                res["CardShadow"] = theme.CardShadow;
                res["CompatibilityCardShadow"] = isLanretroLight ? theme.CardShadow : default;
                res["FloatingActionShadow"] = theme.FloatingActionShadow;
                res["OverlayShadow"] = theme.OverlayShadow;
                res["DrawerShadow"] = theme.DrawerShadow;

                // Under lanretro-light, WorkspaceBackground feeds both workspace keys. Other
                // themes split them between Background and BackgroundSecondary.
                SetBrush("WorkspaceBackgroundBrush", LightOr(LanretroLightSemanticTokens.WorkspaceBackground, theme.Background));
                SetBrush("DenseContentWorkspaceBackgroundBrush", LightOr(LanretroLightSemanticTokens.WorkspaceBackground, theme.BackgroundSecondary));
                SetBrush("HeaderBackgroundBrush", LightOr(LanretroLightSemanticTokens.HeaderBackground, theme.Background));
                SetBrush("SidebarBackgroundBrush", LightOr(LanretroLightSemanticTokens.SidebarBackground, theme.BackgroundSecondary));
                // The drawer reuses the sidebar token in lanretro-light but falls back to
                // CardBackground, not BackgroundSecondary, for other themes.
                SetBrush("DrawerSurfaceBrush", LightOr(LanretroLightSemanticTokens.SidebarBackground, theme.CardBackground));
                SetBrush("FilterToolbarBackgroundBrush", LightOr(LanretroLightSemanticTokens.HeaderBackground, theme.BackgroundSecondary));
                SetBrush("SidebarBorderBrush", LightOr(LanretroLightSemanticTokens.SidebarBorder, theme.Border));
                SetBrush("CardBorderBrush", LightOr(LanretroLightSemanticTokens.CardBorder, theme.Border));
                SetBrush("SectionBorderBrush", LightOr(LanretroLightSemanticTokens.SectionBorder, theme.Border));
                SetBrush("InputBorderBrush", LightOr(LanretroLightSemanticTokens.InputBorder, theme.Border));
                // Lanretro-light inputs get a uniform 1-pixel border. Other themes get only a
                // bottom edge (left, top, right, bottom = 0, 0, 0, 1), which grows to 2 on focus
                // in the next line.
                res["InputBorderThickness"] = isLanretroLight ? new Thickness(1) : new Thickness(0, 0, 0, 1);
                res["InputFocusBorderThickness"] = isLanretroLight ? new Thickness(1) : new Thickness(0, 0, 0, 2);
                SetBrush("MetadataTextBrush", LightOr(LanretroLightSemanticTokens.MetadataText, theme.TextSecondary));
                SetBrush("DefaultIconBrush", LightOr(LanretroLightSemanticTokens.DefaultIcon, theme.TextSecondary));
                SetBrush("FocusRingBrush", LightOr(LanretroLightSemanticTokens.FocusRing, theme.Primary));
                // FocusRingBrush and FocusVisualPrimaryBrush get the same color in both branches.
                SetBrush("FocusVisualPrimaryBrush", LightOr(LanretroLightSemanticTokens.FocusRing, theme.Primary));
                SetBrush("InputFocusRingBrush", LightOr(LanretroLightSemanticTokens.InputFocusRing, theme.Primary));
                // Other themes store the default BoxShadows value here, as they do for
                // CompatibilityCardShadow and NavSelectedShadow.
                res["InputFocusShadow"] = isLanretroLight ? BoxShadows.Parse("0 0 0 3 #261788A8") : default;
                // Geometry that does not depend on the theme is written partway through the
                // sequence. Each key is set on its own, so where this call sits does not change
                // any value.
                ApplyGeometryScale(res);

                SetBrush("NavHoverBackgroundBrush", LightOr(LanretroLightSemanticTokens.NavHoverBackground, theme.NeutralHover));
                SetBrush("NavHoverForegroundBrush", LightOr(LanretroLightSemanticTokens.NavHoverForeground, theme.Text));
                SetBrush("NavHoverIconBrush", LightOr(LanretroLightSemanticTokens.NavHoverIcon, theme.Text));
                // Selected nav items in lanretro-light use the Surface token for both hover and
                // pressed. Other themes use the neutral hover and pressed palette entries.
                SetBrush("NavSelectedHoverBackgroundBrush", LightOr(LanretroLightSemanticTokens.Surface, theme.NeutralHover));
                SetBrush("NavSelectedPressedBackgroundBrush", LightOr(LanretroLightSemanticTokens.Surface, theme.NeutralPressed));
                res["NavSelectedShadow"] = isLanretroLight ? LanretroLightSemanticTokens.NavSelectedShadow : default;

                SetBrush("PrimaryDisabledBackgroundBrush", LightOr(LanretroLightSemanticTokens.PrimaryDisabledBackground, theme.NeutralPressed));
                SetBrush("PrimaryDisabledForegroundBrush", LightOr(LanretroLightSemanticTokens.PrimaryDisabledForeground, theme.TextDisabled));
                SetBrush("SecondaryButtonHoverBorderBrush", LightOr(LanretroLightSemanticTokens.SecondaryHoverBorder, theme.Border));
                SetBrush("InputPlaceholderBrush", LightOr(LanretroLightSemanticTokens.InputPlaceholder, theme.TextDisabled));
                SetBrush("InputHoverBorderBrush", LightOr(LanretroLightSemanticTokens.InputHoverBorder, theme.Border));
                SetBrush("InputDisabledBackgroundBrush", LightOr(LanretroLightSemanticTokens.InputDisabledBackground, theme.BackgroundSecondary));
                SetBrush("InputDisabledBorderBrush", LightOr(LanretroLightSemanticTokens.InputDisabledBorder, theme.Border));
                SetBrush("TabActiveForegroundBrush", LightOr(LanretroLightSemanticTokens.PrimaryText, theme.Text));
                SetBrush("TabInactiveForegroundBrush", LightOr(LanretroLightSemanticTokens.SecondaryText, theme.TextSecondary));
                // Both arguments are theme.Primary, so the tab hover and indicator colors follow
                // the primary color whatever the check says.
                SetBrush("TabHoverForegroundBrush", LightOr(theme.Primary, theme.Primary));
                SetBrush("TabIndicatorBrush", LightOr(theme.Primary, theme.Primary));
                SetBrush("RowDividerBrush", LightOr(LanretroLightSemanticTokens.SectionBorder, theme.Border));
                SetBrush("RowHoverBackgroundBrush", LightOr(LanretroLightSemanticTokens.RowHoverBackground, theme.NeutralHover));
                SetBrush("RowSelectedBackgroundBrush", LightOr(LanretroLightSemanticTokens.RowSelectedBackground, theme.Selected));
                // For other themes these compatibility row brushes are transparent, unlike
                // RowHoverBackgroundBrush and RowSelectedBackgroundBrush above, which fall back to
                // NeutralHover and Selected.
                SetBrush("CompatibilityRowHoverBackgroundBrush", LightOr(LanretroLightSemanticTokens.RowHoverBackground, Colors.Transparent));
                SetBrush("CompatibilityRowSelectedBackgroundBrush", LightOr(LanretroLightSemanticTokens.RowSelectedBackground, Colors.Transparent));
                // This is the reverse of the compatibility rows: lanretro-light chips are
                // transparent, and other themes use BackgroundSecondary.
                SetBrush("ChipBackgroundBrush", LightOr(Colors.Transparent, theme.BackgroundSecondary));
                SetBrush("ChipForegroundBrush", LightOr(LanretroLightSemanticTokens.DefaultIcon, theme.TextSecondary));
                SetBrush("ChipHoverBackgroundBrush", LightOr(LanretroLightSemanticTokens.NeutralStatusBackground, theme.NeutralHover));
                SetBrush("ChipHoverForegroundBrush", LightOr(LanretroLightSemanticTokens.PrimaryText, theme.Text));
                SetBrush("ChipSelectedBackgroundBrush", LightOr(LanretroLightSemanticTokens.ChipSelectedBackground, theme.Primary));
                SetBrush("ChipSelectedForegroundBrush", LightOr(LanretroLightSemanticTokens.PrimaryText, theme.TextOnPrimary));
                SetBrush("CalendarChipBackgroundBrush", LightOr(LanretroLightSemanticTokens.ChipSelectedBackground, theme.Accent));
                SetBrush("CalendarChipForegroundBrush", LightOr(LanretroLightSemanticTokens.PrimaryText, Colors.White));
                // Here the non-light branch uses a fixed parsed color instead of a palette entry,
                // so this key has the same value across all three other built-in themes.
                SetBrush("CalendarTodayBackgroundBrush", LightOr(LanretroLightSemanticTokens.RowSelectedBackground, Color.Parse("#2200D4FF")));
                SetBrush("CalendarOtherMonthBackgroundBrush", LightOr(LanretroLightSemanticTokens.NeutralStatusBackground, Color.Parse("#15FFFFFF")));
                SetBrush("MetadataOrAccentBrush", LightOr(LanretroLightSemanticTokens.MetadataText, theme.Primary));
                // LinkBrush and, further down, AddModuleBackgroundBrush skip the check and take
                // one value for every theme.
                SetBrush("LinkBrush", theme.Primary);
                SetBrush("LinkHoverBrush", LightOr(LanretroLightSemanticTokens.LinkHover, theme.PrimaryHover));
                // Only lanretro-light gets a colored sign-out hover background. Every other theme
                // gets a transparent brush.
                SetBrush("SignOutHoverBackgroundBrush", LightOr(theme.ErrorBackground, Colors.Transparent));
                SetBrush("AddModuleBackgroundBrush", Colors.Transparent);
                SetBrush("AddModuleBorderBrush", LightOr(LanretroLightSemanticTokens.AddModuleBorder, theme.Border));
                SetBrush("AddModuleForegroundBrush", LightOr(LanretroLightSemanticTokens.AddModuleForeground, theme.TextSecondary));
                SetBrush("AddModuleHoverBackgroundBrush", LightOr(LanretroLightSemanticTokens.Surface, Colors.Transparent));
                SetBrush("AddModuleHoverBorderBrush", LightOr(theme.Primary, theme.Border));
                SetBrush("AddModuleHoverForegroundBrush", LightOr(theme.Primary, theme.TextSecondary));
                // Thickness with one argument applies to all four sides: 1 for lanretro-light, 2
                // otherwise.
                res["AddModuleBorderThickness"] = new Thickness(isLanretroLight ? 1 : 2);
                SetBrush("StatusNeutralBackgroundBrush", LightOr(LanretroLightSemanticTokens.NeutralStatusBackground, theme.NeutralHover));
                SetBrush("StatusNeutralForegroundBrush", LightOr(LanretroLightSemanticTokens.NeutralStatus, theme.TextSecondary));
                SetBrush("StatusMaintenanceBackgroundBrush", LightOr(LanretroLightSemanticTokens.MaintenanceStatusBackground, theme.InfoBackground));
                SetBrush("StatusMaintenanceForegroundBrush", LightOr(LanretroLightSemanticTokens.MaintenanceStatus, theme.Info));
                SetBrush("StatusLowBackgroundBrush", LightOr(LanretroLightSemanticTokens.NeutralStatusBackground, Colors.Transparent));
                SetBrush("StatusLowForegroundBrush", LightOr(LanretroLightSemanticTokens.NeutralStatus, theme.TextSecondary));
                SetBrush("StatusLowBorderBrush", LightOr(LanretroLightSemanticTokens.NeutralStatusBackground, theme.Border));
                SetBrush("DeviceErrorBadgeBackgroundBrush", LightOr(theme.ErrorBackground, Color.Parse("#26F59E0B")));
                SetBrush("DeviceErrorBadgeForegroundBrush", LightOr(theme.Error, Color.Parse("#F59E0B")));
                SetShadow("AccessControlFabShadow", "0 4 12 0 #14000000", "0 4 12 0 #40000000");
                SetShadow("MainDrawerShadow", "8 0 24 0 #1F000000", "8 0 24 0 #40000000");
                SetShadow("MainNfcOverlayShadow", "0 8 24 0 #24000000", "0 8 24 0 #40000000");
                SetShadow("DeviceDeleteOverlayShadow", "0 8 24 0 #24000000", "0 8 24 0 #40000000");
                SetShadow("DebugModalOverlayShadow", "0 8 24 0 #24000000", "0 8 32 0 #66000000");
                // From here on the choice is a plain ternary instead of LightOr. The result is the
                // same: the first value for lanretro-light and the second for any other Id.
                SetBrush("NavInactiveForegroundBrush", isLanretroLight ? LanretroLightSemanticTokens.DefaultIcon : theme.Text);
                SetBrush("NavSelectedBackgroundBrush", isLanretroLight ? theme.CardBackground : Colors.Transparent);
                SetBrush("NavSelectedForegroundBrush", isLanretroLight ? theme.Primary : theme.Text);
                // In lanretro-light all four scrims reuse theme.Scrim. Other themes get a separate
                // fixed color for each overlay.
                SetBrush("MainDrawerScrimBrush", isLanretroLight ? theme.Scrim : Color.Parse("#4D000000"));
                SetBrush("MainNfcScrimBrush", isLanretroLight ? theme.Scrim : Color.Parse("#4D000000"));
                SetBrush("DeviceDeleteScrimBrush", isLanretroLight ? theme.Scrim : Color.Parse("#66000000"));
                SetBrush("DebugModalScrimBrush", isLanretroLight ? theme.Scrim : Color.Parse("#CC000000"));
                SetBrush("LoginRetryBackgroundBrush", isLanretroLight ? theme.SecondaryButtonBackground : Colors.Transparent);
                SetBrush("LoginRetryBorderBrush", isLanretroLight ? theme.Border : theme.Primary);
                SetBrush("LoginRetryForegroundBrush", isLanretroLight ? theme.Text : theme.Primary);
                SetBrush("OtcGenerateCodeBackgroundBrush", isLanretroLight ? theme.Primary : Color.Parse("#10B981"));
                // This foreground, DebugCloseButtonForegroundBrush, the QuickCheckIn border and
                // foreground, and QrCodeSurfaceBrush take one value for every theme.
                SetBrush("OtcGenerateCodeForegroundBrush", theme.TextOnPrimary);
                SetBrush("DebugCloseButtonBackgroundBrush", isLanretroLight ? theme.Primary : theme.Accent);
                SetBrush("DebugCloseButtonForegroundBrush", Colors.White);
                SetBrush("QuickCheckInBackgroundBrush", isLanretroLight ? theme.SecondaryButtonBackground : theme.CardBackground);
                SetBrush("QuickCheckInBorderBrush", theme.Border);
                SetBrush("QuickCheckInForegroundBrush", theme.Text);
                SetBrush("StatusSuccessSoftBackgroundBrush", isLanretroLight ? theme.SuccessBackground : Color.Parse("#2610B981"));
                SetBrush("StatusSuccessSoftForegroundBrush", isLanretroLight ? theme.Success : Color.Parse("#10B981"));
                SetBrush("StatusWarningSoftBackgroundBrush", isLanretroLight ? theme.WarningBackground : Color.Parse("#26F59E0B"));
                SetBrush("StatusWarningSoftForegroundBrush", isLanretroLight ? theme.Warning : Color.Parse("#F59E0B"));
                SetBrush("StatusErrorSoftBackgroundBrush", isLanretroLight ? theme.ErrorBackground : Color.Parse("#26EF4444"));
                SetBrush("StatusErrorSoftForegroundBrush", isLanretroLight ? theme.Error : Color.Parse("#EF4444"));
                SetBrush("StatusInfoSoftBackgroundBrush", isLanretroLight ? LanretroLightSemanticTokens.MaintenanceStatusBackground : Color.Parse("#266366F1"));
                SetBrush("StatusInfoSoftForegroundBrush", isLanretroLight ? LanretroLightSemanticTokens.MaintenanceStatus : Color.Parse("#6366F1"));
                SetBrush("StatusSuccessSubtleBackgroundBrush", isLanretroLight ? theme.SuccessBackground : Color.Parse("#1F4CAF50"));
                SetBrush("StatusSuccessSubtleForegroundBrush", isLanretroLight ? theme.Success : Color.Parse("#4CAF50"));
                // In lanretro-light, banners and panels reuse the palette's status background and
                // foreground pairs. Other themes get fixed colors for each panel.
                SetBrush("ErrorBannerBackgroundBrush", isLanretroLight ? theme.ErrorBackground : Color.Parse("#D32F2F"));
                SetBrush("ErrorBannerForegroundBrush", isLanretroLight ? theme.Error : Colors.White);
                SetBrush("WarningPanelBackgroundBrush", isLanretroLight ? theme.WarningBackground : Color.Parse("#FFF3E0"));
                SetBrush("WarningPanelForegroundBrush", isLanretroLight ? theme.Warning : Color.Parse("#E65100"));
                SetBrush("ErrorPanelBackgroundBrush", isLanretroLight ? theme.ErrorBackground : Color.Parse("#FEE2E2"));
                SetBrush("ErrorPanelForegroundBrush", isLanretroLight ? theme.Error : Color.Parse("#DC2626"));
                SetBrush("SuccessPanelBackgroundBrush", isLanretroLight ? theme.SuccessBackground : Color.Parse("#DCFCE7"));
                SetBrush("SuccessPanelForegroundBrush", isLanretroLight ? theme.Success : Color.Parse("#16A34A"));
                SetBrush("WarningHintBackgroundBrush", isLanretroLight ? theme.WarningBackground : Color.Parse("#FEF3C7"));
                SetBrush("WarningHintIconBrush", isLanretroLight ? theme.Warning : Color.Parse("#D97706"));
                SetBrush("WarningHintForegroundBrush", isLanretroLight ? theme.Warning : Color.Parse("#92400E"));
                // In lanretro-light the Solid keys reuse the same background and foreground as the
                // Soft and Subtle keys. Other themes get a fixed background with a Colors.White
                // foreground.
                SetBrush("StatusSuccessSolidBackgroundBrush", isLanretroLight ? theme.SuccessBackground : Color.Parse("#10B981"));
                SetBrush("StatusSuccessSolidForegroundBrush", isLanretroLight ? theme.Success : Colors.White);
                SetBrush("StatusWarningSolidBackgroundBrush", isLanretroLight ? theme.WarningBackground : Color.Parse("#F59E0B"));
                SetBrush("StatusWarningSolidForegroundBrush", isLanretroLight ? theme.Warning : Colors.White);
                SetBrush("StatusErrorSolidBackgroundBrush", isLanretroLight ? theme.ErrorBackground : Color.Parse("#EF4444"));
                SetBrush("StatusErrorSolidForegroundBrush", isLanretroLight ? theme.Error : Colors.White);
                SetBrush("DestructiveAccentBrush", isLanretroLight ? theme.Error : Color.Parse("#EF4444"));
                SetBrush("QrCodeSurfaceBrush", Colors.White);
                // Section accents and fixed surfaces are written last and come out the same for
                // every theme.
                ApplySectionAccents(res, isLanretroLight);
                ApplyFixedSurfaces();

                // Makes six Accent calls, each writing two keys, so twelve brush keys in all.
                // Local functions may be called above their declaration.
                void ApplySectionAccents(IResourceDictionary a, bool light)
                {
                    Accent("Blue", "#3B82F6");
                    Accent("Green", "#10B981");
                    Accent("Amber", "#F59E0B");
                    Accent("Purple", "#8B5CF6");
                    Accent("Red", "#EF4444");
                    Accent("Cyan", "#06B6D4");
                }

                void ApplyFixedSurfaces()
                {
                    // Kiosk and video-wall keys use hard-coded colors, so each theme switch
                    // rewrites them with the same values.
                    SetBrush("KioskSurfaceBrush", Color.Parse("#111111"));
                    SetBrush("KioskPrimaryTextBrush", Color.Parse("#AAAAAA"));
                    SetBrush("KioskSecondaryTextBrush", Color.Parse("#777777"));
                    SetBrush("KioskHintTextBrush", Color.Parse("#666666"));
                    SetBrush("KioskErrorTextBrush", Color.Parse("#FF6B6B"));
                    SetBrush("KioskScrimBrush", Color.Parse("#CC000000"));
                    SetBrush("KioskOnScrimTextBrush", Colors.White);
                    SetBrush("VideoWallSurfaceBrush", Color.Parse("#1A1A2E"));
                    SetBrush("VideoWallTileBrush", Color.Parse("#333333"));
                    SetBrush("VideoWallTextBrush", Colors.White);
                }

                // For name "Blue" this writes AccentBlueBrush with the parsed color and
                // AccentBlueSoftBrush with that color's RGB at alpha 38 of 255, about 15 percent
                // opacity. Any alpha in the parsed color is replaced for the soft brush.
                void Accent(string name, string hex)
                {
                    var color = Color.Parse(hex);
                    SetBrush($"Accent{name}Brush", color);
                    SetBrush($"Accent{name}SoftBrush", Color.FromArgb(38, color.R, color.G, color.B));
                }
            }
        }
    }

    /// <summary>
    /// Static and independent of the theme: every ApplyTheme call rewrites the same corner radii,
    /// paddings and gaps.
    /// </summary>
    private static void ApplyGeometryScale(IResourceDictionary res)
    {
        res["RadiusSmall"] = new CornerRadius(4);
        res["RadiusMedium"] = new CornerRadius(8);
        res["RadiusLarge"] = new CornerRadius(12);
        // CornerRadius takes top-left, top-right, bottom-right, bottom-left, so only the two top
        // corners are rounded.
        res["InputCornerRadius"] = new CornerRadius(4, 4, 0, 0);
        res["SpacingXSmall"] = new Thickness(4);
        res["SpacingSmall"] = new Thickness(8);
        res["SpacingMedium"] = new Thickness(12);
        res["SpacingLarge"] = new Thickness(16);
        res["SpacingXLarge"] = new Thickness(24);
        // A two-argument Thickness is horizontal then vertical: 12 on the left and right, 8 on the
        // top and bottom.
        res["SpacingInput"] = new Thickness(12, 8);
        res["SpacingRow"] = new Thickness(16, 12);
        res["SpacingChip"] = new Thickness(8, 4);
        res["SpacingSection"] = new Thickness(16, 12);
        res["SpacingPageGutter"] = new Thickness(16, 12);
        // Gaps are stored as double literals rather than Thickness values, for properties that
        // take a plain number. Writing 4 instead of 4.0 would store a boxed int instead.
        res["GapXSmall"] = 4.0;
        res["GapSmall"] = 8.0;
        res["GapMedium"] = 12.0;
        res["GapLarge"] = 16.0;
        res["GapXLarge"] = 24.0;
    }

    /// <summary>
    /// Switch theme by ITheme object
    /// </summary>
    public void ApplyTheme(ITheme theme) => ApplyTheme(theme.Id);
}

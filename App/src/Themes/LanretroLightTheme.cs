/*
 * Defines the light theme in two layers. A static token class names the palette colours, and the
 * sealed ITheme class either parses its own literals or forwards to those tokens. Token and theme
 * getters both parse on every read, so nothing is shared or cached between calls. The theme's Id
 * is the value ThemeBrushes compares against to switch on semantic resources.
 */
using Avalonia.Media;

namespace App.Themes
{
    /// <summary>
    /// Named colours for the light brand theme. LanretroLightTheme maps several ITheme members onto
    /// them. Static getters parse a fresh value on every read.
    /// </summary>
    public static class LanretroLightSemanticTokens
    {
        public static Color WorkspaceBackground => Color.Parse("#F6F7F9");

        public static Color HeaderBackground => Color.Parse("#F3F6F9");

        public static Color SidebarBackground => Color.Parse("#E8EEF5");

        public static Color SidebarBorder => Color.Parse("#D3DEE8");

        public static Color Surface => Color.Parse("#FFFFFF");

        public static Color CardBorder => Color.Parse("#D9E4EE");

        public static Color SectionBorder => Color.Parse("#D9E4EE");

        public static Color InputBorder => Color.Parse("#CFD9E4");

        public static Color PrimaryText => Color.Parse("#233041");

        public static Color SecondaryText => Color.Parse("#708294");

        public static Color MetadataText => Color.Parse("#708294");

        public static Color DisabledText => Color.Parse("#A2B2C0");

        public static Color DefaultIcon => Color.Parse("#60778C");

        /// <summary>
        /// Same RGB as Primary at alpha 0x40 = 64/255, about 25%; InputFocusRing below uses 0x26,
        /// about 15%.
        /// </summary>
        public static Color FocusRing => Color.Parse("#401788A8");

        public static Color InputFocusRing => Color.Parse("#261788A8");

        /// <summary>
        /// White at 0x8C = 140/255, about 55% opacity, so the hover tint lets the sidebar colour
        /// show through.
        /// </summary>
        public static Color NavHoverBackground => Color.Parse("#8CFFFFFF");

        public static Color NavHoverForeground => Color.Parse("#233041");

        public static Color NavHoverIcon => Color.Parse("#506A80");

        public static Color PrimaryDisabledBackground => Color.Parse("#C8D7DF");

        /// <summary>
        /// The only token read from the Colors constant instead of being parsed.
        /// </summary>
        public static Color PrimaryDisabledForeground => Avalonia.Media.Colors.White;

        public static Color SecondaryHoverBorder => Color.Parse("#AFC2D1");

        public static Color InputPlaceholder => Color.Parse("#91A0AE");

        public static Color InputHoverBorder => Color.Parse("#AFC2D1");

        public static Color InputDisabledBackground => Color.Parse("#F0F3F6");

        public static Color InputDisabledBorder => Color.Parse("#D9E1E8");

        public static Color RowHoverBackground => Color.Parse("#F7FBFD");

        public static Color RowSelectedBackground => Color.Parse("#EAF5FB");

        public static Color ChipSelectedBackground => Color.Parse("#DCEEFF");

        /// <summary>
        /// Same value as LanretroLightTheme.PrimaryPressed, kept as a separate literal.
        /// </summary>
        public static Color LinkHover => Color.Parse("#126F8A");

        public static Color AddModuleBackground => Color.Parse("#F8FAFC");

        public static Color AddModuleBorder => Color.Parse("#CBD9E4");

        public static Color AddModuleForeground => Color.Parse("#708294");

        public static Color NeutralStatus => Color.Parse("#5F7285");

        public static Color NeutralStatusBackground => Color.Parse("#EEF4F8");

        /// <summary>
        /// Same value as LanretroLightTheme.Primary, kept as a separate literal.
        /// </summary>
        public static Color MaintenanceStatus => Color.Parse("#1788A8");

        public static Color MaintenanceStatusBackground => Color.Parse("#E7F4FA");

        /// <summary>
        /// Shadow colour 0x0F alpha is 15/255, about 6%, a very faint lift.
        /// </summary>
        public static BoxShadows NavSelectedShadow => BoxShadows.Parse("0 1 3 0 #0F1E3C5A");
    }

    /// <summary>
    /// Mixes literals with token lookups, so editing a token also changes every theme member that
    /// forwards to it.
    /// </summary>
    public sealed class LanretroLightTheme : ITheme
    {
        /// <summary>
        /// ThemeBrushes keeps its own copy of this string and compares it case-insensitively; if
        /// they differ, the semantic-resource path stops being taken.
        /// </summary>
        public string Id => "lanretro-light";

        public string DisplayName => "Lanretro";

        public Color Primary => Color.Parse("#1788A8");

        public Color PrimaryHover => Color.Parse("#1EA7C8");

        /// <summary>
        /// Same literal as the LinkHover token.
        /// </summary>
        public Color PrimaryPressed => Color.Parse("#126F8A");

        public Color Accent => Color.Parse("#1788A8");

        /// <summary>
        /// Forwarding getters parse again through the token on each read.
        /// </summary>
        public Color Background => LanretroLightSemanticTokens.WorkspaceBackground;

        public Color BackgroundSecondary => LanretroLightSemanticTokens.SidebarBackground;

        public Color CardBackground => LanretroLightSemanticTokens.Surface;

        public Color Text => LanretroLightSemanticTokens.PrimaryText;

        public Color TextSecondary => LanretroLightSemanticTokens.SecondaryText;

        public Color TextDisabled => LanretroLightSemanticTokens.DisabledText;

        public Color TextOnPrimary => Color.Parse("#FFFFFF");

        public Color Border => LanretroLightSemanticTokens.CardBorder;

        public Color NeutralHover => Color.Parse("#EEF4F8");

        public Color NeutralPressed => Color.Parse("#E6EDF3");

        /// <summary>
        /// Selection uses the row-selected token.
        /// </summary>
        public Color Selected => LanretroLightSemanticTokens.RowSelectedBackground;

        public Color Success => Color.Parse("#2E9E57");

        /// <summary>
        /// The status backgrounds here are opaque pale colours, unlike the translucent 0x26-alpha
        /// overlays in the other themes.
        /// </summary>
        public Color SuccessBackground => Color.Parse("#EAF8EE");

        public Color Warning => Color.Parse("#D88700");

        public Color WarningBackground => Color.Parse("#FFF6E5");

        public Color Error => Color.Parse("#D9534F");

        public Color ErrorBackground => Color.Parse("#FDECEC");

        /// <summary>
        /// Info maps to the neutral status greys, not Primary; the Primary hue sits in the
        /// MaintenanceStatus token instead.
        /// </summary>
        public Color Info => LanretroLightSemanticTokens.NeutralStatus;

        public Color InfoBackground => LanretroLightSemanticTokens.NeutralStatusBackground;

        /// <summary>
        /// The secondary button is opaque white surface, not transparent as in the other themes.
        /// </summary>
        public Color SecondaryButtonBackground => LanretroLightSemanticTokens.Surface;

        public Color SecondaryButtonHover => Color.Parse("#F3F7FA");

        public Color SecondaryButtonPressed => Color.Parse("#E6EDF3");

        /// <summary>
        /// 0x33 = 51/255, a 20% black scrim.
        /// </summary>
        public Color Scrim => Color.Parse("#33000000");

        public BoxShadows CardShadow => BoxShadows.Parse("0 2 8 0 #0D1E3C5A");

        public BoxShadows FloatingActionShadow => BoxShadows.Parse("0 4 12 0 #14000000");

        public BoxShadows OverlayShadow => BoxShadows.Parse("0 8 24 0 #24000000");

        public BoxShadows DrawerShadow => BoxShadows.Parse("8 0 24 0 #1F000000");

        public bool IsDark => false;

        public string LogoAssetPath => "avares://App/Assets/logo-lanretro-light.svg";

        public string HeaderLogoAssetPath => "avares://App/Assets/logo-lanretro-light.svg";

        /// <summary>
        /// The icon PNG is shared with the dark theme, while the logos use light-specific SVGs.
        /// </summary>
        public string IconAssetPath => "avares://App/Assets/logo-lanretro.png";

        public string WindowTitle => "Lanretro Hub";
    }
}

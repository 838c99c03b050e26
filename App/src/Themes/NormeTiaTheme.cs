/*
 * Supplies the fixed colours, shadows, asset paths and window title of a light theme through the
 * ITheme members. Each colour and shadow is parsed from text on every read, and a few members
 * return other members, so Info and the secondary button states follow whatever Primary and the
 * neutral states give.
 */
using Avalonia.Media;

namespace App.Themes;

/// <summary>
/// Light theme whose Id matches the name ThemeSelection.DefaultForBrand returns for the normetia
/// brand.
/// </summary>
public class NormeTiaTheme : ITheme
{
    public string Id => "normetia";
    public string DisplayName => "NormeTia";
    /// <summary>
    /// Hover and pressed states darken Primary step by step.
    /// </summary>
    public Color Primary => Color.Parse("#1783FD");
    public Color PrimaryHover => Color.Parse("#0066E0");
    public Color PrimaryPressed => Color.Parse("#0057C2");
    public Color Accent => Color.Parse("#FFAC15");

    public Color Background => Color.Parse("#FFFFFF");
    public Color BackgroundSecondary => Color.Parse("#F0F9FF");
    public Color CardBackground => Color.Parse("#FFFFFF");

    public Color Text => Color.Parse("#00003D");
    public Color TextSecondary => Color.Parse("#4A5568");
    public Color TextDisabled => Color.Parse("#94A3B8");
    public Color TextOnPrimary => Color.Parse("#FFFFFF");

    public Color Border => Color.Parse("#D1E7F8");
    public Color NeutralHover => Color.Parse("#F0F9FF");
    public Color NeutralPressed => Color.Parse("#E1F3FF");
    public Color Selected => Color.Parse("#E6F4FF");

    public Color Success => Color.Parse("#FFAC15");
    /// <summary>
    /// Eight-digit values put alpha first, so these backgrounds are translucent tints of the colour
    /// beside them.
    /// </summary>
    public Color SuccessBackground => Color.Parse("#26FFAC15");
    public Color Warning => Color.Parse("#FFAC15");
    public Color WarningBackground => Color.Parse("#26FFAC15");
    public Color Error => Color.Parse("#FF4813");
    public Color ErrorBackground => Color.Parse("#26FF4813");
    public Color Info => Primary;
    public Color InfoBackground => Color.Parse("#261783FD");

    /// <summary>
    /// Zero alpha makes the secondary button background fully transparent.
    /// </summary>
    public Color SecondaryButtonBackground => Color.Parse("#00000000");
    public Color SecondaryButtonHover => NeutralHover;
    public Color SecondaryButtonPressed => NeutralPressed;
    public Color Scrim => Color.Parse("#4D000000");

    /// <summary>
    /// Each shadow reads as x offset, y offset, blur, spread and colour; commas stack several
    /// shadows.
    /// </summary>
    public BoxShadows CardShadow => BoxShadows.Parse("0 1 3 0 #20000000, 0 1 2 0 #10000000");
    public BoxShadows FloatingActionShadow => BoxShadows.Parse("0 4 12 2 #40000000");
    public BoxShadows OverlayShadow => BoxShadows.Parse("0 8 24 0 #40000000");
    public BoxShadows DrawerShadow => BoxShadows.Parse("8 0 24 0 #40000000");

    public bool IsDark => false;
    /// <summary>
    /// avares URIs point at assets packed into the App assembly.
    /// </summary>
    public string LogoAssetPath => "avares://App/Assets/logo-what-color.svg";
    public string HeaderLogoAssetPath => "avares://App/Assets/logo-what-bw.svg";
    public string IconAssetPath => "avares://App/Assets/logo-what-tiny.png";
    public string WindowTitle => "What Hub";
}

/*
 * Supplies a dark theme through ITheme: each colour getter parses a hex literal on every read,
 * each shadow getter parses a box-shadow string, and the asset getters return avares resource
 * URIs. No value is cached, so each read yields a freshly parsed value.
 */
using Avalonia.Media;

namespace App.Themes
{
    public sealed class LanretroDarkTheme : ITheme
    {
        public string Id => "lanretro-dark";

        public string DisplayName => "Lanretro Dark";

        /// <summary>
        /// Primary, Accent, Text and Info all share this literal, so a change to one hue has to be
        /// repeated in the others.
        /// </summary>
        public Color Primary => Color.Parse("#1AEAEA");

        public Color PrimaryHover => Color.Parse("#0B879F");

        public Color PrimaryPressed => Color.Parse("#10ADAD");

        public Color Accent => Color.Parse("#1AEAEA");

        public Color Background => Color.Parse("#010A0D");

        public Color BackgroundSecondary => Color.Parse("#071D21");

        public Color CardBackground => Color.Parse("#071D21");

        public Color Text => Color.Parse("#1AEAEA");

        public Color TextSecondary => Color.Parse("#15C4C4");

        public Color TextDisabled => Color.Parse("#065A5A");

        /// <summary>
        /// Text on primary reuses the Background literal, dark text on the cyan fill.
        /// </summary>
        public Color TextOnPrimary => Color.Parse("#010A0D");

        public Color Border => Color.Parse("#0D4A4A");

        public Color NeutralHover => Color.Parse("#0A2A2F");

        public Color NeutralPressed => Color.Parse("#0D3338");

        public Color Selected => Color.Parse("#0A2A2F");

        public Color Success => Color.Parse("#22C55E");

        /// <summary>
        /// Eight-digit hex is AARRGGBB, so 0x26 = 38/255, about 15% opacity of the Success colour;
        /// the other *Background status colours follow the same rule.
        /// </summary>
        public Color SuccessBackground => Color.Parse("#2622C55E");

        public Color Warning => Color.Parse("#FFB500");

        public Color WarningBackground => Color.Parse("#26FFB500");

        public Color Error => Color.Parse("#DE4359");

        public Color ErrorBackground => Color.Parse("#26DE4359");

        public Color Info => Color.Parse("#1AEAEA");

        public Color InfoBackground => Color.Parse("#261AEAEA");

        /// <summary>
        /// Alpha 00 makes the secondary button fully transparent.
        /// </summary>
        public Color SecondaryButtonBackground => Color.Parse("#00000000");

        public Color SecondaryButtonHover => Color.Parse("#0A2A2F");

        public Color SecondaryButtonPressed => Color.Parse("#0D3338");

        /// <summary>
        /// 0x4D = 77/255, about 30% black.
        /// </summary>
        public Color Scrim => Color.Parse("#4D000000");

        /// <summary>
        /// Each shadow is offsetX offsetY blur spread colour, and a comma stacks a second shadow
        /// layer.
        /// </summary>
        public BoxShadows CardShadow => BoxShadows.Parse("0 1 3 0 #20000000, 0 1 2 0 #10000000");

        public BoxShadows FloatingActionShadow => BoxShadows.Parse("0 4 12 2 #40000000");

        public BoxShadows OverlayShadow => BoxShadows.Parse("0 8 24 0 #40000000");

        /// <summary>
        /// An offset of 8 on X casts the drawer shadow to the right.
        /// </summary>
        public BoxShadows DrawerShadow => BoxShadows.Parse("8 0 24 0 #40000000");

        public bool IsDark => true;

        public string LogoAssetPath => "avares://App/Assets/logo-lanretro.svg";

        public string HeaderLogoAssetPath => "avares://App/Assets/logo-lanretro.svg";

        public string IconAssetPath => "avares://App/Assets/logo-lanretro.png";

        public string WindowTitle => "Lanretro Hub";
    }
}

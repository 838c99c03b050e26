/*
 * Supplies an olive-toned light theme through ITheme. Most getters parse a literal on every read,
 * while Info and the secondary button states forward to other getters of this class, so their
 * values follow those getters.
 */
using Avalonia.Media;

namespace App.Themes
{
    /// <summary>
    /// Unlike the two other themes, this class is not sealed.
    /// </summary>
    public class VelmeToTheme : ITheme
    {
        public string Id => "velmeto";

        public string DisplayName => "VelmeTo";

        public Color Primary => Color.Parse("#76724D");

        public Color PrimaryHover => Color.Parse("#898666");

        public Color PrimaryPressed => Color.Parse("#53533E");

        public Color Accent => Color.Parse("#53533E");

        public Color Background => Color.Parse("#FBF9F2");

        public Color BackgroundSecondary => Color.Parse("#EDEBE1");

        public Color CardBackground => Color.Parse("#FFFFFF");

        public Color Text => Color.Parse("#3B3500");

        public Color TextSecondary => Color.Parse("#76724D");

        public Color TextDisabled => Color.Parse("#9A978B");

        public Color TextOnPrimary => Color.Parse("#FFFFFF");

        public Color Border => Color.Parse("#C8C6BD");

        public Color NeutralHover => Color.Parse("#F4F1E8");

        /// <summary>
        /// Same literal as BackgroundSecondary.
        /// </summary>
        public Color NeutralPressed => Color.Parse("#EDEBE1");

        public Color Selected => Color.Parse("#F1EEE3");

        public Color Success => Color.Parse("#2E7D32");

        public Color SuccessBackground => Color.Parse("#262E7D32");

        public Color Warning => Color.Parse("#FBBF24");

        public Color WarningBackground => Color.Parse("#26FBBF24");

        public Color Error => Color.Parse("#B3261E");

        public Color ErrorBackground => Color.Parse("#26B3261E");

        /// <summary>
        /// Reads the Primary getter, so it parses again and follows any change to Primary.
        /// </summary>
        public Color Info => Primary;

        /// <summary>
        /// Primary's RGB 76724D at alpha 0x26, about 15%.
        /// </summary>
        public Color InfoBackground => Color.Parse("#2676724D");

        public Color SecondaryButtonBackground => Color.Parse("#00000000");

        /// <summary>
        /// Hover and pressed states forward to the neutral getters, so editing those also changes
        /// the secondary button.
        /// </summary>
        public Color SecondaryButtonHover => NeutralHover;

        public Color SecondaryButtonPressed => NeutralPressed;

        public Color Scrim => Color.Parse("#4D000000");

        /// <summary>
        /// The four shadow strings match the dark theme's exactly.
        /// </summary>
        public BoxShadows CardShadow => BoxShadows.Parse("0 1 3 0 #20000000, 0 1 2 0 #10000000");

        public BoxShadows FloatingActionShadow => BoxShadows.Parse("0 4 12 2 #40000000");

        public BoxShadows OverlayShadow => BoxShadows.Parse("0 8 24 0 #40000000");

        public BoxShadows DrawerShadow => BoxShadows.Parse("8 0 24 0 #40000000");

        public bool IsDark => false;

        /// <summary>
        /// One PNG serves logo, header logo and icon alike.
        /// </summary>
        public string LogoAssetPath => "avares://App/Assets/logo-ace.png";

        public string HeaderLogoAssetPath => "avares://App/Assets/logo-ace.png";

        public string IconAssetPath => "avares://App/Assets/logo-ace.png";

        public string WindowTitle => "Ace Hub";
    }
}

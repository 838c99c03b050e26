using System;
using Avalonia;
using Avalonia.Media;

namespace App.Themes
{
    /// <summary>
    /// Runtime brush lookup helpers.
    /// </summary>
    public static class ThemeBrushes
    {
        /// <summary>
        /// Must match LanretroLightTheme.Id.
        /// </summary>
        private const string LanretroLightThemeId = "lanretro-light";

        /// <summary>
        /// Throws when there is no current Application, the key is absent, or the resource is not a
        /// brush. There is no fallback.
        /// </summary>
        public static IBrush Get(string key)
        {
            var app = Avalonia.Application.Current;
            // ActualThemeVariant selects the Light or Dark resource dictionary.
            if (app != null
                && app.TryGetResource(key, app.ActualThemeVariant, out var v)
                && v is IBrush brush)
            {
                return brush;
            }

            throw new InvalidOperationException($"Theme brush '{key}' is not available.");
        }

        /// <summary>
        /// Primary fallback call shape. Legacy brushes remain compatible and
        /// only Lanretro Light opts into the targeted semantic resource.
        /// </summary>
        public static IBrush Get(string semanticKey, Color legacyColor, double legacyOpacity)
        {
            // Every other theme gets a new brush from the legacy colour. legacyOpacity multiplies
            // the colour's own alpha.
            if (!UsesLanretroLightSemanticResources())
            {
                return new SolidColorBrush(legacyColor, legacyOpacity);
            }

            // Under Lanretro Light the legacy colour is ignored, and a missing key throws.
            return Get(semanticKey);
        }

        public static IBrush Get(string semanticKey, Color legacyColor)
        {
            return Get(semanticKey, legacyColor, 1.0);
        }

        private static bool UsesLanretroLightSemanticResources()
        {
            return string.Equals(
                ThemeManager.Instance.CurrentTheme.Id,
                LanretroLightThemeId,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}

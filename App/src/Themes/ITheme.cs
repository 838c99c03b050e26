/*
 * Declares the values a theme supplies, each as a read-only getter. Interactive colours come in
 * base, hover and pressed triples; the status colours Success, Warning, Error and Info each have a
 * matching background. Alongside these are four shadow sets, a dark flag, three asset paths and a
 * window title.
 */
using Avalonia.Media;

namespace App.Themes;

/// <summary>
/// A theme's palette, shadows, assets and window title, as ThemeManager writes them into the
/// application resources.
/// </summary>
public interface ITheme
{
    string Id { get; }
    string DisplayName { get; }
    Color Primary { get; }
    Color PrimaryHover { get; }
    Color PrimaryPressed { get; }
    Color Accent { get; }
    Color Background { get; }
    Color BackgroundSecondary { get; }
    Color CardBackground { get; }
    Color Text { get; }
    Color TextSecondary { get; }
    Color TextDisabled { get; }
    Color TextOnPrimary { get; }
    Color Border { get; }
    Color NeutralHover { get; }
    Color NeutralPressed { get; }
    Color Selected { get; }
    Color Success { get; }
    Color SuccessBackground { get; }
    Color Warning { get; }
    Color WarningBackground { get; }
    Color Error { get; }
    Color ErrorBackground { get; }
    Color Info { get; }
    Color InfoBackground { get; }
    Color SecondaryButtonBackground { get; }
    Color SecondaryButtonHover { get; }
    Color SecondaryButtonPressed { get; }
    Color Scrim { get; }
    BoxShadows CardShadow { get; }
    BoxShadows FloatingActionShadow { get; }
    BoxShadows OverlayShadow { get; }
    BoxShadows DrawerShadow { get; }
    /// <summary>
    /// IsDark is its own flag; nothing here derives it from the Background colour.
    /// </summary>
    bool IsDark { get; }
    string LogoAssetPath { get; }
    string HeaderLogoAssetPath { get; }
    string IconAssetPath { get; }
    string WindowTitle { get; }
}

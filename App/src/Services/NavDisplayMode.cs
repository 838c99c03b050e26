namespace App.Services;

/// <summary>
/// The three horizontal width states the shell's left NavColumn transitions between.
/// Orthogonal to handheld color — the left rail is always the nav rail, regardless
/// of chrome color state.
/// </summary>
public enum NavDisplayMode
{
    /// <summary>
    /// Declared narrowest to widest, so ordinal comparison follows the rail's width.
    /// </summary>
    Minimal,    // icons only, labels on hover tooltips
    Compact,    // icon above label, section title hidden, tighter padding
    /// <summary>
    /// Only this mode shows the section title alongside labels.
    /// </summary>
    Expanded    // side-by-side icon + label + section title
}

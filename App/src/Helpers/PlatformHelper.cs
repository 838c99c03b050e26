using System;

namespace App.Helpers;

/// <summary>
/// Detecta la plataforma actual (móvil o desktop).
/// </summary>
public static class PlatformHelper
{
    /// <summary>
    /// Evaluated once when the type initializes, because the operating system cannot change while
    /// the app runs.
    /// </summary>
    public static bool IsMobile { get; } = OperatingSystem.IsAndroid()
        || OperatingSystem.IsIOS();

    public static bool IsDesktop { get; } = !IsMobile;
}

/*
 * Tags controls as compact or wide by their current width, so that styles can react through the
 * :compact and :wide pseudo-classes and the IsCompact/IsWide attached flags. Setting Observe to
 * true on a control runs the class handler registered in the static constructor, which subscribes
 * it to size and visual-tree attachment events. Both events lead to Evaluate, which recomputes
 * everything from Bounds.Width each time.
 */
using Avalonia;
using Avalonia.Controls;

namespace App.Helpers;

/// <summary>
/// Responsive "lite" vía pseudoclases: expone <c>IsCompact</c> / <c>IsWide</c>
/// (attached properties) y aplica pseudoclases <c>:compact</c> /
/// <c>:wide</c> en los controles que observa, para que los estilos de
/// vistas/popups las seleccionen con <c>:compact</c> / <c>:wide</c>
/// y ajusten sin code-behind ni MVVM adicional.
/// </summary>
public static class ResponsiveHelper
{
    /// <summary>
    /// A width at or below this is compact: 600 gives compact, 601 gives wide.
    /// </summary>
    public const double CompactBreakpoint = 600;

    public static readonly AttachedProperty<bool> ObserveProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "Observe", typeof(ResponsiveHelper), false);

    public static readonly AttachedProperty<bool> IsCompactProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "IsCompact", typeof(ResponsiveHelper), false);

    public static readonly AttachedProperty<bool> IsWideProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "IsWide", typeof(ResponsiveHelper), false);

    public static bool GetObserve(Control c) => c.GetValue<bool>(ObserveProperty);
    public static void SetObserve(Control c, bool value) => c.SetValue(ObserveProperty, value);

    public static bool GetIsCompact(Control c) => c.GetValue<bool>(IsCompactProperty);
    public static void SetIsCompact(Control c, bool value) => c.SetValue(IsCompactProperty, value);

    public static bool GetIsWide(Control c) => c.GetValue<bool>(IsWideProperty);
    public static void SetIsWide(Control c, bool value) => c.SetValue(IsWideProperty, value);

    static ResponsiveHelper()
    {
        // One handler for the whole class, run for every control whose Observe value changes.
        ObserveProperty.Changed.AddClassHandler<Control>(OnObserveChanged);
    }

    private static void OnObserveChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // Only a value of true subscribes; false or any other value removes both handlers.
        if (e.NewValue is true)
        {
            control.SizeChanged += OnSizeChanged;
            control.AttachedToVisualTree += OnAttached;
        }
        else
        {
            control.SizeChanged -= OnSizeChanged;
            control.AttachedToVisualTree -= OnAttached;
        }
    }

    private static void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control c) Evaluate(c);
    }

    private static void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is Control c) Evaluate(c);
    }

    private static void Evaluate(Control c)
    {
        // A control with zero width, such as one not yet laid out, counts as compact because 0 <=
        // 600.
        bool compact = c.Bounds.Width <= CompactBreakpoint;

        // IsCompact and IsWide are always set as opposites, so exactly one is true after each
        // evaluation.
        SetIsCompact(c, compact);
        SetIsWide(c, !compact);

        // Pseudo-classes go through IPseudoClasses; Classes.Set refuses a ':' name.
        ((IPseudoClasses)c.Classes).Set(":compact", compact);
        ((IPseudoClasses)c.Classes).Set(":wide", !compact);
    }
}

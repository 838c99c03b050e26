using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace App.Views;

internal sealed class TicketKeyboardAvoidanceController
{
    /// <summary>
    /// Conservative estimate used only when the platform doesn't report a height.
    /// </summary>
    private const double KeyboardEstimate = 350d;

    private readonly ScrollViewer scroller;

    public TicketKeyboardAvoidanceController(ScrollViewer scroller) =>
        this.scroller = scroller;

    /// <summary>
    /// Add a bottom margin equal to the keyboard height so the currently focused input scrolls
    /// above it. Falls back to a conservative estimate when the platform reports no height.
    /// </summary>
    internal void ShowKeyboard(double reportedHeight)
    {
        // Zero, negative or NaN heights fall back to the estimate, so a report of 0 gives a 350
        // bottom margin.
        var height = reportedHeight > 0 ? reportedHeight : KeyboardEstimate;
        // This replaces the scroller's whole margin, so any other margin set on it is lost here
        // and in HideKeyboard.
        scroller.Margin = new Thickness(0, 0, 0, height);
    }

    /// <summary>Remove the keyboard margin when the IME closes.</summary>
    internal void HideKeyboard() => scroller.Margin = new Thickness(0);
}

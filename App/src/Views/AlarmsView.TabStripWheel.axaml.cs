using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using App.ViewModels;
using App.Views.AlarmsPanels;
using App.Helpers;
using App.Models;

namespace App.Views
{
    public partial class AlarmsView : UserControl
    {
        /// <summary>
        /// Wheel over the tab strip pans the tabs by moving TabTranslate, not by scrolling the
        /// ScrollViewer, and marks the event handled so no outer container scrolls.
        /// </summary>
        private void TabsScroll_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (sender is ScrollViewer sv && sv.Content is Panel tabBar)
            {
                double delta = e.Delta.Y * 40;
                double maxScroll = Math.Max(0, tabBar.Bounds.Width - sv.Bounds.Width);
                double current = TabTranslate.X;
                // Clamped to -maxScroll..0; when the tabs are no wider than the viewport, maxScroll
                // is 0 and the offset stays 0.
                TabTranslate.X = Math.Min(0, Math.Max(-maxScroll, current + delta));
                UpdateArrowVisibility(tabBar);
                e.Handled = true;
            }
        }
    }
}

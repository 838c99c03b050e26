/*
 * Sets up a debug view with four lists whose item controls come from ViewBuilder, and shows the
 * error text in their place if setup throws. After a successful setup, the raw log box is refilled
 * from the app log each time it takes focus.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using App.Services;

namespace App.Views;

public partial class DebugLogView : UserControl
{
    public DebugLogView()
    {
        try
        {
            InitializeComponent();
            // Each template ignores the item it is given and passes null to the builder, so every
            // row is a fresh control from the builder.
            LogList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ViewBuilder.BuildLogText(null!));
            ApiList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ViewBuilder.BuildLogPanel(null!));
            NotificationList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ViewBuilder.BuildContent(null!));
            WearableList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ViewBuilder.BuildContent2(null!));
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("DebugLogView", "InitializeComponent failed", ex);
            // Replacing Content drops whatever InitializeComponent built, leaving only this
            // message.
            Content = new Avalonia.Controls.TextBlock
            {
                Text = $"DebugLogView failed to load:\n{ex.Message}",
                Margin = new Avalonia.Thickness(16),
                Foreground = Avalonia.Media.Brushes.Red,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            // Skip wiring Loaded, because the fallback TextBlock has no RawLogTextBox to find.
            return;
        }

        Loaded += (_, _) =>
        {
            var rawBox = this.FindControl<TextBox>("RawLogTextBox");
            // The text is a snapshot of the log, re-exported on each focus; without the box,
            // nothing refreshes.
            if (rawBox is not null)
                rawBox.GotFocus += (_, _) => rawBox.Text = AppLog.Instance.Export();
        };
    }
}

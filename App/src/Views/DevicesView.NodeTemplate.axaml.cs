/*
 * Runs the data context's refresh command under a refresh deferral, and builds the data template
 * for DeviceNode items.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using App.Helpers;
using App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace App.Views;

public partial class DevicesView : UserControl
{
    private async void OnRefreshRequested(object? sender, RefreshRequestedEventArgs e)
    {
        // The deferral keeps the refresh pending; its Complete is handed to the bridge to end it.
        var deferral = e.GetDeferral();
        await PullToRefreshBridge.ExecuteAsync(ResolveRefreshCommand(DataContext), deferral.Complete);
    }

    private partial class DeviceViewClosures
    {
        public static object BuildTemplate(IServiceProvider services)
        {
            var template = new DataTemplate
            {
                DataType = typeof(DeviceNode),
                Content = new Func<IServiceProvider?, object?>(_ => BuildLayout(services))
            };
            return template;
        }
    }
}

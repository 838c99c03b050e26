/*
 * Wires the dashboard view to its view model: it registers keyboard shortcuts, routes
 * pull-to-refresh to the view model's refresh command, and reports each positive width change so
 * the view model can choose a column count. A nested builder makes a grid whose column count
 * follows that view model.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using App.Commands;
using App.ViewModels;

namespace App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        this.InitializeComponent();
        KeyboardShortcutCatalog.Register(this);

        if (this.FindControl<RefreshContainer>("PART_DashboardRefreshBridge") is { } dashboardRefreshBridge)
        {
            dashboardRefreshBridge.RefreshRequested += async (_, e) =>
            {
                // The deferral keeps the refresh pending, and its Complete method is handed to
                // ExecuteAsync as the callback that ends it.
                var deferral = e.GetDeferral();
                await PullToRefreshBridge.ExecuteAsync(
                    (DataContext as DashboardViewModel)?.RefreshCommand,
                    deferral.Complete);
            };
        }

        Avalonia.AvaloniaObjectExtensions.GetObservable(this, Avalonia.Visual.BoundsProperty).Subscribe(new BoundsObserver(this));
    }

    private sealed class BoundsObserver : IObserver<Avalonia.Rect>
    {
        private readonly DashboardView _view;
        public BoundsObserver(DashboardView view) => _view = view;
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(Avalonia.Rect value)
        {
            // A zero width, as before layout, is ignored, and so is any DataContext that is not a
            // DashboardViewModel.
            if (_view.DataContext is DashboardViewModel viewModel && value.Width > 0)
            {
                viewModel.UpdateColumnsForContentWidth(value.Width);
            }
        }
    }

    private static partial class DashboardLayoutBuilder
    {
        public static UniformGrid BuildView()
        {
            var grid = new UniformGrid();
            // The path is read from the nearest UserControl ancestor's DataContext, so the grid
            // only gets columns once it sits inside one.
            grid.Bind(UniformGrid.ColumnsProperty, new Binding("DataContext.MetricColumns")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            return grid;
        }
    }
}

/*
 * Loads the dashboard's markup and builds a uniform grid whose column count follows the enclosing
 * control's view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using App.ViewModels;

namespace App.Views;

public partial class DashboardView : UserControl
{
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private partial class DashboardLayoutBuilder
    {
        public static object CreateRoot(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // The ancestor lookup only resolves once the grid sits inside a UserControl, so the
            // column count updates whenever that control's DataContext or ControlColumns changes.
            grid.Bind(UniformGrid.ColumnsProperty, new Binding($"DataContext.{nameof(DashboardViewModel.ControlColumns)}")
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

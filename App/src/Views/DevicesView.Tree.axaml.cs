/*
 * Keeps the device tree of DevicesView in step with the main view model. Once a view model is
 * handed in, the tree is reloaded at once, again whenever SitePath changes, and again each time
 * the control is attached to the visual tree. Each reload runs a refresh command resolved from the
 * current DataContext. The nested DeviceViewClosures class holds factories that build node
 * visuals: a presenter using DeviceNodeTemplate, a horizontal stack panel and a text block bound
 * to Name.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using App.ViewModels;          // MainWindowViewModel
using App.Services;
using CommunityToolkit.Mvvm.Input;

namespace App.Views;

public partial class DevicesView : UserControl
{
    // Вызываем один раз, когда VM появилась (данные загружены)
    public void InitializeWithViewModel(MainWindowViewModel vm)
    {
        // A null view model returns before any handler is attached, so no automatic reloads are
        // set up by that call.
        if (vm is null) return;

        // гидратируем данные дерева
        InitDeviceTreeFromViewModel(vm);

        // слушаем смену SitePath извне
        vm.PropertyChanged += (s, e) =>
        {
            // Only a SitePath change triggers a reload; other property changes are ignored.
            if (e.PropertyName == nameof(MainWindowViewModel.SitePath))
                ReloadDeviceTreeFromViewModel();
        };

        // на всякий случай — при каждой смене View (на случай повторной вставки)
        this.AttachedToVisualTree += (_, __) =>
        {
            ReloadDeviceTreeFromViewModel();
        };
    }

    /// <summary>
    /// The reload works from DataContext, not from the vm argument.
    /// </summary>
    private void InitDeviceTreeFromViewModel(MainWindowViewModel vm) => ReloadDeviceTreeFromViewModel();

    /// <summary>Reloads the device tree through the page's refresh command.</summary>
    private void ReloadDeviceTreeFromViewModel()
    {
        var refresh = ResolveRefreshCommand(DataContext);
        // The command runs only when it resolves and CanExecute(null) is true; otherwise the tree
        // stays as it was.
        if (refresh?.CanExecute(null) == true) refresh.Execute(null);
    }

    private partial class DeviceViewClosures
    {
        public static object BuildNodeContentPresenter(IServiceProvider serviceProvider)
        {
            var presenter = new ContentPresenter();
            // An empty Binding sets Content to the whole data item, which the template then
            // renders.
            presenter.Bind(ContentPresenter.ContentProperty, new Binding());
            // If the resource found through serviceProvider is not an IDataTemplate, the as-cast
            // gives null and no template is set.
            presenter.ContentTemplate =
                new StaticResourceExtension("DeviceNodeTemplate").ProvideValue(serviceProvider) as IDataTemplate;
            return presenter;
        }

        public static object BuildHorizontalStackPanel(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
        }

        public static object BuildNameTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            return textBlock;
        }

        /// <summary>
        /// Builds the same panel as BuildHorizontalStackPanel; the other Alt factories likewise
        /// match their counterparts.
        /// </summary>
        public static object BuildHorizontalStackPanelAlt(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
        }

        public static object BuildNameTextBlockAlt(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            return textBlock;
        }

        public static object BuildNodeContentPresenterAlt(IServiceProvider serviceProvider)
        {
            var presenter = new ContentPresenter();
            presenter.Bind(ContentPresenter.ContentProperty, new Binding());
            presenter.ContentTemplate =
                new StaticResourceExtension("DeviceNodeTemplate").ProvideValue(serviceProvider) as IDataTemplate;
            return presenter;
        }
    }
}

/*
 * Builds Avalonia view pieces in code rather than markup. One method makes a ContentPresenter that
 * shows its current data item through the "TypeNodeTemplate" resource. The other makes a
 * DataTemplate for DataObjectNode items whose rows come from BuildObjectNodeRow.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using App.ViewModels;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    public string Id { get; set; } = string.Empty;


    private partial class ContentBuilder
    {
        public static object BuildContentPresenter(IServiceProvider serviceProvider)
        {
            var presenter = new ContentPresenter();
            presenter.BeginInit();
            // An empty Binding binds Content to the presenter's own DataContext, so each item is
            // passed straight through to the resource template.
            presenter.Bind(ContentPresenter.ContentProperty, new Binding());
            presenter.ContentTemplate = (IDataTemplate?)new StaticResourceExtension("TypeNodeTemplate").ProvideValue(serviceProvider);
            presenter.EndInit();
            return presenter;
        }

        public static object BuildDataTemplate2(IServiceProvider serviceProvider)
        {
            var template = new DataTemplate
            {
                DataType = typeof(DataObjectNode),
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(BuildObjectNodeRow, serviceProvider)
            };
            return template;
        }
    }
}

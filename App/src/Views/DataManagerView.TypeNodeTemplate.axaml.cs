/*
 * Builds an Avalonia DataTemplate whose content comes from BuildRootStackPanel through the XAML
 * runtime's deferred factory.
 */
namespace App.Views;

using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using global::App.ViewModels;

public partial class DataManagerView : UserControl
{
    private partial class ContentBuilder
    {
        public static object BuildDataTemplate(IServiceProvider serviceProvider)
        {
            // DataType limits the template to DataTypeNode items, and the factory hands
            // serviceProvider to BuildRootStackPanel when content is built.
            var template = new DataTemplate
            {
                DataType = typeof(DataTypeNode),
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(BuildRootStackPanel, serviceProvider),
            };
            return template;
        }
    }
}

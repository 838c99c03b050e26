using System;
using Avalonia.Controls;
using Avalonia.Data;

namespace App.Views;

public partial class ProductManagerView : UserControl
{
    public ProductManagerView()
    {
        // Loads the markup layout; named controls stay null until this runs.
        this.InitializeComponent();
        // The page is code-built; the builders never read the service provider.
        PopulateView(null!, this);
    }

    private partial class ContentBuilder
    {
        /// <summary>A document row: the markup's data template for the item's type draws it.</summary>
        public static object BuildView2(IServiceProvider serviceProvider) =>
            new ContentControl { [!ContentControl.ContentProperty] = new Binding() };

        /// <summary>A webshop product row, drawn the same way.</summary>
        public static object BuildView3(IServiceProvider serviceProvider) => BuildView2(serviceProvider);
    }
}

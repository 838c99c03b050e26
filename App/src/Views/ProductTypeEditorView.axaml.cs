/*
 * Sets up the product type editor so its three lists each render rows from a shared builder
 * method, wrapped as an item template.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;

namespace App.Views
{
    public partial class ProductTypeEditorView : UserControl
    {
        public ProductTypeEditorView()
        {
            // Runs first so the named list controls exist before their item templates are
            // assigned.
            InitializeComponent();
            // The template discards the row's item, so each builder creates a new control without
            // seeing its data.
            MaterialsList.ItemTemplate = Rows(ViewMarkupBuilder.BuildMaterialRow);
            ComplianceList.ItemTemplate = Rows(ViewMarkupBuilder.BuildGridRoot);
            DocumentsList.ItemTemplate = Rows(ViewMarkupBuilder.BuildBorderRoot);
        }

        /// <summary>The row builders ignore the service provider.</summary>
        private static IDataTemplate Rows(Func<IServiceProvider, object> build) =>
            new FuncDataTemplate<object>((_, _) => (Control)build(null!));
    }
}

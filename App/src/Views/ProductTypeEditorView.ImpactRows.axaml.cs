/*
 * Connects the view's nested editor controls to the view models owned by a ProductTypeViewModel
 * whenever the data context changes, and clears them for any other context. Also builds, in code,
 * the row layouts for environmental-impact and end-of-life item lists. Each row is a grid of text
 * boxes bound to the row item's properties, plus a delete button. The delete button takes its
 * command from the enclosing ItemsControl's data context and passes the row item as the parameter,
 * so the list owner performs the removal.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using App.ViewModels;

namespace App.Views;

public partial class ProductTypeEditorView : UserControl
{
    

    /// <summary>
    /// The lookups run on every context change, and all six named controls must exist in the
    /// markup, because each result is dereferenced without a check.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var makersEd = this.FindControl<MakersEditor>("Makers");
        var ct = this.FindControl<CertificationsEditor>("Certifications");
        var eiEd = this.FindControl<EnvironmentalImpactsEditor>("EnvImpacts");
        var ei = this.FindControl<KeyValuesEditor>("EnvImpactsList");
        var eolOpEd = this.FindControl<EndOfLifeOptionsEditor>("EolOpts");
        var eolEd = this.FindControl<EndOfLifeEditor>("EolList");

        switch (DataContext) {
            
            case ProductTypeViewModel productType:
                // The makers editor is handed over through SetItemsEditor, while the other five
                // editors are wired by assigning the VM property directly.
                productType.SetItemsEditor(makersEd.VM);
                productType.CertItemsEditor.VM = ct.VM;
                productType.EIModelEditor.VM = eiEd.VM;
                productType.EiItemsEditor.VM = ei.VM;
                productType.EolOpModelEditor.VM = eolOpEd.VM;
                productType.EolItemsEditor.VM = eolEd.VM;
            break;
            // For null or a different view-model type, every editor's VM is reset, so no editor
            // keeps showing the previous product type's items.
            default: 
                makersEd.VM=null;
                ct.VM=null;
                eiEd.VM=null;
                ei.VM=null;
                eolOpEd.VM=null;
                eolEd.VM=null;
            break;
            
        }

    }

    private partial class ViewMarkupBuilder
    {
        public static object BuildEnvironmentalImpactRow(IServiceProvider serviceProvider)
        {
            // "*,*,Auto,Auto" splits the free width equally between type and description, while
            // value (fixed at 90) and the button take only what they need.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var typeBox = new TextBox { Watermark = "Type (ClimateChangeFossil...)", Margin = new Thickness(0, 0, 8, 0) };
            // These bindings have no explicit source, so they resolve against the row's own
            // DataContext.
            typeBox.Bind(TextBox.TextProperty, new Binding("Type"));
            Grid.SetColumn(typeBox, 0);
            grid.Children.Add(typeBox);

            var descriptionBox = new TextBox { Watermark = "Description", Margin = new Thickness(0, 0, 8, 0) };
            descriptionBox.Bind(TextBox.TextProperty, new Binding("Description"));
            Grid.SetColumn(descriptionBox, 1);
            grid.Children.Add(descriptionBox);

            var valueBox = new TextBox { Watermark = "Value", Width = 90, Margin = new Thickness(0, 0, 8, 0) };
            valueBox.Bind(TextBox.TextProperty, new Binding("Value"));
            Grid.SetColumn(valueBox, 2);
            grid.Children.Add(valueBox);

            // Column 3 is the last Auto column, after the value box.
            grid.Children.Add(CreateRemoveButton("RemoveEnvironmentalImpactCommand", 3));
            return grid;
        }

        /// <summary>
        /// Same layout as the impact row without the value column, so the remove button moves to
        /// column 2.
        /// </summary>
        public static object BuildEndOfLifeRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var typeBox = new TextBox { Watermark = "Type (recycling...)", Margin = new Thickness(0, 0, 8, 0) };
            typeBox.Bind(TextBox.TextProperty, new Binding("Type"));
            Grid.SetColumn(typeBox, 0);
            grid.Children.Add(typeBox);

            var descriptionBox = new TextBox { Watermark = "Description", Margin = new Thickness(0, 0, 8, 0) };
            descriptionBox.Bind(TextBox.TextProperty, new Binding("Description"));
            Grid.SetColumn(descriptionBox, 1);
            grid.Children.Add(descriptionBox);

            grid.Children.Add(CreateRemoveButton("RemoveEndOfLifeOptionCommand", 2));
            return grid;
        }

        private static Button CreateRemoveButton(string commandName, int column)
        {
            var button = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6)
            };
            // The row's DataContext is the item, so the command comes from the nearest
            // ItemsControl ancestor instead. For example, "RemoveEndOfLifeOptionCommand" becomes
            // the path "DataContext.RemoveEndOfLifeOptionCommand" on that ancestor.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty Binding yields the row's DataContext itself, which is the item passed to
            // the command.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var icon = new MaterialIcon { Kind = MaterialIconKind.Delete, Width = 18, Height = 18 };
            // Binding to the resource observable keeps the icon colour in step if "ErrorBrush"
            // changes, rather than reading it once.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("ErrorBrush"));
            button.Content = icon;

            Grid.SetColumn(button, column);
            return button;
        }
    }
}

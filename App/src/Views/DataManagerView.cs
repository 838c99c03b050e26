/*
 * Builds in code the visual tree for one editable field row, and every binding without an explicit
 * source reads from the field item set as the row's data context. BuildRoot stacks four sections
 * inside a bordered panel: a header with label, format and remove button, a key editor, a strip of
 * key text and flags, and then enum choices and reference target editors. The IsNew, IsExisting,
 * IsEnum and IsReferenceField values on the item switch those sections on and off. Captions come
 * from LocalizeExtension and brushes from theme resources, both resolved through the service
 * provider and resource lookups rather than fixed values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using global::App.Localization;
using global::App.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    private partial class ContentBuilder
    {
        /// <summary>
        /// The provider passed in resolves every LocalizeExtension and the "#Root" element
        /// reference below, so it must carry the name scope that contains an element named Root.
        /// </summary>
        public static object BuildRoot(System.IServiceProvider serviceProvider)
        {
            // Only the bottom edge gets thickness, so consecutive rows are split by a single
            // one-pixel divider line.
            var border = new Border
            {
                Padding = new Thickness(0, 8, 0, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // GetResourceObservable keeps following the resource, so the divider brush picks up a
            // new value when the resource changes, for example on a theme switch, instead of being
            // read once at build time.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("RowDividerBrush"));

            var rows = new StackPanel { Spacing = 6 };
            border.Child = rows;

            // Label, format and remove button
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            // With "*,Auto,Auto" the label column takes whatever width is left after the fixed
            // 168-wide format panel and the button's own size.
            rows.Children.Add(headerGrid);

            var labelPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(labelPanel, 0);
            headerGrid.Children.Add(labelPanel);

            var labelCaption = new TextBlock { FontSize = 12 };
            // ProvideValue turns the localization key into a bindable value, so the caption
            // updates when the localized text changes.
            labelCaption.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Field_Label").ProvideValue(serviceProvider));
            labelCaption.Bind(TextBlock.ForegroundProperty, labelCaption.GetResourceObservable("TextSecondaryBrush"));
            labelPanel.Children.Add(labelCaption);

            var labelBox = new TextBox { MaxLength = 80 };
            labelBox.Bind(TextBox.TextProperty, new Binding("Label"));
            // When Label is empty the box shows the field's Name as a watermark, so an unlabeled
            // field still shows its key as a hint.
            labelBox.Bind(TextBox.WatermarkProperty, new Binding("Name"));
            labelPanel.Children.Add(labelBox);

            var formatPanel = new StackPanel { Spacing = 4, Width = 168, Margin = new Thickness(0, 0, 4, 0) };
            Grid.SetColumn(formatPanel, 1);
            headerGrid.Children.Add(formatPanel);

            var formatCaption = new TextBlock { FontSize = 12 };
            formatCaption.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Field_Format").ProvideValue(serviceProvider));
            formatCaption.Bind(TextBlock.ForegroundProperty, formatCaption.GetResourceObservable("TextSecondaryBrush"));
            formatPanel.Children.Add(formatCaption);

            var formatBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            formatBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Formats"));
            formatBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Format"));
            // The template ignores its item and name-scope arguments, so whatever
            // BuildFormattedHeadingLabel returns shows the format through its own bindings against
            // the data context the template host gives it.
            formatBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildFormattedHeadingLabel(serviceProvider));
            formatPanel.Children.Add(formatBox);

            // Bottom alignment keeps the button level with the input boxes rather than with the
            // captions above them.
            var removeButton = new Button { VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumn(removeButton, 2);
            removeButton.Classes.Add("icon-action");
            removeButton.Bind(ToolTip.TipProperty, new LocalizeExtension("DataManager_Field_Remove").ProvideValue(serviceProvider));
            // The command lives on the view's data context, not on the field item, so it is
            // reached by element name "#Root" in the name scope supplied by the service provider.
            // If that provider has no INameScope, the command binding cannot resolve.
            removeButton.Bind(Button.CommandProperty, new ReflectionBindingExtension("#Root.DataContext.RemoveTypeFieldCommand").ProvideValue(serviceProvider));
            // An empty Binding refers to the whole data context, so the field item itself is
            // handed to RemoveTypeFieldCommand as its parameter.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            headerGrid.Children.Add(removeButton);

            var removeIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Close,
                Width = 18,
                Height = 18
            };
            removeIcon.Bind(TemplatedControl.ForegroundProperty, removeIcon.GetResourceObservable("TextSecondaryBrush"));
            removeButton.Content = removeIcon;

            // Key entry for new fields
            var keyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // The key stays editable while IsNew is true, and the read-only copy of the key in the
            // flags strip depends on IsExisting instead.
            keyGrid.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
            rows.Children.Add(keyGrid);

            var keyCaption = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(keyCaption, 0);
            keyCaption.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Field_Key").ProvideValue(serviceProvider));
            keyCaption.Bind(TextBlock.ForegroundProperty, keyCaption.GetResourceObservable("TextSecondaryBrush"));
            keyGrid.Children.Add(keyCaption);

            // MinWidth 160 and MaxWidth 240 with left alignment keep the key box from stretching
            // across the star column, and input is capped at 40 characters against 80 for the
            // label.
            var keyBox = new TextBox
            {
                MaxLength = 40,
                MaxWidth = 240,
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 160
            };
            Grid.SetColumn(keyBox, 1);
            keyBox.Bind(TextBox.TextProperty, new Binding("Name"));
            keyGrid.Children.Add(keyBox);

            // Existing key and flags
            var flagsPanel = new WrapPanel { Orientation = Orientation.Horizontal };
            // A WrapPanel lets the key text and the checkboxes move onto a new line when the row
            // is too narrow to fit them side by side.
            rows.Children.Add(flagsPanel);

            var existingKeyPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            existingKeyPanel.Bind(Visual.IsVisibleProperty, new Binding("IsExisting"));
            flagsPanel.Children.Add(existingKeyPanel);

            var existingKeyCaption = new TextBlock { FontSize = 11 };
            existingKeyCaption.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Field_Key").ProvideValue(serviceProvider));
            // The smaller 11-point size and MetadataTextBrush set the read-only key apart from the
            // editable captions, which use TextSecondaryBrush at 12 points.
            existingKeyCaption.Bind(TextBlock.ForegroundProperty, existingKeyCaption.GetResourceObservable("MetadataTextBrush"));
            existingKeyPanel.Children.Add(existingKeyCaption);

            var existingKeyText = new TextBlock { FontSize = 11 };
            existingKeyText.Bind(TextBlock.TextProperty, new Binding("Name"));
            existingKeyText.Bind(TextBlock.ForegroundProperty, existingKeyText.GetResourceObservable("MetadataTextBrush"));
            existingKeyPanel.Children.Add(existingKeyText);

            var requiredBox = new CheckBox
            {
                FontSize = 12,
                Margin = new Thickness(0, 0, 16, 0)
            };
            // The checkbox label is a localized binding on Content, and the tick state is bound to
            // Required on the item.
            requiredBox.Bind(ContentControl.ContentProperty, new LocalizeExtension("DataManager_Field_Required").ProvideValue(serviceProvider));
            requiredBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Required"));
            flagsPanel.Children.Add(requiredBox);

            var privateBox = new CheckBox { FontSize = 12 };
            privateBox.Bind(ContentControl.ContentProperty, new LocalizeExtension("DataManager_Field_Private").ProvideValue(serviceProvider));
            privateBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPrivate"));
            // The tooltip is bound only to the private checkbox, so hovering over the required
            // checkbox shows nothing.
            privateBox.Bind(ToolTip.TipProperty, new LocalizeExtension("DataManager_Field_Private_Tooltip").ProvideValue(serviceProvider));
            flagsPanel.Children.Add(privateBox);

            // Choices for enum fields
            var choicesPanel = new StackPanel { Spacing = 4 };
            // Choices is bound as a single text value, and this box does no splitting or checking
            // of the entries typed into it.
            choicesPanel.Bind(Visual.IsVisibleProperty, new Binding("IsEnum"));
            rows.Children.Add(choicesPanel);

            var choicesCaption = new TextBlock { FontSize = 12 };
            choicesCaption.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Field_Choices").ProvideValue(serviceProvider));
            choicesCaption.Bind(TextBlock.ForegroundProperty, choicesCaption.GetResourceObservable("TextSecondaryBrush"));
            choicesPanel.Children.Add(choicesCaption);

            var choicesBox = new TextBox();
            choicesBox.Bind(TextBox.TextProperty, new Binding("Choices"));
            choicesPanel.Children.Add(choicesBox);

            // Target type for reference fields
            var referencePanel = new StackPanel { Spacing = 4 };
            // Shown only while IsReferenceField is true, so non-reference fields never display the
            // target picker.
            referencePanel.Bind(Visual.IsVisibleProperty, new Binding("IsReferenceField"));
            rows.Children.Add(referencePanel);

            var referenceCaption = new TextBlock { FontSize = 12 };
            referenceCaption.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Field_PointsAt").ProvideValue(serviceProvider));
            referenceCaption.Bind(TextBlock.ForegroundProperty, referenceCaption.GetResourceObservable("TextSecondaryBrush"));
            referencePanel.Children.Add(referenceCaption);

            var referenceBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            referenceBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("RefTypes"));
            referenceBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRefType"));
            // The placeholder appears while SelectedRefType holds no item from RefTypes, such as
            // on a field with no target chosen yet.
            referenceBox.Bind(ComboBox.PlaceholderTextProperty, new LocalizeExtension("DataManager_Choose").ProvideValue(serviceProvider));
            // A FuncDataTemplate typed to TypeChoice only matches TypeChoice items, unlike the
            // object-typed format template, so entries of other types in RefTypes would not be
            // built by it.
            referenceBox.ItemTemplate = new FuncDataTemplate<TypeChoice>((_, _) => (Control)BuildHeadingLabel(serviceProvider));
            referencePanel.Children.Add(referenceBox);

            // The border is returned as object, and the caller places it in the tree where the
            // inherited data context makes the item-relative bindings resolve.
            return border;
        }
    }
}

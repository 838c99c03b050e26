/*
 * Builds the signage manager's visual pieces in code with Avalonia. PopulateView fills a view
 * either through a replaceable static loader or through BuildContent with a fresh root service
 * provider. ViewBuilder's static factories each return a small control tree whose bindings resolve
 * against whatever DataContext the host gives it, typically a row item. Examples are a title with
 * a hint, a page card with chips and an edit button, a labelled field editor, and a chip.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

namespace App.Views
{
    public partial class SignageManagerView : UserControl
    {
        /// <summary>
        /// Static hook shared by every SignageManagerView; when set, it fully replaces the built-in
        /// construction below.
        /// </summary>
        private static Action<object> componentLoader;

        /// <summary>
        /// The early return means the loader and BuildContent never both run for the same view.
        /// </summary>
        private static void PopulateView(SignageManagerView view)
        {
            if (componentLoader != null)
            {
                componentLoader(view);
                return;
            }
            // The root service provider is created with no parent provider, so the view's content
            // is built from this root alone.
            BuildContent(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
        }

        private partial class ViewBuilder
        {
            /// <summary>
            /// Binds DisplayName and DisplayDescription on the current DataContext; the "hint"
            /// class lets styles set the description apart from the semibold title.
            /// </summary>
            public static object BuildTitleAndHint(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };

                var title = new TextBlock { FontWeight = FontWeight.SemiBold };
                title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                panel.Children.Add(title);

                var hint = new TextBlock();
                hint.Bind(TextBlock.TextProperty, new Binding("DisplayDescription"));
                hint.Classes.Add("hint");
                panel.Children.Add(hint);

                return panel;
            }

            /// <summary>
            /// Grid columns "*,Auto" let the info stack take all leftover width while the Edit
            /// button keeps its natural size on the right.
            /// </summary>
            public static object BuildCardWithActions(IServiceProvider serviceProvider)
            {
                var card = new Border();
                card.Classes.Add("card");

                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                card.Child = grid;

                var info = new StackPanel { Spacing = 3 };
                Grid.SetColumn(info, 0);
                grid.Children.Add(info);

                var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15 };
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                info.Children.Add(name);

                var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                info.Children.Add(chips);

                var fieldCountChip = new Border();
                fieldCountChip.Classes.Add("chip");
                var fieldCount = new TextBlock { FontSize = 11 };
                fieldCount.Bind(TextBlock.TextProperty, new Binding("FieldCountLabel"));
                fieldCountChip.Child = fieldCount;
                chips.Children.Add(fieldCountChip);

                var templateChip = new Border();
                templateChip.Classes.Add("chip");
                // The template chip only shows when the item's FromTemplate value is true, so
                // non-template pages show just the field-count chip.
                templateChip.Bind(Visual.IsVisibleProperty, new Binding("FromTemplate"));
                var templateKey = new TextBlock { FontSize = 11 };
                templateKey.Bind(TextBlock.TextProperty, new Binding("TemplateKey"));
                templateChip.Child = templateKey;
                chips.Children.Add(templateChip);

                var editButton = new Button
                {
                    Content = "Edit",
                    Padding = new Thickness(12, 6, 12, 6)
                };
                Grid.SetColumn(editButton, 1);
                // The row's DataContext is the page item, so the command is taken from the
                // DataContext of the nearest ItemsControl ancestor, the list's own view model.
                editButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenPageCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // A path-less binding passes the row item itself as the command parameter, telling
                // OpenPageCommand which page to open.
                editButton.Bind(Button.CommandParameterProperty, new Binding());
                // Follows the "RadiusSmall" resource as an observable, so the corner radius
                // updates if that resource changes.
                editButton.Bind(TemplatedControl.CornerRadiusProperty, editButton.GetResourceObservable("RadiusSmall"));
                grid.Children.Add(editButton);

                return card;
            }

            public static object BuildFieldEditor(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel
                {
                    Spacing = 3,
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var label = new TextBlock { FontSize = 12, Opacity = 0.75 };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                panel.Children.Add(label);

                var value = new TextBox();
                // TextBox.Text binds two-way by default in Avalonia, so edits are written back to
                // the item's Value.
                value.Bind(TextBox.TextProperty, new Binding("Value"));
                panel.Children.Add(value);

                return panel;
            }

            public static object BuildChip(IServiceProvider serviceProvider)
            {
                // Left alignment stops the chip from stretching across its parent's full width.
                var chip = new Border
                {
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                chip.Classes.Add("chip");

                var text = new TextBlock { FontSize = 11 };
                // An empty binding shows the DataContext itself, for example a plain string item,
                // as the chip's text.
                text.Bind(TextBlock.TextProperty, new Binding());
                chip.Child = text;

                return chip;
            }
        }
    }
}

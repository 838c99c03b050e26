// File: PerimeterProtectionView.axaml.cs

using System;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Media;
using global::Avalonia.Media.Immutable;
using global::Avalonia.Styling;

namespace App.Views
{
    public partial class PerimeterProtectionView : UserControl
    {
        private static partial class ViewBuilders
        {
            // Items panel for the store chips.
            public static object BuildWrapPanel(IServiceProvider serviceProvider)
            {
                // A horizontal WrapPanel lets the chips flow left to right and start a new row
                // when the width runs out.
                return new WrapPanel { Orientation = Orientation.Horizontal };
            }

            // Item template for a store chip.
            public static object BuildButton(IServiceProvider serviceProvider)
            {
                // This and the zone template differ only in the command name and the item property
                // shown as the label.
                return CreateSelectionButton("PerimeterSelectStoreCommand", "StoreName");
            }

            // Items panel for the zone chips.
            public static object BuildWrapPanelVariant(IServiceProvider serviceProvider)
            {
                return new WrapPanel { Orientation = Orientation.Horizontal };
            }

            // Item template for a zone chip.
            public static object BuildButtonVariant(IServiceProvider serviceProvider)
            {
                return CreateSelectionButton("PerimeterSelectZoneCommand", "ZoneName");
            }

            /// <summary>
            /// Each call creates a new button, so every item gets its own control. The command path
            /// is resolved against the ItemsControl's DataContext and the text path against the
            /// item itself.
            /// </summary>
            private static Button CreateSelectionButton(string commandName, string textPath)
            {
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 6, 4),
                    Padding = new Thickness(12, 6, 12, 6),
                    CornerRadius = new CornerRadius(16),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                };

                // Inside an item template the button's DataContext is the item, so the command is
                // taken from the DataContext of the nearest ItemsControl ancestor instead.
                button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl),
                    },
                });
                // A path-less binding passes the current item itself as the command parameter,
                // which tells the shared command which store or zone was clicked.
                button.Bind(Button.CommandParameterProperty, new Binding());

                // The style is added to the button's own Styles, and its selector matches that
                // button.
                var style = new Style(x => x.OfType<Button>());
                // The alpha byte is zero, so the background is transparent.
                style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
                // Dynamic resources are looked up by key at runtime and follow later changes to
                // that resource.
                style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")));
                style.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
                style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
                button.Styles.Add(style);

                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding(textPath));
                button.Content = text;

                return button;
            }
        }
    }
}

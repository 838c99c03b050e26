/*
 * Builds a sidebar row in code: a full-width navigation button and a small optional action button
 * beside it. The row takes its icon, title, badge, selection state and tooltip from the current
 * item as the data context. The two buttons get their commands from the MainViewModel that is the
 * DataContext of the nearest ItemsControl ancestor. Both buttons pass the item itself as the
 * command parameter, so one shared command can tell which row raised it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using App.ViewModels;
using CompiledAvaloniaXaml;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class MainView : UserControl
{
    private partial class MainViewBuilder
    {
        /// <summary>
        /// Creates a new, unshared tree on each call and returns its root Grid. The serviceProvider
        /// argument is not read here.
        /// </summary>
        public static object BuildView(IServiceProvider serviceProvider)
        {
            // The "*" column lets the nav button take all leftover width. The Auto column fits the
            // action button, and shrinks to nothing when that button is hidden.
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var navButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Height = 40.0,
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                Padding = new Thickness(16.0, 0.0, 12.0, 0.0),
                BorderThickness = new Thickness(0.0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = new ImmutableSolidColorBrush(16777215u)
            };
            root.Children.Add(navButton);
            Grid.SetColumn(navButton, 0);
            // Resolves the command on the parent view model, not on the item, through
            // ParentViewModelBinding.
            navButton.Bind(Button.CommandProperty, ParentViewModelBinding(XamlIlHelpers.svo()));
            // A compiled binding with no path binds to the DataContext itself, so the row's own
            // item becomes the command parameter.
            navButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
            navButton.Bind(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));
            navButton.Classes.Add("nav-item");
            // Adds or removes the "selected" class as the bound item value changes. The selection
            // marker below reads the same property, so the style and the marker stay in step.
            navButton.BindClass("selected", ItemBinding(XamlIlHelpers.svr()), null);

            // Columns hold the icon (with the overlapping marker), the title that takes the
            // remaining width, and the badge.
            var navContent = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            navButton.Content = navContent;

            // No column is set, so this sits in column 0 with the icon. Its width plus margins
            // totals 3 − 12 + 9 = 0, so it adds nothing to the Auto column, which the 24-wide icon
            // sizes. The −12 pulls it left into the button's 16-unit left padding.
            var selectionMarker = new Border
            {
                Width = 3.0,
                Height = 16.0,
                CornerRadius = new CornerRadius(2.0),
                Margin = new Thickness(-12.0, 0.0, 9.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            navContent.Children.Add(selectionMarker);
            selectionMarker.Bind(Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.svr()));
            selectionMarker.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));

            var navIcon = new MaterialIcon
            {
                Width = 24.0,
                Height = 24.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            navContent.Children.Add(navIcon);
            Grid.SetColumn(navIcon, 0);
            navIcon.Bind(MaterialIcon.KindProperty, ItemBinding(XamlIlHelpers.svu()));
            navIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("NavInactiveForegroundBrush"));

            var navTitle = new TextBlock
            {
                FontSize = 14.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12.0, 0.0, 0.0, 0.0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            navContent.Children.Add(navTitle);
            Grid.SetColumn(navTitle, 1);
            // CharacterEllipsis cuts off a long title with an ellipsis, so the title cannot push
            // the badge out of its column.
            navTitle.Bind(TextBlock.TextProperty, ItemBinding(XamlIlHelpers.svw()));
            navTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("NavInactiveForegroundBrush"));

            // With MinWidth and Height both 20 and a radius of 10 (half of 20), short text gives a
            // circle. Wider text stretches it into a pill.
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10.0),
                MinWidth = 20.0,
                Height = 20.0,
                Padding = new Thickness(6.0, 0.0, 6.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            navContent.Children.Add(badge);
            Grid.SetColumn(badge, 2);
            // While hidden, the badge takes no space, and the title column widens to fill it.
            badge.Bind(Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.svy()));
            badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));

            var badgeText = new TextBlock
            {
                FontSize = 12.0,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, ItemBinding(XamlIlHelpers.swb()));
            badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnPrimaryBrush"));

            var actionButton = new Button
            {
                Width = 32.0,
                Height = 32.0,
                Margin = new Thickness(4.0, 2.0, 0.0, 2.0),
                Padding = new Thickness(0.0),
                BorderThickness = new Thickness(0.0),
                Background = new ImmutableSolidColorBrush(16777215u),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            root.Children.Add(actionButton);
            Grid.SetColumn(actionButton, 1);
            // Visibility comes from the item, so rows without an action leave the root's Auto
            // column at zero width.
            actionButton.Bind(Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.swe()));
            // Like the nav button, this reads its command from MainViewModel and sends the item as
            // the parameter, but through a different property.
            actionButton.Bind(Button.CommandProperty, ParentViewModelBinding(XamlIlHelpers.swg()));
            actionButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
            actionButton.Bind(ToolTip.TipProperty, ItemBinding(XamlIlHelpers.swi()));
            actionButton.Bind(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));

            var actionIcon = new MaterialIcon
            {
                Width = 18.0,
                Height = 18.0
            };
            actionButton.Content = actionIcon;
            actionIcon.Bind(MaterialIcon.KindProperty, ItemBinding(XamlIlHelpers.swk()));
            actionIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("NavInactiveForegroundBrush"));

            return root;
        }

        /// <summary>
        /// Builds a binding to one property of the row's DataContext. The INPC accessor re-reads
        /// the value whenever the item raises PropertyChanged for it.
        /// </summary>
        private static CompiledBindingExtension ItemBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(
                new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
        }

        /// <summary>
        /// Walks up to the nearest ItemsControl and reads its DataContext. It casts that to
        /// MainViewModel, then reads the given property from it. If no such ancestor exists, or the
        /// context is not a MainViewModel, the path cannot produce the command.
        /// </summary>
        private static CompiledBindingExtension ParentViewModelBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(
                new CompiledBindingPathBuilder(1)
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<MainViewModel>()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
        }
    }
}

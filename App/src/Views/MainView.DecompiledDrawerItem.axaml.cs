/*
 * Builds, in code, one drawer row for a navigation item. Column 0 holds a full-width button with a
 * selection marker, icon, title and count badge, and column 1 holds an optional small action
 * button. The visuals bind to properties of the row's own data context, while both commands are
 * read from the DataContext of the nearest ItemsControl ancestor and receive the item itself as
 * their parameter. Brushes and corner radii come from resource keys through observables, so they
 * follow resource changes after the row is built.
 */
using System;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons; // for MaterialIconKind
using Material.Icons.Avalonia;
using Avalonia.Controls.Primitives;
namespace App.Views;

public partial class MainView : UserControl
{
    private partial class MainViewBuilder
    {
        /// <summary>
        /// Each call builds a new, independent control tree, so every item gets its own controls.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            // The star column gives the navigation button all remaining width, and the Auto column
            // is only as wide as the action button.
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            // Navigation entry
            var navButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Height = 40,
                Margin = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(16, 0, 12, 0),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = Brushes.Transparent
            };
            Grid.SetColumn(navButton, 0);
            // This resolves only once the row is inside an ItemsControl, and until then the button
            // has no command.
            navButton.Bind(Button.CommandProperty, CreateAncestorBinding("DataContext.NavigateCommand"));
            // A Binding with no path binds to the data context itself, so NavigateCommand receives
            // the item object.
            navButton.Bind(Button.CommandParameterProperty, new Binding());
            BindResource(navButton, TemplatedControl.CornerRadiusProperty, "RadiusSmall");
            navButton.Classes.Add("nav-item");
            // Toggles the "selected" class alongside "nav-item", so styles can target selected
            // rows.
            navButton.BindClass("selected", new Binding("IsSelected"), null);

            var navContent = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };

            // The horizontal margins and width add to zero (-12 + 3 + 9), so the marker takes no
            // width in column 0, which it shares with the icon. The negative left margin pulls it
            // out into the button's 16-pixel left padding.
            var selectionMarker = new Border
            {
                Width = 3,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(-12, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            selectionMarker.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            BindResource(selectionMarker, Border.BackgroundProperty, "PrimaryBrush");
            navContent.Children.Add(selectionMarker);

            var navIcon = new MaterialIcon
            {
                Width = 24,
                Height = 24,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(navIcon, 0);
            navIcon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
            BindResource(navIcon, TemplatedControl.ForegroundProperty, "NavInactiveForegroundBrush");
            navContent.Children.Add(navIcon);

            // Trimming keeps long titles within the star column, so they do not push the badge out
            // of the row.
            var titleText = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(titleText, 1);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            BindResource(titleText, TextBlock.ForegroundProperty, "NavInactiveForegroundBrush");
            navContent.Children.Add(titleText);

            // Height 20 with radius 10 draws a circle when the content fits in MinWidth 20, such
            // as a single digit. Wider counts stretch it into a pill.
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                MinWidth = 20,
                Height = 20,
                Padding = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 2);
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
            BindResource(badge, Border.BackgroundProperty, "AccentBrush");

            var badgeText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeCount"));
            BindResource(badgeText, TextBlock.ForegroundProperty, "TextOnPrimaryBrush");
            badge.Child = badgeText;
            navContent.Children.Add(badge);

            navButton.Content = navContent;
            root.Children.Add(navButton);

            // Secondary action
            var actionButton = new Button
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(4, 2, 0, 2),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actionButton, 1);
            // When HasAction is false the button is hidden and adds nothing to the Auto column.
            actionButton.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
            // Uses the same ancestor lookup as navigation, so ActionCommand also receives the item
            // as its parameter.
            actionButton.Bind(Button.CommandProperty, CreateAncestorBinding("DataContext.ActionCommand"));
            actionButton.Bind(Button.CommandParameterProperty, new Binding());
            actionButton.Bind(ToolTip.TipProperty, new Binding("ActionTooltip"));
            BindResource(actionButton, TemplatedControl.CornerRadiusProperty, "RadiusSmall");

            var actionIcon = new MaterialIcon
            {
                Width = 18,
                Height = 18
            };
            actionIcon.Bind(MaterialIcon.KindProperty, new Binding("ActionIcon"));
            BindResource(actionIcon, TemplatedControl.ForegroundProperty, "NavInactiveForegroundBrush");
            actionButton.Content = actionIcon;

            root.Children.Add(actionButton);

            return root;
        }

        /// <summary>
        /// FindAncestor stops at the first ItemsControl above the row, so a nested ItemsControl
        /// would supply the commands instead of an outer one.
        /// </summary>
        private static Binding CreateAncestorBinding(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
        }

        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            // The observable supplies the resource's current value and pushes new values when the
            // resource under that key changes.
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}

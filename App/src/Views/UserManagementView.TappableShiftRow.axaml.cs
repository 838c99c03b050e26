/*
 * Builds the row shown for each ShiftRecord in the view's shift list, in code rather than markup.
 * CreateRowTemplate wraps CreateRowContent in a FuncDataTemplate, so each item gets its own newly
 * built controls. CreateRowContent finds the owning UserManagementView through the service
 * provider's root object and sends the row's taps to that view's OnShiftItemTapped. Colors are
 * bound to resource observables and text is bound to the row's DataContext.
 */
namespace App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using global::App.Models;
using global::App.Services;
using global::App.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Text.Json;

public partial class UserManagementView : UserControl
{
    private static partial class CalendarViewBuilders
    {
        public static object CreateRowTemplate(IServiceProvider serviceProvider)
        {
            // The lambda ignores both of its arguments. The record reaches the row only as its
            // DataContext, which the Binding paths below read.
            return new FuncDataTemplate<ShiftRecord>((_, _) => (Control)CreateRowContent(serviceProvider));
        }

        public static object CreateRowContent(IServiceProvider serviceProvider)
        {
            // The provider must supply an IRootObjectProvider whose root is a UserManagementView.
            // A null service makes the RootObject access throw, and any other root type makes the
            // cast throw.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var view = (UserManagementView)rootProvider.RootObject;

            var row = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // Binding to the resource observable, rather than reading the resource once, lets the
            // border brush follow later changes to that resource.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderBrush"));
            // Direct plus Bubble runs the handler for taps raised on the border itself and for
            // taps that bubble up from the icon and text inside it.
            row.AddHandler(InputElement.TappedEvent, view.OnShiftItemTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The badge gets a fixed 40-unit column. The details take the remaining width, and the
            // assigned label is sized to its own text.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,Auto") };
            row.Child = grid;

            // Round tinted badge holding the shift icon
            var avatarBackground = new SolidColorBrush { Opacity = 0.12 };
            var avatar = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center,
                Background = avatarBackground,
            };
            Grid.SetColumn(avatar, 0);
            // A brush is not a resource host, so its color is looked up through the avatar. The
            // 0.12 opacity keeps the fill a faint tint of that color.
            avatarBackground.Bind(SolidColorBrush.ColorProperty, avatar.GetResourceObservable("PrimaryColor"));

            var icon = new MaterialIcon
            {
                Kind = (MaterialIconKind)1271,
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("PrimaryBrush"));
            avatar.Child = icon;
            grid.Children.Add(avatar);

            var details = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0),
            };
            Grid.SetColumn(details, 1);

            var title = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
            details.Children.Add(title);

            var schedule = new TextBlock { FontSize = 11 };
            schedule.Bind(TextBlock.ForegroundProperty, schedule.GetResourceObservable("TextSecondaryBrush"));
            // With DisplayStore "North", StartTime "09:00" and EndTime "17:00", this formats as
            // "North  09:00 – 17:00", with two spaces after the store.
            schedule.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0}  {1} – {2}",
                Bindings =
                {
                    new Binding("DisplayStore"),
                    new Binding("StartTime"),
                    new Binding("EndTime"),
                },
            });
            details.Children.Add(schedule);
            grid.Children.Add(details);

            var assigned = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(assigned, 2);
            assigned.Bind(TextBlock.TextProperty, new Binding("DisplayAssigned"));
            assigned.Bind(TextBlock.ForegroundProperty, assigned.GetResourceObservable("PrimaryBrush"));
            grid.Children.Add(assigned);

            // The row is returned as object, and CreateRowTemplate casts it back to Control.
            return row;
        }
    }
}

/*
 * Builds the user management screen entirely in code rather than from markup: a root grid with a
 * message area, a loading line, a two-tab control and a delete-confirmation overlay on top.
 * BuildViewTree is the entry point. It registers names in one NameScope, adds view styles and
 * deferred item templates, then calls the per-section builders, which each return a detached
 * control ready for placement. Every data binding is relative to the inherited DataContext, so the
 * sections share one view model and react to the same properties. The Shifts tab builds two
 * complete calendar panes, and styles keyed to a ":wide" pseudo-class decide which one is visible.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Threading;
using App.Helpers;
using App.Models;
using App.Views;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    /// <summary>
    /// Tenant user management (roster + shift scheduler).
    /// </summary>
    public partial class UserManagementView : UserControl
    {
        private static void BuildViewTree(IServiceProvider serviceProvider, UserManagementView view)
        {
            // Names are registered here while the tree is built. The scope is attached and
            // completed only after every child exists, so lookups by name see the full set.
            var nameScope = new NameScope();

            view.Name = "Root";
            nameScope.Register("Root", view);
            // The visibility styles added below depend on a ":wide" pseudo-class on a UserControl
            // ancestor.
            ResponsiveHelper.SetObserve(view, true);
            view.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BackgroundSecondaryBrush"));

            AddViewStyles(view.Styles);

            // The resources must be added before BuildTabs runs, because BuildShiftList looks
            // these keys up with FindResource during construction. If the order were swapped, the
            // lookup would find nothing and the shift lists would get no item template.
            // AddDeferred means each factory runs only when its key is first looked up.
            var resources = (ResourceDictionary)view.Resources;
            resources.AddDeferred("ShiftListItemTemplate", provider => CalendarViewBuilders.BuildShiftListItemTemplate(provider));
            resources.AddDeferred("CalendarShiftTemplate", provider => CalendarViewBuilders.BuildCalendarShiftTemplate(provider));

            // The rows are: 0 for the messages (Auto), 1 for the loading line (Auto) and 2 for the
            // tabs (fills the rest). The overlay spans all three rows.
            var layoutRoot = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Margin = new Thickness(16)
            };
            view.Content = layoutRoot;

            layoutRoot.Children.Add(BuildMessagesPanel());
            layoutRoot.Children.Add(BuildLoadingText());
            layoutRoot.Children.Add(BuildTabs(serviceProvider, view, nameScope));
            // The overlay is added last. With equal ZIndex, later grid children draw above earlier
            // ones, so it covers the whole view when open.
            layoutRoot.Children.Add(BuildDeleteUserOverlay());

            // SetNameScope must come before Complete so the scope is attached to the view when
            // registration is sealed.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        private static void AddViewStyles(Styles styles)
        {
            // Gives user rows (buttons carrying the "user-row" class) a hover background taken
            // from a theme resource.
            styles.Add(new Style(x => x.OfType<Button>().Class("user-row").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CompatibilityRowHoverBackgroundBrush"))
                }
            });

            styles.Add(new Style(x => x.OfType<Button>().Class("row-overflow"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            // This is the default state: the wide calendar layout is hidden unless the :wide rule
            // below matches.
            styles.Add(new Style(x => x.OfType<Grid>().Class("wide-layout"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });

            // This style is added after the default hide rule and is more specific, so it wins
            // when the enclosing UserControl has :wide. It shows the wide layout.
            styles.Add(new Style(x => x.OfType<UserControl>().Class(":wide").Descendant().OfType<Grid>().Class("wide-layout"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, true) }
            });

            // This is the counterpart of the rule above. Under :wide the compact layout hides, so
            // exactly one of the two calendar panes is visible in either state.
            styles.Add(new Style(x => x.OfType<UserControl>().Class(":wide").Descendant().OfType<Grid>().Class("compact-layout"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });

            // Strips the padding, margin and minimum height from items in "flat-list" lists, so
            // the item templates control the row spacing alone.
            styles.Add(new Style(x => x.OfType<ListBox>().Class("flat-list").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0)),
                    new Setter(Layoutable.MinHeightProperty, 0d)
                }
            });

            // The selected and hover backgrounds go on the ContentPresenter inside the item
            // template, not on the ListBoxItem itself, because the theme paints those states on
            // the presenter.
            styles.Add(new Style(x => x.OfType<ListBox>().Class("flat-list").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("CompatibilityRowSelectedBackgroundBrush"))
                }
            });

            styles.Add(new Style(x => x.OfType<ListBox>().Class("flat-list").Descendant().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("CompatibilityRowHoverBackgroundBrush"))
                }
            });

            styles.Add(new Style(x => x.OfType<ListBox>().Class("calendar-grid").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4))
                }
            });
        }

        private static Control BuildMessagesPanel()
        {
            // The panel sits in row 0. Its bottom margin keeps the banners off the loading line.
            var panel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(panel, 0);
            // Only the error banner wraps its text. The status message stays on one line.
            panel.Children.Add(BuildMessageBanner("ErrorMessage", "ErrorBrush", true));
            panel.Children.Add(BuildMessageBanner("StatusMessage", "SuccessBrush", false));
            return panel;
        }

        /// <summary>
        /// Builds a banner that is visible only while the bound string is non-null and non-empty.
        /// The same brush key tints both the background and the text.
        /// </summary>
        private static Control BuildMessageBanner(string messagePath, string brushKey, bool wrap)
        {
            var banner = new Panel();
            banner.Bind(Visual.IsVisibleProperty, new Binding(messagePath) { Converter = StringConverters.IsNotNullOrEmpty });

            // The background is a separate Border drawn at 15% opacity behind the text. This gives
            // a faint tint without fading the full-opacity text above it.
            var background = new Border { Opacity = 0.15 };
            background.Bind(Border.BackgroundProperty, new DynamicResourceExtension(brushKey));
            background.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusMedium"));
            banner.Children.Add(background);

            var text = new TextBlock { FontSize = 14, Margin = new Thickness(16, 10, 16, 10) };
            text.Bind(TextBlock.TextProperty, new Binding(messagePath));
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(brushKey));
            if (wrap)
                text.TextWrapping = TextWrapping.Wrap;
            banner.Children.Add(text);

            return banner;
        }

        private static Control BuildLoadingText()
        {
            var loading = new TextBlock { Text = "Loading...", Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(loading, 1);
            loading.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            // The IsLoading property is bound directly to IsVisible, so it must produce a boolean.
            loading.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            return loading;
        }

        private static Control BuildTabs(IServiceProvider serviceProvider, UserManagementView view, NameScope nameScope)
        {
            var tabs = new TabControl();
            Grid.SetRow(tabs, 2);
            // The selected index is bound to ActiveTab, which defaults to two-way, so the view
            // model can switch tabs and also sees user switches. The order of the Items.Add calls
            // defines the mapping: 0 is Users, 1 is Shifts.
            tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("ActiveTab"));
            tabs.Items.Add(new TabItem { Header = "Users", Content = BuildUsersTab(serviceProvider, view, nameScope) });
            tabs.Items.Add(new TabItem { Header = "Shifts", Content = BuildShiftsTab(serviceProvider, view) });
            return tabs;
        }

        private static Control BuildUsersTab(IServiceProvider serviceProvider, UserManagementView view, NameScope nameScope)
        {
            // The grid has no rows or columns, so the scrolling list and the invite button share
            // one cell. The button floats over the list's bottom-right corner.
            var usersRoot = new Grid { Margin = new Thickness(0, 8, 0, 0), Name = "UsersRoot" };
            nameScope.Register("UsersRoot", usersRoot);

            var users = new ItemsControl();
            users.Bind(ItemsControl.ItemsSourceProperty, new Binding("Users"));
            // The factory ignores the item and the name scope it is given and asks
            // CalendarViewBuilders.BuildView2 for a fresh control. Each row then binds to its
            // UserProfileShort through the DataContext that ItemsControl sets on the container.
            users.ItemTemplate = new FuncDataTemplate<UserProfileShort>((_, _) => (Control)CalendarViewBuilders.BuildView2(serviceProvider));
            usersRoot.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = users
            });

            var inviteHost = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 24, 24),
                CornerRadius = new CornerRadius(28)
            };
            inviteHost.Bind(Border.BoxShadowProperty, new DynamicResourceExtension("FloatingActionShadow"));
            // This binding reads CanManageUsers from the view's own DataContext through
            // Source=view. It therefore stays tied to the view model even if this subtree gets a
            // different DataContext.
            inviteHost.Bind(Visual.IsVisibleProperty, new Binding("DataContext.CanManageUsers") { Source = view });

            // A 56×56 size with a corner radius of 28 (half of 56) makes the button a circle,
            // matching the rounded host Border that carries the shadow.
            var inviteButton = new Button
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(28),
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new MaterialIcon { Kind = MaterialIconKind.Plus, Width = 24, Height = 24 }
            };
            // The command resolves through the inherited DataContext, unlike the visibility
            // binding on its host.
            inviteButton.Bind(Button.CommandProperty, new Binding("NavigateToInviteCommand"));
            inviteButton.Classes.Add("primary");
            ToolTip.SetTip(inviteButton, "Invite user");
            inviteHost.Child = inviteButton;
            usersRoot.Children.Add(inviteHost);

            return usersRoot;
        }

        private static Control BuildShiftsTab(IServiceProvider serviceProvider, UserManagementView view)
        {
            var shiftsRoot = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(0, 8, 0, 0)
            };

            // The WrapPanel lets the two toolbar buttons drop to a second line when the width is
            // too small. The 4-pixel bottom margins keep wrapped lines apart.
            var toolbar = new WrapPanel { Orientation = Orientation.Horizontal };
            toolbar.Children.Add(BuildToolbarButton("RefreshShiftsCommand", MaterialIconKind.Refresh, "Refresh", new Thickness(0, 0, 8, 4)));
            toolbar.Children.Add(BuildToolbarButton("NewShiftCommand", MaterialIconKind.Plus, "Create Shift", new Thickness(0, 0, 0, 4)));

            var toolbarBorder = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = toolbar
            };
            Grid.SetRow(toolbarBorder, 0);
            toolbarBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
            shiftsRoot.Children.Add(toolbarBorder);

            // Row 1 of the shifts grid holds both layouts stacked in the same cell. Only the
            // class-based styles above decide which one shows.
            var wideLayout = new Grid { ColumnDefinitions = new ColumnDefinitions("*") };
            Grid.SetRow(wideLayout, 1);
            wideLayout.Classes.Add("wide-layout");
            // The wide pane uses full weekday names, the BuildDayHeaderGrid and BuildDayCell
            // builders, and a 160-pixel cap on the day's shift list.
            var widePane = BuildCalendarPane(serviceProvider, view,
                new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" },
                CalendarViewBuilders.BuildDayHeaderGrid, CalendarViewBuilders.BuildDayCell, 160);
            Grid.SetColumn(widePane, 0);
            wideLayout.Children.Add(widePane);
            shiftsRoot.Children.Add(wideLayout);

            var compactLayout = new Grid();
            Grid.SetRow(compactLayout, 1);
            compactLayout.Classes.Add("compact-layout");
            // The compact pane gets single-letter labels, the BuildDayGrid and BuildViewTree
            // builders and a 120-pixel cap. Both panes bind to the same view-model properties, so
            // month, selected day and selected shift stay in step when the layout switches.
            compactLayout.Children.Add(BuildCalendarPane(serviceProvider, view,
                new[] { "S", "M", "T", "W", "T", "F", "S" },
                CalendarViewBuilders.BuildDayGrid, CalendarViewBuilders.BuildViewTree, 120));
            shiftsRoot.Children.Add(compactLayout);

            return shiftsRoot;
        }

        private static Control BuildToolbarButton(string commandPath, MaterialIconKind iconKind, string label, Thickness margin)
        {
            // The icon's foreground is bound explicitly. The text label has no foreground of its
            // own and inherits the button's TextOnPrimaryBrush.
            var icon = new MaterialIcon { Kind = iconKind, Width = 15, Height = 15 };
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnPrimaryBrush"));

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            content.Children.Add(icon);
            content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });

            var button = new Button { Padding = new Thickness(10, 7, 10, 7), Margin = margin, Content = content };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.Bind(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("RadiusMedium"));
            button.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));
            button.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnPrimaryBrush"));
            return button;
        }

        /// <summary>
        /// Builds one calendar pane bound to the shared calendar properties. The layout and cell
        /// visuals come from the two factories, and dayShiftsMaxHeight caps the list of the
        /// selected day's shifts.
        /// </summary>
        private static Control BuildCalendarPane(IServiceProvider serviceProvider, UserManagementView view, string[] dayLabels,
            Func<IServiceProvider, object> buildDaysPanel, Func<IServiceProvider, object> buildDayCell, double dayShiftsMaxHeight)
        {
            // A 3*,2* split gives the calendar 60% of the height and the All Shifts list 40%. For
            // example, 500 pixels splits into 300 and 200.
            var pane = new Grid { RowDefinitions = new RowDefinitions("3*,2*") };

            // The calendar rows are the month header, the weekday labels, the day cells (fills the
            // rest) and the selected day's shifts.
            var calendar = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
            Grid.SetRow(calendar, 0);

            // Auto,*,Auto puts the previous and next buttons in columns 0 and 2 at their natural
            // width. The month label takes the centred middle column.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            header.Children.Add(BuildMonthButton("NavigateCalendarPreviousCommand", MaterialIconKind.ChevronLeft, 0));
            var monthLabel = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(monthLabel, 1);
            monthLabel.Bind(TextBlock.TextProperty, new Binding("CalendarMonthLabel"));
            header.Children.Add(monthLabel);
            header.Children.Add(BuildMonthButton("NavigateCalendarNextCommand", MaterialIconKind.ChevronRight, 2));

            var headerBorder = new Border
            {
                Padding = new Thickness(8, 6, 8, 6),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = header
            };
            Grid.SetRow(headerBorder, 0);
            headerBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
            calendar.Children.Add(headerBorder);

            // The weekday labels fill a seven-column UniformGrid, so dayLabels is expected to hold
            // seven entries in Sunday-first order. Both callers pass exactly seven.
            var weekDays = new UniformGrid { Columns = 7, Margin = new Thickness(4, 4, 4, 2) };
            Grid.SetRow(weekDays, 1);
            foreach (var dayLabel in dayLabels)
            {
                var dayText = new TextBlock
                {
                    Text = dayLabel,
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                dayText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
                weekDays.Children.Add(dayText);
            }
            calendar.Children.Add(weekDays);

            var days = new ListBox();
            Grid.SetRow(days, 2);
            days.Bind(ItemsControl.ItemsSourceProperty, new Binding("CalendarDays"));
            // SelectedItem defaults to two-way, so clicking a day writes SelectedCalendarDay back
            // to the view model.
            days.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCalendarDay"));
            days.Background = Brushes.Transparent;
            days.BorderThickness = new Thickness(0);
            // Scrolling is disabled in both directions so the day cells are laid out to fit the
            // space the row gives them.
            ScrollViewer.SetHorizontalScrollBarVisibility(days, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(days, ScrollBarVisibility.Disabled);
            days.Margin = new Thickness(2);
            // This local style repeats the calendar item spacing (no padding, 1-pixel margin,
            // 4-pixel radius) directly on this ListBox's items.
            days.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4))
                }
            });
            // The panel factory's result is cast to Panel and the cell factory's to Control. A
            // factory returning another type throws InvalidCastException when the list builds its
            // panel or items.
            days.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)buildDaysPanel(serviceProvider));
            days.ItemTemplate = new FuncDataTemplate<CalendarDayModel>((_, _) => (Control)buildDayCell(serviceProvider));
            calendar.Children.Add(days);

            // In the DockPanel the date label docks on top, and the shift list, added last, fills
            // the remaining height up to MaxHeight.
            var dayShifts = new DockPanel { Margin = new Thickness(0, 4, 0, 0), MaxHeight = dayShiftsMaxHeight };
            Grid.SetRow(dayShifts, 3);
            var dateLabel = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(4, 2, 0, 4) };
            DockPanel.SetDock(dateLabel, Dock.Top);
            dateLabel.Bind(TextBlock.TextProperty, new Binding("CalendarDateLabel"));
            dateLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            dayShifts.Children.Add(dateLabel);
            // This list shows only the selected day's shifts (CalendarShifts) with the calendar
            // template. The All Shifts list below shows every shift with the list template.
            dayShifts.Children.Add(BuildShiftList(view, "CalendarShifts", "CalendarShiftTemplate"));
            calendar.Children.Add(dayShifts);

            pane.Children.Add(calendar);

            var allShifts = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Grid.SetRow(allShifts, 1);
            var allShiftsTitle = new TextBlock
            {
                Text = "All Shifts",
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(4, 8, 0, 4)
            };
            Grid.SetRow(allShiftsTitle, 0);
            allShiftsTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            allShifts.Children.Add(allShiftsTitle);

            // The full shift list sits in row 1 of the lower grid and takes all the height below
            // its title.
            var shiftList = BuildShiftList(view, "Shifts", "ShiftListItemTemplate");
            Grid.SetRow(shiftList, 1);
            allShifts.Children.Add(shiftList);

            pane.Children.Add(allShifts);

            return pane;
        }

        /// <summary>
        /// Builds a borderless transparent icon button for month navigation. The column argument
        /// places it in the header's left (0) or right (2) cell.
        /// </summary>
        private static Control BuildMonthButton(string commandPath, MaterialIconKind iconKind, int column)
        {
            var button = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Content = new MaterialIcon { Kind = iconKind, Width = 20, Height = 20 }
            };
            Grid.SetColumn(button, column);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.Bind(TemplatedControl.PaddingProperty, new DynamicResourceExtension("SpacingChip"));
            return button;
        }

        /// <summary>
        /// Every list made here binds SelectedItem to SelectedShift, so selecting a shift in any
        /// calendar or All Shifts list updates the one shared property. The other lists then show
        /// that selection if they contain the item.
        /// </summary>
        private static ListBox BuildShiftList(UserManagementView view, string itemsPath, string templateKey)
        {
            var list = new ListBox();
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedShift"));
            // FindResource searches the view's resources. If the key is missing, the "as" cast
            // yields null and the list is left with no item template.
            list.ItemTemplate = view.FindResource(templateKey) as IDataTemplate;
            list.Classes.Add("flat-list");
            list.Background = Brushes.Transparent;
            list.BorderThickness = new Thickness(0);
            return list;
        }

        /// <summary>
        /// Builds the confirmation overlay for removing a user. Its open state, prompt, error, busy
        /// flag and both commands all come from the view model.
        /// </summary>
        private static Control BuildDeleteUserOverlay()
        {
            var overlay = new DeleteConfirmOverlay
            {
                Title = "Remove from organization",
                ConfirmText = "Remove"
            };
            Grid.SetRow(overlay, 0);
            // Starting at row 0 and spanning three rows covers the messages, the loading line and
            // the tabs, so the overlay sits over the whole view.
            Grid.SetRowSpan(overlay, 3);
            overlay.Bind(DeleteConfirmOverlay.IsOpenProperty, new Binding("IsConfirmingDeleteUser"));
            overlay.Bind(DeleteConfirmOverlay.MessageProperty, new Binding("DeleteUserPrompt"));
            overlay.Bind(DeleteConfirmOverlay.ErrorMessageProperty, new Binding("DeleteUserError"));
            overlay.Bind(DeleteConfirmOverlay.IsBusyProperty, new Binding("IsDeletingUser"));
            overlay.Bind(DeleteConfirmOverlay.ConfirmCommandProperty, new Binding("ConfirmDeleteUserCommand"));
            overlay.Bind(DeleteConfirmOverlay.CancelCommandProperty, new Binding("CancelDeleteUserCommand"));
            return overlay;
        }
    }
}

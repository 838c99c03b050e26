/*
 * Builds a scrollable shift editor form in code rather than markup. InitializeComponent stacks
 * message banners, a loading line, a summary card and the details, location, team, recurrence and
 * action sections into one StackPanel, which is the content of a ScrollViewer. Every control gets
 * its data through two helpers: BindPath binds to a path on the inherited DataContext, and
 * BindResource follows a resource key. View-model flags such as IsEditMode, IsWeeklyRecurrence and
 * HasRecurrence switch parts on and off, so one layout serves both creating and editing a shift.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using App.Models;
using App.ViewModels;
using Avalonia.Markup.Xaml;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    public partial class ShiftDetailView : UserControl
    {
        /// <summary>
        /// Creates a new tree on each call and makes it the view's Content. Control order in the
        /// StackPanel is the on-screen order. Inside the Panel in the main button, only one of the
        /// two texts shows at a time, because IsEditMode and its negation drive them.
        /// </summary>
        private static void InitializeComponent(IServiceProvider serviceProvider, ShiftDetailView view)
        {
            BindResource(view, TemplatedControl.BackgroundProperty, "BackgroundSecondaryBrush");

            var layout = new StackPanel { Spacing = 10 };
            BindResource(layout, Layoutable.MarginProperty, "SpacingRow");
            view.Content = new ScrollViewer { Content = layout };

            layout.Children.Add(CreateMessagePanel("ErrorMessage", "ErrorBrush", true));
            layout.Children.Add(CreateMessagePanel("SuccessMessage", "SuccessBrush", false));

            var loadingText = new TextBlock { Text = "Loading..." };
            BindResource(loadingText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            BindPath(loadingText, Visual.IsVisibleProperty, "IsLoading");
            layout.Children.Add(loadingText);

            layout.Children.Add(CreateSummaryCard());

            layout.Children.Add(CreateSectionHeader("Details"));
            layout.Children.Add(CreateTextField("Title", "Title", "e.g., Morning Shift, Weekend Coverage"));

            var timeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
            var dateField = CreateTextField("Date *", "Date", "YYYY-MM-DD");
            Grid.SetColumn(dateField, 0);
            timeGrid.Children.Add(dateField);
            var startField = CreateTextField("Start time *", "StartTime", "HH:MM");
            Grid.SetColumn(startField, 1);
            startField.Margin = new Thickness(10, 0, 0, 0);
            timeGrid.Children.Add(startField);
            var endField = CreateTextField("End time *", "EndTime", "HH:MM");
            Grid.SetColumn(endField, 2);
            endField.Margin = new Thickness(10, 0, 0, 0);
            timeGrid.Children.Add(endField);
            layout.Children.Add(timeGrid);

            var notesField = new StackPanel { Spacing = 4 };
            notesField.Children.Add(CreateFieldLabel("Notes"));
            var notesBox = new TextBox
            {
                AcceptsReturn = true,
                MinHeight = 50,
                TextWrapping = TextWrapping.Wrap,
                Watermark = "Additional notes or instructions..."
            };
            BindPath(notesBox, TextBox.TextProperty, "Notes");
            notesField.Children.Add(notesBox);
            layout.Children.Add(notesField);

            layout.Children.Add(CreateSeparator());
            layout.Children.Add(CreateSectionHeader("Location"));

            var locationGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            var storeField = new StackPanel { Spacing = 4 };
            Grid.SetColumn(storeField, 0);
            storeField.Children.Add(CreateFieldLabel("Store *"));
            var storeBox = CreateComboBox("Stores", "SelectedStore");
            storeBox.ItemTemplate = new FuncDataTemplate<Store>((_, _) => CreateStoreItem());
            storeField.Children.Add(storeBox);
            locationGrid.Children.Add(storeField);

            var zoneField = new StackPanel { Spacing = 4, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(zoneField, 1);
            zoneField.Children.Add(CreateFieldLabel("Zone"));
            var zoneBox = CreateComboBox("Zones", "SelectedZone");
            zoneBox.ItemTemplate = new FuncDataTemplate<ZoneInfo>((_, _) => CreateZoneItem());
            zoneField.Children.Add(zoneBox);
            locationGrid.Children.Add(zoneField);
            layout.Children.Add(locationGrid);

            layout.Children.Add(CreateSeparator());
            layout.Children.Add(CreateSectionHeader("Assigned Team"));

            var addMemberField = new StackPanel { Spacing = 4 };
            addMemberField.Children.Add(CreateFieldLabel("Add team member"));
            var addMemberGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var userBox = CreateComboBox("AvailableUsers", "SelectedUserToAdd");
            Grid.SetColumn(userBox, 0);
            userBox.ItemTemplate = new FuncDataTemplate<UserProfileShort>((_, _) => CreateUserOption());
            addMemberGrid.Children.Add(userBox);

            var addButton = new Button
            {
                Margin = new Thickness(8, 0, 0, 0),
                CornerRadius = new CornerRadius(10),
                Content = new TextBlock { Text = "Add", FontSize = 12 }
            };
            Grid.SetColumn(addButton, 1);
            BindPath(addButton, Button.CommandProperty, "AddUserCommand");
            BindResource(addButton, TemplatedControl.PaddingProperty, "SpacingInput");
            BindResource(addButton, TemplatedControl.BackgroundProperty, "PrimaryBrush");
            BindResource(addButton, TemplatedControl.ForegroundProperty, "TextOnPrimaryBrush");
            addMemberGrid.Children.Add(addButton);
            addMemberField.Children.Add(addMemberGrid);
            layout.Children.Add(addMemberField);

            var assignedList = new ItemsControl
            {
                Margin = new Thickness(0, 4, 0, 0),
                ItemTemplate = new FuncDataTemplate<UserProfileShort>((_, _) => CreateAssignedUserItem())
            };
            BindPath(assignedList, ItemsControl.ItemsSourceProperty, "AssignedUsers");
            layout.Children.Add(assignedList);

            var emptyTeamText = new TextBlock
            {
                Text = "No team members assigned",
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 8)
            };
            BindResource(emptyTeamText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            BindPath(emptyTeamText, Visual.IsVisibleProperty, "!AssignedUsers.Count");
            layout.Children.Add(emptyTeamText);

            layout.Children.Add(CreateSeparator());
            layout.Children.Add(CreateSectionHeader("Recurrence"));

            var repeatField = new StackPanel { Spacing = 4 };
            repeatField.Children.Add(CreateFieldLabel("Repeat"));
            repeatField.Children.Add(CreateComboBox("RecurrenceOptions", "SelectedRecurrence"));
            layout.Children.Add(repeatField);

            var daysField = new StackPanel { Spacing = 4 };
            BindPath(daysField, Visual.IsVisibleProperty, "IsWeeklyRecurrence");
            daysField.Children.Add(CreateFieldLabel("Days of week"));
            var daysPanel = new WrapPanel();
            daysPanel.Children.Add(CreateDayToggle("Sun", "RepeatOnSunday"));
            daysPanel.Children.Add(CreateDayToggle("Mon", "RepeatOnMonday"));
            daysPanel.Children.Add(CreateDayToggle("Tue", "RepeatOnTuesday"));
            daysPanel.Children.Add(CreateDayToggle("Wed", "RepeatOnWednesday"));
            daysPanel.Children.Add(CreateDayToggle("Thu", "RepeatOnThursday"));
            daysPanel.Children.Add(CreateDayToggle("Fri", "RepeatOnFriday"));
            daysPanel.Children.Add(CreateDayToggle("Sat", "RepeatOnSaturday"));
            daysField.Children.Add(daysPanel);
            layout.Children.Add(daysField);

            var endDateField = CreateTextField("End date (optional)", "RecurrenceEndDate", "YYYY-MM-DD");
            BindPath(endDateField, Visual.IsVisibleProperty, "HasRecurrence");
            layout.Children.Add(endDateField);

            var actionGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 16)
            };

            var createText = new TextBlock { Text = "Create Shift", HorizontalAlignment = HorizontalAlignment.Center };
            BindPath(createText, Visual.IsVisibleProperty, "!IsEditMode");
            var saveText = new TextBlock { Text = "Save Changes", HorizontalAlignment = HorizontalAlignment.Center };
            BindPath(saveText, Visual.IsVisibleProperty, "IsEditMode");
            var createButton = new Button
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(0, 12, 0, 12),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new Panel { Children = { createText, saveText } }
            };
            Grid.SetColumn(createButton, 0);
            BindPath(createButton, Button.CommandProperty, "SaveCommand");
            BindResource(createButton, TemplatedControl.BackgroundProperty, "PrimaryBrush");
            BindResource(createButton, TemplatedControl.ForegroundProperty, "TextOnPrimaryBrush");
            actionGrid.Children.Add(createButton);

            var deleteButton = new Button
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(8, 0, 0, 0),
                Content = new TextBlock { Text = "Delete" }
            };
            Grid.SetColumn(deleteButton, 1);
            BindPath(deleteButton, Button.CommandProperty, "DeleteCommand");
            BindResource(deleteButton, TemplatedControl.BackgroundProperty, "ErrorBrush");
            BindResource(deleteButton, TemplatedControl.ForegroundProperty, "TextOnPrimaryBrush");
            BindPath(deleteButton, Visual.IsVisibleProperty, "IsEditMode");
            actionGrid.Children.Add(deleteButton);
            layout.Children.Add(actionGrid);
        }

        private static Control CreateSummaryCard()
        {
            var card = new Border();
            BindResource(card, Border.PaddingProperty, "SpacingLarge");
            BindResource(card, Border.CornerRadiusProperty, "RadiusLarge");
            BindResource(card, Border.BackgroundProperty, "CardBackgroundBrush");
            // The whole card is hidden in create mode, so unsaved Title, Date and TimeRange values
            // never show here.
            BindPath(card, Visual.IsVisibleProperty, "IsEditMode");

            // The Auto, star and Auto columns hold the icon, the stretching text block and the
            // badge, so a long title squeezes only the middle column.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            card.Child = grid;

            var icon = new MaterialIcon { Kind = MaterialIconKind.CalendarClock, Width = 22, Height = 22 };
            BindResource(icon, TemplatedControl.ForegroundProperty, "TextOnPrimaryBrush");
            // A corner radius of 24 is half the 48-pixel width and height, so the border draws as
            // a circle behind the 22-pixel icon.
            var avatar = new Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new CornerRadius(24),
                VerticalAlignment = VerticalAlignment.Center,
                Child = icon
            };
            Grid.SetColumn(avatar, 0);
            BindResource(avatar, Border.BackgroundProperty, "PrimaryBrush");
            grid.Children.Add(avatar);

            var summary = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(summary, 1);
            var titleText = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
            BindPath(titleText, TextBlock.TextProperty, "Title");
            BindResource(titleText, TextBlock.ForegroundProperty, "TextBrush");
            summary.Children.Add(titleText);

            var timeLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var dateText = new TextBlock { FontSize = 12 };
            BindPath(dateText, TextBlock.TextProperty, "Date");
            BindResource(dateText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            timeLine.Children.Add(dateText);
            var dotText = new TextBlock { Text = "·", FontSize = 12 };
            BindResource(dotText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            timeLine.Children.Add(dotText);
            var rangeText = new TextBlock { FontSize = 12 };
            BindPath(rangeText, TextBlock.TextProperty, "TimeRange");
            BindResource(rangeText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            timeLine.Children.Add(rangeText);
            summary.Children.Add(timeLine);
            grid.Children.Add(summary);

            // The Auto column sizes to its visible content, so it takes no width while IsRecurring
            // hides the badge.
            var badgeHost = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(badgeHost, 2);
            var badgeText = new TextBlock { Text = "Recurring", FontSize = 10, FontWeight = FontWeight.SemiBold };
            BindResource(badgeText, TextBlock.ForegroundProperty, "TextOnPrimaryBrush");
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                Child = badgeText
            };
            BindPath(badge, Visual.IsVisibleProperty, "IsRecurring");
            BindResource(badge, Border.BackgroundProperty, "PrimaryBrush");
            badgeHost.Children.Add(badge);
            grid.Children.Add(badgeHost);

            return card;
        }

        /// <summary>
        /// The banner shows only while the bound string has text. StringConverters.IsNotNullOrEmpty
        /// turns both null and "" into false. The same brush key colours a faint background and
        /// full-strength text. wrap is true for the error banner and false for the success banner.
        /// </summary>
        private static Control CreateMessagePanel(string path, string brushKey, bool wrap)
        {
            var panel = new Panel();
            BindPath(panel, Visual.IsVisibleProperty, path, StringConverters.IsNotNullOrEmpty);

            // The 0.15 opacity affects only this border. The TextBlock is a sibling in the Panel,
            // not a child, so the text stays fully opaque.
            var background = new Border { Opacity = 0.15 };
            BindResource(background, Border.BackgroundProperty, brushKey);
            BindResource(background, Border.CornerRadiusProperty, "RadiusMedium");
            panel.Children.Add(background);

            var text = new TextBlock { FontSize = 14, Margin = new Thickness(16, 10, 16, 10) };
            if (wrap)
            {
                text.TextWrapping = TextWrapping.Wrap;
            }
            BindPath(text, TextBlock.TextProperty, path);
            BindResource(text, TextBlock.ForegroundProperty, brushKey);
            panel.Children.Add(text);

            return panel;
        }

        private static TextBlock CreateSectionHeader(string text)
        {
            var header = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold };
            BindResource(header, TextBlock.ForegroundProperty, "TextBrush");
            return header;
        }

        private static TextBlock CreateFieldLabel(string text)
        {
            var label = new TextBlock { Text = text, FontSize = 12 };
            BindResource(label, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            return label;
        }

        /// <summary>
        /// Returns the whole StackPanel, so callers can set the grid column, margin or visibility
        /// on the label and box together, as with the end-date field.
        /// </summary>
        private static StackPanel CreateTextField(string label, string path, string watermark)
        {
            var field = new StackPanel { Spacing = 4 };
            field.Children.Add(CreateFieldLabel(label));
            var input = new TextBox { Watermark = watermark };
            BindPath(input, TextBox.TextProperty, path);
            field.Children.Add(input);
            return field;
        }

        /// <summary>
        /// No binding mode is set here, so SelectedItem uses its default TwoWay mode and the user's
        /// choice is written back to the selected path.
        /// </summary>
        private static ComboBox CreateComboBox(string itemsPath, string selectedPath)
        {
            var comboBox = new ComboBox();
            BindPath(comboBox, ItemsControl.ItemsSourceProperty, itemsPath);
            BindPath(comboBox, SelectingItemsControl.SelectedItemProperty, selectedPath);
            return comboBox;
        }

        private static Border CreateSeparator()
        {
            var separator = new Border { Height = 1, Margin = new Thickness(0, 4, 0, 4) };
            BindResource(separator, Border.BackgroundProperty, "BorderBrush");
            return separator;
        }

        private static ToggleButton CreateDayToggle(string text, string path)
        {
            var toggle = new ToggleButton
            {
                Content = text,
                MinWidth = 40,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(2),
                FontSize = 11
            };
            BindPath(toggle, ToggleButton.IsCheckedProperty, path);
            return toggle;
        }

        /// <summary>
        /// With no Source, the path resolves against the DataContext. A leading "!" negates the
        /// value as a boolean. For "!AssignedUsers.Count", a count of 0 gives true and shows the
        /// empty-team text, while a count of 3 gives false and hides it.
        /// </summary>
        private static void BindPath(Control target, AvaloniaProperty property, string path, IValueConverter? converter = null)
        {
            target.Bind(property, new Binding(path) { Converter = converter });
        }

        /// <summary>
        /// GetResourceObservable resolves the key from the control's place in the tree. It pushes a
        /// new value whenever that resource changes, for example on a theme switch, so brushes and
        /// spacing stay current without rebuilding the view.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}

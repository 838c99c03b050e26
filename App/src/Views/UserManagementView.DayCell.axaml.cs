/*
 * Builds, in code, the Avalonia control tree for one day cell of a month calendar and for the
 * chips that list shifts inside it. BuildViewTree layers two conditional backgrounds beneath the
 * day label, shift list and overflow label, all bound to properties of the cell's data context.
 * Each shift item is rendered by BuildChipTemplate through a FuncDataTemplate. Colors and radii
 * are attached through BindResource by resource key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Material.Icons;
using App.Models;
using App.Services;
using App.Helpers;

namespace App.Views;

public partial class UserManagementView : UserControl
{
    private partial class CalendarViewBuilders
    {
        // Day cell of the month calendar.
        public static object BuildViewTree(IServiceProvider serviceProvider)
        {
            var cell = new Border
            {
                MinHeight = 52d,
            };
            BindResource(cell, Border.BorderBrushProperty, "BorderBrush");
            cell.BorderThickness = new Thickness(0.5, 0.5, 0.5, 0.5);
            BindResource(cell, Border.CornerRadiusProperty, "RadiusSmall");
            // Opacity is set on the outer border, so the backgrounds and all text fade together
            // according to the bound CellOpacity.
            cell.Bind(Visual.OpacityProperty, new Binding("CellOpacity"));

            // A Panel stacks its children in the same area in order, so the backgrounds added
            // first sit beneath the content added last; adding content earlier would hide it
            // behind them.
            var layers = new Panel();
            cell.Child = layers;

            var todayBackground = new Border();
            BindResource(todayBackground, Border.BackgroundProperty, "CalendarTodayBackgroundBrush");
            BindResource(todayBackground, Border.CornerRadiusProperty, "RadiusSmall");
            todayBackground.Bind(Visual.IsVisibleProperty, new Binding("IsToday"));
            layers.Children.Add(todayBackground);

            // When IsToday and IsOtherMonth are both true, both backgrounds show and this one is
            // drawn on top, since it is added later.
            var otherMonthBackground = new Border();
            BindResource(otherMonthBackground, Border.BackgroundProperty, "CalendarOtherMonthBackgroundBrush");
            BindResource(otherMonthBackground, Border.CornerRadiusProperty, "RadiusSmall");
            otherMonthBackground.Bind(Visual.IsVisibleProperty, new Binding("IsOtherMonth"));
            layers.Children.Add(otherMonthBackground);

            var content = new StackPanel
            {
                Spacing = 1d,
                Margin = new Thickness(2d, 2d, 2d, 2d),
            };
            layers.Children.Add(content);

            var dayLabels = new Panel();
            content.Children.Add(dayLabels);

            // The two day labels share DayLabel and one Panel slot; IsToday and !IsToday make
            // exactly one visible, so only today's number is bold and uses PrimaryBrush.
            var todayLabel = new TextBlock();
            todayLabel.Bind(TextBlock.TextProperty, new Binding("DayLabel"));
            todayLabel.FontSize = 10d;
            todayLabel.FontWeight = FontWeight.Bold;
            todayLabel.Bind(Visual.IsVisibleProperty, new Binding("IsToday"));
            BindResource(todayLabel, TextBlock.ForegroundProperty, "PrimaryBrush");
            dayLabels.Children.Add(todayLabel);

            var dayLabel = new TextBlock();
            dayLabel.Bind(TextBlock.TextProperty, new Binding("DayLabel"));
            dayLabel.FontSize = 10d;
            dayLabel.Bind(Visual.IsVisibleProperty, new Binding("!IsToday"));
            dayLabels.Children.Add(dayLabel);

            var shifts = new ItemsControl();
            shifts.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleShifts"));
            // The template ignores its item and builds a new chip per shift; the chip's
            // DisplayChip binding resolves against the ShiftRecord that the ItemsControl sets as
            // its data context.
            shifts.ItemTemplate = new FuncDataTemplate<ShiftRecord>(
                (_, _) => (Control)BuildChipTemplate(serviceProvider));
            content.Children.Add(shifts);

            var extraLabel = new TextBlock();
            extraLabel.Bind(TextBlock.TextProperty, new Binding("ExtraLabel"));
            extraLabel.FontSize = 8d;
            // Visibility follows HasMoreThanThree alone, not whether ExtraLabel holds any text.
            extraLabel.Bind(Visual.IsVisibleProperty, new Binding("HasMoreThanThree"));
            BindResource(extraLabel, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            content.Children.Add(extraLabel);

            return cell;
        }

        // Compact label for one shift inside a day cell.
        public static object BuildChipTemplate(IServiceProvider serviceProvider)
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(2d, 2d, 2d, 2d),
                Padding = new Thickness(2d, 0d, 2d, 0d),
                Margin = new Thickness(0d, 1d, 0d, 1d),
            };
            BindResource(chip, Border.BackgroundProperty, "CalendarChipBackgroundBrush");

            var text = new TextBlock();
            chip.Child = text;
            text.Bind(TextBlock.TextProperty, new Binding("DisplayChip"));
            text.FontSize = 8d;
            BindResource(text, TextBlock.ForegroundProperty, "CalendarChipForegroundBrush");
            // Long chip text is cut with an ellipsis rather than widening the cell.
            text.TextTrimming = TextTrimming.CharacterEllipsis;

            return chip;
        }
    }
}

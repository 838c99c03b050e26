/*
 * Builds a data template for ShiftRecord items whose view is produced by calling the BuildView
 * delegate rather than being built in advance.
 */
using App.Models;
using App.ViewModels;
using App.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using System;

namespace App.Views
{
    public partial class UserManagementView : UserControl
    {
        private partial class CalendarViewBuilders
        {
            public static object BuildDataTemplate(IServiceProvider serviceProvider)
            {
                // Each call returns a new template, and DataType limits its use to ShiftRecord
                // data.
                return new DataTemplate
                {
                    DataType = typeof(ShiftRecord),
                    Content = new Func<IServiceProvider, object>(BuildView)
                };
            }
        }
    }
}

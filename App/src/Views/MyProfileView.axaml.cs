/*
 * Sets up the profile view: after its markup loads, four named lists get item templates whose
 * controls come from ProfileLayoutBuilder, and static helpers read refresh commands from a data
 * context.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using App.ViewModels;

namespace App.Views
{
    public partial class MyProfileView : UserControl
    {
        public MyProfileView()
        {
            // Must run before the template assignments, because it creates the named lists they
            // reference.
            InitializeComponent();
            // Each template discards the item and its scope, passing null to the builder, so every
            // item gets the same freshly built layout.
            StoresList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProfileLayoutBuilder.BuildLayout(null));
            StoreGroupsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProfileLayoutBuilder.BuildView(null!));
            ZonesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProfileLayoutBuilder.BuildContent(null!));
            OrganizationChoicesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProfileLayoutBuilder.BuildProfileContent(null!));
        }

        /// <summary>
        /// Returns null when the data context is null or isn't a MyProfileViewModel, so callers
        /// must handle a missing command.
        /// </summary>
        internal static IAsyncRelayCommand? ResolveStoresRefreshCommand(object? dataContext)
        {
            return (dataContext as global::App.ViewModels.MyProfileViewModel)?.RefreshStoresCommand;
        }

        internal static IAsyncRelayCommand? ResolveStoreGroupsRefreshCommand(object? dataContext)
        {
            return (dataContext as global::App.ViewModels.MyProfileViewModel)?.RefreshStoreGroupsCommand;
        }

        internal static IAsyncRelayCommand? ResolveZonesRefreshCommand(object? dataContext)
        {
            return (dataContext as global::App.ViewModels.MyProfileViewModel)?.RefreshZonesCommand;
        }
    }
}

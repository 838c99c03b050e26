/*
 * Builds the user management view as an Avalonia user control whose constructor only loads its
 * layout from the paired markup.
 */
using Avalonia.Controls;
using App.Logging;
using App.Models;
using App.Services;
using App.Services.Interfaces;
using Mapsui.UI.Avalonia;
using Avalonia.Input;
using App.ViewModels;
using Avalonia.Media;
using Avalonia.Threading;
using Mapsui.Utilities;
using App.Dialogs.CreateWorkShift;
using Microsoft.AspNetCore.Http;


namespace App.Views;

public partial class UserManagementView : UserControl
{
    public UserManagementView()
    {
        // Loads the paired XAML layout; without this call the control has no content and its named
        // elements stay unassigned.
        InitializeComponent();
    }
}

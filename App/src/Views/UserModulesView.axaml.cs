using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

/// <summary>
/// Per user, per module placement editor.
///
/// For each module, an admin chooses where it shows for that user:
/// on the dashboard, in the menu, both, or neither. Changes are
/// written back as they are made through the shared
/// ModulePlacementList control.
/// </summary>
public partial class UserModulesView : UserControl
{
    public UserModulesView()
    {
        // Loads the markup, whose bindings need a DataContext with IsLoadingModules,
        // ModulesErrorMessage and ModuleEditor.
        InitializeComponent();
    }
}

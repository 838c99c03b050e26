/*
 * Code-behind for a user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class ModulePlacementList : UserControl
{
    public ModulePlacementList()
    {
      // Must run before anything touches controls declared in the markup.
      InitializeComponent();
    }

  private void InitializeComponent()
        {
      AvaloniaXamlLoader.Load(this);
    }
}

/*
 * Avalonia user control whose content is loaded from its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class TagsView : UserControl
{
    public TagsView()
    {
        // Loading must happen here so child controls exist after construction.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

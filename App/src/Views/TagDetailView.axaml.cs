/*
 * Avalonia user control whose constructor loads its associated XAML markup through
 * AvaloniaXamlLoader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class TagDetailView : UserControl
{
    public TagDetailView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

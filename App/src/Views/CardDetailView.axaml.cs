/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class CardDetailView : UserControl
{
    public CardDetailView()
    {
        InitializeComponent();
    }
}

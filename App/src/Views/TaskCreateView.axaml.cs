/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class TaskCreateView : UserControl
{
    public TaskCreateView()
    {
        InitializeComponent();
    }
}

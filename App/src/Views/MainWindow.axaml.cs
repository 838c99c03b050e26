using Avalonia.Controls;

namespace App.Views;

/// <summary>The desktop window; its content is the shell, MainView, which inherits the MainViewModel.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}

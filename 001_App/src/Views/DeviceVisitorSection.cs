using global::Avalonia.Controls;
using global::Avalonia.Markup.Xaml;


namespace App.Views;

public class DeviceVisitorSection : UserControl
{
    public DeviceVisitorSection()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => TriggerLazyLoad();
        AttachedToVisualTree += (_, _) => TriggerLazyLoad();
    }

    private void TriggerLazyLoad()
    {
        (DataContext as ViewModels.DeviceDetailViewModel)?.EnsureVisitationLoaded();
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
    public void InitializeComponent(bool loadXaml = true) { if (!loadXaml) { return; } AvaloniaXamlLoader.Load(this); }
}

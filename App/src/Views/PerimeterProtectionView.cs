using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace App.Views
{
    public partial class PerimeterProtectionView : UserControl
    {
        public PerimeterProtectionView()
        {
            InitializeComponent();
        }
        
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.0.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}

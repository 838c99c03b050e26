/*
 * Avalonia user control whose constructor builds its content by loading the matching XAML markup
 * at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class VisitorCheckInView : UserControl
{
	public VisitorCheckInView()
	{
		// Without this load the control has no content from its XAML.
		InitializeComponent();
	}

	/// <summary>
	/// 加载并填充 'avares://App/Views/VisitorCheckInView.axaml' 中的 XAML。
	/// </summary>
	private void InitializeComponent()
	{
		global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
	}
}

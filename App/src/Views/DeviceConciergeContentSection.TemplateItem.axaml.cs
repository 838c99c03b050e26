/*
 * Builds a horizontal row showing a bound Name and a smaller, vertically centred IndustryLabel,
 * each coloured from a named resource brush.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace App.Views
{
	public partial class DeviceConciergeContentSection : UserControl
	{
		private partial class ViewBuilder
		{
			public static object BuildContent(IServiceProvider serviceProvider)
			{
				var panel = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 6d
				};

				var nameText = new TextBlock
				{
					FontSize = 12d
				};
				nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
				// Binding to the resource observable, rather than reading the brush once, lets the
				// colour follow later changes to the TextBrush resource.
				nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextBrush"));
				panel.Children.Add(nameText);

				// Centred vertically so the 10pt text sits mid-row beside the 12pt name.
				var industryText = new TextBlock
				{
					FontSize = 10d,
					VerticalAlignment = VerticalAlignment.Center
				};
				industryText.Bind(TextBlock.TextProperty, new Binding("IndustryLabel"));
				industryText.Bind(TextBlock.ForegroundProperty, industryText.GetResourceObservable("TextSecondaryBrush"));
				panel.Children.Add(industryText);

				return panel;
			}
		}
	}
}

/*
 * Supplies two factories, each returning a new TextBlock that ends overflowing text with an
 * ellipsis and shows one property of its data context.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using System;

// ReSharper disable once CheckNamespace
namespace App.Views;

public partial class DeviceModelEditorView : UserControl
{
    private static class XamlClosure_34
    {
        public static object BuildBoundTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The path resolves against the inherited DataContext, so the text tracks that item's
            // PartName.
            textBlock.Bind(TextBlock.TextProperty, new Binding("PartName"));
            return textBlock;
        }

        public static object BuildSecondBoundTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Same pattern as the first factory, but shows TemplateName.
            textBlock.Bind(TextBlock.TextProperty, new Binding("TemplateName"));
            return textBlock;
        }
    }
}

/*
 * Builds an Avalonia control theme for buttons that sets padding, uniform rounded corners, font
 * size, a fixed background and a one-pixel border, with the border and text brushes looked up as
 * resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace App.Views
{
    public partial class CustomerManagerView : UserControl
    {
        private partial class CustomerManagerLayoutBuilder
        {
            public static object BuildControlTheme(IServiceProvider provider)
            {
                // The target type limits the theme to Button; the setters use properties declared
                // on TemplatedControl, which Button inherits.
                var theme = new ControlTheme
                {
                    TargetType = typeof(Button)
                };
                theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12.0, 6.0, 12.0, 6.0)));
                theme.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(16.0, 16.0, 16.0, 16.0)));
                theme.Add(new Setter(TemplatedControl.FontSizeProperty, 13.0d));
                theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
                // A dynamic resource is resolved at runtime and updates when the resource under
                // this key changes.
                theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")));
                theme.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0, 1.0, 1.0, 1.0)));
                theme.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
                // Returned as object to the caller that asked for the theme.
                return theme;
            }
        }
    }
}

/*
 * Creates an Avalonia TextBlock whose text follows the Label property of the data context it
 * inherits.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace App.Views
{
    public partial class DataManagerView : UserControl
    {
        private partial class ContentBuilder
        {
            public static object BuildContent2(IServiceProvider serviceProvider)
            {
                var labelText = new TextBlock();
                // The Label path is looked up on the DataContext at runtime.
                labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
                return labelText;
            }
        }
    }
}

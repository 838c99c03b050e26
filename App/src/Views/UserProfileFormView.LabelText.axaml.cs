/*
 * Builds TextBlock controls whose text follows a Label property, with two identical factory
 * methods that each create a new control and set up its binding.
 */
namespace App.Views {
    public partial class UserProfileFormView : Avalonia.Controls.UserControl {
        private class ViewContentBuilder {
            public static object BuildLabelTextBlock(System.IServiceProvider serviceProvider) {
                Avalonia.Controls.TextBlock textBlock = new Avalonia.Controls.TextBlock();
                // The binding has no explicit source, so Label is looked up on the TextBlock's
                // DataContext, which is usually inherited from its parent.
                textBlock.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("Label"));
                return textBlock;
            }
            /// <summary>
            /// Gives callers a separate control instance with the same Label binding.
            /// </summary>
            public static object BuildLabelTextBlockCopy(System.IServiceProvider serviceProvider) {
                Avalonia.Controls.TextBlock textBlock = new Avalonia.Controls.TextBlock();
                textBlock.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("Label"));
                return textBlock;
            }
        }
    }
}

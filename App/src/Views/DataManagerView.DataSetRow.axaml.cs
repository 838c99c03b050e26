/*
 * Builds, in code, the visual tree for one data-set row: a round tinted icon, a text column, and a
 * status area that shows either an "installed" badge or an install button. All data bindings use
 * bare paths such as "Label" and "FullyInstalled", so they resolve against whatever DataContext
 * the returned row is given. Theme brushes and sizes come from resource lookups, which resolve
 * once the controls sit in a tree that holds those resources. The serviceProvider is only handed
 * to the markup extensions that produce localized text and the command binding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;
using App.Localization;
namespace App.Views {
  public partial class DataManagerView : UserControl {
    private partial class ContentBuilder {
      /// <summary>
      /// Each call returns a new, independent control tree, so one row can be built per item.
      /// </summary>
      public static object BuildContent(IServiceProvider serviceProvider) {
        var row = new Border();
        row.Padding = new Thickness(0, 10, 0, 10);
        // With a bottom-only border of thickness 1, stacked rows get a single divider line between
        // them instead of a doubled one.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("RowDividerBrush"));
        row.BorderThickness = new Thickness(0, 0, 0, 1);

        var grid = new Grid();
        row.Child = grid;
        // Column 0 is a fixed 44 px slot for the 36 px icon, column 2 is Auto and sizes to the
        // badge or button, and the Star column 1 takes whatever width is left; for example, a 400
        // px row with an 80 px button leaves 276 px for the text.
        grid.ColumnDefinitions = new ColumnDefinitions {
          new ColumnDefinition(new GridLength(44, GridUnitType.Pixel)),
          new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
          new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
        };

        var iconBorder = new Border();
        grid.Children.Add(iconBorder);
        Grid.SetColumn(iconBorder, 0);
        iconBorder.Width = 36;
        iconBorder.Height = 36;
        // A radius of 18 on a 36 x 36 border is half its size, which turns it into a circle.
        iconBorder.CornerRadius = new CornerRadius(18, 18, 18, 18);
        iconBorder.VerticalAlignment = VerticalAlignment.Center;
        var iconBackground = new SolidColorBrush();
        iconBackground.Bind(SolidColorBrush.ColorProperty, iconBorder.GetResourceObservable("PrimaryColor"));
        // The opacity sits on the background brush, not the border, so only the fill is a faint
        // tint while the icon keeps full PrimaryBrush strength.
        iconBackground.Opacity = 0.12;
        iconBorder.Background = iconBackground;

        var icon = new MaterialIcon();
        iconBorder.Child = icon;
        icon.Kind = (MaterialIconKind)5066;
        icon.Width = 18;
        icon.Height = 18;
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("PrimaryBrush"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var details = new StackPanel();
        grid.Children.Add(details);
        Grid.SetColumn(details, 1);
        details.Spacing = 2;
        details.VerticalAlignment = VerticalAlignment.Center;
        details.Margin = new Thickness(4, 0, 8, 0);

        var labelText = new TextBlock();
        details.Children.Add(labelText);
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        labelText.FontSize = 13;
        labelText.FontWeight = FontWeight.SemiBold;
        labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("TextBrush"));

        var typesText = new TextBlock();
        details.Children.Add(typesText);
        typesText.Bind(TextBlock.TextProperty, new Binding("TypesLabel"));
        typesText.FontSize = 11;
        typesText.TextWrapping = TextWrapping.Wrap;
        typesText.Bind(TextBlock.ForegroundProperty, typesText.GetResourceObservable("MetadataTextBrush"));
        // When TypesLabel is null or empty the line is hidden rather than shown as an empty block.
        typesText.Bind(Visual.IsVisibleProperty, new Binding("TypesLabel") { Converter = StringConverters.IsNotNullOrEmpty });

        var requiresText = new TextBlock();
        details.Children.Add(requiresText);
        requiresText.Bind(TextBlock.TextProperty, new Binding("RequiresLabel"));
        requiresText.FontSize = 11;
        requiresText.TextWrapping = TextWrapping.Wrap;
        requiresText.Bind(TextBlock.ForegroundProperty, requiresText.GetResourceObservable("MetadataTextBrush"));
        // RequiresLabel follows the same rule, so a row without requirements shows only the lines
        // it has.
        requiresText.Bind(Visual.IsVisibleProperty, new Binding("RequiresLabel") { Converter = StringConverters.IsNotNullOrEmpty });

        // A plain Panel stacks its children in the same cell; the badge and button bind to
        // FullyInstalled and its negation, so when that value is a bool only one of them is
        // visible.
        var statusPanel = new Panel();
        grid.Children.Add(statusPanel);
        Grid.SetColumn(statusPanel, 2);
        statusPanel.VerticalAlignment = VerticalAlignment.Center;

        var installedBadge = new Border();
        statusPanel.Children.Add(installedBadge);
        installedBadge.Padding = new Thickness(8, 3, 8, 3);
        installedBadge.CornerRadius = new CornerRadius(10, 10, 10, 10);
        installedBadge.Bind(Visual.IsVisibleProperty, new Binding("FullyInstalled"));
        installedBadge.Bind(Border.BackgroundProperty, installedBadge.GetResourceObservable("StatusSuccessSoftBackgroundBrush"));

        var installedText = new TextBlock();
        installedBadge.Child = installedText;
        installedText.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Installed").ProvideValue(serviceProvider));
        installedText.FontSize = 10;
        installedText.FontWeight = FontWeight.SemiBold;
        installedText.Bind(TextBlock.ForegroundProperty, installedText.GetResourceObservable("StatusSuccessSoftForegroundBrush"));

        var installButton = new Button();
        statusPanel.Children.Add(installButton);
        installButton.Classes.Add("primary");
        installButton.Bind(Visual.IsVisibleProperty, new Binding("!FullyInstalled"));
        installButton.Bind(TemplatedControl.PaddingProperty, installButton.GetResourceObservable("SpacingInput"));
        installButton.Bind(TemplatedControl.CornerRadiusProperty, installButton.GetResourceObservable("RadiusMedium"));
        installButton.FontSize = 12;
        installButton.FontWeight = FontWeight.SemiBold;
        installButton.Bind(ContentControl.ContentProperty, new LocalizeExtension("DataManager_Install").ProvideValue(serviceProvider));
        // "#Root" points at a control named Root, so the command is taken from that control's
        // DataContext, not from the row item's, and is looked up by reflection at run time.
        installButton.Bind(Button.CommandProperty, new ReflectionBindingExtension("#Root.DataContext.InstallSetCommand").ProvideValue(serviceProvider));
        // An empty Binding passes the row's own DataContext as the parameter, telling the shared
        // command which data set to install.
        installButton.Bind(Button.CommandParameterProperty, new Binding());

        return row;
      }
    }

  }
}

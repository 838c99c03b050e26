/*
 * Builds the signage section's whole visual tree in code and reads every value from the
 * DataContext's view model through string-path bindings. Visibility follows the view model's
 * flags: most blocks appear only once the screen is registered, and paired elements bind to a flag
 * and its "!" negation so exactly one of them shows. Colours, radii and padding come from live
 * resource lookups, so they follow resource changes. Separately, it watches the preview log
 * collection of the current view model and keeps its scroll viewer pinned to the newest line while
 * the user is near the bottom.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using App.ViewModels;

namespace App.Views;

/// <summary>
/// Digital-signage block shown on a managed device's configuration page:
/// registration status, screen settings, remote screen controls and the
/// telemetry the screen reports. It is driven by the
/// <see cref="DeviceSignageSectionViewModel"/> bound to the view's
/// DataContext.
/// </summary>
public partial class DeviceSignageSection : UserControl
{
    // Scroll the live preview down to the newest log line ONLY while the
    // user is already at (or near) the bottom — otherwise a user who has
    // scrolled up to read an earlier line would get yanked back down by
    // every new line the agent reports.
    private const double AutoScrollBottomTolerancePixels = 8d;
    /// <summary>
    /// Cached once the size-changed handler finds it; until then the log handler returns without
    /// scrolling.
    /// </summary>
    private ScrollViewer? _previewScrollViewer;
    /// <summary>
    /// The collection the handler is currently attached to, kept so it can be detached when the
    /// DataContext changes; without this, an old view model's logs would keep driving scrolls and a
    /// re-attach would add a second handler.
    /// </summary>
    private INotifyCollectionChanged? _previewLogs;

    public DeviceSignageSection()
    {
        InitializeComponent();
        // Fires on every DataContext change, including a change to null, so the subscription
        // always tracks the current view model.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Subscribe when the VM is ready, not during construction. Resetting
        // the collection (navigating between endpoints) is a detach+attach.
        if (_previewLogs is not null)
        {
            _previewLogs.CollectionChanged -= OnPreviewLogsChanged;
            _previewLogs = null;
        }
        // Any other DataContext, null included, leaves nothing subscribed, so auto-scroll stops
        // until a matching view model arrives.
        if (DataContext is DeviceSignageSectionViewModel vm)
        {
            _previewLogs = vm.Preview.Logs;
            _previewLogs.CollectionChanged += OnPreviewLogsChanged;
        }
    }

    private void OnPreviewLogsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The lookup runs only until it succeeds: first an enclosing ScrollViewer, otherwise one
        // inside the control. Later size changes skip it.
        if (_previewScrollViewer is null && e.Source is Control c)
            _previewScrollViewer = c.FindAncestorOfType<ScrollViewer>() ?? c.FindDescendantOfType<ScrollViewer>();
    }

    private void OnPreviewLogsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removals, replacements and moves never trigger a scroll; only new lines or a full reset
        // do.
        if (e.Action is not (NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)) return;
        // The check is queued at Background priority rather than run inside the collection event,
        // so that pending layout work can run first. The returned operation is discarded.
        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            var sv = _previewScrollViewer;
            if (sv is null) return;
            // The distance from the bottom is the extent minus the bottom edge of the viewport.
            // Example: extent 1000, offset 600 and viewport 392 give 8, which is within tolerance,
            // so it scrolls. With offset 500 the distance is 108, so the user's position is kept.
            if (sv.Extent.Height - (sv.Offset.Y + sv.Viewport.Height) <= AutoScrollBottomTolerancePixels)
                sv.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Children are added in display order: header, error text, status banner, the not-registered
    /// hint, settings, details, screen controls and the design controls. The error text and banner
    /// show only when their message is non-empty. The banner tint is a brush at 0.1 opacity whose
    /// colour follows the PrimaryColor resource. The divider above the screen controls hides
    /// together with them when the screen is not registered.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new StackPanel { Spacing = 14 };

        root.Children.Add(Divider());
        root.Children.Add(BuildHeader());

        var error = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        BindTo(error, TextBlock.TextProperty, "SignageErrorMessage");
        BindTo(error, Visual.IsVisibleProperty, "SignageErrorMessage", StringConverters.IsNotNullOrEmpty);
        UseResource(error, TextBlock.ForegroundProperty, "DestructiveAccentBrush");
        root.Children.Add(error);

        var banner = new Border { Padding = new Thickness(8, 6, 8, 6) };
        UseResource(banner, Border.CornerRadiusProperty, "RadiusMedium");
        BindTo(banner, Visual.IsVisibleProperty, "SignageStatusMessage", StringConverters.IsNotNullOrEmpty);
        var tint = new SolidColorBrush { Opacity = 0.1 };
        tint.Bind(SolidColorBrush.ColorProperty, banner.GetResourceObservable("PrimaryColor"));
        banner.Background = tint;
        var bannerText = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        BindTo(bannerText, TextBlock.TextProperty, "SignageStatusMessage");
        UseResource(bannerText, TextBlock.ForegroundProperty, "PrimaryBrush");
        banner.Child = bannerText;
        root.Children.Add(banner);

        var notRegistered = Caption(
            "Not registered yet — the panel registers itself when it first loads its kiosk URL (see the Kiosk card).", 12);
        notRegistered.TextWrapping = TextWrapping.Wrap;
        BindTo(notRegistered, Visual.IsVisibleProperty, "!IsSignageRegistered");
        root.Children.Add(notRegistered);

        root.Children.Add(BuildSettings());
        root.Children.Add(BuildDetails());

        var controlsDivider = Divider();
        BindTo(controlsDivider, Visual.IsVisibleProperty, "IsSignageRegistered");
        root.Children.Add(controlsDivider);

        root.Children.Add(BuildScreenControl());
        root.Children.Add(Divider());
        root.Children.Add(new DeviceDesignControls());

        Content = root;
    }

    private static Grid BuildHeader()
    {
        // The star middle column takes the spare width, pushing the status badges to the right
        // edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(title, 0);
        var icon = new MaterialIcon
        {
            Kind = (MaterialIconKind)4643,
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        UseResource(icon, TemplatedControl.ForegroundProperty, "PrimaryBrush");
        title.Children.Add(icon);
        var heading = Heading("Digital Signage", 15);
        heading.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(heading);
        var busy = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 80,
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The indeterminate bar appears only while IsSignageLoading is true.
        BindTo(busy, Visual.IsVisibleProperty, "IsSignageLoading");
        title.Children.Add(busy);
        header.Children.Add(title);

        // Both badges sit stacked in the same Panel, and their opposite bindings mean only one is
        // visible. The whole panel hides until the screen is registered.
        var status = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(status, 2);
        BindTo(status, Visual.IsVisibleProperty, "IsSignageRegistered");
        status.Children.Add(StatusBadge("Online", "IsSignageOnline",
            "StatusSuccessSoftBackgroundBrush", "StatusSuccessSoftForegroundBrush"));
        status.Children.Add(StatusBadge("Offline", "!IsSignageOnline",
            "StatusErrorSoftBackgroundBrush", "StatusErrorSoftForegroundBrush"));
        header.Children.Add(status);

        return header;
    }

    /// <summary>
    /// A pill-shaped label whose colours come from the given resource keys. visiblePath may carry a
    /// "!" prefix to show the badge when the flag is false.
    /// </summary>
    private static Border StatusBadge(string text, string visiblePath, string backgroundKey, string foregroundKey)
    {
        var badge = new Border { Padding = new Thickness(10, 5, 10, 5) };
        UseResource(badge, Border.CornerRadiusProperty, "RadiusLarge");
        BindTo(badge, Visual.IsVisibleProperty, visiblePath);
        UseResource(badge, Border.BackgroundProperty, backgroundKey);
        var label = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold };
        UseResource(label, TextBlock.ForegroundProperty, foregroundKey);
        badge.Child = label;
        return badge;
    }

    private StackPanel BuildSettings()
    {
        var settings = new StackPanel { Spacing = 10 };
        // The whole settings block is hidden for unregistered screens.
        BindTo(settings, Visual.IsVisibleProperty, "IsSignageRegistered");

        settings.Children.Add(Heading("Screen settings", 13));
        settings.Children.Add(TextField("Name", "SignageScreenName", "Screen name"));
        settings.Children.Add(TextField("Location", "SignageScreenLocation", "e.g. Main entrance"));
        // Each dropdown takes its options and its selection from two view model properties named
        // here.
        settings.Children.Add(ChoiceField("Orientation", "SignageOrientationOptions", "SelectedSignageOrientation",
            "Select orientation…",
            new FuncDataTemplate<SignageChoice>((choice, _) => BuildTextBlock())));
        settings.Children.Add(ChoiceField("Transition", "SignageTransitionOptions", "SelectedSignageTransition",
            "Select transition…",
            new FuncDataTemplate<SignageChoice>((choice, _) => BuildTextBlockVariant2())));
        settings.Children.Add(ChoiceField("Video profile", "SignageVideoProfileOptions", "SelectedSignageVideoProfile",
            "Select video profile…",
            new FuncDataTemplate<SignageChoice>((choice, _) => BuildTextBlockVariant3())));

        var weather = new StackPanel { Spacing = 4 };
        weather.Children.Add(Caption("Weather location", 12));
        var weatherHint = Caption("Sets the screen's location so weather-conditioned slides can use it.", 11);
        weatherHint.TextWrapping = TextWrapping.Wrap;
        weather.Children.Add(weatherHint);
        // TextBox.Text binds two-way by default, so typing writes straight back to SignagePlace;
        // MaxLength caps input at 120 characters.
        weather.Children.Add(BindTo(new TextBox { Watermark = "Place, e.g. Oslo", MaxLength = 120, FontSize = 13 },
            TextBox.TextProperty, "SignagePlace"));

        // Two equal columns; the 4-pixel inner margins on each side leave an 8-pixel gap between
        // latitude and longitude.
        var coordinates = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var latitude = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 4, 0) };
        Grid.SetColumn(latitude, 0);
        latitude.Children.Add(Caption("Latitude", 11));
        // The watermark only hints at the range; nothing here enforces it. Problems surface
        // through SignageLocationError below.
        latitude.Children.Add(BindTo(new TextBox { Watermark = "-90 to 90", FontSize = 13 },
            TextBox.TextProperty, "SignageLatitude"));
        coordinates.Children.Add(latitude);
        var longitude = new StackPanel { Spacing = 4, Margin = new Thickness(4, 0, 0, 0) };
        Grid.SetColumn(longitude, 1);
        longitude.Children.Add(Caption("Longitude", 11));
        longitude.Children.Add(BindTo(new TextBox { Watermark = "-180 to 180", FontSize = 13 },
            TextBox.TextProperty, "SignageLongitude"));
        coordinates.Children.Add(longitude);
        weather.Children.Add(coordinates);

        var coordinateError = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        BindTo(coordinateError, TextBlock.TextProperty, "SignageLocationError");
        // Like the section error, this line takes no space unless the view model reports a
        // location error.
        BindTo(coordinateError, Visual.IsVisibleProperty, "SignageLocationError", StringConverters.IsNotNullOrEmpty);
        UseResource(coordinateError, TextBlock.ForegroundProperty, "DestructiveAccentBrush");
        weather.Children.Add(coordinateError);

        settings.Children.Add(weather);
        return settings;
    }

    /// <summary>
    /// Caption over a two-way-bound text box, with the same 120-character cap as the weather place.
    /// </summary>
    private static StackPanel TextField(string label, string path, string watermark)
    {
        var field = new StackPanel { Spacing = 4 };
        field.Children.Add(Caption(label, 12));
        field.Children.Add(BindTo(new TextBox { Watermark = watermark, MaxLength = 120, FontSize = 13 },
            TextBox.TextProperty, path));
        return field;
    }

    /// <summary>
    /// The placeholder shows while SelectedItem is null. The template controls how each option
    /// renders in the list and in the closed box.
    /// </summary>
    private static StackPanel ChoiceField(string label, string itemsPath, string selectedPath, string placeholder,
        IDataTemplate itemTemplate)
    {
        var field = new StackPanel { Spacing = 4 };
        field.Children.Add(Caption(label, 12));
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = placeholder,
            ItemTemplate = itemTemplate,
        };
        BindTo(combo, ItemsControl.ItemsSourceProperty, itemsPath);
        BindTo(combo, SelectingItemsControl.SelectedItemProperty, selectedPath);
        field.Children.Add(combo);
        return field;
    }

    private static StackPanel BuildDetails()
    {
        // Spacing is zero because each row supplies its own vertical padding.
        var details = new StackPanel { Spacing = 0 };
        BindTo(details, Visual.IsVisibleProperty, "IsSignageRegistered");
        // Only the first row draws a bottom border, giving one separator line between the two
        // rows.
        details.Children.Add(DetailRow("Config Version", "SignageConfigVersionText", true));
        details.Children.Add(DetailRow("Last Seen", "SignageLastSeenText", false));
        return details;
    }

    private static Border DetailRow(string label, string path, bool withBottomBorder)
    {
        var row = new Border { Padding = new Thickness(0, 8, 0, 8) };
        if (withBottomBorder)
        {
            UseResource(row, Border.BorderBrushProperty, "BorderBrush");
            row.BorderThickness = new Thickness(0, 0, 0, 1);
        }

        // Label and value split the width evenly, with the value right-aligned against the row's
        // edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var caption = Caption(label, 13);
        Grid.SetColumn(caption, 0);
        grid.Children.Add(caption);
        var value = new TextBlock { FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(value, 1);
        BindTo(value, TextBlock.TextProperty, path);
        UseResource(value, TextBlock.ForegroundProperty, "TextBrush");
        grid.Children.Add(value);

        row.Child = grid;
        return row;
    }

    /// <summary>
    /// Remote commands and reported telemetry, shown only for registered screens.
    /// </summary>
    private static StackPanel BuildScreenControl()
    {
        var control = new StackPanel { Spacing = 10 };
        BindTo(control, Visual.IsVisibleProperty, "IsSignageRegistered");

        control.Children.Add(Heading("Screen control", 13));

        var commands = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The button row and the "no commands" hint bind to HasScreenControls and its negation, so
        // exactly one of them is visible.
        BindTo(commands, Visual.IsVisibleProperty, "HasScreenControls");
        // Each button is shown by its own capability flag and invokes the view model command of
        // the given name.
        commands.Children.Add(CommandButton("Identify", (MaterialIconKind)1221, "CanIdentify", "IdentifyScreenCommand"));
        commands.Children.Add(CommandButton("Refresh", (MaterialIconKind)5632, "CanRefresh", "RefreshScreenCommand"));
        commands.Children.Add(CommandButton("Reload config", (MaterialIconKind)2006, "CanReloadConfig", "ReloadScreenConfigCommand"));
        commands.Children.Add(CommandButton("Clear cache", (MaterialIconKind)1194, "CanClearCache", "ClearScreenCacheCommand"));
        commands.Children.Add(CommandButton("Reboot", (MaterialIconKind)5705, "CanReboot", "RebootScreenCommand"));
        control.Children.Add(commands);

        var noCommands = Caption(
            "This screen hasn't advertised any remote commands yet — controls appear once it checks in.", 11);
        noCommands.TextWrapping = TextWrapping.Wrap;
        BindTo(noCommands, Visual.IsVisibleProperty, "!HasScreenControls");
        control.Children.Add(noCommands);

        var telemetry = new Border { Padding = new Thickness(10, 8, 10, 8) };
        UseResource(telemetry, Border.CornerRadiusProperty, "RadiusMedium");
        // The telemetry box appears only when the view model reports telemetry.
        BindTo(telemetry, Visual.IsVisibleProperty, "HasSignageTelemetry");
        UseResource(telemetry, Border.BackgroundProperty, "InfoBackgroundBrush");

        var rows = new StackPanel { Spacing = 6 };
        rows.Children.Add(InfoRow("Player build", "SignagePlayerBuildText"));
        rows.Children.Add(InfoRow("Uptime", "SignageUptimeText"));
        rows.Children.Add(InfoRow("Reported resolution", "SignageReportedResolutionText"));

        var mismatch = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The warning icon and text show only when HasSignageResolutionDrift is true.
        BindTo(mismatch, Visual.IsVisibleProperty, "HasSignageResolutionDrift");
        var warningIcon = new MaterialIcon
        {
            Kind = (MaterialIconKind)196,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        UseResource(warningIcon, TemplatedControl.ForegroundProperty, "DestructiveAccentBrush");
        mismatch.Children.Add(warningIcon);
        var warningText = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Text = "Reported resolution differs from the configured orientation.",
        };
        UseResource(warningText, TextBlock.ForegroundProperty, "DestructiveAccentBrush");
        mismatch.Children.Add(warningText);
        rows.Children.Add(mismatch);

        telemetry.Child = rows;
        control.Children.Add(telemetry);

        return control;
    }

    /// <summary>
    /// Shared button shape: "secondary" style class, padding and radius from resources, and a right
    /// and bottom margin that spaces buttons when the WrapPanel wraps them. A button whose flag is
    /// false is not visible, so it takes no room in the row.
    /// </summary>
    private static Button CommandButton(string text, MaterialIconKind kind, string visiblePath, string commandPath)
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 8, 4),
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        button.Classes.Add("secondary");
        UseResource(button, TemplatedControl.PaddingProperty, "SpacingInput");
        UseResource(button, TemplatedControl.CornerRadiusProperty, "RadiusMedium");
        BindTo(button, Visual.IsVisibleProperty, visiblePath);
        BindTo(button, Button.CommandProperty, commandPath);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new MaterialIcon { Kind = kind, Width = 16, Height = 16 });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        button.Content = content;
        return button;
    }

    private static Grid InfoRow(string label, string path)
    {
        // The label fills the remaining width and the value takes only its content width on the
        // right.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var caption = Caption(label, 12);
        Grid.SetColumn(caption, 0);
        row.Children.Add(caption);
        var value = new TextBlock { FontSize = 12 };
        Grid.SetColumn(value, 1);
        BindTo(value, TextBlock.TextProperty, path);
        UseResource(value, TextBlock.ForegroundProperty, "TextBrush");
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// A 1-pixel line filled with the BorderBrush resource.
    /// </summary>
    private static Border Divider()
    {
        var divider = new Border { Height = 1, Margin = new Thickness(0, 4, 0, 4) };
        return UseResource(divider, Border.BackgroundProperty, "BorderBrush");
    }

    private static TextBlock Heading(string text, double fontSize)
    {
        var heading = new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeight.SemiBold };
        return UseResource(heading, TextBlock.ForegroundProperty, "TextBrush");
    }

    private static TextBlock Caption(string text, double fontSize)
    {
        var caption = new TextBlock { Text = text, FontSize = fontSize };
        return UseResource(caption, TextBlock.ForegroundProperty, "TextSecondaryBrush");
    }

    /// <summary>
    /// The binding path resolves against the element's DataContext, so values follow whichever view
    /// model is current. The target is returned so calls can be nested inline.
    /// </summary>
    private static T BindTo<T>(T target, AvaloniaProperty property, string path, IValueConverter? converter = null)
        where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path) { Converter = converter });
        return target;
    }

    /// <summary>
    /// Binds the property to the resource's observable instead of reading it once, so the value
    /// updates whenever the resource changes or resolves later in the tree.
    /// </summary>
    private static T UseResource<T>(T target, AvaloniaProperty property, string key)
        where T : StyledElement
    {
        target.Bind(property, target.GetResourceObservable(key));
        return target;
    }
}

/*
 * Builds the alarms screen in code. It has two tabs, one for active alarms and one for a
 * filterable, paged list of all alarms, plus a floating refresh button, and every part binds by
 * path to properties of the DataContext. The static builders below assemble the control tree, and
 * the styles in AddStyles show either the desktop or the mobile filter toolbar depending on a
 * ':wide' class. On each Loaded the view model's active-alarm setup runs, but its async
 * initialization runs only on the first load. After that first load, size changes of the
 * AlarmsHeader grid re-split its flexible columns into pixel widths.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using App.Converters;
using App.Helpers;
using App.Models;
using App.Services;
using App.ViewModels;

namespace App.Views
{
    public partial class AlarmsView : UserControl
    {
        #region Fields

        /// <summary>
        /// Set only after the first InitializeAsync and column hookup have finished, so later
        /// Loaded events skip that one-time work.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Resolved from App.ServiceProvider. It stays null when no provider exists or the service
        /// is not registered, because the 'as' cast yields null.
        /// </summary>
        private readonly ITrapOverlayService? _overlayService;

        #endregion

        #region Constructor

        public AlarmsView()
        {
            // The service lookup runs before InitializeComponent and does not depend on the visual
            // tree.
            _overlayService = App.ServiceProvider?.GetService(typeof(ITrapOverlayService)) as ITrapOverlayService;

            InitializeComponent();
            AttachedToVisualTree += OnAttachedToVisualTree;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
            Loaded += AlarmsView_Loaded;

            // Only fills in a view model when nothing else has set one. If GetService finds no
            // AlarmsViewModel, DataContext stays null and AlarmsView_Loaded logs that case instead
            // of initializing.
            if (DataContext == null && App.ServiceProvider != null)
            {
                DataContext = App.ServiceProvider.GetService(typeof(AlarmsViewModel));
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// Builds the whole view into the given instance. The service provider is only passed on to
        /// the row templates of both lists, which build each row through ViewBuilder.
        /// </summary>
        private static void PopulateView(IServiceProvider serviceProvider, AlarmsView view)
        {
            ResponsiveHelper.SetObserve(view, true);
            // Binding through a dynamic resource, rather than assigning a brush, lets the
            // background follow later changes to the resource, such as a theme switch.
            BindResource(view, TemplatedControl.BackgroundProperty, "BackgroundSecondaryBrush");

            AddStyles(view);
            // Registered under a key in the view's resources so that templates built later can
            // look up the converter by that name.
            view.Resources["LocalDateTimeConverter"] = new LocalDateTimeConverter();

            var tabs = new TabControl();
            // The binding's default mode is used, so whether the view model sees tab changes
            // depends on SelectedIndex's default binding mode.
            BindPath(tabs, SelectingItemsControl.SelectedIndexProperty, "SelectedTabIndex");
            tabs.Items.Add(new TabItem { Header = "Active", Content = BuildActiveTab(serviceProvider) });
            tabs.Items.Add(new TabItem { Header = "All Alarms", Content = BuildAllAlarmsTab(serviceProvider) });

            // A single Grid cell holds both children, so the floating button is drawn over the tab
            // control rather than beside it.
            var root = new Grid();
            root.Children.Add(tabs);
            root.Children.Add(BuildFloatingButton());
            view.Content = root;

            // A fresh name scope is attached to the view and marked complete only after the whole
            // tree has been built.
            var nameScope = new NameScope();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        private static void AddStyles(AlarmsView view)
        {
            // The four toolbar styles work as pairs. By default the desktop toolbar is hidden and
            // the mobile one is shown, and when an ancestor UserControl carries the ':wide' class
            // the later style of each pair flips the visibility. Because the pairs are added in
            // this order, the later, more specific style wins whenever both match.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("desktop-filter-toolbar"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });
            view.Styles.Add(new Style(x => x.OfType<UserControl>().Class(":wide").Descendant().OfType<Border>().Class("desktop-filter-toolbar"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, true) }
            });
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("mobile-filter-toolbar"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, true) }
            });
            view.Styles.Add(new Style(x => x.OfType<UserControl>().Class(":wide").Descendant().OfType<Border>().Class("mobile-filter-toolbar"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });

            // Height 34 with corner radius 17 makes the filter inputs pill-shaped. The ComboBox
            // style below repeats the same sizes so both kinds of input line up in the toolbar.
            view.Styles.Add(new Style(x => x.OfType<TextBox>().Class("alarm-filter"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 34.0),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(17)),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("InputBorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });
            view.Styles.Add(new Style(x => x.OfType<TextBox>().Class("alarm-filter").Class(":focus"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.5))
                }
            });
            view.Styles.Add(new Style(x => x.OfType<TextBox>().Class("alarm-filter").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("InputHoverBorderBrush")) }
            });

            view.Styles.Add(new Style(x => x.OfType<ComboBox>().Class("alarm-filter"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 34.0),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(17)),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("InputBorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });
            view.Styles.Add(new Style(x => x.OfType<ComboBox>().Class("alarm-filter").Class(":focus"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.5))
                }
            });
            view.Styles.Add(new Style(x => x.OfType<ComboBox>().Class("alarm-filter").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("InputHoverBorderBrush")) }
            });

            // Only hover is styled for row buttons. This applies to any Button with the
            // 'alarm-row' class inside this view, including those produced by the row templates.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("alarm-row").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("RowHoverBackgroundBrush")) }
            });
        }

        private static Control BuildActiveTab(IServiceProvider serviceProvider)
        {
            // The template ignores both of its arguments and builds a fresh row per item. The row
            // gets its data through the DataContext that the items presenter sets to each Alarm.
            var list = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<Alarm>((_, _) => (Control)ViewBuilder.BuildView(serviceProvider))
            };
            BindPath(list, ItemsControl.ItemsSourceProperty, "ActiveAlarms");

            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel { Spacing = 0, Children = { list } }
            };
            // The scroller binds to the count and the empty panel binds to its negation, so for
            // any count exactly one of the two is shown. With zero alarms the scroller hides and
            // the empty message appears.
            BindPath(scroller, Visual.IsVisibleProperty, "ActiveAlarms.Count");

            var empty = CreateStatusPanel();
            BindPath(empty, Visual.IsVisibleProperty, "!ActiveAlarms.Count");
            empty.Children.Add(CreateIcon(MaterialIconKind.BellOffOutline, 36, false));
            empty.Children.Add(CreateStatusText("No active alarms"));

            var loading = CreateStatusPanel();
            BindPath(loading, Visual.IsVisibleProperty, "IsLoading");
            loading.Children.Add(CreateIcon(MaterialIconKind.Loading, 36, true));
            loading.Children.Add(CreateStatusText("Loading..."));

            // All three children share one Panel cell and overlap, so their visibility bindings
            // decide which one the user sees.
            return new Panel { Children = { scroller, empty, loading } };
        }

        private static Control BuildAllAlarmsTab(IServiceProvider serviceProvider)
        {
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            // The arguments set the toolbar class, the column layout, the spacing between label
            // and combo, the label font size, the combo minimum width, the combo font size and
            // whether a summary is shown. Both toolbars are always built, and only the ':wide'
            // styles decide which one is visible.
            grid.Children.Add(BuildFilterToolbar("desktop-filter-toolbar", "*,8,Auto,8,Auto,16,Auto", 6, 12, 100, 13, true));
            grid.Children.Add(BuildFilterToolbar("mobile-filter-toolbar", "*,8,Auto,8,Auto", 5, 11, 85, 12, false));

            var list = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<Alarm>((_, _) => (Control)ViewBuilder.BuildContent(serviceProvider))
            };
            BindPath(list, ItemsControl.ItemsSourceProperty, "Alarms");

            var moreSpinner = CreateIcon(MaterialIconKind.Loading, 24, true);
            BindPath(moreSpinner, Visual.IsVisibleProperty, "IsLoadingMore");

            var loadMore = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent,
                Padding = new Thickness(16, 8),
                Content = new TextBlock { Text = "Load more", FontSize = 13, FontWeight = FontWeight.SemiBold }
            };
            BindPath(loadMore, Button.CommandProperty, "LoadMoreCommand");
            BindPath(loadMore, Visual.IsVisibleProperty, "!IsLoadingMore");
            BindResource(loadMore, TemplatedControl.ForegroundProperty, "PrimaryBrush");

            // The outer panel hides entirely when HasMoreAlarms is false. Inside it, the spinner
            // and the Load more button swap on IsLoadingMore, so the button cannot be pressed
            // again while a page is loading.
            var more = new Panel { Margin = new Thickness(0, 8, 0, 16), Children = { moreSpinner, loadMore } };
            BindPath(more, Visual.IsVisibleProperty, "HasMoreAlarms");

            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel { Spacing = 0, Children = { list, more } }
            };
            Grid.SetRow(scroller, 1);
            BindPath(scroller, Visual.IsVisibleProperty, "Alarms.Count");
            grid.Children.Add(scroller);

            // Shares row 1 with the scroller and shows only when Alarms is empty. Its spinner and
            // text pair and its empty icon and text pair are bound to IsLoading and its negation,
            // so exactly one pair is visible.
            var status = CreateStatusPanel();
            Grid.SetRow(status, 1);
            BindPath(status, Visual.IsVisibleProperty, "!Alarms.Count");

            var spinner = CreateIcon(MaterialIconKind.Loading, 36, true);
            BindPath(spinner, Visual.IsVisibleProperty, "IsLoading");
            var loadingText = CreateStatusText("Loading...");
            BindPath(loadingText, Visual.IsVisibleProperty, "IsLoading");
            var emptyIcon = CreateIcon(MaterialIconKind.BellOffOutline, 36, false);
            BindPath(emptyIcon, Visual.IsVisibleProperty, "!IsLoading");
            var emptyText = CreateStatusText("No alarms found");
            BindPath(emptyText, Visual.IsVisibleProperty, "!IsLoading");

            status.Children.Add(spinner);
            status.Children.Add(loadingText);
            status.Children.Add(emptyIcon);
            status.Children.Add(emptyText);
            grid.Children.Add(status);

            return grid;
        }

        /// <summary>
        /// Every Grid.SetColumn call below assumes the 'columns' string puts star, spacer, Auto,
        /// spacer, Auto first. For example, "*,8,Auto,8,Auto" places search at column 0, Priority
        /// at 2 and Status at 4, with the 8-pixel columns as gaps. The summary goes to column 6, so
        /// showSummary should be true only with a seven-column layout like the desktop one.
        /// </summary>
        private static Border BuildFilterToolbar(string toolbarClass, string columns, double spacing,
            double labelSize, double comboWidth, double comboFontSize, bool showSummary)
        {
            var search = new TextBox { Watermark = "Search alarms...", FontSize = 13 };
            search.Classes.Add("alarm-filter");
            Grid.SetColumn(search, 0);
            // With the PropertyChanged trigger, each keystroke writes SearchText back to the view
            // model instead of waiting for focus to leave the box.
            BindPath(search, TextBox.TextProperty, "SearchText", BindingMode.TwoWay, UpdateSourceTrigger.PropertyChanged);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(columns),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(search);
            grid.Children.Add(BuildFilter("Priority:", "PriorityOptions", "SelectedPriority", 2, spacing, labelSize, comboWidth, comboFontSize));
            grid.Children.Add(BuildFilter("Status:", "StatusOptions", "SelectedStatus", 4, spacing, labelSize, comboWidth, comboFontSize));

            if (showSummary)
            {
                var summary = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(summary, 6);
                BindPath(summary, TextBlock.TextProperty, "SummaryText");
                BindResource(summary, TextBlock.ForegroundProperty, "TextSecondaryBrush");
                grid.Children.Add(summary);
            }

            // Only the bottom edge has a border, which draws a single divider line between the
            // toolbar and the list in row 1.
            var toolbar = new Border
            {
                Padding = new Thickness(8, 6),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid
            };
            toolbar.Classes.Add(toolbarClass);
            Grid.SetRow(toolbar, 0);
            BindResource(toolbar, Border.BorderBrushProperty, "BorderBrush");
            BindResource(toolbar, Border.BackgroundProperty, "FilterToolbarBackgroundBrush");
            return toolbar;
        }

        private static StackPanel BuildFilter(string label, string itemsPath, string selectedPath, int column,
            double spacing, double labelSize, double comboWidth, double comboFontSize)
        {
            var caption = new TextBlock { Text = label, FontSize = labelSize, VerticalAlignment = VerticalAlignment.Center };
            BindResource(caption, TextBlock.ForegroundProperty, "TextSecondaryBrush");

            var combo = new ComboBox { MinWidth = comboWidth, FontSize = comboFontSize };
            combo.Classes.Add("alarm-filter");
            BindPath(combo, ItemsControl.ItemsSourceProperty, itemsPath);
            // TwoWay lets a choice in the combo update the view model's selection, and lets a
            // selection set in code show up in the combo.
            BindPath(combo, SelectingItemsControl.SelectedItemProperty, selectedPath, BindingMode.TwoWay);

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = spacing,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { caption, combo }
            };
            Grid.SetColumn(panel, column);
            return panel;
        }

        /// <summary>
        /// A 56 by 56 button with corner radius 28, half its size, is drawn as a circle. The
        /// wrapping Border uses the same radius and carries the shadow, so the shadow follows the
        /// round shape.
        /// </summary>
        private static Control BuildFloatingButton()
        {
            var button = new Button
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(28),
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new MaterialIcon { Kind = MaterialIconKind.Refresh, Width = 24, Height = 24 }
            };
            button.Classes.Add("primary");
            BindPath(button, Button.CommandProperty, "RefreshCommand");

            var shadow = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 24, 24),
                CornerRadius = new CornerRadius(28),
                Child = button
            };
            BindResource(shadow, Border.BoxShadowProperty, "FloatingActionShadow");
            return shadow;
        }

        private static StackPanel CreateStatusPanel()
        {
            return new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8
            };
        }

        /// <summary>
        /// The 'spinner' flag only adds the 'loading-spinner' class and changes nothing else about
        /// the icon.
        /// </summary>
        private static MaterialIcon CreateIcon(MaterialIconKind kind, double size, bool spinner)
        {
            var icon = new MaterialIcon
            {
                Kind = kind,
                Width = size,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            if (spinner)
                icon.Classes.Add("loading-spinner");
            BindResource(icon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");
            return icon;
        }

        private static TextBlock CreateStatusText(string text)
        {
            var block = new TextBlock
            {
                Text = text,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            BindResource(block, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            return block;
        }

        /// <summary>
        /// Leaving mode and trigger at Default keeps each target property's own defaults. Callers
        /// pass values only where they need two-way or per-keystroke updates.
        /// </summary>
        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path,
            BindingMode mode = BindingMode.Default,
            UpdateSourceTrigger trigger = UpdateSourceTrigger.Default)
        {
            target.Bind(property, new Binding(path) { Mode = mode, UpdateSourceTrigger = trigger });
        }

        /// <summary>
        /// The key is looked up dynamically, so the property tracks later changes to that resource
        /// instead of copying its value once.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key));
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Loaded can fire again whenever the view is re-attached. The view model's active-alarm
        /// setup runs on every load, while the awaited initialization and the column hookup run
        /// only until _isLoaded becomes true.
        /// </summary>
        private async void AlarmsView_Loaded(object? sender, RoutedEventArgs e)
        {
            App.LogDebug($"AlarmsView_Loaded: _isLoaded={_isLoaded}, DataContext={DataContext?.GetType().Name}");

            // Always re-subscribe to ActiveAlarms for new CollectionChanged events,
            // but only do the heavyweight initial init once
            if (DataContext is AlarmsViewModel vm)
            {
                vm.InitializeActiveAlarms();
                if (!_isLoaded)
                {
                    App.LogDebug($"AlarmsView_Loaded: calling InitializeAsync");
                    await vm.InitializeAsync();
                    App.LogDebug($"AlarmsView_Loaded: InitializeAsync done, TotalCount={vm.TotalCount}, ActiveAlarms={vm.ActiveAlarms.Count}");
                    // Runs only after InitializeAsync completes, so the header columns are hooked
                    // up once per view instance.
                    ExpandColumnsToFillWidth();
                    _isLoaded = true;
                }
            }
            else
            {
                App.LogDebug($"AlarmsView_Loaded: DataContext is NOT AlarmsViewModel! Type={DataContext?.GetType().Name ?? "null"}");
            }
        }

        #endregion

        #region Column Expansion

        /// <summary>
        /// Does nothing when no Grid named AlarmsHeader is found. Otherwise, every later size
        /// change of the header recomputes the column widths; nothing resizes them before the first
        /// such change.
        /// </summary>
        private void ExpandColumnsToFillWidth()
        {
            var header = this.FindControl<Grid>("AlarmsHeader");
            if (header == null) return;

            header.SizeChanged += (_, _) => ResizeColumnsToFill(header);
        }

        /// <summary>
        /// Lower bound, in pixels, for the flexible columns on the pixel path.
        /// </summary>
        private const double MinColWidth = 40.0;

        /// <summary>
        /// The four flexible columns are weighted 1.5 : 2 : 3 : 2. The third one, Message, takes
        /// its ratio share, and the other three split the rest equally. Worked example at width
        /// 1000: available is 1000 − 193 = 807 and msgRaw is 807 / 8.5 × 3 ≈ 284.8. That leaves ≈
        /// 522.2, so each other column gets ≈ 174.1 and Message gets the remainder of ≈ 284.8.
        /// </summary>
        private void ResizeColumnsToFill(Grid header)
        {
            var totalWidth = header.Bounds.Width;
            // A zero width, seen before the first layout pass, leaves the columns unchanged.
            if (totalWidth <= 0) return;

            // Fixed columns: # (50) + priority (75) + status (40) = 165 + padding
            var fixedWidth = 165.0 + 28;

            // Flexible columns: Time, Router, Message, Trap Type
            var flexColumns = new ColumnDefinition[]
            {
                header.ColumnDefinitions[COL_TIME],
                header.ColumnDefinitions[COL_ROUTER],
                header.ColumnDefinitions[COL_MESSAGE],
                header.ColumnDefinitions[COL_TRAPTYPE]
            };

            // If pixel columns are below minimum, fall back to star ratios
            if (totalWidth / 4 < (MinColWidth + 12 + 12))
            {
                // Below a total width of 256 (4 × 64) the columns switch to star units, so the
                // Grid shares out whatever space it has in the same 1.5 : 2 : 3 : 2 proportions.
                var starWidths = new[] { 1.5, 2.0, 3.0, 2.0 };
                for (int i = 0; i < flexColumns.Length; i++)
                    flexColumns[i].Width = new GridLength(starWidths[i], GridUnitType.Star);
                return;
            }

            var available = totalWidth - fixedWidth;
            var ratios = new[] { 1.5, 2.0, 3.0, 2.0 };
            var ratioSum = ratios[0] + ratios[1] + ratios[2] + ratios[3];

            double msgRaw = available / ratioSum * ratios[2];
            double otherW = available - msgRaw;

            // Equalize the other 3 columns
            double eqW = otherW / 3;
            // Example at width 300: available is 107 and msgRaw is about 37.8. The other three
            // then share about 69.2, or 23.1 each, which is below 40. So each of them is raised to
            // 40 and Message is also set to 40.
            bool msgNeedsAdjust = eqW < MinColWidth;
            if (msgNeedsAdjust) eqW = MinColWidth;

            for (int i = 0; i < flexColumns.Length; i++)
                if (i != 2) flexColumns[i].Width = new GridLength(eqW, GridUnitType.Pixel);

            // Message column absorbs whatever is left
            double remainder = available - (eqW * 3);
            // Message falls back to MinColWidth when the other columns were raised or when the
            // leftover is under 40. Otherwise it takes exactly what remains after the three equal
            // columns.
            double msgW = (msgNeedsAdjust || remainder < MinColWidth) ? MinColWidth : remainder;

            // The third entry of flexColumns receives the remainder. Each column's position in
            // that array decides whether it gets an equal share or the remainder.
            flexColumns[2].Width = new GridLength(msgW, GridUnitType.Pixel);
        }

        #endregion
    }
}

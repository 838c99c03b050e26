/*
 * Code-behind for a tickets screen. It adds a delete swipe action to ticket rows and draws store
 * pins on a Mapsui map. Swipe controls are wired when the view attaches and again after each
 * layout pass, so rows created later also get the action, and a Tag marker stops any control from
 * being wired twice. Scrolling closes open swipe rows. When DataContext becomes a
 * TicketsViewModel, the view rebuilds the pin layer on its MapPinsUpdated event and sends map taps
 * on a pin to that store's tickets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using App.Helpers;
using App.Models;
using App.ViewModels;
using Material.Icons;
using System.Linq;

namespace App.Views;

public partial class TicketsView : UserControl
{
    /// <summary>
    /// Set once the OpenStreetMap tile layer has been added, so later pin updates add only the pin
    /// layer above it.
    /// </summary>
    private bool _mapInitialized;
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Kept so the MapPinsUpdated handler can be removed from the old view model when DataContext
    /// changes.
    /// </summary>
    private TicketsViewModel? _subscribedVm;

    public TicketsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Each layout pass re-runs wiring, so swipe rows created after attach also get the delete
        // action.
        LayoutUpdated += OnLayoutUpdated;
        WireSwipeControls();

        // Only the first ScrollViewer found below this view is tracked.
        _scrollViewer = this.FindDescendantOfType<ScrollViewer>();
        if (_scrollViewer != null)
        {
            _scrollViewer.ScrollChanged += OnScrollChanged;
        }
    }

    private void OnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        LayoutUpdated -= OnLayoutUpdated;
        if (_scrollViewer != null)
        {
            _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer = null;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        SwipeRevealControl.CloseAll();
    }

    private void OnLayoutUpdated(object? sender, System.EventArgs e)
    {
        WireSwipeControls();
    }

    // The delete swipe action is added to each ticket row here, only when CanManageTickets.
    private void WireSwipeControls()
    {
        // Nothing is tagged on this early return, so the controls can still be wired on a later
        // layout pass if permission or DataContext changes.
        if (DataContext is not TicketsViewModel vm || !vm.CanManageTickets)
            return;

        foreach (var child in this.GetLogicalDescendants())
        {
            if (child is not SwipeRevealControl swipeControl)
                continue;
            // Any non-null Tag counts as wired, whoever set it.
            if (swipeControl.Tag != null)
                continue; // already wired

            swipeControl.Tag = "wired";
            swipeControl.Actions.Add(new SwipeAction
            {
                Text = "Delete",
                Icon = MaterialIconKind.DeleteOutline,
                Background = global::App.Themes.ThemeBrushes.Get("DestructiveAccentBrush"),
                Tag = "delete",
            });
            swipeControl.RefreshActions();
            // The Tag check makes this subscription happen once per control.
            swipeControl.ActionInvoked += OnSwipeAction;
        }
    }

    private void OnSwipeAction(object? sender, SwipeActionEventArgs e)
    {
        if (e.Action.Tag is not "delete" || sender is not SwipeRevealControl swipeControl)
            return;

        // Permission is checked again when the action is invoked, since it may have changed after
        // the action was added.
        if (DataContext is not TicketsViewModel vm || !vm.CanManageTickets)
            return;

        if (swipeControl.DataContext is not TicketItem item)
            return;

        vm.AskDeleteTicketCommand.Execute(item);
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (_subscribedVm != null)
        {
            // Detaching the old view model keeps its pin updates from reaching this view.
            _subscribedVm.MapPinsUpdated -= OnMapPinsUpdated;
            _subscribedVm = null;
        }
        if (DataContext is TicketsViewModel vm)
        {
            vm.MapPinsUpdated += OnMapPinsUpdated;
            _subscribedVm = vm;
            // Removing before adding leaves exactly one OnMapInfo subscription, however many times
            // DataContext changes.
            MapControl.Map.Info -= OnMapInfo;
            MapControl.Map.Info += OnMapInfo;
        }
    }

    private void OnMapInfo(object? sender, Mapsui.MapInfoEventArgs e)
    {
        MapDebug.Log($"[TicketsMap] OnMapInfo fired. Feature={e.MapInfo?.Feature is not null}, Layer={e.MapInfo?.Layer?.Name}");
        if (DataContext is not TicketsViewModel vm) return;

        var feature = e.MapInfo?.Feature;
        if (feature is null) return;

        // Reads the attribute set when pins are built; only a string id leads to navigation.
        var storeId = feature["storeId"];
        MapDebug.Log($"[TicketsMap] Feature storeId='{storeId}' type={storeId?.GetType().Name}");

        if (storeId is string id)
        {
            vm.NavigateToStoreTicket(id);
        }
    }

    private void OnMapPinsUpdated()
    {
        if (DataContext is not TicketsViewModel vm) return;

        var map = MapControl.Map;

        // Initialize base map tile layer once
        if (!_mapInitialized)
        {
            map.Layers.Add(Mapsui.Tiling.OpenStreetMap.CreateTileLayer());
            _mapInitialized = true;
        }

        // Remove existing pin layer
        var existingPinLayer = map.Layers.FindLayer("StorePins").FirstOrDefault();
        if (existingPinLayer != null)
            map.Layers.Remove(existingPinLayer);

        // Build features from ViewModel pins
        var features = new System.Collections.Generic.List<Mapsui.IFeature>();
        foreach (var pin in vm.MapPins)
        {
            // Pin degrees are projected to spherical Mercator, the coordinate system of the
            // OpenStreetMap tile layer.
            var projected = Mapsui.Projections.SphericalMercator.FromLonLat(pin.Longitude, pin.Latitude);
            var point = new NetTopologySuite.Geometries.Point(projected.x, projected.y);
            var feature = new Mapsui.Nts.GeometryFeature(point);
            feature["name"] = pin.StoreName;
            feature["tickets"] = pin.TicketCount;
            feature["storeId"] = pin.StoreId;
            feature.Styles.Add(new Mapsui.Styles.SymbolStyle
            {
                Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromString(pin.PinColor)),
                Outline = new Mapsui.Styles.Pen(Mapsui.Styles.Color.White, 2),
                SymbolScale = 0.6
            });
            features.Add(feature);
        }

        MapDebug.Log($"[TicketsMap] Adding {features.Count} features to map");

        var pinLayer = new Mapsui.Layers.MemoryLayer
        {
            Name = "StorePins",
            Features = features,
            IsMapInfoLayer = true,
            Style = null
        };
        map.Layers.Add(pinLayer);

        // Zoom to fit all pins
        if (features.Count > 0)
        {
            var extent = pinLayer.Extent;
            if (extent != null)
            {
                // Grow pads every side by 30% of the width: an extent 1000 units wide becomes 1600
                // wide. With one pin the width is 0, so there is no padding.
                map.Navigator.ZoomToBox(extent.Grow(extent.Width * 0.3));
            }
        }
    }
}

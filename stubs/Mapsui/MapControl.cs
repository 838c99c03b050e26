// Stands in for the Mapsui packages (Mapsui, Mapsui.Nts, Mapsui.Tiling, Mapsui.Rendering.Skia,
// Mapsui.UI.Avalonia), which no registry here serves, and for the one NetTopologySuite type the
// app hands to Mapsui.Nts. Only the members the app uses: a map control that draws the point
// features of its layers (spherical-mercator metres projected linearly onto the control), fits a
// box with ZoomToBox and reports a tap through Map.Info. It fetches no tiles: the OpenStreetMap
// layer is an empty layer.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Mapsui.Rendering.Skia;

namespace Mapsui.UI.Avalonia
{
    public class MapControl : Control
    {
        private const double TapSlop = 8;
        private Point? _pressPoint;

        public MapControl()
        {
            ClipToBounds = true;
            Map.Changed += (_, _) => Dispatcher.UIThread.Post(InvalidateVisual);
        }

        public Map Map { get; } = new();

        /// <summary>
        /// Only point geometries of memory layers are drawn, each as a filled circle sized by its
        /// symbol style, whereas Mapsui's control also draws tile layers, lines, polygons and
        /// labels.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            MapRenderer.Render(context, Map, Bounds.Size);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            _pressPoint = e.GetPosition(this);
        }

        /// <summary>
        /// A press and release close together is the only gesture handled: this stub has no panning
        /// or zooming by drag, wheel or pinch, which Mapsui's control provides.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_pressPoint is not { } press) return;
            _pressPoint = null;
            var at = e.GetPosition(this);
            if (Math.Abs(at.X - press.X) > TapSlop || Math.Abs(at.Y - press.Y) > TapSlop) return;
            Map.RaiseInfo(MapRenderer.HitTest(Map, Bounds.Size, at));
        }
    }
}

namespace Mapsui.Rendering.Skia
{
    using Mapsui.Layers;
    using Mapsui.Nts;
    using Mapsui.Styles;

    /// <summary>Draws the map with Avalonia's DrawingContext and finds the feature under a point.</summary>
    public static class MapRenderer
    {
        private const double SymbolSize = 32;
        private const double MinSpan = 2000;

        public static void Render(DrawingContext context, Map map, Size size)
        {
            if (ViewBox(map) is not { } box) return;
            foreach (var (layer, feature, center, style) in Symbols(map, box, size))
            {
                var fill = style.Fill is { } f ? new SolidColorBrush(f.Color.ToAvalonia()) : null;
                var pen = style.Outline is { } o ? new global::Avalonia.Media.Pen(new SolidColorBrush(o.Color.ToAvalonia()), o.Width) : null;
                var r = SymbolSize * style.SymbolScale / 2;
                context.DrawEllipse(fill, pen, center, r, r);
            }
        }

        public static MapInfo HitTest(Map map, Size size, Point at)
        {
            var info = new MapInfo();
            if (ViewBox(map) is not { } box) return info;
            foreach (var (layer, feature, center, style) in Symbols(map, box, size))
            {
                var r = SymbolSize * style.SymbolScale / 2;
                if (layer.IsMapInfoLayer && Math.Abs(at.X - center.X) <= r && Math.Abs(at.Y - center.Y) <= r)
                {
                    // Later symbols are drawn on top, so the last hit wins.
                    info.Feature = feature;
                    info.Layer = layer;
                }
            }
            return info;
        }

        private static MRect? ViewBox(Map map)
        {
            var box = map.Navigator.Box;
            if (box == null)
                foreach (var layer in map.Layers)
                    box = box == null ? layer.Extent : layer.Extent == null ? box : box.Join(layer.Extent);
            return box;
        }

        private static IEnumerable<(ILayer Layer, IFeature Feature, Point Center, SymbolStyle Style)> Symbols(Map map, MRect box, Size size)
        {
            var spanX = Math.Max(box.Width, MinSpan);
            var spanY = Math.Max(box.Height, MinSpan);
            var scale = Math.Min(size.Width / spanX, size.Height / spanY);
            var (cx, cy) = ((box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2);
            foreach (var layer in map.Layers.OfType<MemoryLayer>())
                foreach (var feature in layer.Features)
                {
                    if (feature is not GeometryFeature { Geometry: NetTopologySuite.Geometries.Point p }) continue;
                    var style = feature.Styles.OfType<SymbolStyle>().FirstOrDefault() ?? layer.Style as SymbolStyle ?? new SymbolStyle();
                    var center = new Point(size.Width / 2 + (p.X - cx) * scale, size.Height / 2 - (p.Y - cy) * scale);
                    yield return (layer, feature, center, style);
                }
        }
    }
}

namespace Mapsui
{
    using Mapsui.Layers;

    public sealed class Map
    {
        public Map()
        {
            Layers.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
            Navigator.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public LayerCollection Layers { get; } = new();
        public Navigator Navigator { get; } = new();
        public event EventHandler<MapInfoEventArgs>? Info;
        internal event EventHandler? Changed;

        internal void RaiseInfo(MapInfo info) => Info?.Invoke(this, new MapInfoEventArgs { MapInfo = info });
    }

    public sealed class Navigator
    {
        internal MRect? Box { get; private set; }
        internal event EventHandler? Changed;

        public void ZoomToBox(MRect? box)
        {
            Box = box;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class MRect(double minX, double minY, double maxX, double maxY)
    {
        public double MinX { get; } = minX;
        public double MinY { get; } = minY;
        public double MaxX { get; } = maxX;
        public double MaxY { get; } = maxY;
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;

        public MRect Grow(double amount) => new(MinX - amount, MinY - amount, MaxX + amount, MaxY + amount);

        public MRect Join(MRect other) => new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
            Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
    }

    public interface IFeature
    {
        object? this[string key] { get; set; }
        ICollection<Styles.IStyle> Styles { get; }
        MRect? Extent { get; }
    }

    /// <summary>
    /// Holds only the hit feature and layer, whereas Mapsui's MapInfo also carries the screen and
    /// world positions of the tap.
    /// </summary>
    public sealed class MapInfo
    {
        public IFeature? Feature { get; set; }
        public ILayer? Layer { get; set; }
    }

    public sealed class MapInfoEventArgs : EventArgs
    {
        public MapInfo? MapInfo { get; init; }
    }
}

namespace Mapsui.Layers
{
    public interface ILayer
    {
        string Name { get; }
        MRect? Extent { get; }
        bool IsMapInfoLayer { get; }
    }

    public sealed class LayerCollection : IEnumerable<ILayer>
    {
        private readonly List<ILayer> _layers = new();
        internal event EventHandler? Changed;

        public void Add(ILayer layer)
        {
            _layers.Add(layer);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public bool Remove(ILayer layer)
        {
            var removed = _layers.Remove(layer);
            if (removed) Changed?.Invoke(this, EventArgs.Empty);
            return removed;
        }

        public IEnumerable<ILayer> FindLayer(string name) => _layers.Where(l => l.Name == name).ToList();

        public IEnumerator<ILayer> GetEnumerator() => _layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MemoryLayer : ILayer
    {
        public string Name { get; set; } = "";
        public IEnumerable<IFeature> Features { get; set; } = [];
        public bool IsMapInfoLayer { get; set; }
        public Styles.IStyle? Style { get; set; }

        public MRect? Extent
        {
            get
            {
                MRect? extent = null;
                foreach (var f in Features)
                    if (f.Extent != null) extent = extent == null ? f.Extent : extent.Join(f.Extent);
                return extent;
            }
        }
    }
}

namespace Mapsui.Tiling
{
    public static class OpenStreetMap
    {
        /// <summary>The stand-in fetches no tiles: the layer draws nothing.</summary>
        public static Layers.ILayer CreateTileLayer() => new Layers.MemoryLayer { Name = "OpenStreetMap" };
    }
}

namespace Mapsui.Projections
{
    public static class SphericalMercator
    {
        private const double Radius = 6378137;

        public static (double x, double y) FromLonLat(double lon, double lat)
        {
            var x = lon * Math.PI / 180 * Radius;
            var y = Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)) * Radius;
            return (x, y);
        }
    }
}

namespace Mapsui.Nts
{
    public sealed class GeometryFeature(NetTopologySuite.Geometries.Geometry? geometry) : IFeature
    {
        private readonly Dictionary<string, object?> _fields = new();

        public NetTopologySuite.Geometries.Geometry? Geometry { get; } = geometry;
        public ICollection<Styles.IStyle> Styles { get; } = new List<Styles.IStyle>();
        public MRect? Extent => Geometry is NetTopologySuite.Geometries.Point p ? new MRect(p.X, p.Y, p.X, p.Y) : null;

        public object? this[string key]
        {
            get => _fields.TryGetValue(key, out var v) ? v : null;
            set => _fields[key] = value;
        }
    }
}

namespace Mapsui.Styles
{
    public interface IStyle;

    public class SymbolStyle : IStyle
    {
        public Brush? Fill { get; set; }
        public Pen? Outline { get; set; }
        public double SymbolScale { get; set; } = 1;
    }

    public class Brush(Color color)
    {
        public Color Color { get; } = color;
    }

    public class Pen(Color color, double width = 1)
    {
        public Color Color { get; } = color;
        public double Width { get; } = width;
    }

    public readonly record struct Color(byte R, byte G, byte B, byte A = 255)
    {
        public static Color White => new(255, 255, 255);

        public static Color FromString(string color)
        {
            var c = global::Avalonia.Media.Color.Parse(color);
            return new Color(c.R, c.G, c.B, c.A);
        }

        internal global::Avalonia.Media.Color ToAvalonia() => global::Avalonia.Media.Color.FromArgb(A, R, G, B);
    }
}

namespace NetTopologySuite.Geometries
{
    public abstract class Geometry;

    public sealed class Point(double x, double y) : Geometry
    {
        public double X { get; } = x;
        public double Y { get; } = y;
    }
}

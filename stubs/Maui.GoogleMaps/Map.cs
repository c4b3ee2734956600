// Stand-in for the map renderer (package Onion.Maui.GoogleMaps): it draws nothing, but keeps what
// the app puts on the map, and its events are raised by the phone stand-in for a user's tap or drag.
using System.Collections.ObjectModel;
using Microsoft.Maui.Graphics;

namespace Maui.GoogleMaps
{
    /// <summary>
    /// Numbered as the package numbers it; the app casts a stored int.
    /// </summary>
    public enum MapType
    {
        Street = 0,
        Satellite = 1,
        Hybrid = 2
    }

    public enum PinType
    {
        Place
    }

    public class UiSettings
    {
        public bool MyLocationButtonEnabled { get; set; }
        public bool CompassEnabled { get; set; }
        public bool RotateGesturesEnabled { get; set; }
        public bool ZoomGesturesEnabled { get; set; }
        public bool MapToolbarEnabled { get; set; }
        public bool ZoomControlsEnabled { get; set; }
    }

    public class Map : View
    {
        public ObservableCollection<Pin> Pins { get; } = [];
        public ObservableCollection<Circle> Circles { get; } = [];
        public ObservableCollection<Polygon> Polygons { get; } = [];
        public ObservableCollection<Polyline> Polylines { get; } = [];
        public MapType MapType { get; set; }
        public bool MyLocationEnabled { get; set; }
        public UiSettings UiSettings { get; } = new();

        /// <summary>
        /// The region the map was last moved to.
        /// </summary>
        public MapSpan? Region { get; private set; }

        public event EventHandler<MapClickedEventArgs>? MapClicked;
        public event EventHandler<PinDragEventArgs>? PinDragStart;
        public event EventHandler<PinDragEventArgs>? PinDragEnd;

        /// <summary>
        /// This stub only records the span and ignores animate, unlike the package's map, which
        /// moves its camera to the span.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan, bool animate = true) => Region = mapSpan;

        public void SendMapClicked(Position point) => MapClicked?.Invoke(this, new MapClickedEventArgs(point));

        public void SendPinDragStart(Pin pin) => PinDragStart?.Invoke(this, new PinDragEventArgs(pin));

        public void SendPinDragEnd(Pin pin) => PinDragEnd?.Invoke(this, new PinDragEventArgs(pin));
    }

    public class MapClickedEventArgs(Position point) : EventArgs
    {
        public Position Point { get; } = point;
    }

    public class PinDragEventArgs(Pin pin) : EventArgs
    {
        public Pin Pin { get; } = pin;
    }

    public readonly struct Position(double latitude, double longitude)
    {
        public double Latitude { get; } = latitude;
        public double Longitude { get; } = longitude;

        public override string ToString() => FormattableString.Invariant($"{Latitude:0.######},{Longitude:0.######}");
    }

    public readonly struct Distance(double meters)
    {
        public double Meters { get; } = meters;
        public double Kilometers => Meters / 1000;

        public static Distance FromKilometers(double kilometers) => new(kilometers * 1000);
    }

    public class MapSpan
    {
        private MapSpan(Position center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public Position Center { get; }
        public Distance Radius { get; }

        /// <summary>
        /// This stub keeps only the centre and radius, whereas the package's MapSpan also works out
        /// the latitude and longitude degrees it spans.
        /// </summary>
        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new(center, radius);
    }

    /// <summary>
    /// An icon: a bundled image by name, or the default marker in a colour.
    /// </summary>
    public class BitmapDescriptor
    {
        public string? BundleName { get; init; }
        public Color? Color { get; init; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromBundle(string bundleName) => new() { BundleName = bundleName };

        public static BitmapDescriptor DefaultMarker(Color color) => new() { Color = color };
    }

    public class Pin
    {
        public string Label { get; set; } = string.Empty;
        public Position Position { get; set; }
        public PinType Type { get; set; }
        public BitmapDescriptor? Icon { get; set; }
        public int ZIndex { get; set; }
        public bool IsDraggable { get; set; }
        public object? Tag { get; set; }
    }

    public class Circle
    {
        public Position Center { get; set; }
        public Distance Radius { get; set; }
        public Color? StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
        public Color? FillColor { get; set; }
        public int ZIndex { get; set; }
        public object? Tag { get; set; }
    }

    public class Polyline
    {
        public IList<Position> Positions { get; } = [];
        public Color? StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
        public int ZIndex { get; set; }
        public object? Tag { get; set; }
    }

    public class Polygon
    {
        public IList<Position> Positions { get; } = [];
        public IList<Position[]> Holes { get; } = [];
        public Color? StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
        public Color? FillColor { get; set; }
        public int ZIndex { get; set; }
        public object? Tag { get; set; }
    }

    public static class AppHostBuilderExtensions
    {
        /// <summary>
        /// There is no map service here to hand the key to.
        /// </summary>
        public static MauiAppBuilder UseGoogleMaps(this MauiAppBuilder builder, string apiKey) => builder;
    }
}

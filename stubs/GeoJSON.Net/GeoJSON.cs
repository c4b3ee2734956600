// Stand-in for the GeoJSON.Net package (not served here): the GeoJSON types the app walks, read
// from real GeoJSON text by Newtonsoft.Json. Coordinates come as [longitude, latitude].
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net
{
    public enum GeoJSONObjectType
    {
        Point,
        MultiPoint,
        LineString,
        MultiLineString,
        Polygon,
        MultiPolygon,
        GeometryCollection,
        Feature,
        FeatureCollection
    }
}

namespace GeoJSON.Net.Feature
{
    public class FeatureCollection
    {
        [JsonProperty("features")]
        public List<Feature> Features { get; set; } = [];
    }

    public class Feature
    {
        [JsonProperty("geometry")]
        [JsonConverter(typeof(GeometryConverter))]
        public IGeometryObject? Geometry { get; set; }

        [JsonProperty("properties")]
        public IDictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
    }
}

namespace GeoJSON.Net.Geometry
{
    public interface IGeometryObject
    {
        GeoJSONObjectType Type { get; }
    }

    public interface IPosition
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    /// <summary>
    /// Equal when both coordinates are, so a ring's closing position repeats its first one.
    /// </summary>
    public record Position(double Latitude, double Longitude) : IPosition;

    public class Point(IPosition coordinates) : IGeometryObject
    {
        public GeoJSONObjectType Type => GeoJSONObjectType.Point;
        public IPosition Coordinates { get; } = coordinates;
    }

    public class MultiPoint(List<Point> coordinates) : IGeometryObject
    {
        public GeoJSONObjectType Type => GeoJSONObjectType.MultiPoint;
        public List<Point> Coordinates { get; } = coordinates;
    }

    public class LineString(List<IPosition> coordinates) : IGeometryObject
    {
        public GeoJSONObjectType Type => GeoJSONObjectType.LineString;
        public List<IPosition> Coordinates { get; } = coordinates;
    }

    public class MultiLineString(List<LineString> coordinates) : IGeometryObject
    {
        public GeoJSONObjectType Type => GeoJSONObjectType.MultiLineString;
        public List<LineString> Coordinates { get; } = coordinates;
    }

    /// <summary>
    /// Its rings: the outer edge first, then any holes.
    /// </summary>
    public class Polygon(List<LineString> coordinates) : IGeometryObject
    {
        public GeoJSONObjectType Type => GeoJSONObjectType.Polygon;
        public List<LineString> Coordinates { get; } = coordinates;
    }

    public class MultiPolygon(List<Polygon> coordinates) : IGeometryObject
    {
        public GeoJSONObjectType Type => GeoJSONObjectType.MultiPolygon;
        public List<Polygon> Coordinates { get; } = coordinates;
    }

    /// <summary>
    /// Reads a GeoJSON geometry object by its "type"; a type that is not a geometry this library
    /// knows is a JsonSerializationException.
    /// </summary>
    public class GeometryConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => typeof(IGeometryObject).IsAssignableFrom(objectType);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var geometry = JObject.Load(reader);
            var type = geometry.Value<string>("type");
            var coordinates = geometry["coordinates"] as JArray
                ?? throw new JsonSerializationException($"GeoJSON {type} without coordinates.");

            // In this stub a GeometryCollection throws as unsupported, unlike GeoJSON.Net, which
            // reads it into its GeometryCollection type.
            return type switch
            {
                "Point" => new Point(ToPosition(coordinates)),
                "MultiPoint" => new MultiPoint(coordinates.Select(c => new Point(ToPosition(c))).ToList()),
                "LineString" => ToLine(coordinates),
                "MultiLineString" => new MultiLineString(coordinates.Select(ToLine).ToList()),
                "Polygon" => ToPolygon(coordinates),
                "MultiPolygon" => new MultiPolygon(coordinates.Select(ToPolygon).ToList()),
                _ => throw new JsonSerializationException($"Unsupported GeoJSON geometry type '{type}'.")
            };
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotSupportedException();

        private static IPosition ToPosition(JToken position)
        {
            if (position is not JArray pair || pair.Count < 2)
            {
                throw new JsonSerializationException("A GeoJSON position needs longitude and latitude.");
            }

            // Any third number, the altitude, is dropped in this stub, whereas GeoJSON.Net keeps
            // it in Position.Altitude.
            return new Position(pair[1].Value<double>(), pair[0].Value<double>());
        }

        private static LineString ToLine(JToken positions) => new(positions.Select(ToPosition).ToList());

        /// <summary>
        /// This stub builds a polygon from any rings, while GeoJSON.Net's Polygon constructor
        /// throws unless each ring is closed and has at least four positions.
        /// </summary>
        private static Polygon ToPolygon(JToken rings) => new(rings.Select(ToLine).ToList());
    }
}

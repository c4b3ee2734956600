/*
 * Draws the features of a GeoJSON feature collection onto a Google Maps control. Lines become
 * polylines, polygons become filled shapes with holes, and points become pins; non-lightning pins
 * can also get up to three gray radius circles. Styling comes from each feature's properties, and
 * "nivel" picks the color from the supplied color table. Each shape is built on the calling thread
 * and then posted to the main thread to be added to the map. A shared static semaphore serializes
 * that step together with Subscribe, which stores a channel name from the feature in preferences
 * and subscribes to the matching push topic. Non-lightning pins are also announced through
 * WeakReferenceMessenger.
 */
using GeoJSON.Net;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Maui.GoogleMaps;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using Plugin.Firebase.CloudMessaging;
using IxleTec.Business.Constants;
using IxleTec.Code;
using IxleTec.DTO.Solicitud;
using IxleTec.ViewModels;
using System.Diagnostics;
using System.Text;

using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Plugin.Firebase.CloudMessaging.EventArgs;

using Map = Maui.GoogleMaps.Map;
using Polygon = Maui.GoogleMaps.Polygon;
using Position = Maui.GoogleMaps.Position;

namespace Tallenix.Code
{
    /// <summary>
    /// Message payload that pairs a placed pin with the name taken from its TWS property. It is
    /// sent wrapped in MyInformacionBoton, and only for pins that are not lightning strikes.
    /// </summary>
    public class InformacionBoton
    {
        public Pin Pin { get; set; } = new();
        public string Label { get; set; } = string.Empty;
    }
    public static class GeoJsonProcess
    {
        /// <summary>
        /// The whole loop sits inside one try. If a feature throws, for example on an unsupported
        /// geometry type or a missing property, the error is logged and every feature after it is
        /// skipped, while shapes already posted stay on the map. isThunder marks the points as
        /// lightning strikes.
        /// </summary>
        public static void Process(Map mapa, FeatureCollection data, InfoColores[] colores, bool isThunder)
        {
            try
            {
                foreach (var item in data.Features)
                {
                    Process(mapa, item, colores, isThunder);
                }
            }
            catch (Exception ex)
            {
                Common.ErrorRegister(ex);
            }
        }

        private static void Process(Map mapa, Feature feature, InfoColores[] colores, bool esRayos)
        {
            // Nested collections, and Feature objects used as geometry, throw
            // NotSupportedException, which the caller logs. Any other unlisted type is ignored
            // silently.
            switch (feature.Geometry.Type)
            {
                case GeoJSONObjectType.LineString:
                    ProcessLineString(mapa, feature.Geometry, feature.Properties, colores);
                    break;
                case GeoJSONObjectType.Point:
                    ProcessPoint(mapa, feature.Geometry, feature.Properties, colores, esRayos);
                    break;
                case GeoJSONObjectType.Polygon:
                    ProcessPolygon(mapa, feature.Geometry, feature.Properties, colores);
                    break;
                case GeoJSONObjectType.MultiLineString:
                    ProcessMultiLineString(mapa, feature.Geometry, feature.Properties, colores);
                    break;
                case GeoJSONObjectType.MultiPoint:
                    ProcessMultiPoint(mapa, feature.Geometry, feature.Properties, colores, esRayos);
                    break;
                case GeoJSONObjectType.MultiPolygon:
                    ProcessMultiPolygon(mapa, feature.Geometry, feature.Properties, colores);
                    break;
                case GeoJSONObjectType.GeometryCollection:
                case GeoJSONObjectType.Feature:
                case GeoJSONObjectType.FeatureCollection:
                    throw new NotSupportedException();
                default:
                    break;
            }
        }

        private static void ProcessLineString(Map mapa, IGeometryObject geometry, IDictionary<string, object> properties, InfoColores[] colores)
        {
            var line = (LineString)geometry;
            var polyline = CreateLine(properties, colores);
            foreach (var item in line.Coordinates)
            {
                polyline.Positions.Add(new Position(item.Latitude, item.Longitude));
            }
            try
            {
                // The semaphore covers only posting the add and running Subscribe. The add itself
                // runs later on the main thread, so the line may appear after this method returns.
                _semaphore.Wait();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    mapa.Polylines.Add(polyline);
                });
                Subscribe(properties);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private static void ProcessMultiLineString(Map mapa, IGeometryObject geometry, IDictionary<string, object> properties, InfoColores[] colores)
        {
            // Each part becomes its own polyline with the same style, and Subscribe runs once per
            // part. A feature with three parts therefore calls Subscribe three times.
            var multiLine = (MultiLineString)geometry;
            foreach (var item in multiLine.Coordinates)
            {
                var polyline = CreateLine(properties, colores);
                foreach (var coordinate in item.Coordinates)
                {
                    polyline.Positions.Add(new Position(coordinate.Latitude, coordinate.Longitude));
                }

                try
                {
                    _semaphore.Wait();
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        mapa.Polylines.Add(polyline);
                    });
                    Subscribe(properties);
                }
                finally
                {
                    _semaphore.Release();
                }
            }
        }

        private static void ProcessMultiPoint(Map mapa, IGeometryObject geometry, IDictionary<string, object> properties, InfoColores[] colores, bool esRayos)
        {
            var multipoint = (GeoJSON.Net.Geometry.MultiPoint)geometry;
            // A null coordinate list adds nothing and leads to no subscription for the feature.
            if (multipoint.Coordinates != null)
                foreach (var item in multipoint.Coordinates)
                {
                    var pin = new Pin
                    {
                        Label = TagLabel(properties, esRayos),
                        Position = new Position(item.Coordinates.Latitude, item.Coordinates.Longitude),
                        Type = PinType.Place
                    };
                    // Tag keeps the level color. Ordinary pins also use that color as the marker
                    // hue at ZIndex 10. Lightning pins use the bundled "rayo" icon at ZIndex 5, so
                    // ordinary pins draw above them.
                    pin.Tag = ColorNivel(properties, colores);

                    if (esRayos)
                    {
                        pin.Icon = BitmapDescriptorFactory.FromBundle("rayo");
                        pin.ZIndex = 5;
                    }
                    else
                    {
                        pin.Icon = BitmapDescriptorFactory.DefaultMarker(ColorNivel(properties, colores));
                        pin.ZIndex = 10;
                    }

                    // Lightning points get an empty list. Otherwise the list always has three
                    // entries, with null where a radius property is missing, which is why nulls
                    // are filtered below.
                    var circules = CreateCircules(pin.Position, properties, esRayos);

                    try
                    {
                        _semaphore.Wait();
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            mapa.Pins.Add(pin);
                            foreach (var circle in circules.Where(c => c != null))
                            {
                                mapa.Circles.Add(circle!);
                            }
                            if (!esRayos)
                            {
                                // Sent from the main-thread callback after the pin is added.
                                // TagNombre needs a TWS property here; if it is missing, the
                                // exception is raised inside this callback rather than in the
                                // caller.
                                WeakReferenceMessenger.Default.Send(new MyInformacionBoton(new()
                                {
                                    Pin = pin,
                                    Label = TagNombre(properties, esRayos),
                                }));
                            }
                        });
                        Subscribe(properties);
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }
        }
        private static void ProcessMultiPolygon(Map mapa, IGeometryObject geometry, IDictionary<string, object> properties, InfoColores[] colores)
        {
            // Each polygon of the multipolygon becomes a separate shape with the same style and
            // its own Subscribe call.
            var multiPolygon = (MultiPolygon)geometry;
            foreach (var item in multiPolygon.Coordinates)
            {
                var shape = CreateShape(properties, colores);

                // The first ring is the outline and the others are holes. Distinct also removes the
                // closing point that repeats the first one.
                foreach (var coordinate in item.Coordinates.Take(1).SelectMany(x => x.Coordinates).Distinct())
                {
                    shape.Positions.Add(new Position(coordinate.Latitude, coordinate.Longitude));
                }
                foreach (var hole in item.Coordinates.Skip(1))
                {
                    // Distinct drops every repeated coordinate in a ring, not only the closing
                    // one: ring A,B,C,B,A keeps A,B,C.
                    shape.Holes.Add([.. hole.Coordinates.Distinct().Select(x => new Position(x.Latitude, x.Longitude))]);
                }

                try
                {
                    _semaphore.Wait();
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        mapa.Polygons.Add(shape);
                    });
                    Subscribe(properties);
                }
                finally
                {
                    _semaphore.Release();
                }
            }
        }

        private static void ProcessPoint(Map mapa, IGeometryObject geometry, IDictionary<string, object> properties, InfoColores[] colores, bool esRayos)
        {
            // Styled and posted like one entry of ProcessMultiPoint, except that the pin's Type is
            // not set here.
            var point = (GeoJSON.Net.Geometry.Point)geometry;
            var pin = new Pin
            {
                Label = TagLabel(properties, esRayos),
                Position = new Position(point.Coordinates.Latitude, point.Coordinates.Longitude)
            };
            pin.Tag = ColorNivel(properties, colores);
            if (esRayos)
            {
                pin.Icon = BitmapDescriptorFactory.FromBundle("rayo");
                pin.ZIndex = 5;
            }
            else
            {
                pin.Icon = BitmapDescriptorFactory.DefaultMarker(ColorNivel(properties, colores));
                pin.ZIndex = 10;
            }


            var circules = CreateCircules(pin.Position, properties, esRayos);


            try
            {
                _semaphore.Wait();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    mapa.Pins.Add(pin);
                    foreach (var item in circules.Where(c => c != null))
                    {
                        mapa.Circles.Add(item!);
                    }

                    if (!esRayos)
                    {
                        WeakReferenceMessenger.Default.Send(new MyInformacionBoton(new()
                        {
                            Pin = pin,
                            Label = TagNombre(properties, esRayos),
                        }));
                    }
                });
                Subscribe(properties);
            }
            finally
            {
                _semaphore.Release();
            }

        }

        private static void ProcessPolygon(Map mapa, IGeometryObject geometry, IDictionary<string, object> properties, InfoColores[] colores)
        {
            var polygon = (GeoJSON.Net.Geometry.Polygon)geometry;
            var shape = CreateShape(properties, colores);

            // Outline comes from the first ring and holes from the rest, with repeated points
            // removed as in ProcessMultiPolygon.
            foreach (var coordinate in polygon.Coordinates.Take(1).SelectMany(x => x.Coordinates).Distinct())
            {
                shape.Positions.Add(new Position(coordinate.Latitude, coordinate.Longitude));
            }
            foreach (var hole in polygon.Coordinates.Skip(1))
            {
                shape.Holes.Add([.. hole.Coordinates.Distinct().Select(x => new Position(x.Latitude, x.Longitude))]);
            }

            try
            {
                _semaphore.Wait();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    mapa.Polygons.Add(shape);
                });
                Subscribe(properties);
            }
            finally
            {
                _semaphore.Release();
            }
        }




        /// <summary>
        /// A feature without "nivel" is drawn green. Otherwise the value's text is looked up in the
        /// supplied color table.
        /// </summary>
        private static Color ColorNivel(IDictionary<string, object> properties, InfoColores[] colores)
        {
            if (properties.TryGetValue("nivel", out object? obj))
            {
                return ColoresUtility.ObtenerColor(colores, obj.ToString()!);
            }
            return ColoresUtility.Green;
        }

        /// <summary>
        /// Tag carries "propiedades" when present, else "id", else null, so "id" is ignored
        /// whenever "propiedades" exists.
        /// </summary>
        private static object? TagProperties(IDictionary<string, object> properties)
        {
            if (properties.TryGetValue("propiedades", out object? obj))
            {
                return obj;
            }

            if (properties.TryGetValue("id", out obj))
            {
                return obj;
            }

            return null;
        }

        /// <summary>
        /// Lightning labels show only the "fecha" value, which must be present or the indexer
        /// throws KeyNotFoundException. Other features list every property except coordinates,
        /// radii, id, nivel and id_sat as "key: value " pairs: {TWS: A, nivel: 2, rma: 5} gives
        /// "TWS: A " with a trailing space.
        /// </summary>
        private static string TagLabel(IDictionary<string, object> properties, bool esRayo)
        {
            StringBuilder stb = new();

            if (properties != null)
            {
                if (esRayo)
                {
                    stb.Append(string.Format("fecha: {0}", properties["fecha"].ToString()));
                }
                else
                {
                    foreach (var item in properties)
                    {
                        if (item.Key != "latitud"
                            && item.Key != "longitud"
                            && item.Key != "raoc"
                            && item.Key != "rma"
                            && item.Key != "rca"
                            && item.Key != "id"
                            && item.Key != "nivel"
                            && item.Key != "id_sat"
                            )
                        {
                            stb.Append(string.Format("{0}: {1} ", item.Key, item.Value));
                        }
                    }
                }
            }

            return stb.ToString();
        }

        /// <summary>
        /// For ordinary points this is the "TWS" value, which must exist. The lightning branch is
        /// never reached from the callers shown, since they send names only for non-lightning pins.
        /// </summary>
        private static string TagNombre(IDictionary<string, object> properties, bool esRayo)
        {
            StringBuilder stb = new();

            if (properties != null)
            {
                if (esRayo)
                {
                    stb.Append(string.Format("fecha: {0}", properties["fecha"].ToString()));
                }
                else
                {
                    stb.Append(string.Format("{0}", properties["TWS"].ToString()));
                }
            }

            return stb.ToString();
        }


        /// <summary>
        /// ZIndex 4 keeps lines and shapes above the radius circles (1 to 3) and below all pins (5
        /// and 10).
        /// </summary>
        private static Polyline CreateLine(IDictionary<string, object> properties, InfoColores[] colores)
        {
            return new Polyline
            {
                StrokeColor = ColorNivel(properties, colores),
                StrokeWidth = 5,
                Tag = TagProperties(properties),
                ZIndex = 4
            };
        }

        private static Polygon CreateShape(IDictionary<string, object> properties, InfoColores[] colores)
        {
            return new Polygon
            {
                StrokeColor = ColorNivel(properties, colores),
                StrokeWidth = 5,
                FillColor = ColorNivel(properties, colores),
                Tag = TagProperties(properties),
                ZIndex = 4
            };
        }

        /// <summary>
        /// A missing key or a null value gives no circle. The value is in kilometres: "2.5" gives a
        /// 2500 m radius. Parsing uses the current culture, so a decimal point may be read
        /// differently depending on locale.
        /// </summary>
        private static Circle? CreateCircule(Position pos, IDictionary<string, object> properties, string tipo, int zIndex)
        {
            if (properties.TryGetValue(tipo, out object? radio) && radio != null)
            {
                var circule = new Circle
                {
                    Center = pos,
                    StrokeColor = ColoresUtility.Gray,
                    StrokeWidth = 1,
                    FillColor = Color.FromRgba(128, 128, 128, 25),
                    ZIndex = zIndex,
                    Tag = TagProperties(properties),
                };

                // Reads the same entry again through the indexer. A non-numeric string throws
                // FormatException, which propagates to the catch in Process and stops the
                // remaining features.
                var rad = double.Parse(properties[tipo].ToString()!);
                circule.Radius = new Distance(rad * 1000);

                return circule;
            }

            return null;
        }

        /// <summary>
        /// raoc gets ZIndex 3, rma 2 and rca 1, so raoc draws on top. With only "rma": 4 present,
        /// the result is [null, a 4000 m circle, null].
        /// </summary>
        private static List<Circle?> CreateCircules(Position pos, IDictionary<string, object> properties, bool esRayo)
        {
            var result = new List<Circle?>();

            if (!esRayo)
            {

                result.Add(CreateCircule(pos, properties, "raoc", 3));
                result.Add(CreateCircule(pos, properties, "rma", 2));
                result.Add(CreateCircule(pos, properties, "rca", 1));
            }

            return result;
        }

        /// <summary>
        /// Shared by every Process call on any thread. It serializes the read-modify-write of the
        /// stored channel list in Subscribe, so calls running in parallel would not overwrite each
        /// other's additions.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new(1, 1);

        /// <summary>
        /// "id_sat" takes priority over "TWS". A feature with neither gets an empty channel, and
        /// Subscribe then does nothing.
        /// </summary>
        private static string Channel(IDictionary<string, object> properties)
        {
            if (properties.TryGetValue("id_sat", out object? obj))
            {
                return obj.ToString()!;
            }
            else if (properties.TryGetValue("TWS", out obj))
            {
                return obj.ToString()!;
            }

            return string.Empty;
        }

        private static void Subscribe(IDictionary<string, object> properties)
        {
            var aux = Channel(properties);
            if (properties != null && !string.IsNullOrEmpty(aux))
            {
                // Reads the list stored under Constants.Channel, appends the channel and writes
                // the whole list back.
                var auxChannels = Common.ConvertChannels(Preferences.Get(Constants.Channel, string.Empty));
                auxChannels.Add(aux);
                Preferences.Set(Constants.Channel, Common.ConvertChannels(auxChannels));

                try
                {
                    // Not awaited, so the subscription finishes in the background. Failures reach
                    // ErrorRegister through the continuation, and the catch only sees synchronous
                    // throws.
                    CrossFirebaseCloudMessaging.Current.SubscribeToTopicAsync(aux)
                         .ContinueWith((task) =>
                         {
                             if (task.IsFaulted)
                             {
                                 Common.ErrorRegister(task.Exception);
                             }
                         });
                }
                catch (Exception ex)
                {
                    Common.ErrorRegister(ex);
                }
            }
        }





    }
}

/*
 * Feeds hand-built GeoJSON features through GeoJsonProcess.Process on the phone's main thread and
 * then inspects the map and the app's side effects. Each test wraps its features into one
 * FeatureCollection with Draw, which chooses point mode or lightning mode. The constructor
 * reinstalls the in-process device and clears Preferences, so the stored channel list starts empty
 * in every test. Topic subscriptions and Crashlytics records live in process-wide objects, so
 * tests check them with Contains or count only the entries added after the call.
 */
using GeoJSON.Net.Feature;
using IxleTec.Business.Constants;
using IxleTec.DTO.Solicitud;
using Newtonsoft.Json;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.Crashlytics;
using Tallenix.Code;
using Map = Maui.GoogleMaps.Map;

namespace IxleTec.Tests;

/// <summary>
/// How server features become pins, ranges, lines, polygons and push topics.
/// </summary>
public class GeoJsonProcessTests
{
    /// <summary>
    /// One colour list for the client. The assertions show that a feature's nivel picks an entry
    /// from it: 0 gives #00FF00, 1 gives #FFFF00, 2 gives #FF8000 and 3 gives #FF0000.
    /// </summary>
    private static readonly InfoColores[] Colores = [new() { Colores = "#00FF00,#FFFF00,#FF8000,#FF0000" }];

    /// <summary>
    /// Runs before every test because xUnit builds a new instance for each one, so Preferences are
    /// cleared each time.
    /// </summary>
    public GeoJsonProcessTests() => DeviceInProcess.Install();

    private static Map Draw(bool isThunder, params string[] features)
    {
        var map = new Map();
        // The features are joined with commas inside a FeatureCollection literal, so each argument
        // must be one complete Feature object.
        var data = JsonConvert.DeserializeObject<FeatureCollection>($"{{\"type\":\"FeatureCollection\",\"features\":[{string.Join(",", features)}]}}")!;
        // Process runs through the main loop, as it does in the app.
        DeviceInProcess.OnMainThread(() => GeoJsonProcess.Process(map, data, Colores, isThunder));
        return map;
    }

    /// <summary>
    /// Properties are spliced inside braces, so callers pass bare comma-separated key:value pairs.
    /// Coordinates follow GeoJSON order, longitude first.
    /// </summary>
    private static string Feature(string geometry, string coordinates, string properties) =>
        $"{{\"type\":\"Feature\",\"geometry\":{{\"type\":\"{geometry}\",\"coordinates\":{coordinates}}},\"properties\":{{{properties}}}}}";

    [Fact]
    public void LevelPoints_PinColouredByLevelWithARangeForEachRadiusGivenAndATopic()
    {
        // The MultiPoint yields one pin per coordinate, both labelled Sur. Each radius that is
        // present and not null becomes a circle of km × 1000 metres: 5, 15 and 30 give 5000, 15000
        // and 30000, and the null rca adds no circle.
        var map = Draw(false,
            Feature("Point", "[-74.0,5.0]", "\"TWS\":\"Norte\",\"id_sat\":41,\"nivel\":2,\"raoc\":5,\"rma\":15,\"rca\":30"),
            Feature("MultiPoint", "[[-74.1,4.1],[-74.2,4.2]]", "\"TWS\":\"Sur\",\"id_sat\":42,\"nivel\":3,\"raoc\":5,\"rma\":15,\"rca\":null"),
            Feature("Point", "[-74.3,4.3]", "\"TWS\":\"Oeste\",\"id_sat\":43,\"nivel\":0,\"raoc\":5"));

        // Labels are trimmed before comparing, so any padding the app adds is ignored.
        Assert.Equal(["TWS: Norte", "TWS: Sur", "TWS: Sur", "TWS: Oeste"], map.Pins.Select(p => p.Label.Trim()));
        Assert.Equal([Color.FromArgb("#FF8000"), Color.FromArgb("#FF0000")], map.Pins.Take(2).Select(p => p.Icon!.Color));
        // GeoJSON [-74.1,4.1] becomes latitude 4.1, longitude -74.1.
        Assert.Equal((4.1, -74.1), (map.Pins[1].Position.Latitude, map.Pins[1].Position.Longitude));
        Assert.Equal([5000.0, 15000, 30000, 5000, 15000, 5000, 15000, 5000], map.Circles.Select(c => c.Radius.Meters));
        Assert.Contains("41", CrossFirebaseCloudMessaging.Current.Topics);
        Assert.Contains("42", CrossFirebaseCloudMessaging.Current.Topics);
    }

    [Fact]
    public void Lightning_BoltPinsWithTheirTimeAndNoRanges()
    {
        var map = Draw(true, Feature("Point", "[-74.08,4.618]", "\"fecha\":\"2026-12-13 14:05:00\""));

        var pin = Assert.Single(map.Pins);
        Assert.Equal(("fecha: 2026-12-13 14:05:00", "rayo"), (pin.Label, pin.Icon!.BundleName));
        Assert.Empty(map.Circles);
    }

    [Fact]
    public void LinesAndPolygons_OneShapePerPart_RingsWithoutTheClosingPoint()
    {
        // LineString and MultiLineString give one polyline per part, three with two points each.
        // Polygon and MultiPolygon give one polygon per part, and the repeated closing point is
        // dropped, leaving three positions.
        var map = Draw(false,
            Feature("LineString", "[[-74.3,4.4],[-74.1,4.6]]", "\"nivel\":1"),
            Feature("MultiLineString", "[[[-74.1,5.2],[-73.9,5.0]],[[-74.5,4.2],[-74.2,4.1]]]", "\"nivel\":2"),
            Feature("Polygon", "[[[-74.2,4.5],[-74.0,4.5],[-74.0,4.8],[-74.2,4.5]]]", "\"nivel\":3"),
            Feature("MultiPolygon", "[[[[-74.1,5.0],[-73.9,5.0],[-73.9,5.1],[-74.1,5.0]]],[[[-74.4,4.3],[-74.3,4.3],[-74.3,4.4],[-74.4,4.3]]]]", "\"nivel\":0"));

        Assert.Equal([2, 2, 2], map.Polylines.Select(p => p.Positions.Count));
        Assert.Equal(Color.FromArgb("#FFFF00"), map.Polylines[0].StrokeColor);
        Assert.Equal([3, 3, 3], map.Polygons.Select(p => p.Positions.Count));
        Assert.Equal((4.5, -74.2), (map.Polygons[0].Positions[0].Latitude, map.Polygons[0].Positions[0].Longitude));
        // nivel 3 fills red and nivel 0 fills Lime, which is the same #00FF00 as the first colour.
        Assert.Equal([Color.FromArgb("#FF0000"), Colors.Lime, Colors.Lime], map.Polygons.Select(p => p.FillColor));
    }

    [Fact]
    public void TopicList_EachChannelOnce_IdSatBeforeTWS_NoneForShapesWithNeither()
    {
        // The second feature repeats id_sat 51 and is stored once. The third has only TWS, so its
        // name is used. The LineString has neither, so its id adds nothing.
        Draw(false,
            Feature("Point", "[-74.0,5.0]", "\"TWS\":\"Norte\",\"id_sat\":51,\"nivel\":0,\"raoc\":5,\"rma\":15,\"rca\":30"),
            Feature("Point", "[-74.0,5.0]", "\"TWS\":\"Norte\",\"id_sat\":51,\"nivel\":0,\"raoc\":5,\"rma\":15,\"rca\":30"),
            Feature("Point", "[-74.0,5.0]", "\"TWS\":\"Solo nombre\",\"nivel\":0,\"raoc\":5,\"rma\":15,\"rca\":30"),
            Feature("LineString", "[[-74.3,4.4],[-74.1,4.6]]", "\"id\":\"frente\",\"nivel\":1"));

        // The channel list is stored in Preferences, joined with '|'.
        Assert.Equal("51|Solo nombre", Preferences.Get(Constants.Channel, string.Empty));
    }

    [Fact]
    public void AFeatureThatFails_StopsTheRestAndIsReported()
    {
        // Counts the errors already recorded, so that only the ones from this call are checked.
        var reported = CrossFirebaseCrashlytics.Current.Recorded.Count;
        // In lightning mode the second feature lacks fecha, so reading it throws
        // KeyNotFoundException. Processing stops there, leaving only the first pin, and the
        // exception is recorded.
        var map = Draw(true,
            Feature("Point", "[-74.0,5.0]", "\"fecha\":\"1\""),
            Feature("Point", "[-74.0,5.1]", "\"sin_fecha\":\"2\""),
            Feature("Point", "[-74.0,5.2]", "\"fecha\":\"3\""));

        Assert.Equal("fecha: 1", Assert.Single(map.Pins).Label);
        Assert.Contains(CrossFirebaseCrashlytics.Current.Recorded.Skip(reported), e => e is KeyNotFoundException);
    }
}

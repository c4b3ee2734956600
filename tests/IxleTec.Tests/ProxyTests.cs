/*
 * Calls each business proxy directly against one alert server shared by all tests in the class.
 * Its fixture puts its address in IXLETEC_SERVER_URL before the first test, and the proxies are
 * built with no address. Because the server data is shared, tests that create points delete them
 * again, which keeps the client's three points for the tests that count them. Feature properties
 * are read with the types Newtonsoft gives them.
 */
using GeoJSON.Net.Feature;
using IxleTec.Business.Constants;
using IxleTec.Business.Exception;
using IxleTec.DTO.Solicitud;
using Tallenix.Business.Alertas;
using Tallenix.Business.Colores;
using Tallenix.Business.Login;
using Tallenix.Business.Rayos;
using Tallenix.Business.SAT;
using Tallenix.Business.Shapes;
using Tallenix.DTO.Solicitud;

namespace IxleTec.Tests;

/// <summary>
/// The business proxies against the alert server stand-in.
/// </summary>
public class ProxyTests : IClassFixture<AlertServerFixture>
{
    /// <summary>
    /// The property dictionary's indexer throws KeyNotFoundException when the name is missing, so
    /// tests check for absence with ContainsKey.
    /// </summary>
    private static object Property(Feature feature, string name) => feature.Properties[name];

    [Fact]
    public async Task Login_RightPasswordGetsTheFlagRowThenTheUserRow_WrongGetsNo()
    {
        // A right password returns two rows: first the flag row with Valido SI, then the user row
        // with an empty Valido and the client data.
        var right = await new LoginProxy().LoginAsync(new() { User = "fijo", Password = "fijo123" });
        Assert.Equal(["SI", ""], right.Select(r => r.Valido));
        Assert.Equal((100, "Fijo", "true", 2), (right[1].IdCliente, right[1].Tipo, right[1].Shapes, right[1].CtdTws));

        // A wrong password returns a single row with Valido NO.
        var wrong = await new LoginProxy().LoginAsync(new() { User = "fijo", Password = "otra" });
        Assert.Equal("NO", Assert.Single(wrong).Valido);
    }

    [Fact]
    public async Task Colores_AreTheClientsList()
    {
        var colores = await new ColoresProxy().ColoresAsync(307);
        Assert.Equal("#00FF00,#FFFF00,#FF8000,#FF0000", Assert.Single(colores).Colores);
    }

    [Fact]
    public async Task Puntos_CarryTheLevelOfTheNearestStrike_AndTheSegmentFilters()
    {
        // Points come in server order, each with the level of its nearest strike. fecha is present
        // only when a strike counts, so PER Bodega at level 0 has none.
        var puntos = await new AlertasProxy().AlertasAsync(100, "");
        Assert.Equal(["Zipaquira:2", "Fusagasuga:1", "PER Bodega:0"],
            puntos.Features.Select(f => $"{Property(f, "TWS")}:{Property(f, "nivel")}"));
        Assert.Equal("2026-12-13 14:10:00", Property(puntos.Features[0], "fecha"));
        Assert.False(puntos.Features[2].Properties.ContainsKey("fecha"));

        // A non-empty segment narrows the result to that segment's points.
        var norte = await new AlertasProxy().AlertasAsync(100, "Norte");
        Assert.Equal("Zipaquira", Property(Assert.Single(norte.Features), "TWS"));

        var movil = await new AlertasProxy().AlertaSatAsync(200, "201");
        // Whole numbers in feature properties deserialize as long, hence 3L.
        Assert.Equal(3L, Property(Assert.Single(movil.Features), "nivel"));
    }

    [Fact]
    public async Task Rayos_AreTheStrikesInsideTheRangeOfTheClientsPoints()
    {
        var rayos = await new RayosProxy().RayosAsync(307, "");
        var rayo = Assert.Single(rayos.Features);
        Assert.Equal("2026-12-13 14:05:00", Property(rayo, "fecha"));
        // GeoJSON stores coordinates as [longitude, latitude]; the position type exposes each one
        // by name.
        var point = (GeoJSON.Net.Geometry.Point)rayo.Geometry!;
        Assert.Equal((4.618, -74.08), (point.Coordinates.Latitude, point.Coordinates.Longitude));
    }

    [Fact]
    public async Task Alertas_OnePerPointWithRiskAndSpan()
    {
        var alertas = await new AlertasProxy().AlertasDataAsync(100, "");
        // Risk text follows the levels above: 2 is Medio, 1 is Bajo and 0 is Sin riesgo.
        Assert.Equal(["Zipaquira:Medio", "Fusagasuga:Bajo", "PER Bodega:Sin riesgo"], alertas.Select(a => $"{a.Punto}:{a.Riesgo}"));
        // FechaOn and FechaOff bound the alert span, and positions come back as strings.
        Assert.Equal(("2026-12-13 14:10:00", "2026-12-13 14:40:00", "5.02"), (alertas[0].FechaOn, alertas[0].FechaOff, alertas[0].Latitud));
        // A point with no risk has an empty start time.
        Assert.Equal(string.Empty, alertas[2].FechaOn);
    }

    [Fact]
    public async Task Shapes_AreTheClientsShapesAndLightningShapes()
    {
        var shapes = await new ShapesProxy().ShapesAsync(307);
        Assert.IsType<GeoJSON.Net.Geometry.Polygon>(Assert.Single(shapes.Features).Geometry);
        var rayos = await new ShapesProxy().RayosAsync(100);
        Assert.IsType<GeoJSON.Net.Geometry.MultiLineString>(Assert.Single(rayos.Features).Geometry);
    }

    [Fact]
    public async Task Sat_CreateMoveAndDelete()
    {
        var proxy = new SatProxy();
        // Creating a point returns the new point's IdSAT and a message.
        var creado = await proxy.CreateAsync(new CreateSat { IdCliente = "100", Lat = "4.0", Lon = "-74.0", Sat = "PER Casa" });
        Assert.Equal("SAT creado", creado.Mensaje.Msj);

        // Moving the point onto a strike location returns its row with level 3 and that strike's
        // time.
        var movido = await proxy.ActualizarAsync(new ActualizarSat { IdCliente = "100", IdSAT = creado.IdSAT, Lat = "4.618", Lon = "-74.081" });
        Assert.Equal(("PER Casa", 3, "2026-12-13 14:05:00"), (movido[0].Sat, movido[0].Nivel, movido[0].FechaOn));

        // Deleting returns the points that remain, the client's original three, so the shared data
        // is back as it was.
        var quedan = await proxy.DeleteAsync(creado.IdSAT);
        Assert.Equal(["Zipaquira", "Fusagasuga", "PER Bodega"], quedan.Select(s => s.Sat));
    }

    [Fact]
    public async Task Sat_WithoutNameOrUnknownId_ChangesNothing()
    {
        var proxy = new SatProxy();
        // With no name, nothing is created and the message differs. An unknown IdSAT updates
        // nothing and returns an empty list.
        var sinNombre = await proxy.CreateAsync(new CreateSat { IdCliente = "100", Lat = "4.0", Lon = "-74.0" });
        Assert.DoesNotContain("SAT creado", sinNombre.Mensaje.Msj);
        Assert.Empty(await proxy.ActualizarAsync(new ActualizarSat { IdCliente = "100", IdSAT = "999", Lat = "4.0", Lon = "-74.0" }));
        Assert.Equal(3, (await new AlertasProxy().AlertasDataAsync(100, "")).Length);
    }

    [Fact]
    public async Task SendRequest_StatusNotSuccess_ThrowsWithThatStatus()
    {
        // An unknown Solicitud makes the server answer 400, which SendRequestAsync turns into a
        // TallenixServiceException carrying that status.
        var error = await Assert.ThrowsAsync<TallenixServiceException>(() => new ColoresProxy().SendRequestAsync<InfoColores[]>(
            Constants.AlertaURL, new SolicitudInformacion { Solicitud = "Desconocida", IdCliente = "100" }, HttpMethod.Post, default));
        Assert.Equal(400, error.StatusCode);
    }

    [Fact]
    public async Task SendRequest_BodyNotTheExpectedJson_ThrowsWithTheStatusAndText()
    {
        // PuntosG answers 200 with a FeatureCollection, which cannot be read as InfoColores[], so
        // the exception keeps the status and the raw response text.
        var error = await Assert.ThrowsAsync<TallenixServiceException>(() => new ColoresProxy().SendRequestAsync<InfoColores[]>(
            Constants.AlertaURL, new SolicitudInformacion { Solicitud = "PuntosG", IdCliente = "100" }, HttpMethod.Post, default));
        Assert.Equal(200, error.StatusCode);
        Assert.Contains("FeatureCollection", error.Response);
    }
}

/*
 * Drives the app end to end. Each test starts a new alert server, launches the phone program as a
 * separate process with its own data file, and sends it text commands such as go, set, click, tap,
 * drag, wait and push. It then asserts on the screen text the phone prints back. xUnit builds a
 * new JobTests instance per test, so the server data starts over every time. The data file lasts
 * for the whole test, so a second PhoneProcess on the same file acts as a restart of the same
 * phone. Proxies called directly change the server behind the phone's back, to check that reloads
 * pick up the change.
 */
using Tallenix.Business.Alertas;
using Tallenix.Business.SAT;

namespace IxleTec.Tests;

/// <summary>
/// Each job of the app, played from the phone stand-in against a fresh alert server stand-in.
/// </summary>
public sealed class JobTests : IAsyncLifetime
{
    /// <summary>
    /// Signs in as the fixed-point user, whose sign-in allows shapes and a Cliente button.
    /// SignInMovil below uses the mobile user, which has neither.
    /// </summary>
    private static readonly string[] SignIn = ["go //LoginPage", "set User fijo", "set Password fijo123", "click Acceder"];
    private static readonly string[] SignInMovil = ["go //LoginPage", "set User movil", "set Password movil123", "click Acceder"];

    private readonly AlertServerFixture _server = new();
    /// <summary>
    /// Unique per test, so runs never share a stored session, preferences or map type. The phone
    /// also writes a '.secure' file beside it, which DisposeAsync deletes too.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), $"ixletec-test-{Guid.NewGuid():N}.json");

    public Task InitializeAsync() => _server.InitializeAsync();

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        File.Delete(_data);
        File.Delete(_data + ".secure");
    }

    /// <summary>
    /// Each setting has the form NAME=value and becomes an environment variable of the phone
    /// process, for example IXLETEC_PHONE_LANGUAGE=es.
    /// </summary>
    private PhoneProcess Phone(params string[] settings) => new(_server.Url, _data, settings);

    [Fact]
    public void Start_OpensHomeWithTheFlyoutTheFooterAndTheAppTopic()
    {
        using var phone = Phone();
        // Do with no commands only sends show, so this is the screen at launch.
        var screen = phone.Do();
        Assert.Contains("route: //Home  title: Home", screen);
        Assert.Contains("flyout: Home | TWS Monitoreados | Boletines de rayos | Contactenos | Login\n", screen);
        Assert.Contains("footer: Usuario:  | Version: 1.0.0", screen);
        // The trailing newline makes the topic list exactly keraunos, with nothing after it.
        Assert.Contains("topics: keraunos\n", screen);
    }

    [Fact]
    public void Home_ShowsTheSpanishPageOnASpanishPhone()
    {
        using var phone = Phone("IXLETEC_PHONE_LANGUAGE=es");
        Assert.Contains("webview: https://mobile.thunder-services.example/home.html", phone.Do());
    }

    [Fact]
    public void Home_SignedIn_ANewLaunchGoesStraightToTheMap()
    {
        // The first launch signs in and quits. Disposing it before the second launch lets the
        // session saved in the data file be read at start.
        using (var first = Phone())
        {
            first.Do(SignIn);
        }
        using var phone = Phone();
        var screen = phone.Do();
        Assert.Contains("route: //MapPage", screen);
        Assert.Contains("flyout: Home | TWS Monitoreados | Boletines de rayos | Contactenos | Logout\n", screen);
    }

    [Fact]
    public void SignIn_EmptyOrWrongPassword_AlertsAndStoresNothing()
    {
        using var phone = Phone();
        // Clicking Acceder once with empty fields and once with a wrong password must each raise
        // the alert. Splitting on the alert text gives the count plus one pieces.
        var screen = phone.Do("go //LoginPage", "click Acceder", "set User fijo", "set Password otra", "click Acceder");
        Assert.Equal(2, screen.Split("[alert] ¡Aviso!: Ocurrió un error al acceder.").Length - 1);
        Assert.Contains("route: //LoginPage", screen);
        Assert.Contains("footer: Usuario:  |", screen);
        Assert.DoesNotContain("Logout", screen);
    }

    [Fact]
    public void SignIn_Right_StoresTheUserAndOpensTheMapWithTheSignInContent()
    {
        using var phone = Phone();
        var screen = phone.Do(SignIn);
        Assert.Contains("route: //MapPage", screen);
        Assert.Contains("flyout: Home | TWS Monitoreados | Boletines de rayos | Contactenos | Logout\n", screen);
        Assert.Contains("footer: Usuario: fijo |", screen);
        Assert.Contains("button: Cliente\n", screen);
        Assert.Contains("polygon: 5,-74.1 5,-73.9 5.1,-73.9", screen);
        // The password must not appear in the plain data file.
        Assert.DoesNotContain("fijo123", File.ReadAllText(_data));
    }

    [Fact]
    public void SignIn_CancelReturnsHome_ContactsOpensTheContactAddress()
    {
        using var phone = Phone();
        // Cargar contactos opens the contact address outside the app, and Cancelar returns to
        // Home. With no language setting, Home shows the English page; compare the Spanish page in
        // the earlier test.
        var screen = phone.Do("go //LoginPage", "click Cargar contactos", "click Cancelar");
        Assert.Contains("[opens] https://www.thunder-services.example/conocenos/encuentranos/", screen);
        Assert.Contains("title: Home", screen);
        Assert.Contains("webview: https://mobile.thunder-services.example/ENG/home.html", screen);
    }

    [Fact]
    public void MapSignedOut_ShowsThePublicClientAndOnlyTheLoginButton()
    {
        using var phone = Phone();
        var screen = phone.Do("go //MapPage");
        Assert.Contains("pin: TWS: Bogota Centro fecha: 2026-12-13 14:05:00 at 4.6,-74.08 [#FF0000]", screen);
        Assert.Contains("pin: TWS: Girardot at 4.3,-74.8 [#00FF00]", screen);
        Assert.Contains("pin: fecha: 2026-12-13 14:05:00 at 4.618,-74.08 [rayo]", screen);
        Assert.Contains("polygon: 4.5,-74.2 4.5,-74 4.8,-74 4.8,-74.2", screen);
        Assert.Contains("polyline: 4.4,-74.3 4.6,-74.1 4.7,-73.9", screen);
        // Buttons drops hidden buttons, so when signed out only Aceptar and the public points'
        // buttons remain.
        Assert.Equal(["Aceptar", "Bogota Centro", "Girardot"], Buttons(screen));
    }

    [Fact]
    public void MapSignedIn_PointsByLevelWithRangesLightningShapesButtonsAndTopics()
    {
        using var phone = Phone();
        var screen = phone.Do(SignIn);
        Assert.Contains("pin: TWS: Zipaquira fecha: 2026-12-13 14:10:00 at 5.02,-74 [#FF8000]", screen);
        Assert.Contains("pin: TWS: Fusagasuga fecha: 2026-12-13 14:15:00 at 4.34,-74.36 [#FFFF00]", screen);
        Assert.Contains("pin: TWS: PER Bodega at 4.81,-74.35 [#00FF00]", screen);
        Assert.Contains("pin: fecha: 2026-12-13 14:10:00 at 5.11,-74 [rayo]", screen);
        // Splitting on 'circle:' gives the count plus one. Nine circles are drawn for the ranges
        // of the signed-in points.
        Assert.Equal(9, screen.Split("circle:").Length - 1);
        Assert.Contains("circle: 5.02,-74 radius 15 km", screen);
        Assert.Contains("polyline: 5.2,-74.1 5,-73.9", screen);
        // The label is today's date, formatted here with the test process's culture, so the phone
        // must print it the same way.
        Assert.Contains($"label: {DateTime.Now:dddd, dd MMMM yyyy}", screen);
        // One topic per point id, followed by the app topic.
        Assert.Contains("topics: 101 | 102 | 103 | keraunos\n", screen);

        // Clicking a point's button centres the map on that point at a 50 km radius.
        var centred = phone.Do("click Zipaquira");
        Assert.Contains("map: Hybrid, region 5.02,-74 radius 50 km", centred);
    }

    [Fact]
    public void MapType_ButtonsChangeItAndItIsKeptAfterARestart()
    {
        using (var first = Phone())
        {
            first.Do(SignIn);
            // Satelital switches the map to Satellite, and the choice must survive the restart
            // below.
            Assert.Contains("map: Satellite,", first.Do("click Satelital"));
        }
        using var phone = Phone();
        Assert.Contains("map: Satellite,", phone.Do());
    }

    [Fact]
    public async Task Map_RefreshAndThePeriodicRefreshReload()
    {
        using var phone = Phone();
        phone.Do(SignIn);
        // Removes point 102 on the server directly. After wait 100 the periodic reload has not run
        // yet; after a further 50 it has, so the point is gone.
        await new SatProxy().DeleteAsync("102");
        Assert.Contains("Fusagasuga", phone.Do("wait 100"));
        Assert.DoesNotContain("Fusagasuga", phone.Do("wait 50"));

        await new SatProxy().DeleteAsync("101");
        // Centrar mapa reloads at once, without waiting for the timer.
        Assert.DoesNotContain("Zipaquira", phone.Do("click Centrar mapa"));
    }

    [Fact]
    public void Map_PermissionDenied_LoadsTheLayersAndShowsConfiguracionThatOpensTheSettings_InUseIsEnough()
    {
        using var phone = Phone();
        // Location is denied before sign-in. The layers still load with no error alert, and
        // Configuración appears and opens the app's settings.
        var screen = phone.Do(["permission denied", .. SignIn, "click Configuración"]);
        Assert.Contains("pin: TWS: Zipaquira", screen);
        Assert.DoesNotContain("[alert] Error", screen);
        Assert.DoesNotContain("[unhandled]", screen);
        Assert.Contains("button: Configuración\n", screen);
        Assert.Contains("[opens] settings of IxleTec", screen);

        // Once in-use permission is granted, the next reload hides Configuración again.
        Assert.Contains("button: Configuración (hidden)", phone.Do("permission inuse", "click Centrar mapa"));
    }

    [Fact]
    public void Map_NoNetwork_AlertsAndLoadsNothing()
    {
        using var phone = Phone();
        // With the network off, the map page shows an alert instead of loading any pin.
        var screen = phone.Do("network off", "go //MapPage");
        Assert.Contains("[alert] ¡Aviso!: Ocurrió un error al acceder.", screen);
        Assert.DoesNotContain("pin:", screen);
    }

    [Fact]
    public async Task Map_Movil_SendsThePhonesPositionAndShowsItsOwnPoint()
    {
        // French uses a decimal comma. The GPS setting gives the phone a start position, which the
        // mobile user's own point shows.
        using var phone = Phone("IXLETEC_PHONE_GPS=4.62,-74.08", "IXLETEC_PHONE_LANGUAGE=fr-FR");
        var screen = phone.Do(SignInMovil);
        Assert.Contains("pin: TWS: Movil 1 fecha: 2026-12-13 14:05:00 at 4.62,-74.08 [#FF0000]", screen);
        Assert.DoesNotContain("button: Cliente\n", screen);

        // Moving the GPS sends the new position. Client 200 still has exactly one point, stored
        // with a decimal point.
        phone.Do("gps 4.7 -74.05");
        var punto = Assert.Single(await new AlertasProxy().AlertasDataAsync(200, ""));
        Assert.Equal(("4.7", "-74.05", "Medio"), (punto.Latitud, punto.Longitud, punto.Riesgo));
    }

    [Fact]
    public void Filter_HidesLightningAndShapesAndKeepsTheChoice()
    {
        using var phone = Phone();
        phone.Do(SignIn);
        var popup = phone.Do("click Filtro");
        Assert.Contains("label: Shapes", popup);

        // Unchecking both rows and applying hides the lightning pins and the polygons but keeps
        // the points.
        var screen = phone.Do("set ShowThunder false", "set ShowShapes false", "click Aplicar");
        Assert.Contains("pin: TWS: Zipaquira", screen);
        Assert.DoesNotContain("[rayo]", screen);
        Assert.DoesNotContain("polygon:", screen);
        // Reopening the filter shows both checkboxes still unchecked.
        Assert.Equal(2, phone.Do("click Filtro").Split("checkbox: [ ]").Length - 1);
    }

    [Fact]
    public void Filter_ShapesRowOnlyWhenTheSignInAllowsShapes()
    {
        using var phone = Phone();
        phone.Do(SignInMovil);
        var popup = phone.Do("click Filtro");
        Assert.Contains("label: Thunder", popup);
        Assert.DoesNotContain("label: Shapes", popup);
    }

    [Fact]
    public async Task Alerts_ListsThePointsSortedWithTheirRisk_PullReloads()
    {
        using var phone = Phone();
        phone.Do(SignIn);
        var screen = phone.Do("click Alertas");
        // Rows come sorted by name, each with its risk text, even though the server lists
        // Zipaquira first.
        Assert.Contains("row: TWS:  Fusagasuga Riesgo:  Bajo\n  row: TWS:  PER Bodega Riesgo:  Sin riesgo\n  row: TWS:  Zipaquira Riesgo:  Medio\n", screen);

        // Moving point 103 onto a strike raises its risk to Alto, and pull reloads the list.
        await new SatProxy().ActualizarAsync(new() { IdCliente = "100", IdSAT = "103", Lat = "4.618", Lon = "-74.081" });
        Assert.Contains("row: TWS:  PER Bodega Riesgo:  Alto", phone.Do("pull"));
    }

    [Fact]
    public void Alerts_SignedOut_SendsTheUserToLogin()
    {
        using var phone = Phone();
        // Opening the alert list with no session redirects to LoginPage.
        Assert.Contains("route: //LoginPage", phone.Do("go DetalleAlertasPage"));
    }

    [Fact]
    public async Task CustomPoints_TapCreatesANamedPointUpToTheLimit()
    {
        using var phone = Phone();
        phone.Do(SignIn);
        // In Cliente mode a tap asks for a name. The empty answer creates nothing, Norte creates
        // 'PER Norte', and the third tap hits the limit, which PER Bodega and PER Norte now fill.
        var screen = phone.Do("click Cliente", "tap 4.9 -74.1", "", "tap 4.9 -74.1", "Norte", "tap 4.9 -74.2");
        Assert.Contains("pin: PER Bodega at 4.81,-74.35", screen);
        Assert.Contains("pin: PER Norte at 4.9,-74.1", screen);
        Assert.Contains("[alert] Alerta: Ya alcanzo el maximo de TWS", screen);
        var puntos = await new AlertasProxy().AlertasDataAsync(100, "");
        // The server lists the new point after the three original ones.
        Assert.Equal(["Zipaquira", "Fusagasuga", "PER Bodega", "PER Norte"], puntos.Select(p => p.Punto));
    }

    [Fact]
    public async Task CustomPoints_DragMovesThePoint_AFailedMovePutsItBack_AFailedCreateAlerts()
    {
        using var phone = Phone();
        phone.Do(SignIn);
        // Dragging PER Bodega updates its position on the server.
        phone.Do("click Cliente", "drag PER Bodega 4.82 -74.36");
        var bodega = (await new AlertasProxy().AlertasDataAsync(100, "")).Single(p => p.Punto == "PER Bodega");
        Assert.Equal(("4.82", "-74.36"), (bodega.Latitud, bodega.Longitud));

        // The server rejects latitude 95. The app shows an alert and puts the pin back at its last
        // saved position.
        var screen = phone.Do("drag PER Bodega 95 -74.36");
        Assert.Contains("[alert] Error: Existio un error actualizando el TWS", screen);
        Assert.Contains("pin: PER Bodega at 4.82,-74.36", screen);

        // With the server gone, creating a point shows an alert, and no exception escapes
        // unhandled.
        await _server.DisposeAsync();
        screen = phone.Do("tap 4.9 -74.1", "Norte");
        Assert.Contains("[alert] Error: Existio un error creando el TWS", screen);
        Assert.DoesNotContain("[unhandled]", screen);
    }

    [Fact]
    public async Task CustomPoints_OnAPhoneWithDecimalCommas_PositionsAreReadAndSentWithAPoint()
    {
        using var phone = Phone("IXLETEC_PHONE_LANGUAGE=fr-FR");
        // Drag and tap on a decimal-comma phone must read the positions and send them with a
        // decimal point, with no alert.
        var screen = phone.Do([.. SignIn, "click Cliente", "drag PER Bodega 4.82 -74.36", "tap 4.9 -74.1", "Norte"]);
        Assert.DoesNotContain("[alert]", screen);
        Assert.Contains("pin: PER Bodega at 4.82,-74.36", screen);
        var puntos = await new AlertasProxy().AlertasDataAsync(100, "");
        Assert.Equal([("4.82", "-74.36"), ("4.9", "-74.1")], puntos.Where(p => p.Punto.StartsWith("PER")).Select(p => (p.Latitud, p.Longitud)));
    }

    [Fact]
    public void CustomPoints_MapTypeIsStoredAsTheMapReadsIt()
    {
        using (var first = Phone())
        {
            first.Do(SignIn);
            // Callejero in Cliente mode sets Street, which the map page must read back after a
            // restart.
            Assert.Contains("map: Street,", first.Do("click Cliente", "click Callejero"));
        }
        using var phone = Phone();
        Assert.Contains("map: Street,", phone.Do());
    }

    [Fact]
    public void WebPagesAndAbout_ShowTheirContent()
    {
        using var phone = Phone();
        Assert.Contains("webview: https://www.thunder-services.example/bulletins", phone.Do("go //BoletinesPage"));
        Assert.Contains("webview: https://www.thunder-services.example/conocenos/encuentranos\n", phone.Do("go //ContactenosPage"));
        Assert.Contains("label: IxleTec", phone.Do("go AboutPage"));
    }

    [Fact]
    public void SignOut_ClearsTheSessionAndThePointTopicsAndReturnsHome()
    {
        using var phone = Phone();
        phone.Do(SignIn);
        // Going to LogoutPage signs out.
        var screen = phone.Do("go //LogoutPage");
        Assert.Contains("title: Home", screen);
        Assert.Contains("flyout: Home | TWS Monitoreados | Boletines de rayos | Contactenos | Login\n", screen);
        Assert.Contains("footer: Usuario:  |", screen);
        Assert.Contains("topics: keraunos\n", screen);
        // After sign-out, the password is gone from the secure store file.
        Assert.DoesNotContain("fijo123", File.ReadAllText(_data + ".secure"));
    }

    [Fact]
    public void Push_ShowsTitleAndBody_OrTheFixedTexts()
    {
        using var phone = Phone();
        // Each push has the form title|body. With both empty, the app shows fixed texts instead.
        var screen = phone.Do("push Tormenta|Rayos cerca", "push |");
        Assert.Contains("[alert] Tormenta: Rayos cerca", screen);
        Assert.Contains("[alert] Notification: No message body", screen);
    }

    [Fact]
    public void Errors_TheAppCatchesReachTheCrashReports()
    {
        // Binding port 0 picks a free port. Stopping the listener leaves nothing listening there,
        // so the phone's requests are refused.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var phone = new PhoneProcess($"http://127.0.0.1:{port}/", _data);
        // errors prints what the app recorded as crash reports.
        var screen = phone.Do("go //MapPage", "errors");
        Assert.Contains("[alert] Error: Existio un error procesando la información del mapa", screen);
        Assert.Contains("error: HttpRequestException: Connection refused", screen);
    }

    /// <summary>
    /// Keeps the text after 'button: ' on each visible button line, skipping lines that end in
    /// (hidden).
    /// </summary>
    private static string[] Buttons(string screen) =>
        [.. screen.Split('\n').Where(l => l.Trim().StartsWith("button: ") && !l.EndsWith("(hidden)")).Select(l => l.Trim()["button: ".Length..])];
}

/*
 * Checks sign-in and how the map view model handles the sign-in content it receives, reading back
 * what ends up in Preferences and what is recorded in Crashlytics.
 */
using IxleTec.Business.Constants;
using IxleTec.Code;
using IxleTec.ViewModels;
using Newtonsoft.Json;
using Plugin.Firebase.Crashlytics;
using Tallenix.Business.Alertas;
using Tallenix.Business.Colores;
using Tallenix.Business.Rayos;
using Tallenix.Business.SAT;
using Tallenix.Business.Shapes;
using Tallenix.DTO.Login;

namespace IxleTec.Tests;

/// <summary>
/// The sign-in answer and the sign-in content the map is opened with.
/// </summary>
public class SessionTests : IClassFixture<AlertServerFixture>
{
    [Fact]
    public async Task Login_TheFlagRowDecides_TheDataRowIsReturnedAndItsIdsStored()
    {
        DeviceInProcess.Install();

        // A rejected sign-in returns null and leaves no client id behind.
        Assert.Null(await Common.Login("fijo", "otra"));
        Assert.False(Preferences.ContainsKey(Constants.IdCliente));

        var info = await Common.Login("movil", "movil123");
        Assert.Equal(("Movil", 200), (info.Tipo, info.IdCliente));
        // A successful sign-in stores both the client id and the SAT id, here 200 and 201.
        Assert.Equal((200, 201), (Preferences.Get(Constants.IdCliente, -1), Preferences.Get(Constants.SATMovil, -1)));
    }

    [Fact]
    public void ProcessInformation_ShapesNotTrueOrFalse_KeepsWhatCameBeforeAndReportsTheError()
    {
        DeviceInProcess.Install();
        // Only errors recorded after this count are checked, since the same recorded list can
        // already hold entries from earlier runs.
        var reported = CrossFirebaseCrashlytics.Current.Recorded.Count;
        var map = new MapViewModel(new AlertasProxy(), new RayosProxy(), new ColoresProxy(), new SatProxy(), new ShapesProxy());

        map.Content = JsonConvert.SerializeObject(new LoginInfoDto { IdCliente = 100, IdSat = 0, Lat = "4.6", Lon = "-74.1", Tipo = "Fijo", Tws = "Norte", CtdTws = 2, Shapes = "si" });

        // The client id and the TWS are stored before the shapes flag fails to parse, and the TWS
        // gets a space on each side.
        Assert.Equal((100, " Norte "), (Preferences.Get(Constants.IdCliente, -1), Preferences.Get(Constants.IdTWS, string.Empty)));
        Assert.False(Preferences.ContainsKey(Constants.FilterShowShapes));
        Assert.False(Preferences.ContainsKey(Constants.CantidadTWS));
        Assert.Contains(CrossFirebaseCrashlytics.Current.Recorded.Skip(reported), e => e is FormatException);
    }
}

/*
 * Drives a Google map page. It reads login data handed in through Shell navigation, keeps map type
 * and filter choices in Preferences, and rebuilds alert, lightning and shape layers from several
 * proxies. ProcesarDatos is the single refresh path: the refresh button, the filter popup, a
 * 150-second timer for signed-in users and each OnAppearing call it, and a static semaphore plus
 * the IsRunning flag keep runs from overlapping. Each loading run clears the map, reads the filter
 * flags, fetches colours and then loads the chosen layers in parallel. The first run that loads
 * centres the camera and starts foreground location tracking, which pushes the device position to
 * the server while a SAT id is stored, until OnDisappearing stops it.
 */
using Maui.GoogleMaps;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using IxleTec.Business.Constants;
using Tallenix.Business.Rayos;
using Tallenix.Business.Alertas;
using Tallenix.DTO.Login;
using Newtonsoft.Json;
using Tallenix.Business.Colores;
using Tallenix.Business.SAT;
using Tallenix.Business.Shapes;
using Tallenix.Code;
using Tallenix.DTO.Solicitud;
using System.Windows.Input;
using IxleTec.Code;
using IxleTec.Resources.Language;
using IxleTec.Views;
using GeoJSON.Net.Feature;
using CommunityToolkit.Maui.Views;
using MapType = Maui.GoogleMaps.MapType;
using Map = Maui.GoogleMaps.Map;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using IxleTec.DTO.Solicitud;
using Microsoft.Maui.Storage;
using System.Globalization;


namespace IxleTec.ViewModels;

/// <summary>
/// Shell navigation with a "Content" query parameter sets Content, which parses the login payload
/// at once; OnAdicionarCommand uses the same query-string pattern toward the customisation page.
/// </summary>
[QueryProperty(nameof(Content), "Content")]
public class MapViewModel : BaseViewModel
{
    /// <summary>
    /// Client id used for every data request when the user is not signed in, replacing the id
    /// stored in Preferences at login.
    /// </summary>
    private const int IdClienteNoAutenticado = 307;

    #region Services

    /// <summary>
    /// The proxies are injected once. Alerts, lightning and mobile SAT position updates each have
    /// their own proxy, colours come from a fourth that every layer needs, and the shapes proxy
    /// serves both the lightning-shape and plain-shape layers.
    /// </summary>
    private readonly IAlertasProxy _alertasProxy;
    private readonly IRayosProxy _rayosProxy;
    private readonly IColoresProxy _coloresProxy;
    private readonly ISatProxy _satProxy;
    private readonly IShapesProxy _shapesProxy;

    #endregion

    #region Public properties and commands

    /// <summary>
    /// Created once in the constructor and never replaced; refreshes only clear and refill its
    /// circles, pins, polygons and polylines.
    /// </summary>
    public Map Mapa { get; private set; }

    /// <summary>
    /// Holds one button per location received through the messenger; CleanMapa empties it at the
    /// start of every loading run.
    /// </summary>
    public StackLayout BotonesUbicacion { get; private set; }

    /// <summary>
    /// Lat and Lon start as double.MinValue and double.MaxValue in the constructor. OnAppearing
    /// resets them to 0, and ProcessInformation, the first loading run, ActualizarSATMovil and
    /// location updates overwrite them with real coordinates.
    /// </summary>
    public double Lat { get; set; }

    public double Lon { get; set; }

    /// <summary>
    /// "Movil", compared ignoring case, switches alerts to the SAT-based request and triggers a
    /// position upload before the layers load; any other value uses the TWS-based request.
    /// </summary>
    public string Tipo { get; set; }

    /// <summary>
    /// Also stored in Preferences with a space on each side; readers Trim it, so " 12 " comes back
    /// as "12".
    /// </summary>
    public string TWS { get; set; }

    /// <summary>
    /// A value above zero turns IsPersonalizacion on; it is reread from Preferences on every
    /// loading run.
    /// </summary>
    public int CantidadTWS { get; set; }


    /// <summary>
    /// Set true when location permission, or for signed-in users notification permission, is not
    /// granted. Unauthenticated users never get a notification check, so it ends true for them
    /// whatever the location permission.
    /// </summary>
    public bool ShowConfiguration { get; set; }

    public bool IsAuthenticated => Code.Common.IsAuthenticated;

    public bool IsNotAuthenticated => !IsAuthenticated;

    /// <summary>
    /// Combines the long date and long time of the last load in the current culture; its name is
    /// raised after each loading run so the view picks it up.
    /// </summary>
    public string UltimaActualizacion => $"{FechaUltimaActualizacion.ToLongDateString()} {FechaUltimaActualizacion.ToLongTimeString()}";
    public DateTime FechaUltimaActualizacion { get; set; }

    public ICommand MapTypeStreetCommand { get; }

    public ICommand MapTypeSateliteCommand { get; }

    public ICommand MapTypeHybridCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand DetalleCommand { get; }

    public ICommand AdicionarCommand { get; }

    public ICommand SettingsCommand { get; }

    public ICommand FilterCommand { get; }

    public ICommand LoginCommand { get; }

    /// <summary>
    /// An empty or null string leaves the current values untouched, and a payload that fails to
    /// parse is logged and reported in an alert.
    /// </summary>
    public string Content
    {
        get => _content;
        set
        {
            _content = value;
            ProcessInformation(_content);
            OnPropertyChanged();
            OnPropertyChanged(nameof(Mapa));
        }
    }

    /// <summary>
    /// Stays true until the first run that reaches the loading branch of ProcesarDatos; while it is
    /// true, OnAppearing leaves starting location tracking to that run.
    /// </summary>
    private bool IsFirstrun { get; set; }

    #endregion

    #region Local properties

    /// <summary>
    /// Set only while a ProcesarDatos run holds the semaphore. A call that finds it set returns
    /// immediately instead of waiting, so a timer tick during a manual refresh is dropped.
    /// </summary>
    private bool IsRunning;

    private string _content;

    private bool _IsPersonalizacion;

    /// <summary>
    /// Static, so it serialises ProcesarDatos across every MapViewModel instance, not just this
    /// one.
    /// </summary>
    private static SemaphoreSlim semaphoreProcesarDatos = new SemaphoreSlim(1, 1);


    #endregion

    #region Timer

    /// <summary>
    /// Created in OnAppearing only for signed-in users; OnStopListening stops it, and the null
    /// check there covers the case where it was never created.
    /// </summary>
    private IDispatcherTimer timer;

    #endregion

    #region Constructors

    public MapViewModel(IAlertasProxy alertasProxy, IRayosProxy rayosProxy, IColoresProxy coloresProxy, ISatProxy satProxy, IShapesProxy shapesProxy)
    {
        _alertasProxy = alertasProxy;
        _rayosProxy = rayosProxy;
        _coloresProxy = coloresProxy;
        _satProxy = satProxy;
        _shapesProxy = shapesProxy;

        Title = "Maps";
        Mapa = new Map();
        // The built-in location button, rotation, zoom buttons and map toolbar are turned off,
        // while the compass and pinch zoom stay on.
        Mapa.UiSettings.MyLocationButtonEnabled = false;
        Mapa.UiSettings.CompassEnabled = true;
        Mapa.UiSettings.RotateGesturesEnabled = false;
        Mapa.UiSettings.ZoomGesturesEnabled = true;
        Mapa.UiSettings.MapToolbarEnabled = false;
        Mapa.UiSettings.ZoomControlsEnabled = false;
        try
        {
            // The stored int, Hybrid by default, is cast directly to MapType, so its meaning
            // depends on the enum's numeric values. Whatever value is stored here is applied
            // without checking it.
            var mt = Preferences.Get(Constants.MapType, (int)MapType.Hybrid);
            Mapa.MapType = (MapType)mt;
            // Before any data loads the camera starts on Bogotá with a 500 km radius, the same
            // view ProcesarDatos falls back to outside South America.
            Mapa.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(4.624335, -74.063644), //Bogotá
            Distance.FromKilometers(500)));
            CantidadTWS = Preferences.Get(Constants.CantidadTWS, 0);
            IsPersonalizacion = CantidadTWS > 0;
        }
        catch (Exception ex)
        {
            // If reading the preferences or moving the camera fails, the map falls back to Hybrid
            // and that value is written back, so the next start reads Hybrid.
            Common.ErrorRegister(ex);
            Mapa.MapType = MapType.Hybrid;
            Preferences.Set(Constants.MapType, (int)Mapa.MapType);
        }

        BotonesUbicacion = new StackLayout();
        // While Lat holds double.MinValue, ProcesarDatos skips all loading and map work.
        Lat = double.MinValue;
        Lon = double.MaxValue;
        Tipo = string.Empty;
        TWS = string.Empty;
        _content = string.Empty;
        FechaUltimaActualizacion = DateTime.Now;
        MapTypeStreetCommand = new AsyncRelayCommand(OnMapTypeStreetClicked);
        MapTypeSateliteCommand = new AsyncRelayCommand(OnMapTypeSateliteClicked);
        MapTypeHybridCommand = new AsyncRelayCommand(OnMapTypeHybridClicked);
        RefreshCommand = new AsyncRelayCommand(OnRefreshClicked);
        DetalleCommand = new AsyncRelayCommand(OnDetalleClicked);
        AdicionarCommand = new AsyncRelayCommand(OnAdicionarCommand);
        SettingsCommand = new AsyncRelayCommand(OnSettingsCommand);
        FilterCommand = new AsyncRelayCommand(OnFilterCommand);
        LoginCommand = new AsyncRelayCommand(OnLoginCommand);
        // Subscribed here and again in OnAppearing, which removes the handler before adding it, so
        // this instance has one handler attached after OnAppearing.
        Connectivity.ConnectivityChanged += OnConnectivityChanged;

        ShowConfiguration = false;

        IsFirstrun = true;
        IsRunning = false;

        // The messenger holds the recipient weakly, so this registration does not keep the view
        // model alive; exceptions raised by AddButtonPin itself are logged instead of reaching the
        // sender.
        WeakReferenceMessenger.Default.Register<MyInformacionBoton>(this, (r, m) =>
        {
            try
            {
                AddButtonPin(m.Value);
            }
            catch (Exception ex)
            {
                Common.ErrorRegister(ex);
            }
        });
    }

    #endregion

    #region Commands
    //Type: street, satelite, hybrid
    private Task OnMapTypeStreetClicked()
    {
        // Each map type command applies the type and saves its integer value, which the
        // constructor reads back on the next start.
        Mapa.MapType = MapType.Street;
        Preferences.Set(Constants.MapType, (int)Mapa.MapType);
        return Task.CompletedTask;
    }

    private Task OnMapTypeSateliteClicked()
    {
        Mapa.MapType = MapType.Satellite;
        Preferences.Set(Constants.MapType, (int)Mapa.MapType);
        return Task.CompletedTask;
    }

    private Task OnMapTypeHybridClicked()
    {
        Mapa.MapType = MapType.Hybrid;
        Preferences.Set(Constants.MapType, (int)Mapa.MapType);
        return Task.CompletedTask;
    }

    private Task OnRefreshClicked()
    {
        return ProcesarDatos();
    }

    private Task OnDetalleClicked()
    {
        return Shell.Current.GoToAsync("DetalleAlertasPage");
    }

    private Task OnAdicionarCommand()
    {
        // CantidadTWS travels as the Content query value; for example, 3 gives
        // MapPersonalizarPage?Content=3.
        return Shell.Current.GoToAsync($"{nameof(MapPersonalizarPage)}?{nameof(MapPersonalizarViewModel.Content)}={CantidadTWS}");
    }

    private Task OnSettingsCommand()
    {
        // Opens this app's page in the system settings, where denied permissions can be changed.
        AppInfo.ShowSettingsUI();
        return Task.CompletedTask;
    }

    private async Task OnFilterCommand()
    {
        // Waits for the filter popup to close, then reloads so the Preferences filter flags that
        // ProcesarDatos reads take effect.
        await Shell.Current.ShowPopupAsync(new Filter());
        await ProcesarDatos();
    }

    private async Task OnLoginCommand()
    {
        // The // prefix makes this an absolute Shell route, replacing the navigation stack instead
        // of pushing onto it.
        await Shell.Current.GoToAsync("//LoginPage");
    }

    #endregion

    #region Main methods
    /// <summary>
    /// Carga o Recarga de datos
    /// </summary>
    public async Task OnAppearing()
    {
        // Resetting to 0 clears the double.MinValue marker, so the ProcesarDatos call below goes
        // on to load layers.
        Lat = 0;
        Lon = 0;
        // What OnDisappearing stopped starts again; the first run starts the tracking itself.
        Connectivity.ConnectivityChanged -= OnConnectivityChanged;
        Connectivity.ConnectivityChanged += OnConnectivityChanged;
        if (!IsFirstrun)
        {
            OnStartListening().ConfigureAwait(false);
        }
        // Signed-in users get a refresh every 150 seconds on the current thread's dispatcher; each
        // tick calls ProcesarDatos, which returns at once if a run is still going.
        if (IsAuthenticated)
        {
            timer = Dispatcher.GetForCurrentThread()
                                 .CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(150);
            timer.Tick += async (s, e) =>
            {
                await ProcesarDatos();
            };
            timer.Start();
        }

        // The load starts without being awaited, so OnAppearing returns before any data arrives.
        ProcesarDatos().ConfigureAwait(false);
    }

    public void OnDisappearing()
    {
        // This mirrors the subscription made in the constructor; OnAppearing subscribes again.
        Connectivity.ConnectivityChanged -= OnConnectivityChanged;
        // Stops location tracking and the refresh timer together; OnAppearing restarts tracking
        // and creates a new timer.
        OnStopListening();
    }


    #endregion

    #region OnConectivityChanges

    /// <summary>
    /// Only raises change notifications for the connectivity properties; no reload happens when the
    /// network comes back.
    /// </summary>
    private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ConnectionProfiles));
        OnPropertyChanged(nameof(NetworkAccessInfo));
    }

    #endregion

    #region Location methods

    private static async Task<Location> GetCurrentLocation()
    {
        // Medium accuracy with a four-second timeout. The result can be null, which every caller
        // here checks before using it.
        var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(4.0));
        return await Geolocation.Default.GetLocationAsync(request);
    }

    #endregion

    #region Process Information

    /// <summary>
    /// IsBusy covers only this synchronous parse; the finally block clears it and re-raises Content
    /// and Mapa even after an error.
    /// </summary>
    private void ProcessInformation(string content)
    {
        IsBusy = true;
        try
        {
            if (!string.IsNullOrEmpty(content))
            {
                var data = JsonConvert.DeserializeObject<LoginInfoDto>(content);
                if (data != null)
                {
                    // The server writes decimals with a point, whatever the device's culture.
                    Lat = double.Parse(data.Lat, CultureInfo.InvariantCulture);
                    Lon = double.Parse(data.Lon, CultureInfo.InvariantCulture);
                    Tipo = data.Tipo;
                    var shapes = data.Shapes;
                    CantidadTWS = data.CtdTws;
                    // Follows CtdTws; for example, 0 turns customisation off and 2 turns it on.
                    IsPersonalizacion = CantidadTWS > 0;

                    TWS = data.Tws;
                    // These values outlive the view model: ProcesarDatos, the layer tasks and the
                    // location handler read them back from Preferences, not from fields.
                    Preferences.Set(Constants.SATMovil, data.IdSat);
                    Preferences.Set(Constants.IdCliente, data.IdCliente);
                    Preferences.Set(Constants.IdTWS, $" {TWS} ");
                    // bool.Parse accepts only true or false, in any letter case. Any other text
                    // throws and lands in the catch below, after the keys above it were already
                    // saved.
                    Preferences.Set(Constants.FilterShowShapes, bool.Parse(shapes));
                    Preferences.Set(Constants.CantidadTWS, CantidadTWS);
                }
            }
        }
        catch (Exception ex)
        {
            Common.ErrorRegister(ex);
            DisplayAlertAsync("Error", "Error procesando la información a visualizar");
        }
        finally
        {
            OnPropertyChanged(nameof(Content));
            OnPropertyChanged(nameof(Mapa));
            IsBusy = false;
        }
    }

    #endregion

    #region Procesar datos

    /// <summary>
    /// Refreshes every map layer; the token reaches the semaphore wait, the SAT update and each
    /// proxy call.
    /// </summary>
    public async Task ProcesarDatos(CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return;
        }

        IsBusy = true;
        await semaphoreProcesarDatos.WaitAsync(cancellationToken);
        IsRunning = true;
        try
        {
            // Starts as Denied so that, without sign-in, the notification check is skipped and
            // ShowConfiguration below becomes true.
            var notificationPermission = PermissionStatus.Denied;

            if (IsAuthenticated)
            {
                notificationPermission = await CheckAndRequestNotificationPermission();
            }

            var permission = await CheckAndRequestLocationPermission();

            if (permission != PermissionStatus.Granted || notificationPermission != PermissionStatus.Granted)
            {
                ShowConfiguration = true;
            }
            else
            {
                ShowConfiguration = false;
            }

            // With no network an alert is shown and nothing loads. If no window page exists, the
            // exception goes to the outer catch, which shows the generic error instead.
            if (Connectivity.NetworkAccess == NetworkAccess.None)
            {
                var mainPage = Application.Current?.Windows.FirstOrDefault()?.Page;

                if (mainPage == null)
                {
                    throw new InvalidOperationException("MainPage is not available.");
                }

                await mainPage.DisplayAlert(AppResources.Login_Error_Title, AppResources.Login_Error_Message, "OK");
            }
            else if (Lat == double.MinValue)
            {
            }
            else
            {
                try
                {
                    // CleanMapa queues the clearing on the main thread and returns without waiting
                    // for it to run.
                    CleanMapa();
                    // Every filter flag defaults to true, so before any filter is saved all four
                    // layers load.
                    var shapes = Preferences.Get(Constants.FilterShapes, true);
                    var thunder = Preferences.Get(Constants.FilterThunder, true);
                    var shapesFilter = Preferences.Get(Constants.FilterShapesThunder, true);
                    var mostrarFormas = Preferences.Get(Constants.FilterShowShapes, true);

                    var idCliente = Preferences.Get(Constants.IdCliente, 0);

                    if (!IsAuthenticated) //No autenticado
                    {
                        idCliente = IdClienteNoAutenticado;
                    }

                    // Reread from Preferences, where ProcessInformation stores it after login.
                    CantidadTWS = Preferences.Get(Constants.CantidadTWS, 0);
                    IsPersonalizacion = CantidadTWS > 0;

                    // Without the permission or a position the layers still load, and the first
                    // run centres the map on Bogotá.
                    Location location = null;
                    try
                    {
                        location = await GetCurrentLocation();
                    }
                    catch (Exception ex)
                    {
                        Common.ErrorRegister(ex);
                    }

                    // Queued on the main thread because it touches Mapa; the fetches below start
                    // without waiting for this block to run.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // The permission checked above: asking again here would block the main
                        // thread, which the permission dialog needs to answer.
                        if (permission == PermissionStatus.Granted)
                        {
                            Mapa.MyLocationEnabled = true;
                        }

                        // The first successful run centres the map on the user's position only
                        // when that position is inside the South America box. Otherwise it centres
                        // on the same Bogotá view the constructor uses. The run also starts
                        // continuous location tracking, which OnAppearing restarts after the page
                        // was hidden, and later runs leave the camera where it is.
                        if (IsFirstrun)
                        {
                            if (location != null)
                            {
                                Lat = location.Latitude;
                                Lon = location.Longitude;
                            }

                            if (UsuarioEstaEnSudamerica(location))
                            {
                                Mapa.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(Lat, Lon),
                                Distance.FromKilometers(500)));
                            }
                            else
                            {
                                Mapa.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(4.624335, -74.063644), //Bogotá
                                Distance.FromKilometers(500)));
                            }

                            OnStartListening().ConfigureAwait(false);
                            IsFirstrun = false;
                        }
                    });

                    List<Task> tareas = new List<Task>();
                    // The colour request starts before the mobile SAT update so the two overlap.
                    // Every layer task needs the colours, so they are awaited before any layer
                    // starts.
                    var coloresTask = _coloresProxy.ColoresAsync(idCliente);
                    if (Tipo.Equals("Movil", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // For mobile users the device position is sent to the server, and Lat/Lon
                        // updated, before the alert request goes out.
                        await ActualizarSATMovil(cancellationToken);
                    }

                    var colores = await coloresTask;

                    // Thunder adds lightning, alerts are always requested, and mostrarFormas gates
                    // both shape layers; for example, mostrarFormas false with every other flag
                    // true gives two tasks.
                    if (thunder)
                        tareas.Add(ObtenerRayos(idCliente, colores, cancellationToken));

                    tareas.Add(ObtenerAlertas(idCliente, Tipo, colores, cancellationToken));

                    if (mostrarFormas)
                    {
                        if (shapesFilter)
                        {
                            tareas.Add(ObtenerRayosFormas(idCliente, colores, cancellationToken));
                        }

                        if (shapes)
                        {
                            tareas.Add(ObtenerShapesFormas(idCliente, colores, cancellationToken));
                        }
                    }

                    // Each layer task catches and reports its own errors, so WhenAll completes and
                    // the update time is set even if a layer failed.
                    await Task.WhenAll(tareas);
                    FechaUltimaActualizacion = DateTime.Now;
                    tareas = null; //Se libera para codigo basura
                    coloresTask = null; // Se libera para codigo basura
                }
                catch (Exception ex)
                {
                    // A failure outside the layer tasks, such as in the colour request, lands
                    // here; the notifications below still run afterwards.
                    Common.ErrorRegister(ex);
                    DisplayAlertAsync("Error", "Existio un error procesando la información del mapa");
                }

                OnPropertyChanged(nameof(UltimaActualizacion));
                OnPropertyChanged(nameof(Mapa));
                OnPropertyChanged(nameof(ShowConfiguration));
                OnPropertyChanged(nameof(IsAuthenticated));
            }
        }
        catch (Exception ex)
        {
            Common.ErrorRegister(ex);
            DisplayAlertAsync("Error", "Existio un error procesando la información del mapa");
        }
        finally
        {
            // Releases the semaphore and clears IsRunning on every path once the wait has
            // succeeded.
            IsBusy = false;
            semaphoreProcesarDatos.Release();
            IsRunning = false;
        }
    }

    /// <summary>
    /// Inclusive box check. Bogotá (4.62, -74.06) is inside, Mexico City (19.4, -99.1) is outside
    /// because its latitude exceeds 13, and null gives false.
    /// </summary>
    public static bool UsuarioEstaEnSudamerica(Location location)
    {
        try
        {
            if (location == null)
            {
                return false;
            }

            double latitude = location.Latitude;
            double longitude = location.Longitude;

            // Límites aproximados de Sudamérica
            // Latitud: de -56° a 13°
            // Longitud: de -81° a -34°
            return (latitude >= -56 && latitude <= 13 &&
                    longitude >= -81 && longitude <= -34);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error obteniendo ubicación: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns true only when location permission is granted, a position is found, a SAT id is
    /// stored (-1 means none) and the server update finishes. Every other path, exceptions
    /// included, returns false.
    /// </summary>
    private async Task<bool> ActualizarSATMovil(CancellationToken cancellationToken)
    {
        try
        {
            var permission = await CheckAndRequestLocationPermission();

            if (permission == PermissionStatus.Granted)
            {
                Location location = await GetCurrentLocation();
                if (location != null)
                {
                    int idSAT = Preferences.Get(Constants.SATMovil, -1);
                    if (idSAT != -1)
                    {
                        var idCliente = Preferences.Get(Constants.IdCliente, 0);
                        var data = new ActualizarSat
                        {
                            IdCliente = idCliente.ToString(),
                            Lat = location.Latitude.ToString(Common.FormatoLatLong, CultureInfo.InvariantCulture),
                            Lon = location.Longitude.ToString(Common.FormatoLatLong, CultureInfo.InvariantCulture),
                            IdSAT = idSAT.ToString()
                        };

                        await _satProxy.ActualizarAsync(data, cancellationToken);
                        // Lat/Lon change only after the server call returned without throwing.
                        Lat = location.Latitude;
                        Lon = location.Longitude;
                        return true;
                    }
                }
            }
            else
            {
                // Without permission, ShowConfiguration is raised at once rather than waiting for
                // the notifications at the end of the run.
                ShowConfiguration = true;
                OnPropertyChanged(nameof(ShowConfiguration));
            }
        }
        catch (FeatureNotSupportedException fnsEx)
        {
            Common.ErrorRegister(fnsEx);
            return false;
        }
        catch (FeatureNotEnabledException fneEx)
        {
            Common.ErrorRegister(fneEx);
            return false;
        }
        catch (PermissionException pEx)
        {
            Common.ErrorRegister(pEx);
            return false;
        }
        catch (Exception ex)
        {
            Common.ErrorRegister(ex);
            return false;
        }
        return false;
    }

    #endregion

    #region Tareas

    /// <summary>
    /// Runs on the thread pool. Mobile users are queried by the stored SAT id, and if none is
    /// stored the new empty collection is still passed to GeoJsonProcess. Everyone else is queried
    /// by the trimmed TWS id.
    /// </summary>
    private async Task ObtenerAlertas(int idCliente, string tipo, InfoColores[] colores, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(async () =>
            {
                var featureCollection = new FeatureCollection();
                if (tipo.Equals("Movil", StringComparison.InvariantCultureIgnoreCase))
                {
                    var idSAT = Preferences.Get(Constants.SATMovil, -1);
                    if (idSAT != -1)
                        featureCollection = await _alertasProxy.AlertaSatAsync(idCliente, idSAT.ToString(), cancellationToken);
                }
                else
                {
                    var idc = Preferences.Get(Constants.IdTWS, string.Empty);
                    featureCollection = await _alertasProxy.AlertasAsync(idCliente, idc.Trim(), cancellationToken);
                }
                if (featureCollection != null)
                {
                    GeoJsonProcess.Process(Mapa, featureCollection, colores, isThunder: false);
                }
            });
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in an alert with a layer-specific title and are not
            // rethrown, so the other layers keep loading; the three methods below follow the same
            // pattern.
            Common.ErrorRegister(ex);
            DisplayAlertAsync("Error Alertas", "Error obteniendo la información de las alertas, intente más tarde");
        }
    }

    /// <summary>
    /// Lightning from the TWS-based request, drawn with isThunder true.
    /// </summary>
    private async Task ObtenerRayos(int idCliente, InfoColores[] colores, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(async () =>
            {
                var idc = Preferences.Get(Constants.IdTWS, string.Empty);
                var featureCollection = await _rayosProxy.RayosAsync(idCliente, idc.Trim(), cancellationToken);
                if (featureCollection != null)
                {

                    GeoJsonProcess.Process(Mapa, featureCollection, colores, isThunder: true);
                }
            });
        }
        catch (Exception ex)
        {
            Common.ErrorRegister(ex);
            DisplayAlertAsync("Error Rayos", "Error obteniendo la información de los rayos, intente más tarde");
        }
    }

    /// <summary>
    /// Lightning shapes from the shapes proxy; unlike ObtenerRayos, only the client id is sent.
    /// </summary>
    private async Task ObtenerRayosFormas(int idCliente, InfoColores[] colores, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(async () =>
            {
                var featureCollection = await _shapesProxy.RayosAsync(idCliente, cancellationToken);
                if (featureCollection != null)
                {
                    GeoJsonProcess.Process(Mapa, featureCollection, colores, isThunder: true);
                }
            });
        }
        catch (Exception ex)
        {
            Common.ErrorRegister(ex);
            DisplayAlertAsync("Error Rayos Shapes", "Error obteniendo la información de los rayos, intente más tarde");
        }
    }

    /// <summary>
    /// Plain shapes, drawn with isThunder false like the alerts.
    /// </summary>
    private async Task ObtenerShapesFormas(int idCliente, InfoColores[] colores, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(async () =>
            {
                var featureCollection = await _shapesProxy.ShapesAsync(idCliente, cancellationToken);
                if (featureCollection != null)
                {
                    GeoJsonProcess.Process(Mapa, featureCollection, colores, isThunder: false);
                }
            });
        }
        catch (Exception ex)
        {
            Common.ErrorRegister(ex);
            DisplayAlertAsync("Error Shapes", "Error obteniendo la información de las formas, intente más tarde");
        }
    }

    #endregion

    #region Clean

    /// <summary>
    /// All clearing is posted to the main thread because the map collections and BotonesUbicacion
    /// belong to the UI.
    /// </summary>
    private void CleanMapa()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Mapa.Circles.Clear();
            Mapa.Pins.Clear();
            Mapa.Polygons.Clear();
            Mapa.Polylines.Clear();
            BotonesUbicacion.Children.Clear();
        });
    }

    #endregion

    #region Personalizacion
    /// <summary>
    /// Reports false for unauthenticated users whatever value was stored.
    /// </summary>
    public bool IsPersonalizacion
    {
        get
        {
            if (!IsAuthenticated)
            {
                return false;
            }

            return _IsPersonalizacion;
        }
        set
        {
            _IsPersonalizacion = value;
            OnPropertyChanged(nameof(IsPersonalizacion));
        }
    }
    /// <summary>
    /// The pin's Tag must hold a Color, since it is cast directly to colour the button. Building
    /// and adding happen on the main thread, and tapping the button recentres the map on the pin
    /// with a 50 km radius, closer than the 500 km start view.
    /// </summary>
    private void AddButtonPin(InformacionBoton pin)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var colorBoton = (Color)pin.Pin.Tag;
            Button myButton = new Button
            {
                Text = pin.Label,
                CornerRadius = 10,
                FontSize = 10.0,
                BackgroundColor = colorBoton,
                TextColor = ColoresUtility.White,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 90.0,
                HeightRequest = 30.0,
                LineBreakMode = LineBreakMode.MiddleTruncation
            };
            myButton.Clicked += (object sender, EventArgs args) => { Mapa.MoveToRegion(
            MapSpan.FromCenterAndRadius(new Position(pin.Pin.Position.Latitude, pin.Pin.Position.Longitude), Distance.FromKilometers(50))); }; //Center the map on the Pin!!
            BotonesUbicacion.Children.Add(myButton);
        });
        // Raised right after queuing, so it can fire before the button has actually been added.
        OnPropertyChanged("BotonesUbicacion");
    }

    #endregion

    #region Ubicación Permanente

    /// <summary>
    /// Subscribes before starting the listener so no early update is missed; any failure is only
    /// logged.
    /// </summary>
    private async Task OnStartListening()
    {
        try
        {
            Microsoft.Maui.Devices.Sensors.Geolocation.LocationChanged += Geolocation_LocationChanged;
            await Microsoft.Maui.Devices.Sensors.Geolocation.StartListeningForegroundAsync(new GeolocationListeningRequest(GeolocationAccuracy.Medium));
        }
        catch (Exception ex)
        {
            Common.ErrorRegister(ex);
        }
    }

    /// <summary>
    /// Only users with a stored SAT id other than -1 send updates. The server call starts without
    /// being awaited, and Lat/Lon take the new position right away.
    /// </summary>
    private void Geolocation_LocationChanged(object? sender, GeolocationLocationChangedEventArgs e)
    {
        //Actualizar servidor
        var idSAT = Preferences.Get(Constants.SATMovil, -1);

        if (idSAT != -1)
        {
            var idCliente = Preferences.Get(Constants.IdCliente, 0);
            var data = new ActualizarSat
            {
                IdCliente = idCliente.ToString(),
                Lat = e.Location.Latitude.ToString(Common.FormatoLatLong, CultureInfo.InvariantCulture),
                Lon = e.Location.Longitude.ToString(Common.FormatoLatLong, CultureInfo.InvariantCulture),
                IdSAT = idSAT.ToString()
            };

            _satProxy.ActualizarAsync(data);
            Lat = e.Location.Latitude;
            Lon = e.Location.Longitude;
        }
    }

    /// <summary>
    /// Unsubscribes first so no update reaches the handler while the listener stops.
    /// </summary>
    private void OnStopListening()
    {
        try
        {
            Microsoft.Maui.Devices.Sensors.Geolocation.LocationChanged -= Geolocation_LocationChanged;
            Microsoft.Maui.Devices.Sensors.Geolocation.StopListeningForeground();
            timer?.Stop();
        }
        catch (Exception ex)
        {
            Common.ErrorRegister(ex);
        }
    }

    #endregion
}

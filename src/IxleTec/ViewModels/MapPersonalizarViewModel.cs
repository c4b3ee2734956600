/*
 * Drives a map page where the user adds, names and drags custom monitoring points, each saved
 * through a remote service. The Content navigation value sets how many points may exist.
 * OnAppearing sends unauthenticated users to login, otherwise ProcesarDatos centers the map on the
 * last known location and draws the stored points whose name starts with the prefix. Each pin's
 * Tag holds the server id. Drag start saves the pin's position in oldPosition so drag end can put
 * it back if the update fails. The chosen map type is stored in Preferences and applied again on
 * each load.
 */
using Maui.GoogleMaps;
using IxleTec.Code;
using IxleTec.Resources.Language;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Tallenix.Business.Alertas;
using Tallenix.Business.SAT;
using Tallenix.DTO.Solicitud;
using IxleTec.DTO.Solicitud;
using IxleTec.Business.Constants;
using System.Globalization;
using Map = Maui.GoogleMaps.Map;

namespace IxleTec.ViewModels
{
	/// <summary>
	/// Fills Content from the navigation query parameter of the same name.
	/// </summary>
	[QueryProperty(nameof(Content), nameof(Content))]
	public class MapPersonalizarViewModel : BaseViewModel
	{
		/// <summary>
		/// Creation puts this prefix and a space before the typed name, and loading keeps only
		/// points starting with it, so created points show again after a reload.
		/// </summary>
		private const string Prefijo = "PER";
		private string _content;
		/// <summary>
		/// Written by OnPinDragStart and read by OnPinDragEnd to undo a failed move.
		/// </summary>
		Position oldPosition;
		public Map Mapa { get; private set; }
		public double Lat { get; set; }
		public double Lon { get; set; }
		public string Tipo { get; set; }
		public int IdCliente { get; set; }
		/// <summary>
		/// Maximum pin count for OnMapClicked; it stays 0 until Content supplies a number, so every
		/// tap before that gets the limit alert.
		/// </summary>
		public int CantidadTWS { get; set; }
		public string Content
		{
			get => _content;
			set
			{
				_content = value;
				if (!string.IsNullOrEmpty(_content))
				{
					// Empty text keeps the previous limit; text that is not an integer makes
					// Convert.ToInt32 throw from this setter.
					CantidadTWS = Convert.ToInt32(_content);
				}
				OnPropertyChanged();
				// Also notifies Mapa so a view bound to the map refreshes once the limit arrives.
				OnPropertyChanged(nameof(Mapa));
			}
		}

		public ICommand MapTypeStreetCommand { get; }
		public ICommand MapTypeSateliteCommand { get; }
		public ICommand MapTypeHybridCommand { get; }
		public MapPersonalizarViewModel()
		{
			Title = "Puntos a monitorear";
			Mapa = new();
			Lat = double.MinValue;
			Tipo = string.Empty;
			_content = string.Empty;

			Mapa.UiSettings.MyLocationButtonEnabled = false;
			Mapa.UiSettings.CompassEnabled = true;
			Mapa.UiSettings.RotateGesturesEnabled = false;
			Mapa.UiSettings.ZoomGesturesEnabled = true;
			Mapa.UiSettings.MapToolbarEnabled = false;
			Mapa.UiSettings.ZoomControlsEnabled = false;

			try
			{
				// The stored int, Hybrid by default, is cast straight to MapType. If reading or moving
				// fails, the catch falls back to Hybrid and stores it as an int.
				int mapType = Preferences.Get(Constants.MapType, (int)MapType.Hybrid);
				Mapa.MapType = (MapType)mapType;
				// Initial view with a 500 km radius, shown until ProcesarDatos recenters on the
				// device location.
				Mapa.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(4.624335, -74.063644), Distance.FromKilometers(500)), true);
			}
			catch (Exception ex)
			{
				Code.Common.ErrorRegister(ex);
				Mapa.MapType = MapType.Hybrid;
				Preferences.Set(Constants.MapType, (int)Mapa.MapType);
			}

			MapTypeStreetCommand = new AsyncRelayCommand(OnMapTypeStreetClicked);
			MapTypeSateliteCommand = new AsyncRelayCommand(OnMapTypeSateliteClicked);
			MapTypeHybridCommand = new AsyncRelayCommand(OnMapTypeHybridClicked);
			// Paired with the unsubscription in OnDisappearing.
			Connectivity.ConnectivityChanged += OnConnectivityChanged;
		}

		/// <summary>
		/// async void, so the page calling this does not wait for loading to finish.
		/// </summary>
		public async void OnAppearing()
		{
			if (Common.IsAuthenticated)
			{
				await ProcesarDatos();
			}
			else
			{
				await Shell.Current.GoToAsync($"//{nameof(Views.LoginPage)}");
			}
		}

		public void OnDisappearing()
		{
			Connectivity.ConnectivityChanged -= OnConnectivityChanged;
		}

		private Task OnMapTypeStreetClicked()
		{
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

		private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
		{
			OnPropertyChanged(nameof(Connectivity.ConnectionProfiles));
			OnPropertyChanged(nameof(NetworkAccessInfo));
		}

		public async Task ProcesarDatos(CancellationToken cancellationToken = default)
		{
			IsBusy = true;
			try
			{
				// With no network the method returns early; the finally block still clears IsBusy.
				if (Connectivity.NetworkAccess == NetworkAccess.None)
				{
					DisplayAlertAsync(AppResources.Login_Error_Title, AppResources.Login_Error_Message);
					return;
				}
				// A null last-known location skips everything below, leaving the initial region
				// and no pins.
				Location loc = await Geolocation.GetLastKnownLocationAsync();
				if (loc != null)
				{
					Lat = loc.Latitude;
					Lon = loc.Longitude;
					try
					{
						// Clearing first keeps pins from piling up each time the page appears.
						CleanMapa();

						Mapa.MyLocationEnabled = true;
						Mapa.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(Lat, Lon), Distance.FromKilometers(1000)), true);
						Mapa.VerticalOptions = LayoutOptions.FillAndExpand;
						Mapa.UiSettings.MapToolbarEnabled = false;
						Mapa.UiSettings.ZoomControlsEnabled = false;

						int mapType = Preferences.Get(Constants.MapType, (int)MapType.Hybrid);
						Mapa.MapType = (MapType)mapType;

						// Removed first, so a page that appears again does not get each handler twice.
						Mapa.MapClicked -= OnMapClicked;
						Mapa.PinDragEnd -= OnPinDragEnd;
						Mapa.PinDragStart -= OnPinDragStart;
						Mapa.MapClicked += OnMapClicked;
						Mapa.PinDragEnd += OnPinDragEnd;
						Mapa.PinDragStart += OnPinDragStart;

						// -1 is the default when no client id is stored, and then no points are
						// requested.
						IdCliente = Preferences.Get(Constants.IdCliente, -1);
						if (IdCliente != -1)
						{
							string segmento = Preferences.Get(Constants.IdTWS, string.Empty);

							AlertasProxy alerProx = new();
							SolicitudAlerta[] alertas = await alerProx.AlertasDataAsync(IdCliente, segmento.Trim());

							if (alertas != null && alertas.Any())
							{
								// Latitud and Longitud are parsed with the invariant culture, so a
								// dot is the decimal mark; an unparsable value throws into the
								// outer catch and keeps the pins already added.
								foreach (SolicitudAlerta a in alertas.Where(x => x.Punto.StartsWith(Prefijo)))
								{
									Pin pin = new()
									{
										Label = a.Punto,
										Position = new Position(double.Parse(a.Latitud, CultureInfo.InvariantCulture), double.Parse(a.Longitud, CultureInfo.InvariantCulture)),
										Tag = a.IdSat
									};
									Mapa.Pins.Add(pin);
									// Pins must be draggable for the PinDragStart and PinDragEnd
									// handlers to fire.
									pin.IsDraggable = true;
								}
								OnPropertyChanged(nameof(Mapa));
							}
						}
					}
					catch (Exception ex)
					{
						Code.Common.ErrorRegister(ex);
						DisplayAlertAsync("Error Mapa", "Error visualizando la información del mapa");
					}
					OnPropertyChanged(nameof(Mapa));
				}
			}
			finally
			{
				IsBusy = false;
			}
		}

		private void CleanMapa()
		{
			Mapa.Circles.Clear();
			Mapa.Pins.Clear();
			Mapa.Polygons.Clear();
			Mapa.Polylines.Clear();
		}

		private async void OnMapClicked(object sender, MapClickedEventArgs e)
		{
			// Example: with CantidadTWS 3 and three pins on the map, 3 < 3 is false, so the limit
			// alert shows instead of a prompt.
			if (Mapa.Pins.Count<CantidadTWS)
			{
				string result = null;
				// The prompt runs on the main thread and its answer is copied into result; a
				// cancelled or empty answer creates nothing.
				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
					var page = Application.Current?.Windows.FirstOrDefault()?.Page;
					if (page == null)
					{
						throw new InvalidOperationException("MainPage is not available.");
					}

					result = await page.DisplayPromptAsync("Personalización de Puntos", "Nombre del punto a crear?");
				});
				if (!string.IsNullOrEmpty(result))
				{
					// For an answer "Norte" the stored name is "PER Norte".
					string nameTWS = $"{Prefijo} {result}";
					SatProxy proxy = new SatProxy();
					CreateSatResponse response = null;
					try
					{
						// Any exception is logged and leaves response null, which leads to the
						// creation error alert below.
						response = await proxy.CreateAsync(new CreateSat { IdCliente = IdCliente.ToString(), Lat = e.Point.Latitude.ToString(CultureInfo.InvariantCulture), Lon = e.Point.Longitude.ToString(CultureInfo.InvariantCulture), Sat = nameTWS });
					}
					catch (Exception exc)
					{
						Code.Common.ErrorRegister(exc);
					}
					// Success is detected only by this text in the server message; any other reply,
					// or none, is treated as a failed creation.
					if (response != null && response.Mensaje != null && response.Mensaje.Msj.Contains("SAT creado"))
					{
						// The new pin is tagged with the id returned by the server, so later drags
						// can update it.
						Pin pin = new Pin
						{
							Label = nameTWS,
							Position = new Position(e.Point.Latitude, e.Point.Longitude),
							Tag = response.IdSAT
						};
						Mapa.Pins.Add(pin);
						pin.IsDraggable = true;
						OnPropertyChanged(nameof(Mapa));
					}
					else
					{
						DisplayAlertAsync("Error", "Existio un error creando el TWS, intente de nuevo.");
					}
				}
			}
			else
			{
				DisplayAlertAsync("Alerta", "Ya alcanzo el maximo de TWS, por favor mueva uno existente.");
			}
			
		}

		private async void OnPinDragEnd(object sender, PinDragEventArgs e)
		{
			// A null Tag sends no request, leaves response null, and the pin is put back.
			var id = e.Pin.Tag;
			SatProxy proxy = new SatProxy();
			ActualizarSatInformacion[] response = null;
			if (id != null)
			{
				try
				{
					response = await proxy.ActualizarAsync(new ActualizarSat
					{
						IdCliente = IdCliente.ToString(),
						IdSAT = id.ToString(),
						Lat = e.Pin.Position.Latitude.ToString(Common.FormatoLatLong, CultureInfo.InvariantCulture),
						Lon = e.Pin.Position.Longitude.ToString(Common.FormatoLatLong, CultureInfo.InvariantCulture)
					});
				}
				catch (Exception exc)
				{
					response = null;
					Code.Common.ErrorRegister(exc);
				}
				
			}
			// An empty result array counts as a failure, just like an exception or no reply.
			if (response == null || response.Length == 0)
			{
				DisplayAlertAsync("Error", "Existio un error actualizando el TWS, intente de nuevo.");
				// Restores the position saved by OnPinDragStart.
				e.Pin.Position = oldPosition;
			}
			else
			{
				// After a successful update the saved position is reset to a default Position.
				oldPosition = new();
			}
		}

		private void OnPinDragStart(object sender, PinDragEventArgs e)
		{
			// Runs before the pin moves, so this is the position to return to.
			oldPosition = e.Pin.Position;
		}
	}
}

using Tallenix.Business.Alertas;
using IxleTec.Business.Constants;
using IxleTec.Code;
using IxleTec.DTO.Solicitud;

namespace IxleTec.ViewModels
{
    /// <summary>
    /// Represents the view model for displaying detailed alert information in the application.
    /// </summary>
    public class DetalleAlertasViewModel : BaseViewModel
    {
        private readonly IAlertasProxy _alertasProxy;
        private SolicitudAlerta[]? _alertas;

        public DetalleAlertasViewModel(IAlertasProxy alertasProxy)
        {
            Title = "Alertas TWS";
            RefreshCommand = new Command(OnRefreshCommand);
            _alertasProxy = alertasProxy;
        }

        /// <summary>
        /// Gets the command that refreshes the content when invoked.
        /// </summary>
        public Command RefreshCommand { get; }

        /// <summary>
        /// Called when the page is about to appear. Checks authentication status and either retrieves alerts or navigates to the login page.
        /// </summary>
        public async Task OnAppearing()
        {
            if (Common.IsAuthenticated)
            {
                GetAlerts();
            }
            else
            {
                await Shell.Current.GoToAsync($"//{nameof(Views.LoginPage)}");
            }
            
        }

        /// <summary>
        /// Gets or sets the collection of solicitud alerta.
        /// </summary>
        public SolicitudAlerta[]? Alertas
        {
            get => _alertas;
            set
            {
                _alertas = value;
                OnPropertyChanged();
            }
        }

        
        /// <summary>
        /// Handles the refresh command by fetching and updating alert information.
        /// </summary>
        /// <param name="obj">The parameter passed to the command handler.</param>
        private void OnRefreshCommand(object obj)
        {
            GetAlerts();
        }

        /// <summary>
        /// Asynchronously retrieves alert data for the current user and updates the alerts collection.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task GetAlerts()
        {
            IsBusy = true;            
            try
            {
                int client = Preferences.Get(Constants.IdCliente, -1);
                string twsCode = Preferences.Get(Constants.IdTWS, string.Empty);

                if (client != -1) {
                    var alerts = await _alertasProxy.AlertasDataAsync(client, twsCode.Trim());
                    Alertas = alerts.OrderBy(x => x.Punto).ToArray();
                }
            }
            catch (Exception er)
            {
                Common.ErrorRegister(er); ;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}

using Microsoft.Maui.Dispatching;
using Newtonsoft.Json;
using IxleTec.Business.Constants;
using IxleTec.Code;
using IxleTec.Resources.Language;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace IxleTec.ViewModels
{
    /// <summary>
    /// Represents the view model for user login, account actions, and related navigation or validation logic.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// Gets the command used to invoke the login action.
        /// </summary>
        public ICommand LoginCommand { get; }

        private IDispatcher _dispatcher;
        private string _username;
        private string _password;

        public ICommand CancelCommand { get; }
        public ICommand ContactsTapped { get; }

        public LoginViewModel(IDispatcher dispatcher) 
        {
            Title = "Login";
            _username = string.Empty;
            _password = string.Empty;
            LoginCommand = new AsyncRelayCommand(OnLoginClicked);
            CancelCommand = new AsyncRelayCommand(OnCancelClicked);
            ContactsTapped = new AsyncRelayCommand(OpenContactsUrlAsync);
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Gets or sets the username associated with the user session.
        /// </summary>
        public string User
        {
            get => _username;
            set
            {
                _username = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the password string used for authentication.
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Called when the associated view appears. Performs any necessary initialization or state reset logic.
        /// </summary>
        public void OnAppearing()
        {
            User = "";
            Password = "";
        }     

        
        /// <summary>
        /// Handles the login process when the login button is clicked, including input validation and user authentication.
        /// </summary>
        private async Task OnLoginClicked()
        {          
            try
            {                
                IsBusy = true;
                var trimmedUser = User?.Trim() ?? string.Empty;
                var trimmedPassword = Password?.Trim() ?? string.Empty;
                if (!string.IsNullOrEmpty(trimmedUser) && !string.IsNullOrEmpty(trimmedPassword))
                {
                    var result = await Common.Login(trimmedUser, trimmedPassword);
                    if(result is not null)
                    {
                        Preferences.Set(Constants.User, trimmedUser);
                        await SecureStorage.Default.SetAsync(Constants.Password, trimmedPassword);
                        string jsonUser = JsonConvert.SerializeObject(result);

                        ShellNavigationQueryParameters navigationParameters = new ShellNavigationQueryParameters
                        {
                            { "Content", jsonUser }
                        };

                        WeakReferenceMessenger.Default.Send(new MyAutenticar("Autenticar"));

                        await Shell.Current.GoToAsync($"//{nameof(Views.MapPage)}", navigationParameters);
                    }
                    else
                    {                        
                        BaseViewModel.DisplayAlertAsync(AppResources.Login_Error_Title, AppResources.Login_Error_Message);
                    }
                }
                else
                {                    
                    BaseViewModel.DisplayAlertAsync(AppResources.Login_Error_Title, AppResources.Login_Error_Message);
                }
            }
            catch (Exception er)
            {                
                Common.ErrorRegister(er);
                BaseViewModel.DisplayAlertAsync(AppResources.Login_Error_Title, AppResources.Login_Error_Message);
                Common.LogOff();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Handles the cancel action by navigating to the home page on the main thread.
        /// </summary>
        private async Task OnCancelClicked()
        {
            await _dispatcher.DispatchAsync(async () =>
            {
                await Shell.Current.Navigation.PopToRootAsync(false);
                await Shell.Current.GoToAsync($"//{nameof(Views.HomePage)}");
            });
        }

        /// <summary>
        /// Opens the contact information URL in the default web browser.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task OpenContactsUrlAsync()
        {
            // Define the contact URL
            string contactsUrl = "https://www.thunder-services.example/conocenos/encuentranos/";
            // Open the URL using Launcher
            await Launcher.OpenAsync(contactsUrl);
        }


    }
}

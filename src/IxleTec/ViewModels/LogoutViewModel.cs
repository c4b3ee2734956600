using CommunityToolkit.Mvvm.Messaging;
using Plugin.Firebase.CloudMessaging;
using IxleTec.Business.Constants;
using IxleTec.Code;

namespace IxleTec.ViewModels
{
    /// <summary>
    /// Represents the view model responsible for handling user logout operations and navigation actions.
    /// </summary>
    public class LogoutViewModel : BaseViewModel
    {
        Microsoft.Maui.Dispatching.IDispatcher _dispatcher;

        public LogoutViewModel(Microsoft.Maui.Dispatching.IDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Gets the URL of the English home page.
        /// </summary>
        /// <returns>A string containing the URL of the English home page.</returns>
        public string GetUrl()
        {
            string url = string.Empty;
            url = "https://mobile.thunder-services.example/ENG/home.html";

            return url;
        }

        /// <summary>
        /// Performs cleanup and navigation logic when the associated view appears, including unsubscribing from notification
        /// channels and returning to the home page.
        /// </summary>
        /// <remarks>This method should be called from the view's appearing event to ensure that user
        /// sessions and notification subscriptions are properly managed when the view becomes visible. Any exceptions are
        /// logged for diagnostics.</remarks>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task OnAppearing()
        {
            try
            {
                List<string?> _channels = Common.ConvertChannels(Preferences.Get(Constants.Channel, string.Empty));
                Common.LogOff();
                WeakReferenceMessenger.Default.Send(new MyAutenticar("Autenticar"));
                if (_channels is not null && _channels.Count > 0)
                {
                    foreach (string? s in _channels)
                    {
                        if (!string.IsNullOrEmpty(s))
                        { 
                        await CrossFirebaseCloudMessaging.Current.UnsubscribeFromTopicAsync(s);
                        }
                    }
                }

                Preferences.Set(Constants.Channel, string.Empty);

                await _dispatcher.DispatchAsync(async () =>
                {
                    await Shell.Current.GoToAsync($"//{nameof(Views.HomePage)}");
                });
            }
            catch (Exception er)
            {
                Common.ErrorRegister(er);
            }
        }
    }
}

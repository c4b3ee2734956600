using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Plugin.Firebase.CloudMessaging;
using IxleTec.Resources.Language;
using System.Text;

namespace IxleTec.ViewModels
{
    /// <summary>
    /// Represents the base view model for the application, providing common properties and methods for busy state,
    /// title, and alert/confirmation dialogs.
    /// </summary>
    public class BaseViewModel : ObservableObject
    {
        private bool isBusy;

        /// <summary>
        /// Gets or sets a value indicating whether the view model is in a busy state.
        /// </summary>
        public bool IsBusy 
        { 
            get => isBusy; 
            set
            {
                if (SetProperty(ref isBusy, value))
                    OnPropertyChanged(nameof(IsNotBusy));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the view model is not busy.
        /// </summary>
        public bool IsNotBusy => !IsBusy;

        private string title = string.Empty;

        /// <summary>
        /// Gets or sets the title of the current view.
        /// </summary>
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        /// <summary>
        /// Gets the current language name in uppercase, based on the application's current UI culture.
        /// </summary>
        internal static string GetLanguage() => System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToUpper();
        

        /// <summary>
        /// Displays an alert dialog on the main thread with the specified title and message.
        /// </summary>
        /// <param name="title">The title of the alert dialog.</param>
        /// <param name="message">The message content to display in the alert dialog.</param>
        public static void DisplayAlertAsync(string title, string message)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var page = Application.Current?.Windows.FirstOrDefault()?.Page;
                if (page is null)
                {
                    throw new InvalidOperationException("MainPage is not available.");
                }
                page.DisplayAlert(title, message, "OK");
            });
        }

        /// <summary>
        /// Displays a confirmation dialog with customizable title, message, and button labels, and returns the user's response asynchronously.
        /// </summary>
        /// <param name="title">The title of the confirmation dialog.</param>
        /// <param name="message">The message displayed to the user.</param>
        /// <param name="accept">The text for the accept button.</param>
        /// <param name="cancel">The text for the cancel button.</param>
        /// <returns>True if the user selects the accept button; otherwise, false.</returns>
        public static async Task<bool> ShowConfirmationAsync(string title, string message, string accept, string cancel)
        {
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var page = Application.Current?.Windows.FirstOrDefault()?.Page;
                if (page is null)
                {
                    throw new InvalidOperationException("MainPage is not available.");
                }
                return await page.DisplayAlert(title, message, accept, cancel);
            });
        }

        /// <summary>
        /// Checks the current status of the location "Always" permission and requests it if it has not been granted.
        /// </summary>
        /// <returns>A <see cref="PermissionStatus"/> value indicating the result of the permission check or request.</returns>
        public static async Task<PermissionStatus> CheckAndRequestLocationPermission()
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                
            if (status == PermissionStatus.Granted)
                return status;

            PermissionStatus statusWhenInUse = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

            if (statusWhenInUse == PermissionStatus.Granted)
                return statusWhenInUse;

            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            return status;
        }

        /// <summary>
        /// Checks the current notification permission status and requests permission if not granted, displaying a confirmation dialog before requesting.
        /// </summary>
        /// <returns>A <see cref="PermissionStatus"/> value indicating the result of the permission check or request.</returns>
        public static async Task<PermissionStatus> CheckAndRequestNotificationPermission()
        {            
            await CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();

            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();

            if (status == PermissionStatus.Granted)
                return status;

            string title = AppResources.Notification_Permission_Title;
            string message = AppResources.Notification_Permission_Message;
            string accept = AppResources.Notification_Permission_Accept;
            string cancel = AppResources.Notification_Permission_Cancel;

            bool confirmed = await ShowConfirmationAsync(title, message, accept, cancel);

            if (confirmed)
            {
                status = await Permissions.RequestAsync<Permissions.PostNotifications>();
            }
            else
            {
                status = PermissionStatus.Denied;
            }

            return status;
        }

        /// <summary>
        /// Gets a string that represents the current network access status.
        /// </summary>
        public static string NetworkAccessInfo => Connectivity.Current.NetworkAccess.ToString();

        /// <summary>
        /// Gets a string containing information about the available connection profiles.
        /// </summary>
        public static string ConnectionProfiles
        {
            get
            {
                StringBuilder stringBuilder = new StringBuilder();
                foreach (var profile in Connectivity.Current.ConnectionProfiles)
                {
                    stringBuilder.Append("\n" + profile.ToString());
                }
                return stringBuilder.ToString();
            }
        }

    }
}

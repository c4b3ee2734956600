using CommunityToolkit.Mvvm.Messaging;
using IxleTec.Business.Constants;
using IxleTec.Code;

namespace IxleTec.ViewModels
{
    /// <summary>
    /// Represents the view model for the application's home page, providing localized content and navigation logic based on user
    /// preferences and authentication state.
    /// </summary>
    public class HomeViewModel : BaseViewModel
    {
        public HomeViewModel()
        {
            Title = "Home";            
        }

        /// <summary>
        /// Gets the URL of the home page based on the user's selected language.
        /// </summary>
        /// <returns>A string containing the URL of the home page. Returns the Spanish version if the language is set to
        /// "ES"; otherwise, returns the English version.</returns>
        public string GetUrl()
        {
            string url = string.Empty;
            // Only the exact code "ES" selects the Spanish page. Any other value gets the ENG
            // path.
            if (GetLanguage() == "ES")
                url = "https://mobile.thunder-services.example/home.html";
            else
                url = "https://mobile.thunder-services.example/ENG/home.html";

            return url;
        }

        /// <summary>
        /// Handles logic to perform when the page is about to appear, such as automatic login navigation if the user is
        /// authenticated and it is their first visit.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task OnAppearing()
        {
            // A missing key reads as true, so the redirect runs on the first authenticated
            // appearance.
            bool FirstRun = Preferences.Get(Constants.FirstRun, true);

            if (Common.IsAuthenticated && FirstRun)
            {
                // The flag is cleared before the first await, so another OnAppearing during
                // navigation skips the redirect.
                Preferences.Set(Constants.FirstRun, false);
                // The stack is popped without animation before the message is sent. The "//" route
                // below then resets Shell to MapPage as an absolute location.
                await Shell.Current.Navigation.PopToRootAsync(false);
                WeakReferenceMessenger.Default.Send(new MyAutenticar("Autenticar"));
                await Shell.Current.GoToAsync($"//{nameof(Views.MapPage)}");
            }
        }
    }
}

namespace IxleTec.ViewModels
{
    /// <summary>
    /// Provides view model logic for displaying contact information and URLs based on the user's selected language.
    /// </summary>
    public class ContactenosViewModel : BaseViewModel
    {
        public ContactenosViewModel()
        {
            // The title is a fixed literal, unlike FilterViewModel, which reads its title from
            // AppResources.
            Title = "Contactenos";
        }

        /// <summary>
        /// Gets the URL of the contact page.
        /// </summary>
        /// <returns>A string containing the contact page URL. The same URL is used for every language.</returns>
        public string GetUrl()
        {
            string url = string.Empty;

            // Only an exact "ES" match selects the first branch. Every other language code, or
            // none, falls through to the else branch.
            if (GetLanguage() == "ES")
                url = "https://www.thunder-services.example/conocenos/encuentranos";
            else
                url = "https://www.thunder-services.example/conocenos/encuentranos";
            return url;
        }
    }
}

namespace IxleTec.ViewModels
{
    /// <summary>
    /// Represents the view model for accessing weather bulletins and related URLs.
    /// </summary>
    public class BoletinesViewModel : BaseViewModel
    {
        public BoletinesViewModel()
        {
            Title = "Boletines de rayos";
        }

        /// <summary>
        /// Gets the URL of the lightning bulletins page.
        /// </summary>
        /// <returns>A string containing the bulletins URL. The same URL is used for every language.</returns>
        public string GetUrl()
        {
            string url = string.Empty;

            // GetLanguage() must return exactly "ES" for the Spanish branch. Any other value,
            // including lowercase or an empty string, takes the else branch.
            if (GetLanguage() == "ES")
                url = "https://www.thunder-services.example/bulletins";
            else
                url = "https://www.thunder-services.example/bulletins";
            return url;
        }
    }
}

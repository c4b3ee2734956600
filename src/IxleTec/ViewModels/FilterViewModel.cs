using IxleTec.Business.Constants;

namespace IxleTec.ViewModels
{
    /// <summary>
    /// Represents the view model for filtering shapes and thunder display options.
    /// </summary>
    public class FilterViewModel : BaseViewModel
    {
        public FilterViewModel()
        {
            Title = Resources.Language.AppResources.MapPage_Filter;
            // Every key defaults to true, so shapes and thunder are shown until the user saves a
            // different choice.
            this.IsShapes = Preferences.Get(Constants.FilterShowShapes, true);
            this.ShowShapes = Preferences.Get(Constants.FilterShapes, true);
            this.ShowThunder = Preferences.Get(Constants.FilterThunder, true);         
        }

        /// <summary>
        /// Gets or sets a value indicating whether shapes are displayed.
        /// </summary>
        public bool ShowShapes { get;  set;  }

        public bool ShowThunder { get; set; }

        public bool IsShapes { get; set; }

        /// <summary>
        /// Filters and stores the user's shape and thunder preferences when closing the filter page.
        /// </summary>
        public void FilterClose()
        {
            // Preferences are written only here, so toggles changed on the page persist only once
            // FilterClose is called.
            Preferences.Set(Constants.FilterShapes, this.ShowShapes);
            Preferences.Set(Constants.FilterThunder, this.ShowThunder);
            Preferences.Set(Constants.FilterShapesThunder, this.ShowThunder);
        }
    }
}

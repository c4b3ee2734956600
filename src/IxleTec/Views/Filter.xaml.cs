/*
 * Popup whose close button lets a bound FilterViewModel run FilterClose before the popup dismisses
 * itself.
 */
using CommunityToolkit.Maui.Views;
using IxleTec.ViewModels;

namespace IxleTec.Views;

public partial class Filter : Popup
{
	public Filter()
	{
		InitializeComponent();
	}

    private void Close_Clicked(object sender, EventArgs e)
    {
        // Any other binding context yields null, so the popup still closes.
        var viewModel = this.BindingContext as FilterViewModel;
        if (viewModel != null)
        {
            viewModel.FilterClose();
        }

        Close(); // Cierra el Popup
    }
}

namespace IxleTec.Views;

/// <summary>
/// Shows the logo and the app's name.
/// </summary>
public partial class AboutPage : ContentPage
{
	public AboutPage()
	{
		InitializeComponent();
	}
}

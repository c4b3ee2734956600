namespace IxleTec.Views;

/// <summary>
/// Represents the main page of the application.
/// </summary>
public partial class MainPage : ContentPage
{
	/// <summary>
	/// Initializes a new instance of the <see cref="MainPage"/> class.
	/// </summary>
	public MainPage()
    {
		// Builds the scrolling column holding the logo image from the XAML.
		InitializeComponent();
	}
}

using IxleTec.ViewModels;

#pragma warning disable CA1416, CA1422

namespace IxleTec.Views;

/// <summary>
/// Partial class representing the logout page.
/// </summary>
public partial class LogoutPage : BaseContentPage<LogoutViewModel>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="LogoutPage"/> class.
	/// </summary>
	/// <param name="viewModel">The view model associated with this page.</param>
	public LogoutPage(LogoutViewModel viewModel) : base(viewModel)
	{
		// Loads the XAML first, so the page's Title binding and hidden back button apply before
		// Content is replaced by the WebView below.
		InitializeComponent();
		// Create a WebView and set its source
		var webView = new WebView();
		webView.Source = viewModel.GetUrl();

		// Set the content of the page to the WebView
		Content = webView;
		AutomationProperties.SetIsInAccessibleTree(webView, true);
	}

	/// <summary>
	/// Called when the page appears on the screen.
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		// BindingContext may be null here, so the view model's hook is only called when one is
		// set.
		BindingContext?.OnAppearing();
	}
}

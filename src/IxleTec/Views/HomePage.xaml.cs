/*
 * Page that shows a WebView of the view model's URL and passes each appearance on to the bound
 * view model.
 */
using IxleTec.ViewModels;

namespace IxleTec.Views;

public partial class HomePage : BaseContentPage<HomeViewModel>
{
    public HomePage(HomeViewModel viewModel)
    : base(viewModel)
    {
        InitializeComponent();

        var webview = new WebView
        {
            Source = viewModel.GetUrl()
        };

        // This replaces whatever content InitializeComponent built.
        Content = webview;
        AutomationProperties.SetIsInAccessibleTree(webview,true);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        BindingContext.OnAppearing();
    }
}

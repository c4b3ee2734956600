/*
 * Shows the web page whose address its view model gives. That web view replaces whatever content
 * the XAML had loaded.
 */
using IxleTec.ViewModels;

namespace IxleTec.Views;

public partial class BoletinesPage : BaseContentPage<BoletinesViewModel>
{
    public BoletinesPage(BoletinesViewModel viewModel)
    : base(viewModel)
    {
        InitializeComponent();

        var webview = new WebView
        {
            Source = viewModel.GetUrl()
        };

        Content = webview;
        AutomationProperties.SetIsInAccessibleTree(webview,true);
    }
}

/*
 * Puts the view model's address into a web view, which replaces the page content set by
 * InitializeComponent.
 */
using IxleTec.ViewModels;

namespace IxleTec.Views;

public partial class ContactenosPage : BaseContentPage<ContactenosViewModel>
{
    public ContactenosPage(ContactenosViewModel viewModel)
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

/*
 * Binds the login view to its view model, and calls the view model's OnAppearing after the base
 * one each time the page appears.
 */
using IxleTec.ViewModels;

namespace IxleTec.Views;

public partial class LoginPage : BaseContentPage<LoginViewModel>
{
    public LoginPage(LoginViewModel viewModel) : base(viewModel)
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Every visit starts with empty entries.
        BindingContext.OnAppearing();
    }
}

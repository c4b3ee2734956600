using IxleTec.ViewModels;

namespace IxleTec.Views;

/// <summary>
/// Page whose binding context is its view model, handed in by the container and typed for the page.
/// </summary>
public class BaseContentPage<TViewModel> : ContentPage where TViewModel : BaseViewModel
{
    public BaseContentPage(TViewModel viewModel)
    {
        base.BindingContext = viewModel;
    }

    protected new TViewModel BindingContext => (TViewModel)base.BindingContext;
}

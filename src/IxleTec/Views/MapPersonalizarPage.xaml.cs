/*
 * Page bound to the MapPersonalizarViewModel it receives, passing each appearing and disappearing
 * event on to that view model after base handling runs.
 */
using IxleTec.ViewModels;

namespace IxleTec.Views;

public partial class MapPersonalizarPage : BaseContentPage<MapPersonalizarViewModel>
{
    public MapPersonalizarPage(MapPersonalizarViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        BindingContext?.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        BindingContext?.OnDisappearing();
    }
}

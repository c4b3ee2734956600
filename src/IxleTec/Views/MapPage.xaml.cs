/*
 * Map page that passes its appear and disappear events on to the view model given to its
 * constructor.
 */
using IxleTec.Views;
using IxleTec.ViewModels;
using IxleTec.DTO;

namespace IxleTec.Views;

public partial class MapPage : BaseContentPage<MapViewModel>
{
    public MapPage(MapViewModel viewModel) : base(viewModel)
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The task is not awaited, so the page appears without waiting for the view model's work
        // to finish.
        BindingContext.OnAppearing().ConfigureAwait(false);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        BindingContext.OnDisappearing();
    }
}

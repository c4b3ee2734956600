using IxleTec.ViewModels;

namespace IxleTec.Views;

public partial class DetalleAlertasPage : BaseContentPage<DetalleAlertasViewModel>
{
    public DetalleAlertasPage(DetalleAlertasViewModel viewModel) : base(viewModel)
    {
        InitializeComponent();
    }
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Awaited, not waited on: blocking the UI thread would keep the view model's continuation
        // from ever running.
        await (BindingContext?.OnAppearing() ?? Task.CompletedTask);
    }

    private async void OnRefresh(object sender, EventArgs e)
    {
        var list = (ListView)sender;
        // The spinner is cleared once the view model's OnAppearing has finished.
        await (BindingContext?.OnAppearing() ?? Task.CompletedTask);
        list.IsRefreshing = false;
    }
}

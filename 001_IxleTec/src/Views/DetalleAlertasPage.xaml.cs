using IxleTec.ViewModels;

namespace IxleTec.Views;

public partial class DetalleAlertasPage : BaseContentPage<DetalleAlertasViewModel>
{
    public DetalleAlertasPage(DetalleAlertasViewModel viewModel) : base(viewModel)
    {
        InitializeComponent();
    }
    
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Blocks until the view model's load completes.
        BindingContext?.OnAppearing().GetAwaiter().GetResult();
    }

    private void OnRefresh(object sender, EventArgs e)
    {
        var list = (ListView)sender;
        // The load finishes before the next line runs, so the spinner is cleared only after the
        // data has reloaded.
        BindingContext?.OnAppearing().GetAwaiter().GetResult();
        list.IsRefreshing = false;
    }
}

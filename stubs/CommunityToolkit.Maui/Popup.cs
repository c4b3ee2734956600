// Stand-in for the CommunityToolkit.Maui popup API the app was written for (the v1 Popup): a popup
// is shown as a modal page holding it, and the task that showed it completes when it closes.
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        private TaskCompletionSource<object?>? _closed;
        private ContentPage? _host;

        public Size Size { get; set; }

        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        public async void Close(object? result = null)
        {
            var host = _host;
            var closed = _closed;
            _host = null;
            _closed = null;
            if (host == null || closed == null)
            {
                return;
            }

            await host.Navigation.PopModalAsync(false);
            host.Content = null;
            closed.TrySetResult(result);
        }

        internal async Task<object?> ShowAsync(Page page)
        {
            _closed = new TaskCompletionSource<object?>();
            _host = new ContentPage { Content = this };
            await page.Navigation.PushModalAsync(_host, false);
            return await _closed.Task;
        }
    }

    public static class PopupExtensions
    {
        public static Task<object?> ShowPopupAsync(this Page page, Popup popup) => popup.ShowAsync(page);
    }
}

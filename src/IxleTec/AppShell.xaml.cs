/*
 * Builds the app's navigation shell: it loads the XAML layout, registers each of ten page types
 * for route-based navigation under two route strings, and then stores a preference flag. All of
 * this happens in the constructor, so the routes exist as soon as the shell is created.
 */
using IxleTec.ViewModels;
using IxleTec.Views;
using IxleTec.Business.Constants;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace IxleTec
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Loads the shell's XAML-defined structure before any routes are added.
            InitializeComponent();

            // nameof yields the class name, so AboutPage is reachable through the route string
            // "AboutPage".
            Routing.RegisterRoute(nameof(AboutPage), typeof(AboutPage));
            Routing.RegisterRoute(nameof(DetalleAlertasPage), typeof(DetalleAlertasPage));
            Routing.RegisterRoute(nameof(HomePage), typeof(HomePage));
            Routing.RegisterRoute(nameof(LoginPage), typeof(LoginPage));
            Routing.RegisterRoute(nameof(LogoutPage), typeof(LogoutPage));
            Routing.RegisterRoute(nameof(MainPage), typeof(MainPage));
            Routing.RegisterRoute(nameof(MapPage), typeof(MapPage));
            Routing.RegisterRoute(nameof(MapPersonalizarPage), typeof(MapPersonalizarPage));
            Routing.RegisterRoute(nameof(BoletinesPage), typeof(BoletinesPage));
            Routing.RegisterRoute(nameof(ContactenosPage), typeof(ContactenosPage));
            // Each page is also registered under a "//"-prefixed string, such as "//AboutPage", so
            // both route forms resolve to the same page type.
            Routing.RegisterRoute("//" + nameof(AboutPage), typeof(AboutPage));
            Routing.RegisterRoute("//" + nameof(DetalleAlertasPage), typeof(DetalleAlertasPage));
            Routing.RegisterRoute("//" + nameof(HomePage), typeof(HomePage));
            Routing.RegisterRoute("//" + nameof(LoginPage), typeof(LoginPage));
            Routing.RegisterRoute("//" + nameof(LogoutPage), typeof(LogoutPage));
            Routing.RegisterRoute("//" + nameof(MainPage), typeof(MainPage));
            Routing.RegisterRoute("//" + nameof(MapPage), typeof(MapPage));
            Routing.RegisterRoute("//" + nameof(MapPersonalizarPage), typeof(MapPersonalizarPage));
            Routing.RegisterRoute("//" + nameof(BoletinesPage), typeof(BoletinesPage));
            Routing.RegisterRoute("//" + nameof(ContactenosPage), typeof(ContactenosPage));

            // Stores true under the key held in Constants.FirstRun, overwriting any earlier value
            // each time the shell is constructed.
            Preferences.Set(Constants.FirstRun, true);
        }
    }
}

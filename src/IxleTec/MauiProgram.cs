/*
 * Builds the app's host by attaching the root App, the community toolkit and the map package with
 * its key. It then registers each alert-server proxy under its interface, and each page alongside
 * its view model. Last, it returns the built MauiApp, whose container resolves a page by first
 * building the view model the page's constructor asks for.
 */
using CommunityToolkit.Maui;
using Maui.GoogleMaps;
using IxleTec.Code;
using IxleTec.ViewModels;
using IxleTec.Views;
using Tallenix.Business.Alertas;
using Tallenix.Business.Colores;
using Tallenix.Business.Rayos;
using Tallenix.Business.SAT;
using Tallenix.Business.Shapes;

namespace IxleTec;

/// <summary>
/// The start a phone calls: the app, its plug-ins, the proxies to the alert server, and the view
/// models and pages that take constructor arguments.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseGoogleMaps(Variables.GOOGLE_MAPS_ANDROID_API_KEY);

        // Transient means every resolve creates a new proxy, so two view models never share one
        // proxy instance or its state.
        builder.Services.AddTransient<IAlertasProxy, AlertasProxy>();
        builder.Services.AddTransient<IRayosProxy, RayosProxy>();
        builder.Services.AddTransient<IColoresProxy, ColoresProxy>();
        builder.Services.AddTransient<ISatProxy, SatProxy>();
        builder.Services.AddTransient<IShapesProxy, ShapesProxy>();

        // Each page and view model is transient, so every resolve of a page builds a new view
        // model for it, and nothing carries over from an earlier resolve.
        builder.Services.AddTransient<HomeViewModel>();
        builder.Services.AddTransient<HomePage>();
        builder.Services.AddTransient<LoginViewModel>();
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<LogoutViewModel>();
        builder.Services.AddTransient<LogoutPage>();
        builder.Services.AddTransient<MapViewModel>();
        builder.Services.AddTransient<MapPage>();
        builder.Services.AddTransient<MapPersonalizarViewModel>();
        builder.Services.AddTransient<MapPersonalizarPage>();
        builder.Services.AddTransient<DetalleAlertasViewModel>();
        builder.Services.AddTransient<DetalleAlertasPage>();
        builder.Services.AddTransient<BoletinesViewModel>();
        builder.Services.AddTransient<BoletinesPage>();
        builder.Services.AddTransient<ContactenosViewModel>();
        builder.Services.AddTransient<ContactenosPage>();

        return builder.Build();
    }
}

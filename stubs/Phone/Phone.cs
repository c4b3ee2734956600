// Stand-in for the phone: it starts the app as a phone's platform does (MauiProgram, a MauiContext,
// the application's window and Shell), gives the shown elements a handler that carries the context,
// shows the app's dialogs, and plays the user's part, one command per input line.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CommunityToolkit.Maui.Views;
using Maui.GoogleMaps;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.Crashlytics;
using IxleTec.ViewModels;
using Map = Maui.GoogleMaps.Map;

namespace IxleTec.Phone;

public sealed class Phone
{
    private readonly TextWriter _output;
    private readonly Device _device;
    private readonly MainLoop _loop;
    private TaskCompletionSource<string?>? _prompt;
    private int _requests;
    private Shell? _shell;
    private IMauiContext? _context;

    public Phone(TextWriter output)
    {
        _output = output;
        _device = new Device(Print);
        _loop = new MainLoop(ex => Print($"[unhandled] {ex.GetType().Name}: {ex.Message}"));
        // The app's requests in flight keep the phone busy: their answers come back to the main loop.
        ActivitySource.AddActivityListener(new ActivityListener
        {
            ShouldListenTo = source => source.Name == "System.Net.Http",
            Sample = (ref ActivityCreationOptions<ActivityContext> options) => ActivitySamplingResult.PropagationData,
            ActivityStarted = activity => Interlocked.Increment(ref _requests),
            ActivityStopped = activity =>
            {
                Interlocked.Decrement(ref _requests);
                _loop.Touch();
            },
        });
    }

    private Shell Shell => _shell!;

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public void Print(string line)
    {
        lock (_output)
        {
            _output.WriteLine(line);
            _output.Flush();
        }
    }

    /// <summary>
    /// Starts the app as a phone does, then reads the user's commands until the input ends or quit.
    /// </summary>
    public void Run(TextReader input)
    {
        var language = Environment.GetEnvironmentVariable("IXLETEC_PHONE_LANGUAGE");
        if (!string.IsNullOrEmpty(language))
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(language);
        }
        _device.Install(_loop);
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new PhoneFontSizes());
        _loop.Invoke(() => { Start(); return Task.CompletedTask; });
        Settle();

        string? line;
        while ((line = input.ReadLine()) != null)
        {
            if (_prompt != null)
            {
                var prompt = _prompt;
                _prompt = null;
                Print($"> {line}");
                // An empty line answers as Cancel does, with null. On a phone, pressing OK on an
                // empty field gives an empty string instead.
                prompt.SetResult(line.Length == 0 ? null : line);
                Settle();
                continue;
            }

            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            Print($"> {line}");
            if (line == "quit")
            {
                break;
            }
            try
            {
                Command(line);
            }
            catch (Exception ex)
            {
                Print($"[phone] {ex.Message}");
            }
            Settle();
        }
    }

    private void Start()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        _context = new MauiContext(new PhoneServices(mauiApp.Services.CreateScope().ServiceProvider, this));
        var application = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        application.Handler = new PhoneHandler(_context);
        var window = (Window)((IApplication)application).CreateWindow(new ActivationState(_context));
        window.Handler = new PhoneHandler(_context);
        _shell = (Shell)window.Page!;
        Shell.Handler = new PhoneHandler(_context);
        Shell.Navigated += (s, e) => Render();
        Shell.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Shell.CurrentItem))
            {
                _loop.Enqueue(Render);
            }
        };
        window.ModalPushed += (s, e) => Render();
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        Render();
    }

    /// <summary>
    /// What a platform's renderer does for the Shell: it creates the current item's page and gives
    /// every page shown a handler, after which the page appears.
    /// </summary>
    private void Render()
    {
        var content = Shell.CurrentItem?.CurrentItem?.CurrentItem;
        if (content == null)
        {
            return;
        }
        var pages = new List<Page> { ((IShellContentController)content).GetOrCreateContent() };
        pages.AddRange(Shell.Navigation.NavigationStack.Skip(1).OfType<Page>());
        pages.AddRange(Shell.Navigation.ModalStack);
        foreach (var page in pages.Where(p => p.Handler == null))
        {
            page.Handler = new PhoneHandler(_context!);
        }
        if (Shell.Navigation.ModalStack.Count == 0)
        {
            Shell.CurrentPage?.SendAppearing();
        }
    }

    private bool Busy() => _prompt == null && (Volatile.Read(ref _requests) > 0 || (CurrentPage()?.BindingContext as BaseViewModel)?.IsBusy == true);

    private void Settle() => _loop.Settle(Busy);

    private Page? CurrentPage() => _shell?.Navigation.ModalStack.LastOrDefault() ?? _shell?.CurrentPage;

    /// <summary>
    /// The open popup, or else the page shown.
    /// </summary>
    private Element Screen() => (Element?)((CurrentPage() as ContentPage)?.Content as Popup) ?? CurrentPage()!;

    private void OnMain(Func<Task> work) => _loop.Invoke(work);

    private void OnMain(Action work) => _loop.Invoke(() => { work(); return Task.CompletedTask; });

    private void Command(string line)
    {
        var parts = line.Split(' ', 2);
        var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (parts[0])
        {
            case "go":
                OnMain(() => Shell.GoToAsync(rest));
                break;
            case "back":
                OnMain(() => Shell.Navigation.ModalStack.Count > 0 ? Shell.Navigation.PopModalAsync() : Shell.GoToAsync(".."));
                break;
            case "set":
                OnMain(() => Set(words[0], rest[words[0].Length..].Trim()));
                break;
            case "click":
                OnMain(() => Click(rest));
                break;
            case "pull":
                OnMain(() => Find<ListView>(Screen()).First().BeginRefresh());
                break;
            case "tap":
                OnMain(() => Find<Map>(Screen()).First().SendMapClicked(new Position(Number(words[0]), Number(words[1]))));
                break;
            case "drag":
                OnMain(() => Drag(string.Join(' ', words[..^2]), new Position(Number(words[^2]), Number(words[^1]))));
                break;
            case "push":
                var message = rest.Split('|', 2);
                OnMain(() => CrossFirebaseCloudMessaging.Current.Deliver(NullIfEmpty(message[0]), NullIfEmpty(message.ElementAtOrDefault(1))));
                break;
            case "gps":
                OnMain(() => _device.Geolocation.MoveTo($"{words[0]},{words[1]}"));
                break;
            case "network":
                OnMain(() => _device.Connectivity.Switch(words[0] == "on"));
                break;
            case "permission":
                Device.Permission = words[0] == "denied" ? PermissionStatus.Denied : PermissionStatus.Granted;
                Device.InUseOnly = words[0] == "inuse";
                break;
            case "wait":
                _loop.Advance(TimeSpan.FromSeconds(Number(words[0])), Busy);
                break;
            case "show":
                OnMain(Show);
                break;
            case "errors":
                foreach (var error in CrossFirebaseCrashlytics.Current.Recorded)
                {
                    Print($"error: {error.GetType().Name}: {error.Message.Split('\n')[0]}");
                }
                break;
            default:
                Print($"[phone] unknown command: {parts[0]}");
                break;
        }
    }

    private static double Number(string text) => double.Parse(text, Invariant);

    private static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    private void Set(string name, string value)
    {
        var context = Screen().BindingContext;
        var property = context.GetType().GetProperty(name) ?? throw new InvalidOperationException($"nothing bound to {name}");
        property.SetValue(context, Convert.ChangeType(value, property.PropertyType, Invariant));
    }

    private void Click(string text)
    {
        var target = Find<View>(Screen()).FirstOrDefault(v => Shown(v) && (v is Button b && b.Text == text
            || v is Label l && l.Text == text && l.GestureRecognizers.OfType<TapGestureRecognizer>().Any()))
            ?? throw new InvalidOperationException($"no button {text}");
        if (target is Button button)
        {
            ((IButton)button).Clicked();
        }
        foreach (var tap in target.GestureRecognizers.OfType<TapGestureRecognizer>())
        {
            tap.Command?.Execute(tap.CommandParameter);
        }
    }

    private void Drag(string label, Position to)
    {
        var map = Find<Map>(Screen()).First();
        var pin = map.Pins.First(p => p.Label == label);
        map.SendPinDragStart(pin);
        pin.Position = to;
        map.SendPinDragEnd(pin);
    }

    private static IEnumerable<T> Find<T>(Element root) where T : Element
    {
        if (root is T found)
        {
            yield return found;
        }
        foreach (var child in Children(root))
        {
            foreach (var item in Find<T>(child))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// What is drawn inside an element; a content view draws the view bound to its content.
    /// </summary>
    private static IEnumerable<Element> Children(Element element) =>
        element is ContentView { Content: { } content } ? [content] : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();

    private static bool Shown(Element element) =>
        element is not VisualElement { IsVisible: false } && (element.Parent == null || Shown(element.Parent));

    internal Task<bool> Alert(Page page, AlertArguments alert)
    {
        Print($"[alert] {alert.Title}: {alert.Message}");
        // The alert is answered at once: true whenever it has an accept button, false otherwise. A
        // phone instead waits for the user to tap one of the buttons.
        return Task.FromResult(alert.Accept != null);
    }

    internal Task<string?> Prompt(Page page, PromptArguments prompt)
    {
        Print($"[prompt] {prompt.Title}: {prompt.Message}");
        _prompt = new TaskCompletionSource<string?>();
        return _prompt.Task;
    }

    private void Show()
    {
        var page = CurrentPage()!;
        var screen = new StringBuilder();
        screen.AppendLine($"route: {Shell.CurrentState.Location}  title: {page.Title}");
        var items = Shell.FlyoutItems.Cast<System.Collections.IEnumerable>().SelectMany(g => g.Cast<BaseShellItem>());
        screen.AppendLine($"flyout: {string.Join(" | ", items.Select(i => i.Title))}");
        screen.AppendLine($"footer: {string.Join(" | ", Find<Label>((Element)Shell.FlyoutFooter).Select(l => l.Text))}");
        Describe(Screen(), screen, "  ");
        screen.Append($"topics: {string.Join(" | ", CrossFirebaseCloudMessaging.Current.Topics)}");
        Print(screen.ToString());
    }

    private static void Describe(Element element, StringBuilder screen, string indent)
    {
        if (element is VisualElement { IsVisible: false } && element is not Button)
        {
            return;
        }
        switch (element)
        {
            case Button button:
                screen.AppendLine($"{indent}button: {button.Text}{(Shown(button) ? "" : " (hidden)")}");
                return;
            case Label label:
                screen.AppendLine($"{indent}label: {label.Text}");
                return;
            case Entry entry:
                screen.AppendLine($"{indent}entry: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)} ({entry.Placeholder})");
                return;
            case CheckBox check:
                screen.AppendLine($"{indent}checkbox: {(check.IsChecked ? "[x]" : "[ ]")}");
                return;
            case WebView web:
                screen.AppendLine($"{indent}webview: {(web.Source as UrlWebViewSource)?.Url}");
                return;
            case ListView list:
                foreach (var cell in ((ITemplatedItemsView<Cell>)list).TemplatedItems.OfType<ViewCell>())
                {
                    screen.AppendLine($"{indent}row: {string.Join(" ", Find<Label>(cell.View).Select(l => l.Text))}");
                }
                return;
            case Map map:
                DescribeMap(map, screen, indent);
                return;
        }
        foreach (var child in Children(element))
        {
            Describe(child, screen, indent);
        }
    }

    private static void DescribeMap(Map map, StringBuilder screen, string indent)
    {
        var region = map.Region == null ? "none" : $"{map.Region.Center} radius {map.Region.Radius.Kilometers.ToString(Invariant)} km";
        screen.AppendLine($"{indent}map: {map.MapType}, region {region}{(map.MyLocationEnabled ? ", my location" : "")}");
        foreach (var pin in map.Pins)
        {
            var icon = pin.Icon?.BundleName ?? pin.Icon?.Color?.ToArgbHex();
            screen.AppendLine($"{indent}  pin: {pin.Label.Trim()} at {pin.Position} [{icon}]");
        }
        foreach (var circle in map.Circles)
        {
            screen.AppendLine($"{indent}  circle: {circle.Center} radius {circle.Radius.Kilometers.ToString(Invariant)} km");
        }
        foreach (var polygon in map.Polygons)
        {
            screen.AppendLine($"{indent}  polygon: {string.Join(" ", polygon.Positions)} [{polygon.FillColor?.ToArgbHex()}]");
        }
        foreach (var polyline in map.Polylines)
        {
            screen.AppendLine($"{indent}  polyline: {string.Join(" ", polyline.Positions)} [{polyline.StrokeColor?.ToArgbHex()}]");
        }
    }
}

/// <summary>
/// The handler a platform gives an element, here only carrying the MauiContext.
/// </summary>
internal sealed class PhoneHandler(IMauiContext context) : IViewHandler
{
    public IMauiContext? MauiContext { get; private set; } = context;
    public IElement? VirtualView { get; private set; }
    public object? PlatformView => null;
    public bool HasContainer { get; set; }
    public object? ContainerView => null;
    IView? IViewHandler.VirtualView => VirtualView as IView;

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    /// <summary>
    /// Property changes and commands are dropped, and every size is zero. A MAUI platform handler
    /// instead updates, measures and arranges a native view, so here nothing is laid out or drawn.
    /// </summary>
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

/// <summary>
/// The text sizes a phone gives to named sizes such as Small and Medium.
/// </summary>
internal sealed class PhoneFontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small or NamedSize.Header => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Title => 24,
        NamedSize.Caption => 12,
        _ => 16
    };
}

/// <summary>
/// The app's services, with the phone's dialogs under the keys MAUI asks for.
/// </summary>
internal sealed class PhoneServices(IServiceProvider services, Phone phone) : IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => services.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)phone.Alert,
        "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string?>>)phone.Prompt,
        _ => (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}.");
}

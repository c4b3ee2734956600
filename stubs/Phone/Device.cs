// Stand-in for the phone's device services, handed to MAUI Essentials through its own hooks:
// preferences kept in a file, the secure store, network, position, permissions, the browser and the
// settings screen.
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxleTec.Phone;

public sealed class Device(Action<string> print)
{
    private static string DataFile => Environment.GetEnvironmentVariable("IXLETEC_PHONE_DATA")
        ?? Path.Combine(Path.GetTempPath(), "ixletec-phone.json");

    public PhonePreferences Preferences { get; } = new(DataFile);

    /// <summary>
    /// Kept apart from the preferences, as a phone keeps it; a phone also encrypts it with a key only
    /// the device holds, which this stand-in does not.
    /// </summary>
    public PhoneSecureStorage SecureStorage { get; } = new(DataFile + ".secure");

    public PhoneConnectivity Connectivity { get; } = new();

    public PhoneGeolocation Geolocation { get; } = new(Environment.GetEnvironmentVariable("IXLETEC_PHONE_GPS") ?? "4.624335,-74.063644");

    public static PermissionStatus Permission { get; set; } = PermissionStatus.Granted;

    /// <summary>
    /// Allowed only while the app is in use: location in the background stays denied.
    /// </summary>
    public static bool InUseOnly { get; set; }

    /// <summary>
    /// Hands the device to Essentials; Permissions has no hook, so its platform checks are patched.
    /// </summary>
    public void Install(MainLoop loop)
    {
        SetHook(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        SetHook(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", SecureStorage);
        SetHook(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", Connectivity);
        SetHook(typeof(Microsoft.Maui.Devices.Sensors.Geolocation), "SetDefault", Geolocation);
        SetHook(typeof(Launcher), "SetDefault", new PhoneLauncher(print));
        SetHook(typeof(AppInfo), "SetCurrent", new PhoneAppInfo(print));
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [() => loop.IsMainThread, (Action<Action>)loop.Enqueue]);
        Microsoft.Maui.Dispatching.DispatcherProvider.SetCurrent(loop);

        var harmony = new Harmony("IxleTec.Phone.Permissions");
        var answer = new HarmonyMethod(typeof(Device).GetMethod(nameof(PermissionAnswer), BindingFlags.Static | BindingFlags.NonPublic));
        foreach (var type in typeof(Permissions).GetNestedTypes().Where(t => typeof(Permissions.BasePlatformPermission).IsAssignableFrom(t)))
        {
            foreach (var name in new[] { "CheckStatusAsync", "RequestAsync" })
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null && !method.IsAbstract)
                {
                    harmony.Patch(method, prefix: answer);
                }
            }
        }
    }

    private static bool PermissionAnswer(object __instance, ref Task<PermissionStatus> __result)
    {
        // In this stub every check and request is answered at once with the set status, unlike a
        // phone, where RequestAsync may prompt the user.
        __result = Task.FromResult(InUseOnly && __instance is Permissions.LocationAlways ? PermissionStatus.Denied : Permission);
        return false;
    }

    private static void SetHook(Type facade, string hook, object implementation) =>
        facade.GetMethod(hook, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);
}

/// <summary>
/// Typed values kept in a JSON file, so that they survive a restart as on a phone.
/// </summary>
public sealed class PhonePreferences : IPreferences
{
    private readonly string _path;
    /// <summary>
    /// This stub keeps one dictionary for all keys and ignores each method's sharedName, unlike
    /// MAUI, which keeps a separate store for each shared name.
    /// </summary>
    private readonly Dictionary<string, JToken> _values;

    public PhonePreferences(string path)
    {
        _path = path;
        _values = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(path)) ?? [] : [];
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_values)
        {
            return _values.ContainsKey(key);
        }
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_values)
        {
            _values.Remove(key);
            Save();
        }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_values)
        {
            _values.Clear();
            Save();
        }
    }

    /// <summary>
    /// This stub stores any type, and a null as a JSON null, whereas MAUI's Preferences accepts
    /// only a fixed set of simple types and throws NotSupportedException for others.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_values)
        {
            _values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            Save();
        }
    }

    /// <summary>
    /// A value stored as another type throws, as a phone's store does.
    /// </summary>
    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
        {
            if (!_values.TryGetValue(key, out var value))
            {
                return defaultValue;
            }
            if (value.Type == JTokenType.String && typeof(T) != typeof(string))
            {
                throw new InvalidCastException($"Preference '{key}' is a string, not {typeof(T).Name}.");
            }
            return value.ToObject<T>()!;
        }
    }

    private void Save() => File.WriteAllText(_path, JsonConvert.SerializeObject(_values, Formatting.Indented));
}

public sealed class PhoneSecureStorage(string path) : ISecureStorage
{
    private readonly PhonePreferences _values = new(path);

    public Task<string?> GetAsync(string key) => Task.FromResult(_values.Get<string?>(key, null));

    /// <summary>
    /// This stub has no null check, unlike MAUI's SecureStorage.SetAsync, which throws
    /// ArgumentNullException for a null value.
    /// </summary>
    public Task SetAsync(string key, string value)
    {
        _values.Set(key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var had = _values.ContainsKey(key);
        _values.Remove(key);
        return had;
    }

    public void RemoveAll() => _values.Clear();
}

public sealed class PhoneConnectivity : IConnectivity
{
    public NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;

    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        NetworkAccess == NetworkAccess.Internet ? [ConnectionProfile.WiFi] : [];

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    /// <summary>
    /// This stub raises the event even when nothing changes, whereas MAUI raises
    /// ConnectivityChanged only when the access or the profiles differ.
    /// </summary>
    public void Switch(bool on)
    {
        NetworkAccess = on ? NetworkAccess.Internet : NetworkAccess.None;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

public sealed class PhoneGeolocation : IGeolocation
{
    private Location _position;

    public PhoneGeolocation(string position) => _position = Parse(position);

    public bool IsListeningForeground { get; private set; }

    /// <summary>
    /// This stub fixes the value at true, while MAUI reports whether the phone's location service
    /// is turned on.
    /// </summary>
    public bool IsEnabled => true;

    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;

    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed;

    /// <summary>
    /// This stub answers whatever the permission status is, unlike MAUI's
    /// GetLastKnownLocationAsync, which also requires the location permission.
    /// </summary>
    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult<Location?>(_position);

    /// <summary>
    /// Without the location permission a phone refuses to give the position.
    /// </summary>
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) =>
        Device.Permission == PermissionStatus.Granted ? Task.FromResult<Location?>(_position)
            : Task.FromException<Location?>(new PermissionException($"LocationWhenInUse permission was not granted: {Device.Permission}"));

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        return Task.FromResult(true);
    }

    public void StopListeningForeground()
    {
        IsListeningForeground = false;
    }

    /// <summary>
    /// The phone moves; an app that listens is told.
    /// </summary>
    public void MoveTo(string position)
    {
        _position = Parse(position);
        if (IsListeningForeground)
        {
            LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(_position));
        }
    }

    private static Location Parse(string position)
    {
        var parts = position.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        return new Location(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
            double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)) { Timestamp = DateTimeOffset.Now };
    }
}

/// <summary>
/// Prints what the phone would open.
/// </summary>
public sealed class PhoneLauncher(Action<string> print) : ILauncher
{
    /// <summary>
    /// This stub always returns true, whereas MAUI says whether some app on the phone can handle
    /// the URI.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        print($"[opens] {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        print($"[opens] {request.File?.FullPath}");
        return Task.FromResult(true);
    }

    /// <summary>
    /// This stub always returns true, while on a phone TryOpenAsync returns false when no app can
    /// open the URI.
    /// </summary>
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

public sealed class PhoneAppInfo(Action<string> print) : IAppInfo
{
    private static readonly AssemblyName App = typeof(IxleTec.App).Assembly.GetName();

    public string PackageName => App.Name!;
    public string Name => App.Name!;
    public string VersionString => App.Version!.ToString(3);
    public Version Version => App.Version!;
    public string BuildString => App.Version!.Revision.ToString();
    /// <summary>
    /// This stub fixes the theme at Light, while MAUI follows the phone's theme setting.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    public void ShowSettingsUI() => print($"[opens] settings of {Name}");
}

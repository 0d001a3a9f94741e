// Stands in for the device's platform services that the app calls and that throw on plain net10.0:
// network state, app info, secure storage and preferences, GPS, launcher, location permission and
// alerts.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace DeviceHost;

internal sealed class DeviceNetwork : IConnectivity
{
    public DeviceNetwork(bool online) => NetworkAccess = online ? NetworkAccess.Internet : NetworkAccess.None;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public NetworkAccess NetworkAccess { get; private set; }

    /// <summary>
    /// Lists only WiFi while online and nothing otherwise, whatever the host has. MAUI reports the
    /// device's actual active connection profiles.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        NetworkAccess == NetworkAccess.Internet ? new[] { ConnectionProfile.WiFi } : Array.Empty<ConnectionProfile>();

    public void SetOnline(bool online)
    {
        NetworkAccess = online ? NetworkAccess.Internet : NetworkAccess.None;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

internal sealed class DeviceAppInfo : IAppInfo
{
    private readonly Action<string> _print;

    public DeviceAppInfo(Action<string> print) => _print = print;

    public string PackageName => "it.tappresenza.app";

    public string Name => "TapPresenza";

    // The app's ApplicationDisplayVersion, which the project file stamps on its assembly.
    public string VersionString => typeof(TapPresenza.App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "ApplicationDisplayVersion").Value!;

    public Version Version => Version.Parse(VersionString);

    /// <summary>
    /// Fixed at "1", whereas MAUI reads the build number from the installed package.
    /// </summary>
    public string BuildString => "1";

    public AppTheme RequestedTheme => AppTheme.Light;

    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    /// <summary>
    /// Prints a line, where MAUI opens the system settings page for the app. PresenzaTests looks
    /// for that line.
    /// </summary>
    public void ShowSettingsUI() => _print("impostazioni dell'app aperte");
}

/// <summary>
/// Secure storage and preferences, kept in one JSON file so that a restart keeps the login.
/// </summary>
internal sealed class DeviceStorage : ISecureStorage, IPreferences
{
    private readonly string _file;
    private readonly Dictionary<string, string> _values;

    public DeviceStorage(string file)
    {
        _file = file;
        _values = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
            : new();
    }

    public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault("secure:" + key));

    public Task SetAsync(string key, string value)
    {
        Write("secure:" + key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key) => Write("secure:" + key, null);

    public void RemoveAll()
    {
        foreach (var key in _values.Keys.Where(k => k.StartsWith("secure:")).ToList())
            Write(key, null);
    }

    public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(PreferenceKey(key, sharedName));

    void IPreferences.Remove(string key, string? sharedName) => Write(PreferenceKey(key, sharedName), null);

    public void Clear(string? sharedName = null)
    {
        foreach (var key in _values.Keys.Where(k => k.StartsWith(PreferenceKey(string.Empty, sharedName))).ToList())
            Write(key, null);
    }

    public void Set<T>(string key, T value, string? sharedName = null) =>
        Write(PreferenceKey(key, sharedName), Convert.ToString(value, CultureInfo.InvariantCulture));

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _values.TryGetValue(PreferenceKey(key, sharedName), out var value)
            ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;

    private static string PreferenceKey(string key, string? sharedName) => $"pref:{sharedName}:{key}";

    private bool Write(string key, string? value)
    {
        lock (_values)
        {
            var existed = _values.Remove(key);
            if (value is not null)
                _values[key] = value;
            File.WriteAllText(_file, JsonSerializer.Serialize(_values));
            return existed;
        }
    }
}

/// <summary>
/// While listening it delivers the current fix at once and then every requested interval; with
/// no fix set, nothing comes.
/// </summary>
internal sealed class DeviceGps : IGeolocation
{
    private readonly UiThread _ui;
    private IDispatcherTimer? _timer;

    public DeviceGps(UiThread ui, Location? fix)
    {
        _ui = ui;
        Fix = fix;
    }

    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;

    // The stand-in's listening never fails.
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed
    {
        add { }
        remove { }
    }

    public Location? Fix { get; set; }

    public bool IsListeningForeground => _timer is not null;

    /// <summary>
    /// Always true here. MAUI reports whether location services are turned on in the device
    /// settings.
    /// </summary>
    public bool IsEnabled => true;

    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(CurrentFix());

    /// <summary>
    /// The request and token are ignored, so no timeout, accuracy or cancellation applies. MAUI's
    /// GetLocationAsync honours all three.
    /// </summary>
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) =>
        Task.FromResult(CurrentFix());

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        StopListeningForeground();
        _timer = _ui.CreateTimer();
        _timer.Interval = request.MinimumTime;
        _timer.Tick += (_, _) => Deliver();
        _timer.Start();
        _ui.Dispatch(Deliver);
        return Task.FromResult(true);
    }

    public void StopListeningForeground()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void Deliver()
    {
        if (IsListeningForeground && CurrentFix() is { } fix)
            LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(fix));
    }

    private Location? CurrentFix() =>
        Fix is null ? null : new Location(Fix.Latitude, Fix.Longitude, DateTimeOffset.Now) { Accuracy = Fix.Accuracy };
}

internal sealed class DeviceLauncher : ILauncher
{
    private readonly Action<string> _print;

    public DeviceLauncher(Action<string> print) => _print = print;

    /// <summary>
    /// Always true, where MAUI asks the platform whether some app can handle the URI.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    /// <summary>
    /// Only prints the address and reports success. Nothing is opened, unlike with MAUI's launcher.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri)
    {
        _print($"apre l'indirizzo {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        _print($"apre il file {request.File?.FullPath}");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>
/// MAUI keeps the permission check and the alert dialog with no hook on plain net10.0, so Harmony
/// routes them to the current phone.
/// </summary>
internal static class DevicePatches
{
    private static bool _applied;

    public static void Apply()
    {
        if (_applied)
            return;
        _applied = true;

        var harmony = new Harmony("tappresenza.devicehost");
        var permission = typeof(Permissions.BasePlatformPermission);
        var permissionPrefix = new HarmonyMethod(typeof(DevicePatches), nameof(PermissionPrefix));
        harmony.Patch(AccessTools.Method(permission, nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), permissionPrefix);
        harmony.Patch(AccessTools.Method(permission, nameof(Permissions.BasePlatformPermission.RequestAsync)), permissionPrefix);

        var alert = AccessTools.Method(typeof(Page), nameof(Page.DisplayAlertAsync),
            new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(FlowDirection) });
        harmony.Patch(alert, new HarmonyMethod(typeof(DevicePatches), nameof(AlertPrefix)));
    }

    private static bool PermissionPrefix(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(Phone.Current!.LocationPermissionGranted ? PermissionStatus.Granted : PermissionStatus.Denied);
        return false;
    }

    private static bool AlertPrefix(string title, string message, string accept, string cancel, ref Task<bool> __result)
    {
        __result = Phone.Current!.ShowAlert(title, message, accept, cancel);
        return false;
    }
}

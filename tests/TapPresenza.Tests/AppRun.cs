using ApiServer;
using DeviceHost;
using Microsoft.AspNetCore.Builder;
using TapPresenza.Services;

// MAUI keeps the application, its dispatcher and the platform services in statics: one app at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TapPresenza.Tests;

/// <summary>
/// The app from MauiProgram on the device stand-in, pointed at a fresh API stand-in on loopback.
/// </summary>
public sealed class AppRun : IDisposable
{
    private readonly WebApplication _server;
    private readonly PhoneSettings _settings;

    public AppRun(string? fix = "45.4642 9.19 12", bool online = true, params string[] apiSettings)
    {
        _server = ApiServerApp.Create(["--urls", "http://127.0.0.1:0", "--SignatureFolder", SignatureFolder, .. apiSettings]);
        _server.StartAsync().Wait();
        Api = _server.Services.GetRequiredService<ApiStore>();
        Environment.SetEnvironmentVariable("TAPPRESENZA_API_BASE_ENDPOINT", _server.Urls.First() + "/");
        _settings = new PhoneSettings { StateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"), Online = online, Fix = fix };
        Phone = new Phone(_settings);
    }

    public ApiStore Api { get; }

    public Phone Phone { get; private set; }

    public string SignatureFolder { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public AuthService Auth => Phone.Services.GetRequiredService<AuthService>();

    public string Do(params string[] commands) => string.Concat(commands.Select(Phone.Execute));

    public string Screen() => Phone.Execute("show");

    public string Login(string user, string password) =>
        Do($"type Nome utente={user}", $"type Password={password}", "click Accedi");

    /// <summary>
    /// Switches the phone off and on again, with the same stored state.
    /// </summary>
    public void Restart()
    {
        Phone.Dispose();
        Phone = new Phone(_settings);
    }

    public void Dispose()
    {
        Phone.Dispose();
        _server.StopAsync().Wait();
    }
}

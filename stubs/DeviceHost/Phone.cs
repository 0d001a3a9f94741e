// Stands in for the Android device: starts the app from MauiProgram.CreateMauiApp() as the platform
// does and carries out a user's commands on it, one a line.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using TapPresenza;
using Telerik.Maui.Controls;

namespace DeviceHost;

public sealed class PhoneSettings
{
    public string StateFile { get; init; } = Path.Combine(Path.GetTempPath(), "tappresenza-device.json");

    public bool Online { get; init; } = true;

    public bool LocationPermissionGranted { get; init; } = true;

    /// <summary>
    /// The GPS fix delivered while the app listens, as "latitude longitude accuracy"; none if empty.
    /// </summary>
    public string? Fix { get; init; }

    /// <summary>
    /// When DEVICE_GPS is unset, this stub always delivers one fixed fix, unlike a real device,
    /// whose fix follows its receiver.
    /// </summary>
    public static PhoneSettings FromEnvironment() => new()
    {
        StateFile = Environment.GetEnvironmentVariable("DEVICE_STATE_FILE") ?? new PhoneSettings().StateFile,
        Online = Environment.GetEnvironmentVariable("DEVICE_NETWORK") != "off",
        LocationPermissionGranted = Environment.GetEnvironmentVariable("DEVICE_LOCATION_PERMISSION") != "denied",
        Fix = Environment.GetEnvironmentVariable("DEVICE_GPS") ?? "45.464211 9.191383 12"
    };
}

public sealed class Phone : IDisposable
{
    public const string Commands =
        "comandi: show | type <segnaposto>=<testo> | click <testo> | tap <testo o image> [xN] | answer <pulsante> | " +
        "sign [x,y x,y ...] | pick <riga> | network on|off | gps <lat> <lon> <precisione>|off | " +
        "permission granted|denied | back | quit";

    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
    private static readonly MethodInfo SendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly UiThread _ui;
    private readonly DeviceNetwork _network;
    private readonly DeviceGps _gps;
    private readonly StringBuilder _output = new();
    private readonly List<Alert> _alerts = new();
    private Window _window = null!;

    public Phone(PhoneSettings settings)
    {
        Current = this;
        LocationPermissionGranted = settings.LocationPermissionGranted;
        _ui = new UiThread(ex => Print("errore: " + ex.GetBaseException().Message));
        _network = new DeviceNetwork(settings.Online);
        _gps = new DeviceGps(_ui, ParseFix(settings.Fix));
        var storage = new DeviceStorage(settings.StateFile);
        SetInternal(typeof(Connectivity), "SetCurrent", _network);
        SetInternal(typeof(AppInfo), "SetCurrent", new DeviceAppInfo(Print));
        SetInternal(typeof(SecureStorage), "SetDefault", storage);
        SetInternal(typeof(Preferences), "SetDefault", storage);
        SetInternal(typeof(Geolocation), "SetDefault", _gps);
        SetInternal(typeof(Launcher), "SetDefault", new DeviceLauncher(Print));
        DevicePatches.Apply();
        DispatcherProvider.SetCurrent(_ui);

        // Built on the UI thread, so that MAUI takes its dispatcher as the application's.
        _ui.InvokeAsync(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            Services = mauiApp.Services;
            var window = mauiApp.Services.GetRequiredService<IApplication>()
                .CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
            window.Created();
            window.Activated();
            _window = (Window)window;
        }).Wait();
        WaitUntilIdle();
    }

    public IServiceProvider Services { get; private set; } = null!;

    internal static Phone? Current { get; private set; }

    internal bool LocationPermissionGranted { get; private set; }

    private Page CurrentPage => _window.Page is NavigationPage navigation ? navigation.CurrentPage : _window.Page!;

    /// <summary>
    /// Carries out one command, lets the app run until it is idle, and returns what it printed.
    /// </summary>
    public string Execute(string command)
    {
        var parts = command.Trim().Split(' ', 2);
        try
        {
            _ui.InvokeAsync(() => Run(parts[0].ToLowerInvariant(), parts.Length > 1 ? parts[1].Trim() : string.Empty)).Wait();
        }
        catch (AggregateException ex) when (ex.InnerException is ArgumentException or FormatException)
        {
            Print(ex.InnerException.Message);
        }

        WaitUntilIdle();
        lock (_output)
        {
            var printed = _output.ToString();
            _output.Clear();
            return printed;
        }
    }

    public void Dispose() => _ui.Stop();

    internal Task<bool> ShowAlert(string title, string message, string? accept, string cancel)
    {
        var alert = new Alert(title, message, accept, cancel);
        lock (_alerts)
            _alerts.Add(alert);
        Print("avviso " + alert);
        return alert.Result.Task;
    }

    private void Run(string verb, string argument)
    {
        switch (verb)
        {
            case "show":
                Print(Render());
                break;
            case "type":
                var typed = argument.Split('=', 2);
                Find<Entry>(typed[0]).Text = typed.Length > 1 ? typed[1] : string.Empty;
                break;
            case "click":
                Click(argument);
                break;
            case "tap":
                Tap(argument);
                break;
            case "answer":
                Answer(argument);
                break;
            case "sign":
                Sign(argument.Length > 0 ? argument : "10,10 60,50 110,10");
                break;
            case "pick":
                var list = Find<CollectionView>(nameof(CollectionView));
                list.SelectedItem = (list.ItemsSource?.Cast<object>() ?? []).ElementAtOrDefault(int.Parse(argument) - 1)
                    ?? throw new ArgumentException($"riga {argument} assente");
                break;
            case "network":
                _network.SetOnline(argument == "on");
                break;
            case "gps":
                _gps.Fix = argument == "off" ? null : ParseFix(argument);
                break;
            case "permission":
                LocationPermissionGranted = argument != "denied";
                break;
            case "back":
                // When no page handles back, this stub only prints a message and the app stays in
                // front. On Android, an unhandled back press leaves the app.
                if (!_window.Page!.SendBackButtonPressed())
                    Print("nessuna pagina precedente");
                break;
            default:
                throw new ArgumentException(Commands);
        }
    }

    private void Click(string text)
    {
        if (CurrentPage.ToolbarItems.FirstOrDefault(item => item.Text == text) is IMenuItemController toolbarItem)
        {
            toolbarItem.Activate();
            return;
        }

        var button = Find<Button>(text);
        // A disabled button makes the command fail with an error here. On a real device, a tap on
        // a disabled button is simply ignored.
        if (!button.IsEnabled)
            throw new ArgumentException($"pulsante disabilitato: {text}");
        button.SendClicked();
    }

    private void Tap(string argument)
    {
        var repeat = Regex.Match(argument, @"^(.*) x(\d+)$");
        var key = repeat.Success ? repeat.Groups[1].Value : argument;
        var view = Visible(CurrentPage).OfType<View>()
            .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Matches(v, key))
            ?? throw new ArgumentException($"nulla da toccare: {key}");

        // Every tap recognizer of the first visible matching view is fired directly, with no touch
        // position. Overlapping views and where the finger lands play no part, unlike real touch
        // input, which goes to the view under the finger.
        for (var i = 0; i < (repeat.Success ? int.Parse(repeat.Groups[2].Value) : 1); i++)
            foreach (var gesture in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                SendTapped.Invoke(gesture, new object?[] { view, null });
    }

    private void Answer(string button)
    {
        Alert alert;
        lock (_alerts)
        {
            alert = _alerts.FirstOrDefault(a => a.Accept == button || a.Cancel == button)
                ?? throw new ArgumentException($"nessun avviso con il pulsante {button}");
            _alerts.Remove(alert);
        }

        alert.Result.SetResult(alert.Accept == button);
    }

    private void Sign(string argument)
    {
        var points = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(','))
            .Select(p => new PointF(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture)))
            .ToArray();
        var surface = (IGraphicsView)Find<RadSignaturePad>(nameof(RadSignaturePad)).Content;
        surface.StartInteraction(points[..1]);
        foreach (var point in points[1..])
            surface.DragInteraction(new[] { point });
        surface.EndInteraction(points[^1..], true);
    }

    private string Render()
    {
        var page = CurrentPage;
        var screen = new StringBuilder($"== {(string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title)} ==\n");
        foreach (var item in page.ToolbarItems)
            screen.AppendLine($"  <{item.Text}> (barra)");

        foreach (var element in Visible(page))
        {
            var line = element switch
            {
                Button button => $"<{button.Text}>" + (button.IsEnabled ? string.Empty : " (disabilitato)"),
                Label label when !string.IsNullOrWhiteSpace(label.Text) => label.Text,
                Entry entry => $"[{entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}]",
                ActivityIndicator { IsRunning: true } => "(in corso...)",
                RadSignaturePad => "[firma]",
                CollectionView list => string.Join("\n  ", (list.ItemsSource?.Cast<object>() ?? [])
                    .Select((item, i) => $"{i + 1}. {RowText(list, item)}")),
                _ => null
            };
            if (!string.IsNullOrEmpty(line))
                screen.AppendLine("  " + line);
        }

        lock (_alerts)
            foreach (var alert in _alerts)
                screen.AppendLine("  avviso " + alert);
        return screen.ToString();
    }

    private static string RowText(CollectionView list, object item)
    {
        var row = (View)list.ItemTemplate.CreateContent();
        row.BindingContext = item;
        return string.Join(" | ", Visible(row).OfType<Label>().Select(label => label.Text));
    }

    private T Find<T>(string key) where T : Element =>
        Visible(CurrentPage).OfType<T>().FirstOrDefault(element => Matches(element, key))
        ?? throw new ArgumentException($"non trovato: {key}");

    private static bool Matches(Element element, string key) =>
        element switch
        {
            Button button => button.Text == key,
            Label label => label.Text == key,
            Entry entry => entry.Placeholder == key,
            _ => false
        } || string.Equals(element.GetType().Name, key, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<Element> Visible(Element root)
    {
        if (root is VisualElement { IsVisible: false })
            yield break;

        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var element in Visible(child))
                yield return element;
    }

    private void WaitUntilIdle()
    {
        var deadline = DateTime.UtcNow + IdleTimeout;
        var quietSince = DateTime.MaxValue;
        while (DateTime.UtcNow < deadline)
        {
            int pendingAlerts;
            lock (_alerts)
                pendingAlerts = _alerts.Count;

            // A handler waiting for an alert's answer waits for the user, so it counts as idle.
            if (_ui.IsQueueEmpty && _ui.RunningAsyncVoids <= pendingAlerts)
            {
                quietSince = quietSince == DateTime.MaxValue ? DateTime.UtcNow : quietSince;
                if (DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(100))
                    return;
            }
            else
            {
                quietSince = DateTime.MaxValue;
            }

            Thread.Sleep(10);
        }

        Print("(l'app è ancora occupata)");
    }

    private void Print(string text)
    {
        lock (_output)
            _output.AppendLine(text);
    }

    private static Location? ParseFix(string? fix)
    {
        if (string.IsNullOrWhiteSpace(fix))
            return null;
        var values = fix.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Location(values[0], values[1]) { Accuracy = values[2] };
    }

    private static void SetInternal(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new[] { implementation });

    private sealed record Alert(string Title, string Message, string? Accept, string Cancel)
    {
        public TaskCompletionSource<bool> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override string ToString() =>
            $"\"{Title}\": {Message} " + (Accept is null ? string.Empty : $"<{Accept}> ") + $"<{Cancel}>";
    }
}

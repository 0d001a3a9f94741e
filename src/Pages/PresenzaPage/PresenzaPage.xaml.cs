/*
 * Shows the signed-in operator's attendance state and lets them clock in or out with a GPS
 * position attached to each record. On appearing, the page listens for connectivity changes,
 * starts a clock-label timer, starts foreground location listening and then loads status from the
 * attendance API. On disappearing, it undoes the first three of those steps. Location events keep
 * one best recent fix, and the clock button reads that fix: it accepts it at once when accuracy is
 * 50 m or better, or waits up to 3 seconds for a fix of 100 m or better. Two separate busy guards
 * wrap the status load and the clock action, turn exceptions into alerts and can re-read status
 * after HTTP errors. Tap counters on an image and on the title open further pages or start a
 * confirmed logout.
 */
using System.Diagnostics;
using System.Globalization;
using TapPresenza.Models;
using TapPresenza.Pages.CkPage;
using TapPresenza.Pages.FkPage;
using TapPresenza.Pages.LoginPage;
using TapPresenza.Pages.SecretTabPage;
using TapPresenza.Services;
using PermissionStatus = Microsoft.Maui.ApplicationModel.PermissionStatus;

namespace TapPresenza.Pages.PresenzaPage;

public partial class PresenzaPage : ContentPage
{
    /// <summary>
    /// A held fix older than this is replaced by any new fix in OnLocationChanged and is refused by
    /// TryGetBestRecentLocation.
    /// </summary>
    private static readonly TimeSpan MaxLocationAge = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper bound of the polling loop in GetBestRecentLocationOrShortWaitAsync; with its 250 ms
    /// delay this gives about twelve checks.
    /// </summary>
    private static readonly TimeSpan ButtonGraceWait = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LocationUpdateInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SecretSequenceTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used both for the long date header and for the "dd/MM/yyyy HH:mm" presence times, so that
    /// day and month names come out in Italian.
    /// </summary>
    private static readonly CultureInfo ItalianCulture = CultureInfo.GetCultureInfo("it-IT");
    /// <summary>
    /// Accuracy limits in metres. A cached fix at 60 m is refused on the instant path but accepted
    /// during the grace wait.
    /// </summary>
    private const double InstantAcceptAccuracyMeters = 50;
    private const double GraceAcceptAccuracyMeters = 100;
    /// <summary>
    /// Height given to the warning slot while clock-ins are left open; a height of 0 collapses the
    /// slot.
    /// </summary>
    private const double WarningSlotHeight = 138;
    private readonly AuthService _authService;
    private readonly FirmeApiService _firmeApiService;
    private readonly TapPresenzeApiService _tapPresenzeApiService;
    private readonly UserProfile _userProfile;
    /// <summary>
    /// Last state reported by the server. It decides whether the button sends a clock-out or a
    /// clock-in, and it sets the button's label and colour.
    /// </summary>
    private bool _isClockedIn;
    /// <summary>
    /// Set to true only by ApplyStatus. While it is false, the presence button stays disabled.
    /// </summary>
    private bool _statusLoaded;
    /// <summary>
    /// Guards the full-page loading flow only; the clock action has its own flag below. Both flags
    /// must be false for the button to be enabled.
    /// </summary>
    private bool _isBusy;
    private bool _isClockActionBusy;
    /// <summary>
    /// Keeps the Geolocation event handlers from being attached twice.
    /// </summary>
    private bool _locationEventsSubscribed;
    private bool _locationListenerStarted;
    private IDispatcherTimer? _dateTimeTimer;
    /// <summary>
    /// The best fix kept so far, paired with the local time it was received rather than the fix's
    /// own timestamp.
    /// </summary>
    private Location? _bestRecentLocation;
    private DateTimeOffset? _bestRecentLocationAt;
    /// <summary>
    /// Counts image taps toward opening the hidden pages; a title tap is accepted only when the
    /// count equals the required number.
    /// </summary>
    private int _secretImageTaps;
    private const int SecretImageTapsRequired = 4;
    private DateTimeOffset? _lastSecretImageTapAt;
    /// <summary>
    /// A second, independent image-tap count that starts a logout after confirmation.
    /// </summary>
    private int _developerLogoutImageTaps;
    private const int DeveloperLogoutImageTapsRequired = 20;
    private DateTimeOffset? _lastDeveloperLogoutImageTapAt;

    private enum PresenzaPageState
    {
        Loading,
        Ready
    }

    public PresenzaPage(AuthService authService, FirmeApiService firmeApiService, TapPresenzeApiService tapPresenzeApiService, UserProfile userProfile)
    {
        InitializeComponent();
        _authService = authService;
        _firmeApiService = firmeApiService;
        _tapPresenzeApiService = tapPresenzeApiService;
        _userProfile = userProfile;
        RefreshCurrentDateTime();
        // The page starts in Loading, so the presence button is not usable until a status has been
        // applied.
        SetPageState(PresenzaPageState.Loading, "Verifica stato presenza...");
    }

    /// <summary>
    /// Location permission and listening are set up before the status call, so fixes can already be
    /// arriving by the time the button becomes enabled.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Paired with the removal in OnDisappearing, so each visible period holds exactly one
        // subscription.
        Connectivity.ConnectivityChanged += OnConnectivityChanged;
        StartDateTimeTimer();
        await WarmUpLocationAsync();
        await LoadStatusAsync();
    }

    protected override void OnDisappearing()
    {
        Connectivity.ConnectivityChanged -= OnConnectivityChanged;
        StopDateTimeTimer();
        StopForegroundLocationListening();
        base.OnDisappearing();
    }

    private void StartDateTimeTimer()
    {
        RefreshCurrentDateTime();
        // The timer is created once and reused on every later appearance.
        _dateTimeTimer ??= Dispatcher.CreateTimer();
        _dateTimeTimer.Interval = TimeSpan.FromSeconds(30);
        // Removing the handler before adding it keeps a single handler even when OnAppearing runs
        // many times.
        _dateTimeTimer.Tick -= OnDateTimeTimerTick;
        _dateTimeTimer.Tick += OnDateTimeTimerTick;
        _dateTimeTimer.Start();
    }

    private void StopDateTimeTimer()
    {
        _dateTimeTimer?.Stop();
    }

    private void OnDateTimeTimerTick(object? sender, EventArgs e)
    {
        RefreshCurrentDateTime();
    }

    private void RefreshCurrentDateTime()
    {
        var now = DateTime.Now;
        var formatted = now.ToString("dddd d MMMM yyyy, HH:mm", ItalianCulture);
        // ToTitleCase capitalises each word, so the weekday and month names begin with capitals.
        lblCurrentDate.Text = ItalianCulture.TextInfo.ToTitleCase(formatted);
    }

    private async void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        // Only a loss of internet access triggers the app's routing; regaining access does nothing
        // here.
        if (!IsOnline(e.NetworkAccess) && Application.Current is App app)
        {
            await app.CheckAndRouteAsync();
        }
    }

    private async Task LoadStatusAsync()
    {
        // The pattern `is not > 0` catches a null profile as well as an Id that is zero or
        // negative.
        if (_userProfile?.Id is not > 0)
        {
            _statusLoaded = false;
            SetPageState(PresenzaPageState.Ready);
            await DisplayAlert("Attenzione", "Operatore non valido. Effettua nuovamente l'accesso.", "OK");
            return;
        }

        if (!IsOnline())
        {
            _statusLoaded = false;
            if (Application.Current is App app)
            {
                await app.CheckAndRouteAsync();
            }

            return;
        }

        // With resync turned off, an HTTP failure falls through to RestoreReadyStatusAfterError.
        // Because no status has loaded yet, that leaves the button disabled.
        await RunBusyAsync("Verifica stato presenza...", async () =>
        {
            var status = await _tapPresenzeApiService.GetStatusAsync(_userProfile.Id);
            ApplyStatus(status);
        }, resyncStatusOnApiError: false);
    }

    private async void btPresenza_Clicked(object sender, EventArgs e)
    {
        if (_userProfile?.Id is not > 0)
        {
            await DisplayAlert("Attenzione", "Operatore non valido. Effettua nuovamente l'accesso.", "OK");
            return;
        }

        if (!IsOnline())
        {
            if (Application.Current is App app)
            {
                await app.CheckAndRouteAsync();
            }

            return;
        }

        // Permission is checked before the clock guard is entered, so a denial never shows the
        // busy indicator.
        if (!await EnsureLocationPermissionAsync())
        {
            return;
        }

        // Captured before the action runs, because ApplyStatus inside the action overwrites
        // _isClockedIn; the final message must describe the action that was actually sent.
        var wasClockedIn = _isClockedIn;
        await RunClockActionAsync(async () =>
        {
            // Throws InvalidOperationException when no usable fix arrives. RunClockActionAsync
            // shows that message, and no clock call is made.
            var location = await GetBestRecentLocationOrShortWaitAsync();
            var currentLatitude = Convert.ToDecimal(location.Latitude);
            var currentLongitude = Convert.ToDecimal(location.Longitude);

            // The branch reads the state as it is at call time: clocked in means a clock-out is
            // sent, otherwise a clock-in.
            if (_isClockedIn)
            {
                await _tapPresenzeApiService.ClockOutAsync(_userProfile.Id, currentLatitude, currentLongitude);
            }
            else
            {
                await _tapPresenzeApiService.ClockInAsync(_userProfile.Id, currentLatitude, currentLongitude);
            }

            // Status is fetched again so the page shows the server's state instead of flipping the
            // flag locally.
            var status = await _tapPresenzeApiService.GetStatusAsync(_userProfile.Id);
            ApplyStatus(status);
            var message = wasClockedIn
                ? "Fine lavoro è stata registrata."
                : "Inizio lavoro è stato registrato.";
            await DisplayAlert("Presenza registrata", message, "OK");
        });
    }

    private async Task WarmUpLocationAsync()
    {
        if (await EnsureLocationPermissionAsync())
        {
            await StartForegroundLocationListeningAsync();
        }
    }

    /// <summary>
    /// Returns a cached fix at once if it is accurate to 50 m. Otherwise it makes sure listening is
    /// running and polls the cache every 250 ms for a fix of 100 m or better until the 3-second
    /// grace period ends.
    /// </summary>
    private async Task<Location> GetBestRecentLocationOrShortWaitAsync(CancellationToken cancellationToken = default)
    {
        if (TryGetBestRecentLocation(InstantAcceptAccuracyMeters, out var recentLocation))
        {
            return recentLocation;
        }

        // Covers the case where warm-up did not start listening, for example when permission was
        // granted only on this click.
        await StartForegroundLocationListeningAsync();

        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < ButtonGraceWait)
        {
            if (TryGetBestRecentLocation(GraceAcceptAccuracyMeters, out var graceLocation))
            {
                return graceLocation;
            }

            // A cancelled token makes Task.Delay throw, which ends the wait early.
            await Task.Delay(250, cancellationToken);
        }

        // Reached only when no fix of 100 m or better, no older than 30 seconds, arrived within
        // the 3-second grace wait; no clock record is sent, and the clock action shows this message.
        throw new InvalidOperationException("GPS non disponibile. Attendi qualche secondo e riprova per una posizione reale.");
    }

    private async Task StartForegroundLocationListeningAsync()
    {
        SubscribeLocationEvents();

        // If the platform is already listening, the flag is synced to the platform state and no
        // second start is attempted.
        if (_locationListenerStarted || Geolocation.IsListeningForeground)
        {
            _locationListenerStarted = Geolocation.IsListeningForeground;
            return;
        }

        try
        {
            _locationListenerStarted = await Geolocation.StartListeningForegroundAsync(
                new GeolocationListeningRequest(
                    GeolocationAccuracy.Best,
                    LocationUpdateInterval));
        }
        catch (Exception)
        {
            // A failed start leaves the page usable; the grace wait then times out and nothing is
            // sent.
            _locationListenerStarted = false;
        }
    }

    private void SubscribeLocationEvents()
    {
        if (_locationEventsSubscribed)
        {
            return;
        }

        Geolocation.LocationChanged += OnLocationChanged;
        Geolocation.ListeningFailed += OnLocationListeningFailed;
        _locationEventsSubscribed = true;
    }

    private void UnsubscribeLocationEvents()
    {
        if (!_locationEventsSubscribed)
        {
            return;
        }

        Geolocation.LocationChanged -= OnLocationChanged;
        Geolocation.ListeningFailed -= OnLocationListeningFailed;
        _locationEventsSubscribed = false;
    }

    /// <summary>
    /// Every received fix is logged. A null location is then dropped, and a non-null one may
    /// replace the cached best fix.
    /// </summary>
    private void OnLocationChanged(object? sender, GeolocationLocationChangedEventArgs e)
    {
        var location = e.Location;
        var accuracyText = location?.Accuracy is { } accuracy
            ? $"{accuracy:0.0} m"
            : "precisione sconosciuta";

        Debug.WriteLine(
            $"Foreground location: Lat={location?.Latitude}, Lon={location?.Longitude}, " +
            $"Alt={location?.Altitude}, Acc={accuracyText}, Heading={location?.Course}");

        if (location is null)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        // Example: the page holds a 40 m fix received at t=0. A new 80 m fix at t=10 s is ignored,
        // but any fix at t=35 s replaces it because the held one is stale. A fix with no accuracy
        // replaces the held one only when that one is missing or stale.
        if (_bestRecentLocation is null ||
            _bestRecentLocationAt is null ||
            now - _bestRecentLocationAt > MaxLocationAge ||
            IsBetterAccuracy(location, _bestRecentLocation))
        {
            _bestRecentLocation = location;
            _bestRecentLocationAt = now;

            // The status label update is sent to the UI thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lblLoadingStatus.Text = location.Accuracy is { } accuracy
                    ? $"GPS pronto. Precisione: {accuracy:0.0} m"
                    : "GPS pronto.";
            });
        }
    }

    private void OnLocationListeningFailed(object? sender, GeolocationListeningFailedEventArgs e)
    {
        // Clearing the flag lets the next StartForegroundLocationListeningAsync try to start
        // again, provided the platform reports that it is not listening.
        _locationListenerStarted = false;
        Debug.WriteLine($"Foreground location failed: {e.Error}");

        MainThread.BeginInvokeOnMainThread(() =>
        {
            lblLoadingStatus.Text = $"Errore GPS: {e.Error}.";
        });
    }
    /// <summary>
    /// Succeeds only when a fix is held, was received within 30 seconds, reports an accuracy and is
    /// within the given limit. A fix without accuracy never passes.
    /// </summary>
    private bool TryGetBestRecentLocation(double maxAccuracyMeters, out Location location)
    {
        location = null!;

        if (_bestRecentLocation is null || _bestRecentLocationAt is null)
        {
            return false;
        }

        var now = DateTimeOffset.Now;
        if (now - _bestRecentLocationAt > MaxLocationAge)
        {
            return false;
        }

        if (_bestRecentLocation.Accuracy is not { } accuracy || accuracy > maxAccuracyMeters)
        {
            return false;
        }

        location = _bestRecentLocation;
        return true;
    }

    /// <summary>
    /// A candidate with no accuracy never wins, and a current fix with no accuracy always loses to
    /// one that has it. Otherwise the candidate must be strictly smaller, so an equal accuracy
    /// keeps the older fix.
    /// </summary>
    private static bool IsBetterAccuracy(Location candidate, Location current)
    {
        if (candidate.Accuracy is not { } candidateAccuracy)
        {
            return false;
        }

        if (current.Accuracy is not { } currentAccuracy)
        {
            return true;
        }

        return candidateAccuracy < currentAccuracy;
    }

    private void StopForegroundLocationListening()
    {
        try
        {
            if (_locationListenerStarted && Geolocation.IsListeningForeground)
            {
                Geolocation.StopListeningForeground();
            }
        }
        catch
        {
            // Non bloccare la pagina se il provider GPS e già fermo o non disponibile.
        }
        finally
        {
            // Runs whether or not the stop call threw, so the next appearance starts with clean
            // flags and no handlers attached.
            _locationListenerStarted = false;
            UnsubscribeLocationEvents();
        }
    }

    /// <summary>
    /// Checks permission and asks for it only if it is not already granted. On denial it offers the
    /// settings screen but still returns false, so a permission changed there takes effect only on
    /// a later attempt.
    /// </summary>
    private async Task<bool> EnsureLocationPermissionAsync()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }

        if (status == PermissionStatus.Granted)
        {
            return true;
        }

        var openSettings = await DisplayAlert(
            "Permesso posizione",
            "Per salvare la presenza serve il permesso di posizione. Aprire le impostazioni?",
            "Apri impostazioni",
            "Annulla");

        if (openSettings)
        {
            AppInfo.ShowSettingsUI();
        }

        return false;
    }

    private async Task RunBusyAsync(string message, Func<Task> action, bool resyncStatusOnApiError = false)
    {
        // A call that arrives while another is running returns without running its action and
        // without any message.
        if (_isBusy)
        {
            return;
        }

        try
        {
            _isBusy = true;
            SetPageState(PresenzaPageState.Loading, message);

            await action();
        }
        catch (UnauthorizedAccessException ex)
        {
            await DisplayAlert("Sessione scaduta", ex.Message, "OK");
        }
        catch (HttpRequestException ex)
        {
            await DisplayAlert("Attenzione", GetApiWarningMessage(ex), "OK");
            if (resyncStatusOnApiError)
            {
                await TryResyncStatusAfterApiErrorAsync();
            }
            else
            {
                // Used when resync is off: it redraws the button if status was loaded before, or
                // keeps it disabled if not.
                RestoreReadyStatusAfterError();
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Attenzione", GetDisplayError(ex), "OK");
        }
        finally
        {
            _isBusy = false;
            // Always returns to Ready, which re-runs UpdatePresenceButton and so re-checks whether
            // the button is enabled.
            SetPageState(PresenzaPageState.Ready);
        }
    }

    /// <summary>
    /// Like RunBusyAsync, but it swaps the button for an inline indicator instead of the full
    /// loading panel, and it always re-reads status after an HTTP error.
    /// </summary>
    private async Task RunClockActionAsync(Func<Task> action)
    {
        if (_isClockActionBusy)
        {
            return;
        }

        try
        {
            _isClockActionBusy = true;
            SetClockActionBusy(true);

            await action();
        }
        catch (UnauthorizedAccessException ex)
        {
            await DisplayAlert("Sessione scaduta", ex.Message, "OK");
        }
        catch (HttpRequestException ex)
        {
            await DisplayAlert("Attenzione", GetApiWarningMessage(ex), "OK");
            await TryResyncStatusAfterApiErrorAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Attenzione", GetDisplayError(ex), "OK");
        }
        finally
        {
            _isClockActionBusy = false;
            SetClockActionBusy(false);
        }
    }

    /// <summary>
    /// Strips an "API error" prefix up to the first colon, then trims spaces and quotes. For
    /// example, `API error 409: "Already clocked in"` becomes `Already clocked in`. Other messages,
    /// and ones with no colon or a colon at the very end, are returned unchanged.
    /// </summary>
    internal static string GetDisplayError(Exception ex)
    {
        var message = ex.Message;
        if (!message.StartsWith("API error", StringComparison.OrdinalIgnoreCase))
        {
            return message;
        }

        var delimiterIndex = message.IndexOf(':');
        if (delimiterIndex < 0 || delimiterIndex == message.Length - 1)
        {
            return message;
        }

        return message[(delimiterIndex + 1)..].Trim().Trim('"');
    }

    private static string GetApiWarningMessage(HttpRequestException ex)
    {
        var message = GetDisplayError(ex);
        // An empty or whitespace-only message falls back to a generic text; both versions tell the
        // user that the state will be refreshed.
        return string.IsNullOrWhiteSpace(message)
            ? "Si e verificato un errore durante la registrazione della presenza. Lo stato verra aggiornato."
            : $"{message}\n\nLo stato della presenza verra aggiornato.";
    }

    /// <summary>
    /// Re-reads status after an HTTP error. When offline, when the operator is invalid or when the
    /// status call itself fails, it only restores the button from the state already known.
    /// </summary>
    private async Task TryResyncStatusAfterApiErrorAsync()
    {
        if (_userProfile?.Id is not > 0 || !IsOnline())
        {
            RestoreReadyStatusAfterError();
            return;
        }

        try
        {
            var status = await _tapPresenzeApiService.GetStatusAsync(_userProfile.Id);
            ApplyStatus(status);
        }
        catch
        {
            RestoreReadyStatusAfterError();
        }
    }

    private void RestoreReadyStatusAfterError()
    {
        if (_statusLoaded)
        {
            UpdatePresenceButton();
            return;
        }

        // No status has ever loaded, so there is nothing known to act on; the button stays
        // disabled.
        btPresenza.IsEnabled = false;
    }

    private void RenderMissingClockOutWarning(TapPresenzaStatusResponse status)
    {
        // Cleared first so that repeated ApplyStatus calls do not pile up old date labels.
        missingClockOutDates.Children.Clear();

        if (status.HasClockInNotClosed)
        {
            missingClockOutWarningSlot.HeightRequest = WarningSlotHeight;
            missingClockOutWarning.IsVisible = true;
        }
        else
        {
            missingClockOutWarningSlot.HeightRequest = 0;
            missingClockOutWarning.IsVisible = false;
        }

        // Dates are listed in ascending order, oldest first.
        foreach (var date in status.ClockInNotClosedDates.OrderBy(date => date))
        {
            missingClockOutDates.Children.Add(new Label
            {
                Text = $"• {date:dd/MM/yyyy}",
                TextColor = Color.FromArgb("#7A5200"),
                FontSize = 14
            });
        }
    }

    /// <summary>
    /// Sets both flags before rendering, because UpdatePresenceButton reads _isClockedIn and
    /// _statusLoaded.
    /// </summary>
    private void ApplyStatus(TapPresenzaStatusResponse status)
    {
        _isClockedIn = status.IsClockedIn;
        _statusLoaded = true;
        RenderMissingClockOutWarning(status);
        RenderPresenceStatus(status);
        UpdatePresenceButton();
    }

    private void RenderPresenceStatus(TapPresenzaStatusResponse status)
    {
        lblLatestClockIn.Text = FormatPresenceDateTime(status.LatestClockInDateTime);
        lblLatestClockOut.Text = FormatPresenceDateTime(status.LatestClockOutDateTime);
    }

    private static string FormatPresenceDateTime(DateTime? dateTime)
    {
        return dateTime is null
            ? "Nessuna registrazione"
            : dateTime.Value.ToString("dd/MM/yyyy HH:mm", ItalianCulture);
    }

    /// <summary>
    /// Only full Internet access counts as online; any other NetworkAccess value is treated as
    /// offline.
    /// </summary>
    private static bool IsOnline(NetworkAccess? networkAccess = null) =>
        (networkAccess ?? Connectivity.Current.NetworkAccess) == NetworkAccess.Internet;

    private void UpdatePresenceButton()
    {
        btPresenza.Text = _isClockedIn ? "Termina presenza" : "Inizio lavoro";
        SemanticProperties.SetHint(btPresenza, _isClockedIn ? "Termina presenza" : "Inizio lavoro");
        btPresenza.BackgroundColor = _isClockedIn
            ? Color.FromArgb("#2E7D32")
            : Color.FromArgb("#512BD4");
        btPresenza.TextColor = Colors.White;
        // Enabled only when neither guard is running, a status has loaded and the device is online
        // at the moment of the call.
        btPresenza.IsEnabled = !_isBusy && !_isClockActionBusy && _statusLoaded && IsOnline();
    }

    private void SetClockActionBusy(bool isBusy)
    {
        // The button is hidden rather than disabled while a clock action runs; releasing the guard
        // redraws it through UpdatePresenceButton.
        btPresenza.IsVisible = !isBusy;
        presenceActionIndicator.IsRunning = isBusy;
        presenceActionIndicator.IsVisible = isBusy;

        if (!isBusy)
        {
            UpdatePresenceButton();
        }
    }

    private void SetPageState(PresenzaPageState state, string message = "")
    {
        var isLoading = state == PresenzaPageState.Loading;

        loadingPanel.IsVisible = isLoading;
        readyContent.IsVisible = !isLoading;

        activityIndicator.IsRunning = isLoading;
        activityIndicator.IsVisible = isLoading;

        // Replaces the label text, so Ready with the default empty message clears it. Location
        // events write to this same label afterwards.
        lblLoadingStatus.Text = message;

        // Any inline clock indicator is hidden, whichever state is set.
        presenceActionIndicator.IsRunning = false;
        presenceActionIndicator.IsVisible = false;

        if (!isLoading)
        {
            UpdatePresenceButton();
        }
    }

    private async void btLogout_Clicked(object sender, EventArgs e)
    {
        await ConfirmAndLogoutAsync("Logout", "Vuoi uscire dall'applicazione?");
    }

    private async void OnImageTapped(object? sender, TappedEventArgs e)
    {
        // One timestamp feeds both tap sequences, so they expire on the same clock.
        var now = DateTimeOffset.Now;
        TrackCustomerHiddenPageImageTap(now);
        await TrackDeveloperLogoutImageTapAsync(now);
    }

    private async void OnTitleTapped(object? sender, TappedEventArgs e)
    {
        // A title tap opens the extra pages only when the sequence is armed. Any other title tap
        // clears the image count, so a stray title tap breaks the sequence.
        if (IsCustomerHiddenPageSequenceArmed())
        {
            ResetSecretCounters();
            await OnSecretSequenceCompleted();
        }
        else
        {
            _secretImageTaps = 0;
        }
    }

    /// <summary>
    /// Expiry is measured between consecutive taps, not across the whole sequence. Four taps, each
    /// within 5 s of the one before, arm the sequence. A fifth tap finds the count at 4 and resets
    /// it to 0, so it must be started over.
    /// </summary>
    private void TrackCustomerHiddenPageImageTap(DateTimeOffset now)
    {
        if (IsSequenceExpired(_lastSecretImageTapAt, now))
        {
            _secretImageTaps = 0;
        }

        _lastSecretImageTapAt = now;

        if (_secretImageTaps < SecretImageTapsRequired)
        {
            _secretImageTaps++;
            return;
        }

        _secretImageTaps = 0;
    }

    /// <summary>
    /// Needs 20 image taps, each within 5 s of the previous one. On reaching 20, both sequences are
    /// cleared before the confirmation dialog appears.
    /// </summary>
    private async Task<bool> TrackDeveloperLogoutImageTapAsync(DateTimeOffset now)
    {
        if (IsSequenceExpired(_lastDeveloperLogoutImageTapAt, now))
        {
            _developerLogoutImageTaps = 0;
        }

        _lastDeveloperLogoutImageTapAt = now;
        _developerLogoutImageTaps++;

        if (_developerLogoutImageTaps < DeveloperLogoutImageTapsRequired)
        {
            return false;
        }

        ResetSecretCounters();

        await ConfirmAndLogoutAsync("Logout sviluppatore", "Vuoi uscire dall'applicazione?");
        return true;
    }

    private bool IsCustomerHiddenPageSequenceArmed()
    {
        // The title tap must also come within 5 s of the fourth image tap.
        return _secretImageTaps == SecretImageTapsRequired &&
               !IsSequenceExpired(_lastSecretImageTapAt, DateTimeOffset.Now);
    }

    private static bool IsSequenceExpired(DateTimeOffset? lastTapAt, DateTimeOffset now)
    {
        return lastTapAt is null || now - lastTapAt.Value > SecretSequenceTimeout;
    }

    private void ResetSecretCounters()
    {
        _secretImageTaps = 0;
        _lastSecretImageTapAt = null;
        _developerLogoutImageTaps = 0;
        _lastDeveloperLogoutImageTapAt = null;
    }

    /// <summary>
    /// After confirmation, it logs out and then places a new login page beneath the current root.
    /// Popping to the root then leaves that login page as the only page. If the first window's page
    /// is not a NavigationPage, the logout still happens but no navigation takes place.
    /// </summary>
    private async Task ConfirmAndLogoutAsync(string title, string message)
    {
        var confirm = await DisplayAlert(title, message, "Esci", "Annulla");
        if (!confirm) return;

        await _authService.LogoutAsync();

        var loginPage = new LoginPage.LoginPage(_authService, _firmeApiService, _tapPresenzeApiService);

        if (Application.Current?.Windows[0].Page is NavigationPage nav)
        {
            nav.Navigation.InsertPageBefore(loginPage, nav.RootPage);
            await nav.Navigation.PopToRootAsync(false);
        }
    }

    private async Task OnSecretSequenceCompleted()
    {
        // A missing profile counts as having neither flag.
        var hasCk = _userProfile?.FlagCk ?? false;
        var hasFk = _userProfile?.FlagFk ?? false;

        // The page pushed depends on the two flags: both flags open SecretTabPage, and a single
        // flag opens CkPage or FkPage. With neither flag, nothing opens.
        if (hasCk && hasFk)
            await Navigation.PushAsync(new SecretTabPage.SecretTabPage(_firmeApiService, _userProfile!));
        else if (hasCk)
            await Navigation.PushAsync(new CkPage.CkPage(_authService, _firmeApiService, _tapPresenzeApiService, _userProfile!));
        else if (hasFk)
            await Navigation.PushAsync(new FkPage.FkPage(_authService, _firmeApiService, _tapPresenzeApiService, _userProfile!));
    }
}

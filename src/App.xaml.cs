/*
 * Picks the page the app opens on. The window starts on a loading page, and at start
 * CheckAndRouteAsync checks network access, then compares the installed version with the latest
 * one from VersionCheckService, then examines the stored token. The offline, update, error,
 * attendance and login outcomes are all shown through ReplaceRoot. The other services are held
 * only to be passed to those pages.
 */
using TapPresenza.Pages.ErrorPage;
using TapPresenza.Pages.LoadingPage;
using TapPresenza.Services;

namespace TapPresenza
{
    public partial class App : Application
    {
        private readonly AuthService _authService;
        private readonly FirmeApiService _firmeApiService;
        private readonly TapPresenzeApiService _tapPresenzeApiService;
        private readonly VersionCheckService _versionCheckService;

        public App(AuthService authService, FirmeApiService firmeApiService, TapPresenzeApiService tapPresenzeApiService, VersionCheckService versionCheckService)
        {
            InitializeComponent();
            _authService = authService;
            _firmeApiService = firmeApiService;
            _tapPresenzeApiService = tapPresenzeApiService;
            _versionCheckService = versionCheckService;
        }

        protected override Window CreateWindow(IActivationState activationState)
        {
            // The loading page stays until CheckAndRouteAsync replaces it, and it is wrapped in a
            // NavigationPage because ReplaceRoot acts only on that.
            var navigationPage = new NavigationPage(new LoadingPage());
            return new Window(navigationPage);
        }

        protected override async void OnStart()
        {
            base.OnStart();
            await CheckAndRouteAsync();
        }

        public async Task CheckAndRouteAsync()
        {
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                ReplaceRoot(new TapPresenza.Pages.OfflinePage.OfflinePage());
                return;
            }

            var currentVersion = AppInfo.Current.VersionString;
            // Any failure here stops the app on the error page instead of continuing to login.
            // This includes an exception from GetLatestAsync and a version string Version.TryParse
            // rejects.
            try
            {
                var latestVersion = await _versionCheckService.GetLatestAsync();
                if (latestVersion == null || !Version.TryParse(latestVersion.Versione, out var remoteVersion))
                    throw new InvalidOperationException("Risposta versione non valida.");

                if (!Version.TryParse(currentVersion, out var localVersion))
                    throw new InvalidOperationException("Versione app non valida: " + currentVersion);

                // Example: installed 1.2.0 against remote 1.3.0 gives localIsOlder true and shows
                // the update page. An equal or newer version falls through to the token checks.
                var localIsOlder = localVersion < remoteVersion;
                if (localIsOlder)
                {
                    ReplaceRoot(new TapPresenza.Pages.UpdateRequiredPage.UpdateRequiredPage(localVersion.ToString(), latestVersion.Versione, latestVersion.DownloadUrl));
                    return;
                }
            }
            catch
            {
                ReplaceRoot(new ErrorPage("Impossibile verificare la versione dell'app. Riavvia l'applicazione."));
                return;
            }

            var token = await _authService.GetStoredTokenAsync();

            if (token != null && token.IsAccessTokenValid())
            {
                var profile = await _authService.GetStoredUserProfileAsync();
                ReplaceRoot(new TapPresenza.Pages.PresenzaPage.PresenzaPage(_authService, _firmeApiService, _tapPresenzeApiService, profile));
                return;
            }

            // An expired access token gets one refresh attempt. A null or still invalid result,
            // like a missing token, ends on the login page.
            if (token != null && token.IsRefreshTokenPresent())
            {
                var refreshedToken = await _authService.TryRefreshAsync(token.RefreshToken);
                if (refreshedToken != null && refreshedToken.IsAccessTokenValid())
                {
                    var profile = await _authService.GetStoredUserProfileAsync();
                    ReplaceRoot(new TapPresenza.Pages.PresenzaPage.PresenzaPage(_authService, _firmeApiService, _tapPresenzeApiService, profile));
                    return;
                }
            }

            ReplaceRoot(new TapPresenza.Pages.LoginPage.LoginPage(_authService, _firmeApiService, _tapPresenzeApiService));
        }

        /// <summary>
        /// Inserting destination below the current page and then popping to root without animation
        /// leaves destination as the only page. With no window, or a root that is not a
        /// NavigationPage, nothing happens.
        /// </summary>
        private void ReplaceRoot(Page destination)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (Windows.Count > 0 && Windows[0].Page is NavigationPage navPage)
                {
                    navPage.Navigation.InsertPageBefore(destination, navPage.CurrentPage);
                    _ = navPage.Navigation.PopToRootAsync(false);
                }
            });
        }
    }
}

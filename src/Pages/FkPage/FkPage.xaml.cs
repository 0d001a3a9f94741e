/*
 * Hosts a tab content view that is built once, on the page's first appearance, behind a loading
 * panel, and offers back navigation and a confirmed logout. Logout signs out through the auth
 * service and then rebuilds the navigation stack with a new login page as its only page.
 */
using TapPresenza.Components.Grids;
using TapPresenza.Models;
using TapPresenza.Services;

namespace TapPresenza.Pages.FkPage;

public partial class FkPage : ContentPage
{
    private readonly AuthService _authService;
    private readonly FirmeApiService _firmeApiService;
    private readonly TapPresenzeApiService _tapPresenzeApiService;
    private readonly UserProfile _userProfile;
    /// <summary>
    /// Set on the first appearance, so that later appearances, such as returning from a pushed
    /// page, keep the existing content instead of rebuilding it.
    /// </summary>
    private bool _contentLoaded;

    public FkPage(AuthService authService, FirmeApiService firmeApiService, TapPresenzeApiService tapPresenzeApiService, UserProfile userProfile)
    {
        InitializeComponent();
        _authService = authService;
        _firmeApiService = firmeApiService;
        _tapPresenzeApiService = tapPresenzeApiService;
        _userProfile = userProfile;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        // Yields for 120 ms before the content view is built, while the loading panel is still
        // visible.
        await Task.Delay(120);
        contentHost.Content = new FkTabContentView(_firmeApiService, _userProfile);
        activityIndicator.IsRunning = false;
        loadingPanel.IsVisible = false;
    }

    private async void btBack_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void btLogout_Clicked(object? sender, EventArgs e)
    {
        var conferma = await DisplayAlert("Logout", "Vuoi uscire dall'applicazione?", "Esci", "Annulla");
        if (!conferma)
        {
            return;
        }

        await _authService.LogoutAsync();

        var loginPage = new LoginPage.LoginPage(_authService, _firmeApiService, _tapPresenzeApiService);
        // The stack is reset only when the first window's page is a NavigationPage; otherwise
        // logout finishes without navigating.
        if (Application.Current?.Windows[0].Page is NavigationPage navPage)
        {
            // The login page is inserted below the current root and the stack is then popped to
            // root without animation, which leaves the login page as the new root.
            navPage.Navigation.InsertPageBefore(loginPage, navPage.RootPage);
            await navPage.Navigation.PopToRootAsync(false);
        }
    }
}

/*
 * Shows a loading panel, then builds the tab content once, on first appearance. It also offers
 * back navigation and a confirmed logout. The constructor's services and profile are passed on to
 * the content view and to the new login page.
 */
using TapPresenza.Models;
using TapPresenza.Pages.LoginPage;
using TapPresenza.Services;

namespace TapPresenza.Pages.CkPage;

public partial class CkPage : ContentPage
{
    private readonly AuthService _authService;
    private readonly FirmeApiService _firmeApiService;
    private readonly TapPresenzeApiService _tapPresenzeApiService;
    private readonly UserProfile _userProfile;
    private bool _contentLoaded;

    public CkPage(AuthService authService, FirmeApiService firmeApiService, TapPresenzeApiService tapPresenzeApiService, UserProfile userProfile)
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

        // The flag is set before the await, so later OnAppearing calls (such as returning from a
        // pushed page) do not rebuild the content.
        if (_contentLoaded)
        {
            return;
        }
        _contentLoaded = true;

        await Task.Delay(120);
        contentHost.Content = new CkTabContentView(_firmeApiService, _userProfile);
        activityIndicator.IsRunning = false;
        loadingPanel.IsVisible = false;
    }

    private async void btBack_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void btLogout_Clicked(object sender, EventArgs e)
    {
        var confirm = await DisplayAlert("Logout", "Vuoi uscire dall'applicazione?", "Esci", "Annulla");
        if (!confirm)
        {
            return;
        }

        await _authService.LogoutAsync();
        var loginPage = new LoginPage.LoginPage(_authService, _firmeApiService, _tapPresenzeApiService);
        if (Application.Current?.Windows[0].Page is NavigationPage navigationPage)
        {
            // Inserting the login page before the root and popping to root makes it the only page
            // left. If the first window's page is not a NavigationPage, logout happens without any
            // navigation.
            navigationPage.Navigation.InsertPageBefore(loginPage, navigationPage.RootPage);
            await navigationPage.Navigation.PopToRootAsync(false);
        }
    }
}

/*
 * Collects a username and password, signs in through the auth service, and on success replaces
 * itself with a presence page built from the same three services plus the returned profile. While
 * the login call runs, the button is disabled and a spinner shown; the finally block restores both
 * whatever the outcome. Any exception from login or navigation shows one generic failure message.
 */
namespace TapPresenza.Pages.LoginPage;

using TapPresenza.Services;
using TapPresenza.Pages.PresenzaPage;

public partial class LoginPage : ContentPage
{
    private readonly AuthService _authService;
    private readonly FirmeApiService _firmeApiService;
    private readonly TapPresenzeApiService _tapPresenzeApiService;

    public LoginPage(AuthService authService, FirmeApiService firmeApiService, TapPresenzeApiService tapPresenzeApiService)
    {
        InitializeComponent();
        _authService = authService;
        _firmeApiService = firmeApiService;
        _tapPresenzeApiService = tapPresenzeApiService;
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Only positive heights are applied, so the content grid is at least as tall as the page.
        if (height > 0)
            gridContent.MinimumHeightRequest = height;
    }

    private void entryUsername_Completed(object sender, EventArgs e)
    {
        entryPassword.Focus();
    }

    private async void btLogin_Clicked(object sender, EventArgs e)
    {
        // The username is trimmed but the password is not, so spaces around the password are sent
        // as typed.
        var login = entryUsername.Text?.Trim() ?? string.Empty;
        var password = entryPassword.Text ?? string.Empty;

        if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
        {
            lblError.Text = "Inserisci nome utente e password.";
            lblError.IsVisible = true;
            return;
        }

        lblError.IsVisible = false;
        btLogin.IsEnabled = false;
        activityIndicator.IsRunning = true;
        activityIndicator.IsVisible = true;

        try
        {
            var profile = (await _authService.LoginAsync(login, password)).Profile;
            var presenzaPage = new PresenzaPage(_authService, _firmeApiService, _tapPresenzeApiService, profile);
            // Inserting the new page below this one and then popping leaves the presence page in
            // the login page's place on the navigation stack.
            Navigation.InsertPageBefore(presenzaPage, this);
            await Navigation.PopAsync(false);
        }
        catch
        {
            lblError.Text = "Accesso non riuscito. Riprova.";
            lblError.IsVisible = true;
        }
        finally
        {
            btLogin.IsEnabled = true;
            activityIndicator.IsRunning = false;
            activityIndicator.IsVisible = false;
        }
    }
}

/*
 * Tests login, token handling and logout end to end. Commands drive the login and Presenza pages
 * through AppRun. Meanwhile the test edits the tokens in SecureStorage directly, so that the
 * server refuses them or the client treats them as expired. run.Auth reads back what the app
 * stored, and run.Api checks what the fake server still accepts. Each test starts its own AppRun.
 */
using Microsoft.Maui.Storage;
using TapPresenza.Services;
using Xunit;

namespace TapPresenza.Tests;

public class LoginTests
{
    [Fact]
    public void LoginChecksFieldsAndCredentialsThenStoresSessionAndOpensPresenza()
    {
        using var run = new AppRun();
        // Only the user name is typed, so the empty password gives the fields message. A wrong
        // password then gives the generic failure.
        Assert.Contains("Inserisci nome utente e password.", run.Do("type Nome utente=mario", "click Accedi", "show"));
        Assert.Contains("Accesso non riuscito. Riprova.", run.Do("type Password=sbagliata", "click Accedi", "show"));

        run.Do("type Password=mario1", "click Accedi");

        Assert.Contains("<Inizio lavoro>", run.Screen());
        Assert.True(run.Auth.GetStoredTokenAsync().Result!.IsAccessTokenValid());
        var profile = run.Auth.GetStoredUserProfileAsync().Result!;
        Assert.Equal((1, "mario", true, true), (profile.Id, profile.Name, profile.FlagCk, profile.FlagFk));
    }

    [Fact]
    public void ApiCallsCarryTheTokenRefreshedAheadOrOnceAfterA401()
    {
        using var run = new AppRun();
        run.Login("mario", "mario1");

        // Revoked on the server but not expired here: the 401 is answered by one refresh and a resend.
        SecureStorage.Default.SetAsync("auth_access_token", "revocato").Wait();
        Assert.Contains("Inizio lavoro è stato registrato.", run.Do("click Inizio lavoro"));

        // Setting the stored expiry one minute in the past, in round-trip format, makes the client
        // refresh before sending. Afterwards the stored token is valid again. answer OK dismisses
        // the previous alert first.
        SecureStorage.Default.SetAsync("auth_expires_at", DateTime.UtcNow.AddMinutes(-1).ToString("O")).Wait();
        Assert.Contains("Fine lavoro è stata registrata.", run.Do("answer OK", "click Termina presenza"));
        Assert.True(run.Auth.GetStoredTokenAsync().Result!.IsAccessTokenValid());

        // With the refresh token revoked as well, the second 401 reaches the page.
        SecureStorage.Default.SetAsync("auth_access_token", "revocato").Wait();
        SecureStorage.Default.SetAsync("auth_refresh_token", "revocato").Wait();
        Assert.Contains("\"Sessione scaduta\": Sessione scaduta. Effettua nuovamente l'accesso.",
            run.Do("answer OK", "click Inizio lavoro"));
        // Only the first clock-in of today exists, because the refused last attempt created no
        // second turno.
        Assert.Single(run.Api.Data.Operators[0].Turni, t => t.ClockIn.Date == DateTime.Today);
    }

    [Fact]
    public void WithTheDefaultEndpointCredentialsGoOverHttps()
    {
        using var run = new AppRun();
        // The variable is cleared so that the default address is the one checked.
        Environment.SetEnvironmentVariable("TAPPRESENZA_API_BASE_ENDPOINT", null);

        Assert.Equal(Uri.UriSchemeHttps, new Uri(AuthService.ApiBaseEndpoint).Scheme);
    }

    /// <summary>
    /// Each row reaches the logout confirmation its own way. mario uses Presenza and lucia and
    /// franco use their hidden page. anna, whose taps open no hidden page, uses twenty image taps.
    /// </summary>
    [Theory]
    [InlineData("mario", "mario1", new[] { "click Logout" })]
    [InlineData("lucia", "lucia1", new[] { "tap image x4", "tap Presenza", "click Esci (Logout)" })]
    [InlineData("franco", "franco1", new[] { "tap image x4", "tap Presenza", "click Esci (Logout)" })]
    [InlineData("anna", "anna1", new[] { "tap image x20" })]
    public void LogoutRevokesTheSessionAndLeavesOnlyTheLoginPage(string user, string password, string[] commands)
    {
        using var run = new AppRun();
        run.Login(user, password);
        var refreshToken = run.Auth.GetStoredTokenAsync().Result!.RefreshToken;

        Assert.Contains("<Esci> <Annulla>", run.Do(commands));
        run.Do("answer Esci");

        // After logout the login page is the only page. Back finds nothing, both stored items are
        // gone, and the server refuses the old refresh token.
        Assert.Contains("== Accesso ==", run.Screen());
        Assert.Contains("nessuna pagina precedente", run.Do("back"));
        Assert.Null(run.Auth.GetStoredTokenAsync().Result);
        Assert.Null(run.Auth.GetStoredUserProfileAsync().Result);
        Assert.Null(run.Api.Refresh(refreshToken));
    }

    [Fact]
    public void LogoutClearsTheSessionEvenWhenTheServerRejectsTheRefreshToken()
    {
        using var run = new AppRun();
        run.Login("anna", "anna1");
        // With the refresh token revoked, the server rejects it during logout, yet the local token
        // and profile must still be cleared.
        SecureStorage.Default.SetAsync("auth_refresh_token", "revocato").Wait();

        run.Do("click Logout", "answer Esci");

        Assert.Contains("== Accesso ==", run.Screen());
        Assert.Null(run.Auth.GetStoredTokenAsync().Result);
        Assert.Null(run.Auth.GetStoredUserProfileAsync().Result);
    }
}

/*
 * Tests what the app shows at start-up, which depends on the network state, the server's latest
 * version and any stored session. It also tests how the app reacts when the network goes away.
 * AppRun's arguments set the stub network and the fake server's settings. Restart starts the app
 * again over the same stored data.
 */
using Xunit;

namespace TapPresenza.Tests;

public class StartTests
{
    [Fact]
    public void WithoutNetworkStartsOnOfflinePageAndRetryRoutesOnceBack()
    {
        using var run = new AppRun(online: false);
        Assert.Contains("Connessione internet assente", run.Screen());

        // Riprova while still offline stays on the page and shows a message. Only after network on
        // does it reach the login page.
        Assert.Contains("Connessione ancora assente.", run.Do("click Riprova", "show"));

        Assert.Contains("== Accesso ==", run.Do("network on", "click Riprova", "show"));
    }

    [Fact]
    public void NewerVersionShowsBothVersionsAndOpensTheDownload()
    {
        using var run = new AppRun(apiSettings: "--LatestVersion=1.10.0");
        // The installed 1.0.0 is the assembly metadata read by DeviceAppInfo, and the download
        // address is printed by DeviceLauncher.
        Assert.Contains("Versione installata: 1.0.0 — Disponibile: 1.10.0", run.Screen());

        Assert.Contains("apre l'indirizzo https://download.example.com/tappresenza/TapPresenza.apk",
            run.Do("click Scarica aggiornamento"));
    }

    [Fact]
    public void FailingVersionCheckShowsTheErrorPage()
    {
        // An empty LatestVersion makes the version check fail, which leads to the error page
        // rather than to login.
        using var run = new AppRun(apiSettings: "--LatestVersion=");
        Assert.Contains("Impossibile verificare la versione dell'app. Riavvia l'applicazione.", run.Screen());
    }

    [Fact]
    public void StoredSessionOpensPresenzaAndAnExpiredOneIsRefreshedOrSentToLogin()
    {
        // Access tokens last one second. The first restart reuses the stored session. After
        // sleeping 1.1 s, the second restart has to refresh, which replaces the refresh token.
        using var run = new AppRun(apiSettings: "--AccessTokenSeconds=1");
        Assert.Contains("== Accesso ==", run.Screen());
        run.Login("mario", "mario1");

        run.Restart();
        Assert.Contains("Ultimo inizio lavoro", run.Screen());

        var expired = run.Auth.GetStoredTokenAsync().Result!;
        Thread.Sleep(1100);
        run.Restart();
        Assert.Contains("Ultimo inizio lavoro", run.Screen());
        Assert.NotEqual(expired.RefreshToken, run.Auth.GetStoredTokenAsync().Result!.RefreshToken);

        // The refresh token that was replaced no longer works, so the login page follows.
        run.Auth.SaveTokenAsync(expired).Wait();
        run.Restart();
        Assert.Contains("== Accesso ==", run.Screen());
    }

    [Fact]
    public void LosingTheNetworkOnPresenzaRoutesToOfflinePage()
    {
        using var run = new AppRun();
        run.Login("mario", "mario1");

        // network off takes the stub connection away while Presenza is shown, and the app moves to
        // the offline page.
        Assert.Contains("Connessione internet assente", run.Do("network off", "show"));
    }
}

/*
 * Tests the Presenza page: the status block built from the seeded clockings, and clocking in and
 * out with the fix and permission the stub phone supplies. It also covers the alerts shown when
 * the fix, the permission or the API refuses. AppRun takes the fix as text. Each alert appears in
 * the screen as its quoted title and message and is dismissed with answer.
 */
using System.Globalization;
using Xunit;

namespace TapPresenza.Tests;

public class PresenzaTests
{
    [Fact]
    public void StatusShowsDateLatestClockingsAndDaysNeverClosed()
    {
        using var run = new AppRun();
        run.Login("mario", "mario1");

        // The date line is the Italian long form with each word capitalised by ToTitleCase. It is
        // built the same way here, so the test follows today's date.
        var italian = CultureInfo.GetCultureInfo("it-IT");
        var screen = run.Screen();
        Assert.Contains(italian.TextInfo.ToTitleCase(DateTime.Now.ToString("dddd d MMMM yyyy", italian)), screen);
        Assert.Contains("Ultimo inizio lavoro\n  02/12/2026 08:05\n  Ultima fine lavoro\n  01/12/2026 17:04", screen);
        // The seeded history has a clock-in with no matching clock-out, and that day is listed as
        // never closed.
        Assert.Contains("Fine lavoro non registrata nei giorni:\n  • 02/12/2026", screen);
    }

    /// <summary>
    /// The fixes differ only in their third value. 12 and 80 are sent, while 150 in the next theory
    /// is refused just like having no fix at all.
    /// </summary>
    [Theory]
    [InlineData("45.4642 9.19 12", 45.4642, 9.19)]
    [InlineData("45.4642 9.19 80", 45.4642, 9.19)]
    public void ClockInAndOutSendTheBestRecentFix(string? fix, double latitude, double longitude)
    {
        using var run = new AppRun(fix);
        run.Login("anna", "anna1");

        Assert.Contains("\"Presenza registrata\": Inizio lavoro è stato registrato.", run.Do("click Inizio lavoro"));
        Assert.Contains("<Termina presenza>", run.Do("answer OK", "show"));
        Assert.Contains("Fine lavoro è stata registrata.", run.Do("click Termina presenza"));

        var turno = Assert.Single(run.Api.Data.Operators.Single(o => o.Username == "anna").Turni);
        // Latitude is checked on clock-in and longitude on clock-out, so both requests are shown
        // to carry the fix. The cast turns the double into the decimal the API stores.
        Assert.Equal((decimal)latitude, turno.ClockInLatitude);
        Assert.Equal((decimal)longitude, turno.ClockOutLongitude);
    }

    [Theory]
    [InlineData("45.4642 9.19 150")]
    [InlineData(null)]
    public void WithoutAGoodEnoughFixNothingIsSentAndTheUserIsTold(string? fix)
    {
        using var run = new AppRun(fix);
        run.Login("anna", "anna1");

        Assert.Contains("\"Attenzione\": GPS non disponibile.", run.Do("click Inizio lavoro"));
        Assert.Contains("<Inizio lavoro>", run.Do("answer OK", "show"));
        Assert.Empty(run.Api.Data.Operators.Single(o => o.Username == "anna").Turni);
    }

    [Fact]
    public void ApiErrorIsShownAndTheStatusReRead()
    {
        using var run = new AppRun();
        run.Login("anna", "anna1");
        // The clock-in is registered on the API behind the app's back. The page still offers
        // Inizio lavoro, so the server refuses the click. Once the alert is dismissed, the status
        // is read again and shows Termina presenza.
        run.Api.Clock(4, clockIn: true, 45m, 9m);

        Assert.Contains("Inizio lavoro gia registrato oggi.\n\nLo stato della presenza verra aggiornato.", run.Do("click Inizio lavoro"));
        Assert.Contains("<Termina presenza>", run.Do("answer OK", "show"));
    }

    [Fact]
    public void WithoutLocationPermissionNothingIsSentAndSettingsCanBeOpened()
    {
        using var run = new AppRun();
        run.Login("anna", "anna1");

        // After permission denied, the permission alert appears. Its Apri impostazioni answer
        // reaches DeviceAppInfo.ShowSettingsUI, which prints the checked line.
        Assert.Contains("\"Permesso posizione\"", run.Do("permission denied", "click Inizio lavoro"));
        Assert.Contains("impostazioni dell'app aperte", run.Do("answer Apri impostazioni"));
        Assert.Empty(run.Api.Data.Operators.Single(o => o.Username == "anna").Turni);
    }
}

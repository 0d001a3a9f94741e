/*
 * Tests the hidden payment page reached by tapping the image four times and then Presenza. The
 * tests drive the app through AppRun's text commands and check both the returned screen text and
 * the payments the fake API stored. Each test starts its own AppRun and logs in first, so no state
 * is shared between tests. Within a test the commands depend on their order: a row must be picked
 * before Conferma, and one tab must be locked before the other shows as disabled. Refused attempts
 * must leave Pagamenti empty, and accepted ones must save a signature file that holds a real PNG.
 */
using Microsoft.Maui.Storage;
using SkiaSharp;
using Xunit;

namespace TapPresenza.Tests;

public class FirmeTests
{
    /// <summary>
    /// The page opened depends on the user. mario, whose profile has both flags set in LoginTests,
    /// gets the Firme page with both tabs. lucia and franco get the CK and FK pages, and anna stays
    /// on PresenzaPage.
    /// </summary>
    [Theory]
    [InlineData("mario", "mario1", "== Firme ==")]
    [InlineData("lucia", "lucia1", "== CK ==")]
    [InlineData("franco", "franco1", "== FK ==")]
    [InlineData("anna", "anna1", "== PresenzaPage ==")]
    public void FourImageTapsThenTheTitleOpenTheFlagsPage(string user, string password, string title)
    {
        using var run = new AppRun();
        run.Login(user, password);

        Assert.StartsWith(title, run.Do("tap image x4", "tap Presenza", "show"));
    }

    [Fact]
    public void AFifthImageTapDisarmsTheHiddenSequence()
    {
        using var run = new AppRun();
        run.Login("mario", "mario1");

        Assert.StartsWith("== PresenzaPage ==", run.Do("tap image x5", "tap Presenza", "show"));
    }

    [Fact]
    public void CkCollectsAgainstAnActiveDeadlineWithTheSignature()
    {
        using var run = new AppRun();
        run.Login("lucia", "lucia1");
        run.Do("tap image x4", "tap Presenza");

        // The search matches rossi against company names but lists only this tab's deadlines.
        // Rossi Forniture, which the FK test lists, is left out.
        var rows = run.Do("type Ragione sociale=rossi", "click Cerca", "show");
        Assert.Contains("1. Rossi Costruzioni Srl | Fattura 118/2026 | Scadenza 20/12/2026 | Importo 1.200,00 € | Pagato 400,00 €", rows);
        Assert.DoesNotContain("Rossi Forniture", rows);

        // Picking a row fills Importo with what is still owed: 1.200,00 − 400,00 = 800,00.
        Assert.Contains("[Importo: 800,00]", run.Do("pick 1", "show"));
        // Conferma is refused first for the missing signature and then, once signed, for a zero
        // amount. The later Assert.Single shows that neither refusal stored a payment.
        Assert.Contains("Manca la firma della controparte.", run.Do("click Conferma", "show"));
        Assert.Contains("Inserisci un importo maggiore di zero.", run.Do("sign", "type Importo=0", "click Conferma", "show"));

        // The amount is typed with the Italian decimal comma. 150,50 is stored as 150.50m, and
        // Pagato rises from 400,00 to 550,50.
        var screen = run.Do("type Importo=150,50", "click Conferma", "show");
        Assert.Contains("Pagamento registrato n. 1. Incasso di 150,50 € registrato per Rossi Costruzioni Srl.", screen);
        Assert.Contains("Pagato 550,50 €", screen);
        var pagamento = Assert.Single(run.Api.Data.Pagamenti);
        // Expected values: scadenza 1, operator 2, the typed amount, flag 1 for an incasso, and
        // FlagK 1.
        Assert.Equal((1, 2, 150.50m, 1, 1), (pagamento.IdScadenzaPrevisionale, pagamento.IdOperatore,
            pagamento.ImportoPagamentoSp, pagamento.FlagPagamentoIncassoSp, pagamento.FlagK));
        AssertSignaturePng(File.ReadAllBytes(pagamento.FirmaFile!));
    }

    [Fact]
    public void FkPaysOutAgainstAPassiveDeadlineAndShowsErrorsInTheView()
    {
        using var run = new AppRun();
        run.Login("franco", "franco1");
        run.Do("tap image x4", "tap Presenza");

        Assert.Contains("Nessuna scadenza trovata.", run.Do("type Ragione sociale=bianchi", "click Cerca", "show"));
        // An empty search text lists every deadline of the tab, here two.
        var rows = run.Do("type Ragione sociale=", "click Cerca", "show");
        Assert.Contains("1. Rossi Forniture Spa", rows);
        Assert.Contains("2. Verdi Trasporti Srl", rows);

        // Both tokens are revoked on the server, so the refresh fails as well. The error shows in
        // the view rather than in an alert, and no payment is stored.
        SecureStorage.Default.SetAsync("auth_access_token", "revocato").Wait();
        SecureStorage.Default.SetAsync("auth_refresh_token", "revocato").Wait();
        Assert.Contains("Sessione scaduta. Effettua nuovamente l'accesso.", run.Do("pick 2", "sign", "click Conferma", "show"));
        Assert.Empty(run.Api.Data.Pagamenti);

        run.Do("click Annulla", "click Esci (Logout)", "answer Esci");
        run.Login("franco", "franco1");
        // After logging in again, the same payment goes through. No amount is typed, so the
        // prefilled 420 is stored, with flag 0 for a payment out.
        run.Do("tap image x4", "tap Presenza", "click Cerca", "pick 2", "sign", "click Conferma");
        var pagamento = Assert.Single(run.Api.Data.Pagamenti);
        Assert.Equal((4, 420m, 0), (pagamento.IdScadenzaPrevisionale, pagamento.ImportoPagamentoSp, pagamento.FlagPagamentoIncassoSp));
        AssertSignaturePng(File.ReadAllBytes(pagamento.FirmaFile!));
    }

    [Fact]
    public void WhileOneTabIsLockedTheOtherIsDisabled()
    {
        using var run = new AppRun();
        run.Login("mario", "mario1");
        run.Do("tap image x4", "tap Presenza", "click Cerca");

        // Picking a CK row locks the CK tab. The FK header then shows as disabled, and clicking it
        // only reports that.
        Assert.Contains("<FK> (disabilitato)", run.Do("pick 1", "show"));
        Assert.Contains("pulsante disabilitato: FK", run.Do("click FK"));

        // Annulla releases the lock. On FK the roles swap: its first row prefills 550,00, and CK
        // becomes the disabled header.
        var fkTab = run.Do("click Annulla", "click FK", "click Cerca", "pick 1", "show");
        Assert.Contains("[Importo: 550,00]", fkTab);
        Assert.Contains("<CK> (disabilitato)", fkTab);
    }

    /// <summary>
    /// A PNG that holds at least one inked pixel.
    /// </summary>
    private static void AssertSignaturePng(byte[] png)
    {
        // The first eight bytes must be the PNG file signature. SkiaSharp's Decode gives null for
        // data it can't read, which would then fail at bitmap.Pixels.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        using var bitmap = SKBitmap.Decode(png);
        Assert.Contains(bitmap.Pixels, pixel => pixel.Red < 128);
    }
}

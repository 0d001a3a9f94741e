/*
 * Lets the user search deadlines of the kind passed in, pick one, enter an amount that starts at
 * what is still due, capture a signature and post the payment. Picking a row hides the search
 * panel and the list and shows the payment panel. Confirming or cancelling goes back through
 * SetPaymentOpen(false), which clears the selection, the pad and the signature flag together.
 * Every API call goes through RunAsync, which turns any exception into a shown message and a false
 * result. After a successful post the list is searched again before the confirmation text is
 * shown.
 */
using System.Globalization;
using TapPresenza.Models;
using TapPresenza.Services;
using Telerik.Maui.Controls.SignaturePad;
using ImageFormat = Telerik.Maui.Controls.SignaturePad.ImageFormat;

namespace TapPresenza.Components.Grids;

/// <summary>
/// Searches the deadlines of one kind and posts a payment against the picked one with the
/// counterpart's signature. CK and FK differ only in the kind they pass.
/// </summary>
public partial class ScadenzeGrid : ContentView
{
    /// <summary>
    /// Amounts are shown and parsed in Italian format, so 1234.5 is shown as "1.234,50", and the
    /// user must type a comma as the decimal separator.
    /// </summary>
    private static readonly CultureInfo ItalianCulture = CultureInfo.GetCultureInfo("it-IT");
    private readonly FirmaKind _kind;
    private readonly FirmeApiService _firmeApiService;
    private readonly UserProfile _userProfile;
    private FirmaListItem? _selectedItem;
    /// <summary>
    /// Set by the first completed stroke and reset only in SetPaymentOpen(false), together with
    /// clearing the pad; confirm refuses to post while it is false.
    /// </summary>
    private bool _hasSignature;

    /// <summary>
    /// True from the pick of a deadline until its payment is posted or cancelled.
    /// </summary>
    public event Action<bool>? InteractionLockChanged;

    public ScadenzeGrid(FirmaKind kind, FirmeApiService firmeApiService, UserProfile userProfile)
    {
        InitializeComponent();
        _kind = kind;
        _firmeApiService = firmeApiService;
        _userProfile = userProfile;
        signaturePad.StrokeCompleted += (_, _) => _hasSignature = true;
    }

    private async void btSearch_Clicked(object? sender, EventArgs e)
    {
        await SearchAsync();
    }

    private Task<bool> SearchAsync() => RunAsync(async () =>
    {
        var items = await _firmeApiService.SearchScadenzeAsync(_kind, entrySearch.Text?.Trim() ?? string.Empty);
        listScadenze.ItemsSource = items;
        ShowMessage(items.Count == 0 ? "Nessuna scadenza trovata." : string.Empty);
    });

    private void listScadenze_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not FirmaListItem item)
            return;

        _selectedItem = item;
        BindableLayout.SetItemsSource(selectedRow, new[] { item });
        // An overpaid deadline is clamped to zero. For example, due 100 and paid 120 gives 0,00,
        // which confirm then rejects unless the user types a larger amount.
        var stillDue = Math.Max(item.ImportoScadenzaPrevisionale - item.ImportoPagatoPrevisionale, 0);
        entryImporto.Text = stillDue.ToString("N2", ItalianCulture);
        ShowMessage(string.Empty);
        SetPaymentOpen(true);
    }

    private async void btConferma_Clicked(object? sender, EventArgs e)
    {
        if (_selectedItem is not { } item)
            return;

        // NumberStyles.Number accepts thousands separators, so "1.234,50" parses to 1234.50. Zero,
        // negatives and unparsable text all stop here with the same message.
        if (!decimal.TryParse(entryImporto.Text, NumberStyles.Number, ItalianCulture, out var amount) || amount <= 0)
        {
            ShowMessage("Inserisci un importo maggiore di zero.");
            return;
        }

        if (!_hasSignature)
        {
            ShowMessage("Manca la firma della controparte.");
            return;
        }

        // The PNG is captured before the call. The stream lives until the handler returns, and its
        // bytes are copied out with ToArray for the request.
        using var signature = new MemoryStream();
        await signaturePad.SaveImageAsync(signature, new SaveImageSettings { ImageFormat = ImageFormat.Png });

        TabPagamentiSpResponseDto? response = null;
        // On failure the error is already shown by RunAsync. The panel stays open with the item,
        // amount and signature intact, so the user can retry.
        if (!await RunAsync(async () =>
                response = await _firmeApiService.PostPagamentoAsync(_kind, item, _userProfile.Id, amount, signature.ToArray())))
            return;

        SetPaymentOpen(false);
        // The confirmation replaces the message only if the reload succeeds. Otherwise the
        // reload's error stays visible and the payment panel is already closed.
        if (await SearchAsync())
            ShowMessage($"Pagamento registrato n. {response!.IdPagamentoSp}. {response.NotePagamentoSp}".Trim());
    }

    private void btAnnulla_Clicked(object? sender, EventArgs e)
    {
        ShowMessage(string.Empty);
        SetPaymentOpen(false);
    }

    private void SetPaymentOpen(bool isOpen)
    {
        if (!isOpen)
        {
            _selectedItem = null;
            listScadenze.SelectedItem = null;
            // The pad is cleared and the flag reset together, so a later payment can never reuse
            // an earlier signature.
            signaturePad.ClearCommand.Execute(null);
            _hasSignature = false;
        }

        searchPanel.IsVisible = !isOpen;
        listScadenze.IsVisible = !isOpen;
        paymentPanel.IsVisible = isOpen;
        // Raised on every call, including a cancel while already closed, so listeners receive
        // false even when nothing changed.
        InteractionLockChanged?.Invoke(isOpen);
    }

    /// <summary>
    /// Runs one API call with the indicator on; a failure is shown in the view in the words that
    /// PresenzaPage uses, and returns false.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> action)
    {
        activityIndicator.IsRunning = activityIndicator.IsVisible = true;
        // Search and confirm stay disabled while a call runs, so a second search or post cannot
        // start meanwhile. The finally block re-enables them even after a failure.
        btSearch.IsEnabled = btConferma.IsEnabled = false;
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            ShowMessage(Pages.PresenzaPage.PresenzaPage.GetDisplayError(ex));
            return false;
        }
        finally
        {
            activityIndicator.IsRunning = activityIndicator.IsVisible = false;
            btSearch.IsEnabled = btConferma.IsEnabled = true;
        }
    }

    private void ShowMessage(string message)
    {
        lblMessage.Text = message;
        // An empty message hides the label, which is how callers clear it.
        lblMessage.IsVisible = message.Length > 0;
    }
}

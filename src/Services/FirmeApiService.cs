/*
 * Searches ScadenzaPrevisionale records by RagioneSociale1 and posts payments with an optional
 * signature image, both through TapPresenzaApiClient. FirmaKind picks the flags. Ck searches with
 * flagAttivaPassiva 0 and pays with flagPagamentoIncassoSp 1, and every other kind uses 1 and 0.
 * Search results become FirmaListItem values. PostPagamentoAsync later takes one of them back and
 * sends its IdScadenzaPrevisionale with the payment.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using TapPresenza.Models;

namespace TapPresenza.Services;

public sealed class FirmeApiService
{
    private const string SearchBasePath = "api/VRicercaScadenzePrevisionali/RagioneSociale1LikeORDER";
    private const string PaymentPath = "api/TabPagamentiSp";

    private readonly TapPresenzaApiClient _apiClient;

    public FirmeApiService(TapPresenzaApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<List<FirmaListItem>> SearchScadenzeAsync(
        FirmaKind kind,
        string query,
        CancellationToken cancellationToken = default)
    {
        var flag = GetFlagAttivaPassiva(kind);

        // The query is escaped so that characters like "&" or spaces cannot break the query
        // string. For example, "Rossi & C" becomes "Rossi%20%26%20C".
        var path = $"{SearchBasePath}?filter={Uri.EscapeDataString(query)}&flagAttivaPassiva={flag}";

        var response = await _apiClient.GetAsync<List<ScadenzaPrevisionaleDto>>(path, cancellationToken);

        // A null name or causale becomes an empty string. The date stays nullable, because the API
        // may leave it out.
        return response
            .Select(item => new FirmaListItem(
                item.RagioneSociale1 ?? string.Empty,
                item.ImportoPagatoPrevisionale,
                item.ImportoScadenzaPrevisionale,
                item.CausaleScadenzaPrevisionale ?? string.Empty,
                item.IdScadenzaPrevisionale,
                item.DataScadenzaPrevisionale))
            .ToList();
    }

    public Task<TabPagamentiSpResponseDto?> PostPagamentoAsync(
        FirmaKind kind,
        FirmaListItem item,
        int operatoreId,
        decimal amount,
        byte[]? signatureBytes,
        CancellationToken cancellationToken = default)
    {
        // IdTipologiaPagamento is always 0 and FlagK is always 1 in this payload. Only the id,
        // operator, amount and kind flag vary.
        var payload = new TabPagamentiSpDto
        {
            IdScadenzaPrevisionale = item.IdScadenzaPrevisionale,
            IdOperatore = operatoreId,
            IdTipologiaPagamento = 0,
            ImportoPagamentoSp = amount,
            FlagPagamentoIncassoSp = GetFlagPagamentoIncasso(kind),
            FlagK = 1,
            FirmaImgSp = signatureBytes is not null ? Convert.ToBase64String(signatureBytes) : null
        };

        // Returns the client's task directly, so any failure appears when the caller awaits it.
        return _apiClient.PostAsync<TabPagamentiSpResponseDto>(PaymentPath, payload, cancellationToken);
    }

    /// <summary>
    /// Every kind other than Ck maps to 1, including kinds added to the enum later.
    /// </summary>
    private static short GetFlagAttivaPassiva(FirmaKind kind) => kind switch
    {
        FirmaKind.Ck => 0,
        _ => 1
    };

    private static int GetFlagPagamentoIncasso(FirmaKind kind) => kind switch
    {
        FirmaKind.Ck => 1,
        _ => 0
    };

    private sealed class ScadenzaPrevisionaleDto
    {
        [JsonPropertyName("idScadenzaPrevisionale")]
        public int IdScadenzaPrevisionale { get; set; }

        [JsonPropertyName("importoScadenzaPrevisionale")]
        public decimal ImportoScadenzaPrevisionale { get; set; }

        [JsonPropertyName("importoPagatoPrevisionale")]
        public decimal ImportoPagatoPrevisionale { get; set; }

        [JsonPropertyName("ragioneSociale1")]
        public string? RagioneSociale1 { get; set; }

        [JsonPropertyName("causaleScadenzaPrevisionale")]
        public string? CausaleScadenzaPrevisionale { get; set; }

        [JsonPropertyName("dataScadenzaPrevisionale")]
        public DateTime? DataScadenzaPrevisionale { get; set; }
    }

    private sealed class TabPagamentiSpDto
    {
        [JsonPropertyName("idScadenzaPrevisionale")]
        public int IdScadenzaPrevisionale { get; set; }

        [JsonPropertyName("idOperatore")]
        public int IdOperatore { get; set; }

        [JsonPropertyName("idTipologiaPagamento")]
        public int IdTipologiaPagamento { get; set; }

        [JsonPropertyName("importoPagamentoSp")]
        public decimal ImportoPagamentoSp { get; set; }

        [JsonPropertyName("flagPagamentoIncassoSp")]
        public int FlagPagamentoIncassoSp { get; set; }

        [JsonPropertyName("flagK")]
        public int FlagK { get; set; }

        [JsonPropertyName("firmaImgSp")]
        public string? FirmaImgSp { get; set; }
    }
}

/// <summary>
/// Public because PostPagamentoAsync returns it, possibly as null.
/// </summary>
public sealed class TabPagamentiSpResponseDto
{
    [JsonPropertyName("idPagamentoSp")]
    public int IdPagamentoSp { get; set; }

    [JsonPropertyName("notePagamentoSp")]
    public string? NotePagamentoSp { get; set; }
}

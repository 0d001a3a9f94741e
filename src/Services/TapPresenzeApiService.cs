/*
 * Wraps three attendance endpoints through TapPresenzaApiClient. The status call puts the operator
 * id in the query string. Clock-in and clock-out post the same TapPresenzaClockRequest with the
 * current coordinates to different paths.
 */
using TapPresenza.Models;

namespace TapPresenza.Services;

public sealed class TapPresenzeApiService
{
    private const string StatusPath = "api/TapPresenze/status";
    private const string ClockInPath = "api/TapPresenze/clock-in";
    private const string ClockOutPath = "api/TapPresenze/clock-out";

    private readonly TapPresenzaApiClient _apiClient;

    public TapPresenzeApiService(TapPresenzaApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public Task<TapPresenzaStatusResponse> GetStatusAsync(int idOperatore, CancellationToken cancellationToken = default)
    {
        var path = $"{StatusPath}?idOperatore={idOperatore}";
        return _apiClient.GetAsync<TapPresenzaStatusResponse>(path, cancellationToken);
    }

    public Task ClockInAsync(int idOperatore, decimal latitude, decimal longitude, CancellationToken cancellationToken = default)
    {
        var payload = new TapPresenzaClockRequest
        {
            IdOperatore = idOperatore,
            Latitude = latitude,
            Longitude = longitude
        };

        // The reply is parsed as a JsonElement, so any JSON body is accepted. The value is then
        // dropped, and callers learn only whether the call succeeded.
        return _apiClient.PostAsync<System.Text.Json.JsonElement>(ClockInPath, payload, cancellationToken);
    }

    public Task ClockOutAsync(int idOperatore, decimal latitude, decimal longitude, CancellationToken cancellationToken = default)
    {
        var payload = new TapPresenzaClockRequest
        {
            IdOperatore = idOperatore,
            Latitude = latitude,
            Longitude = longitude
        };

        return _apiClient.PostAsync<System.Text.Json.JsonElement>(ClockOutPath, payload, cancellationToken);
    }
}

/*
 * Fetches the latest app version record from the shared API base address. Any non-success status
 * gives null. It uses its own HttpClient and the default JSON options instead of ApiJson.Options.
 */
using System.Net.Http.Json;

namespace TapPresenza.Services;

public class VersionCheckService
{
    private readonly HttpClient _httpClient = new();

    public async Task<VersionCheckResult?> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        // The base address is read again on every call, so endpoint changes made through
        // AuthService apply here too.
        var endpoint = new Uri(new Uri(AuthService.ApiBaseEndpoint), "api/VersioneAppPresenza/latest");
        using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return null;

        return await response.Content.ReadFromJsonAsync<VersionCheckResult>(cancellationToken);
    }
}

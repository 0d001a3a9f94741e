/*
 * Wraps an injected HttpClient for JSON calls to the API, resolving each relative path against
 * AuthService.ApiBaseEndpoint and serializing with ApiJson.Options. GetAsync and PostAsync share
 * one response reader, which turns failures into exceptions, so callers get either a deserialized
 * body or a throw.
 */
using System.Net;
using System.Net.Http.Json;

namespace TapPresenza.Services;

public sealed class TapPresenzaApiClient
{
    private readonly HttpClient _httpClient;

    public TapPresenzaApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<TResponse?> GetAsync<TResponse>(string relativePath, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _httpClient.GetAsync(BuildEndpoint(relativePath), cancellationToken);
        return await ReadResponseAsync<TResponse>(response, cancellationToken);
    }

    public async Task<TResponse?> PostAsync<TResponse>(string relativePath, object? payload, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(BuildEndpoint(relativePath), payload, ApiJson.Options, cancellationToken);
        return await ReadResponseAsync<TResponse>(response, cancellationToken);
    }

    private static Uri BuildEndpoint(string relativePath)
    {
        // Standard Uri resolution applies: a relativePath starting with '/' replaces the base
        // path, and a base without a trailing slash loses its last segment.
        return new Uri(new Uri(AuthService.ApiBaseEndpoint), relativePath);
    }

    private static async Task<TResponse?> ReadResponseAsync<TResponse>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            TResponse? body = await response.Content.ReadFromJsonAsync<TResponse>(ApiJson.Options, cancellationToken);
            // A body that deserializes to null, such as JSON null, is rejected, so a successful
            // call never returns null.
            if (body is null)
            {
                throw new InvalidOperationException("Risposta API vuota.");
            }

            return body;
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException("Sessione scaduta. Effettua nuovamente l'accesso.");
        }

        // Other failures carry the numeric status and raw body, e.g. a 404 gives "API error (404):
        // ...".
        string detail = await response.Content.ReadAsStringAsync(cancellationToken);
        throw new HttpRequestException($"API error ({(int)response.StatusCode}): {detail}");
    }
}

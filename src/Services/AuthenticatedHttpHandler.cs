/*
 * Adds a bearer token from AuthService to each request. On a 401 it refreshes the token once and
 * resends a copy taken before the first attempt. With no refresh token, or no access token after
 * refreshing, the caller gets a synthesized 401 rather than the server's response.
 */
using System.Net;
using System.Net.Http.Headers;
using TapPresenza.Models;

namespace TapPresenza.Services;

public sealed class AuthenticatedHttpHandler : DelegatingHandler
{
    private readonly AuthService _authService;

    public AuthenticatedHttpHandler(AuthService authService)
    {
        _authService = authService;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The copy is taken before the original is sent, so the retry has its own unsent message
        // with the same headers and body. It is disposed when no retry is needed.
        var retryRequest = await CloneRequestAsync(request, cancellationToken);
        await AttachAccessTokenAsync(request);

        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            retryRequest.Dispose();
            return response;
        }

        response.Dispose();
        var storedToken = await _authService.GetStoredTokenAsync();
        if (string.IsNullOrWhiteSpace(storedToken?.RefreshToken))
            return new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = retryRequest };

        var refreshedToken = await _authService.TryRefreshAsync(storedToken.RefreshToken);
        if (string.IsNullOrWhiteSpace(refreshedToken?.AccessToken))
            return new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = retryRequest };

        await AttachAccessTokenAsync(retryRequest);
        return await base.SendAsync(retryRequest, cancellationToken);
    }

    private async Task AttachAccessTokenAsync(HttpRequestMessage request)
    {
        var storedToken = await _authService.GetStoredTokenAsync();
        // An expired access token is refreshed before sending. If refresh returns null the old
        // token is kept, and an empty access token means no Authorization header.
        if (storedToken != null && !storedToken.IsAccessTokenValid() && storedToken.IsRefreshTokenPresent())
            storedToken = await _authService.TryRefreshAsync(storedToken.RefreshToken) ?? storedToken;

        request.Headers.Authorization = string.IsNullOrWhiteSpace(storedToken?.AccessToken)
            ? null
            : new AuthenticationHeaderValue("Bearer", storedToken.AccessToken);

    }

    private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };

        foreach (var header in request.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

        if (request.Content != null)
        {
            // The body is buffered so both messages can carry it. Content headers such as
            // Content-Type are copied separately from the request headers.
            var bytes = await request.Content.ReadAsByteArrayAsync(cancellationToken);
            clone.Content = new ByteArrayContent(bytes);
            foreach (var header in request.Content.Headers)
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return clone;
    }
}

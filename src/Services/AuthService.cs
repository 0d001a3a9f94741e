/*
 * Signs an operator in against a REST API, keeps the token and profile in SecureStorage, and
 * supplies the API base address that other services also read. LoginAsync and TryRefreshAsync post
 * JSON through PostJsonAsync, turn the response into a token with MapToken, and save it.
 * LogoutAsync reads the stored refresh token and tries to revoke it on the server. It then clears
 * local state whether or not that call worked. The storage helpers swallow every exception, so a
 * failed read gives null and a failed write does nothing.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TapPresenza.Models;

namespace TapPresenza.Services;

public class AuthService
{
    private readonly ILogger<AuthService> _logger;

    /// <summary>
    /// Secure storage keys: three for the token and four for the profile. ClearTokenAsync and
    /// ClearProfileAsync each remove one group. KeyApiBaseEndpoint is different: it lives in
    /// Preferences, not SecureStorage.
    /// </summary>
    private const string KeyAccessToken = "auth_access_token";
    private const string KeyRefreshToken = "auth_refresh_token";
    private const string KeyExpiresAt = "auth_expires_at";
    private const string KeyUserId = "auth_user_id";
    private const string KeyUserName = "auth_user_name";
    private const string KeyUserFlagCk = "auth_user_flag_ck";
    private const string KeyUserFlagFk = "auth_user_flag_fk";
    private const string KeyApiBaseEndpoint = "auth_api_base_endpoint";

    /// <summary>
    /// Base address used when neither the environment variable nor a saved preference supplies one.
    /// </summary>
    private const string DefaultApiBaseEndpoint = "https://203.0.113.10/ApiTest/";

    /// <summary>
    /// These paths are relative with no leading slash, so they resolve beneath the base path. A
    /// path starting with "/" would replace the "ApiTest/" segment.
    /// </summary>
    private const string LoginPath = "api/Auth/login";
    private const string RefreshPath = "api/Auth/refresh";
    private const string LogoutPath = "api/Auth/logout";

    /// <summary>
    /// One HttpClient per service instance, with no default headers and the default timeout. A
    /// timeout shows up as TaskCanceledException.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public AuthService(ILogger<AuthService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Worked out again on every read, so a changed environment variable or saved preference
    /// applies to the next request. The environment variable takes priority over the preference.
    /// </summary>
    public static string ApiBaseEndpoint
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("TAPPRESENZA_API_BASE_ENDPOINT");
            if (!string.IsNullOrWhiteSpace(env))
                return NormalizeBaseEndpoint(env);

            var pref = Preferences.Get(KeyApiBaseEndpoint, DefaultApiBaseEndpoint);
            return NormalizeBaseEndpoint(pref);
        }
    }

    public static void SetApiBaseEndpoint(string baseEndpoint) =>
        Preferences.Set(KeyApiBaseEndpoint, NormalizeBaseEndpoint(baseEndpoint));

    // ── Secure storage helpers ────────────────────────────────────────────────

    public async Task SaveTokenAsync(AuthToken token)
    {
        try
        {
            // Three separate writes. If one throws, the values already written stay, the rest are
            // skipped, and the caller is not told.
            await SecureStorage.SetAsync(KeyAccessToken, token.AccessToken);
            await SecureStorage.SetAsync(KeyRefreshToken, token.RefreshToken);
            // The "O" round-trip format keeps the DateTimeKind, which GetStoredTokenAsync reads
            // back with RoundtripKind.
            await SecureStorage.SetAsync(KeyExpiresAt, token.ExpiresAt.ToString("O"));
        }
        catch
        {
        }
    }

    public async Task<AuthToken?> GetStoredTokenAsync()
    {
        try
        {
            var access = await SecureStorage.GetAsync(KeyAccessToken);
            var refresh = await SecureStorage.GetAsync(KeyRefreshToken);
            var expiresStr = await SecureStorage.GetAsync(KeyExpiresAt);

            // No access token or no expiry means no session. A missing refresh token is allowed
            // and becomes an empty string.
            if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(expiresStr))
                return null;

            // An expiry that will not parse is treated the same as having no stored token.
            if (!DateTime.TryParse(expiresStr, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAt))
                return null;

            return new AuthToken
            {
                AccessToken = access,
                RefreshToken = refresh ?? string.Empty,
                ExpiresAt = expiresAt
            };
        }
        catch
        {
            return null;
        }
    }

    public async Task ClearTokenAsync()
    {
        try
        {
            // SecureStorage.Remove is synchronous. The awaited completed task only gives the async
            // method something to await.
            SecureStorage.Remove(KeyAccessToken);
            SecureStorage.Remove(KeyRefreshToken);
            SecureStorage.Remove(KeyExpiresAt);
            await Task.CompletedTask;
        }
        catch
        {
        }
    }

    // ── User profile persistence ──────────────────────────────────────────────

    public async Task SaveUserProfileAsync(UserProfile profile)
    {
        try
        {
            await SecureStorage.SetAsync(KeyUserId, profile.Id.ToString());
            await SecureStorage.SetAsync(KeyUserName, profile.Name);
            // Flags are stored as "1" or "0" and read back by comparing with "1", so any other
            // value counts as false.
            await SecureStorage.SetAsync(KeyUserFlagCk, profile.FlagCk ? "1" : "0");
            await SecureStorage.SetAsync(KeyUserFlagFk, profile.FlagFk ? "1" : "0");
        }
        catch
        {
        }
    }

    public async Task<UserProfile?> GetStoredUserProfileAsync()
    {
        try
        {
            var idStr = await SecureStorage.GetAsync(KeyUserId);
            var name = await SecureStorage.GetAsync(KeyUserName);
            var flagCkStr = await SecureStorage.GetAsync(KeyUserFlagCk);
            var flagFkStr = await SecureStorage.GetAsync(KeyUserFlagFk);

            // A missing id means no profile. An id that will not parse still gives a profile, with
            // Id 0.
            if (string.IsNullOrEmpty(idStr))
                return null;

            return new UserProfile
            {
                Id = int.TryParse(idStr, out var id) ? id : 0,
                Name = name ?? string.Empty,
                FlagCk = flagCkStr == "1",
                FlagFk = flagFkStr == "1"
            };
        }
        catch
        {
            return null;
        }
    }

    private async Task ClearProfileAsync()
    {
        try
        {
            SecureStorage.Remove(KeyUserId);
            SecureStorage.Remove(KeyUserName);
            SecureStorage.Remove(KeyUserFlagCk);
            SecureStorage.Remove(KeyUserFlagFk);
            await Task.CompletedTask;
        }
        catch
        {
        }
    }

    // ── Login / Refresh / Logout ──────────────────────────────────────────────

    /// <summary>
    /// Calls POST /api/Auth/login and returns the access/refresh token pair together with
    /// the operator's profile.
    /// </summary>
    public async Task<(AuthToken Token, UserProfile Profile)> LoginAsync(string username, string password)
    {
        // Logs the username and the resolved endpoint, but never the password.
        _logger.LogInformation("[Auth] Login attempt for user '{Username}' at {Endpoint}",
            username, BuildEndpoint(LoginPath));

        try
        {
            var response = await PostJsonAsync<LoginResponseDto>(
                LoginPath,
                new LoginRequestDto { Username = username, Password = password });

            // MapToken throws when the access token is missing. That exception lands in the catch
            // below, so nothing is saved.
            var token = MapToken(response);

            var profile = new UserProfile
            {
                Id = response.IdOperatore,
                Name = response.Username ?? username,
                FlagCk = response.FlagCk == 1,
                FlagFk = response.FlagFk == 1
            };

            _logger.LogInformation(
                "[Auth] Login success — user '{Name}' (idOperatore={Id}), flagCk={Ck}, flagFk={Fk}, token expires {Expiry:O}",
                profile.Name, profile.Id, profile.FlagCk, profile.FlagFk, token.ExpiresAt);

            // Token first, then profile. Because save failures are swallowed, login can return
            // successfully even though nothing was stored.
            await SaveTokenAsync(token);
            await SaveUserProfileAsync(profile);

            return (token, profile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Auth] Login failed for '{Username}': {Error}", username, ex.Message);
            // Rethrows the original exception. Callers see UnauthorizedAccessException for a 401,
            // HttpRequestException for other error statuses, and InvalidOperationException for an
            // empty body or a missing token.
            throw;
        }
    }

    /// <summary>
    /// Posts /api/Auth/refresh. Returns the refreshed token pair on success.
    /// </summary>
    public async Task<AuthToken?> TryRefreshAsync(string refreshToken)
    {
        // A 401, another error status, or a timeout/cancellation gives null. An
        // InvalidOperationException from an empty body or a missing access token still propagates.
        _logger.LogInformation("[Auth] Token refresh attempt");
        try
        {
            var response = await PostJsonAsync<LoginResponseDto>(
                RefreshPath,
                new RefreshRequestDto { RefreshToken = refreshToken });

            var token = MapToken(response);
            // Reuses the login response shape but saves only the token, so the stored profile
            // stays as it was.
            await SaveTokenAsync(token);

            _logger.LogInformation("[Auth] Token refresh success, new expiry {Expiry:O}", token.ExpiresAt);
            return token;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning("[Auth] Token refresh rejected (401): {Error}", ex.Message);
            return null;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "[Auth] Token refresh HTTP error: {Error}", ex.Message);
            return null;
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogError(ex, "[Auth] Token refresh timed out");
            return null;
        }
    }

    /// <summary>
    /// Revokes the refresh token on the server and clears local state.
    /// </summary>
    public async Task LogoutAsync()
    {
        _logger.LogInformation("[Auth] Logout initiated");
        // With no valid stored token, stored is null, the server call is skipped, and only local
        // state is cleared.
        var stored = await GetStoredTokenAsync();

        if (!string.IsNullOrWhiteSpace(stored?.RefreshToken))
        {
            try
            {
                // Asking for object makes PostJsonAsync skip reading the body, so an empty logout
                // response still counts as success.
                await PostJsonAsync<object>(
                    LogoutPath,
                    new RefreshRequestDto { RefreshToken = stored.RefreshToken });

                _logger.LogInformation("[Auth] Logout API call succeeded");
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning("[Auth] Logout rejected (401), clearing local state anyway: {Error}", ex.Message);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning("[Auth] Logout API unreachable, clearing local state anyway: {Error}", ex.Message);
            }
            catch (TaskCanceledException)
            {
                _logger.LogWarning("[Auth] Logout API timed out, clearing local state anyway");
            }
        }

        // Reached after any of the three handled failures, so local state is cleared even when
        // revocation on the server fails.
        await ClearTokenAsync();
        await ClearProfileAsync();
        _logger.LogInformation("[Auth] Local auth state cleared");
    }

    // ── HTTP helpers ──────────────────────────────────────────────────────────

    private async Task<TResponse> PostJsonAsync<TResponse>(string path, object payload)
    {
        // The response is disposed when the method returns, after its content has been read or
        // copied into an exception.
        using var response = await _httpClient.PostAsJsonAsync(BuildEndpoint(path), payload, ApiJson.Options);

        if (response.IsSuccessStatusCode)
        {
            // Returns a placeholder without reading the body. This lets endpoints that reply with
            // an empty body succeed.
            if (typeof(TResponse) == typeof(object))
                return (TResponse)new object();

            var result = await response.Content.ReadFromJsonAsync<TResponse>(ApiJson.Options);
            // A body that deserializes to null, such as the literal "null", is turned into an
            // exception instead of a null result.
            if (result is null)
                throw new InvalidOperationException("Empty API response.");
            return result;
        }

        // A 401 gets its own exception type so callers can tell rejected credentials apart from
        // other failures.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Credenziali non valide o sessione scaduta.");

        var body = await response.Content.ReadAsStringAsync();
        // Other statuses carry the code and raw body, for example "Auth API error (500): <body>".
        throw new HttpRequestException($"Auth API error ({(int)response.StatusCode}): {body}");
    }

    private static Uri BuildEndpoint(string relativePath)
    {
        return new Uri(new Uri(ApiBaseEndpoint), relativePath);
    }

    private static string NormalizeBaseEndpoint(string raw)
    {
        // Trims whitespace and adds a slash only when one is missing, so "x/" stays as it is and
        // "x" becomes "x/".
        var normalized = raw.Trim();
        if (!normalized.EndsWith("/", StringComparison.Ordinal))
            normalized += "/";
        return normalized;
    }

    private static AuthToken MapToken(LoginResponseDto response)
    {
        // An access token that is null, empty or whitespace is rejected. A missing refresh token
        // becomes an empty string instead.
        if (string.IsNullOrWhiteSpace(response.AccessToken))
            throw new InvalidOperationException("Access token missing in API response.");

        return new AuthToken
        {
            AccessToken = response.AccessToken,
            RefreshToken = response.RefreshToken ?? string.Empty,
            ExpiresAt = response.Expiration
        };
    }

    // ── DTOs ──────────────────────────────────────────────────────────────────

    private sealed class LoginRequestDto
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    private sealed class RefreshRequestDto
    {
        public string RefreshToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// Used for both the login and the refresh responses. The flags arrive as integers, and only
    /// the value 1 is read as set.
    /// </summary>
    private sealed class LoginResponseDto
    {
        [JsonPropertyName("accessToken")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("refreshToken")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("expiration")]
        public DateTime Expiration { get; set; }

        [JsonPropertyName("username")]
        public string? Username { get; set; }

        [JsonPropertyName("idOperatore")]
        public int IdOperatore { get; set; }

        [JsonPropertyName("idServizioSoftware")]
        public int IdServizioSoftware { get; set; }

        [JsonPropertyName("flagCk")]
        public int FlagCk { get; set; }

        [JsonPropertyName("flagFk")]
        public int FlagFk { get; set; }
    }
}

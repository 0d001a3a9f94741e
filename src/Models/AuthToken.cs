/*
 * Holds a session's tokens. The access token counts as valid only while it is not blank and its
 * expiry, compared in UTC, is still ahead.
 */
namespace TapPresenza.Models;

public sealed class AuthToken
{
    public string AccessToken { get; set; } = string.Empty;

    public string RefreshToken { get; set; } = string.Empty;

    public DateTime ExpiresAt { get; set; }

    public bool IsAccessTokenValid() =>
        !string.IsNullOrWhiteSpace(AccessToken) && ExpiresAt.ToUniversalTime() > DateTime.UtcNow;

    public bool IsRefreshTokenPresent() => !string.IsNullOrWhiteSpace(RefreshToken);
}

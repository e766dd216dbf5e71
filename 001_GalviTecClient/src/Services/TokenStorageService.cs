using System.Globalization;

namespace GalviTec.Client.Services;

/// <summary>
/// Keeps the session's tokens in the platform's secure storage.
/// </summary>
public sealed class TokenStorageService : ITokenStorageService
{
    private const string AccessTokenKey = "galvitec.access_token";
    private const string AccessTokenExpiresKey = "galvitec.access_token_expires_at_utc";
    private const string RefreshTokenKey = "galvitec.refresh_token";
    private const string RefreshTokenExpiresKey = "galvitec.refresh_token_expires_at_utc";

    private readonly ISecureStorage secureStorage;

    public TokenStorageService(ISecureStorage secureStorage)
    {
        this.secureStorage = secureStorage;
    }

    public async Task SaveSessionAsync(
        string accessToken,
        DateTime accessTokenExpiresAtUtc,
        string refreshToken,
        DateTime refreshTokenExpiresAtUtc)
    {
        await secureStorage.SetAsync(AccessTokenKey, accessToken);
        await secureStorage.SetAsync(AccessTokenExpiresKey, accessTokenExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture));
        await secureStorage.SetAsync(RefreshTokenKey, refreshToken);
        await secureStorage.SetAsync(RefreshTokenExpiresKey, refreshTokenExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture));
    }

    public Task<string?> GetAccessTokenAsync() => secureStorage.GetAsync(AccessTokenKey);

    public Task<string?> GetRefreshTokenAsync() => secureStorage.GetAsync(RefreshTokenKey);

    public void ClearSession()
    {
        secureStorage.Remove(AccessTokenKey);
        secureStorage.Remove(AccessTokenExpiresKey);
        secureStorage.Remove(RefreshTokenKey);
        secureStorage.Remove(RefreshTokenExpiresKey);
    }
}

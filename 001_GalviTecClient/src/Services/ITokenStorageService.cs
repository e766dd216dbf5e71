/*
 * Stores access and refresh tokens with UTC expiry times; reads are async and may return null,
 * while clearing is synchronous.
 */
namespace GalviTec.Client.Services;

public interface ITokenStorageService
{
    Task SaveSessionAsync(
        string accessToken,
        DateTime accessTokenExpiresAtUtc,
        string refreshToken,
        DateTime refreshTokenExpiresAtUtc);

    Task<string?> GetAccessTokenAsync();

    Task<string?> GetRefreshTokenAsync();

    void ClearSession();
}

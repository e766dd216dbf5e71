using System.Net;
using System.Net.Http.Json;
using GalviTec.Client.Dtos;

namespace GalviTec.Client.Services;

/// <summary>
/// Renews the session with the refresh token. One refresh runs at a time; a request that failed
/// with a token already replaced is told to retry with the new one.
/// </summary>
public sealed class TokenRefreshService : ITokenRefreshService
{
    private readonly ITokenStorageService tokenStorage;
    private readonly HttpClient httpClient;
    private readonly SemaphoreSlim gate = new(1, 1);

    public TokenRefreshService(ITokenStorageService tokenStorage, HttpClient httpClient)
    {
        this.tokenStorage = tokenStorage;
        this.httpClient = httpClient;
    }

    public async Task<AccessTokenSnapshot?> GetAccessTokenSnapshotAsync(CancellationToken cancellationToken = default) =>
        await tokenStorage.GetAccessTokenAsync() is { } accessToken ? new AccessTokenSnapshot(accessToken) : null;

    public async Task<TokenRefreshResult> TryRefreshAsync(AccessTokenSnapshot failedSession, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var current = await tokenStorage.GetAccessTokenAsync();
            if (current is not null && current != failedSession.AccessToken)
            {
                return new TokenRefreshResult(TokenRefreshStatus.SessionChanged, new AccessTokenSnapshot(current));
            }

            if (await tokenStorage.GetRefreshTokenAsync() is not { } refreshToken)
            {
                return new TokenRefreshResult(TokenRefreshStatus.Missing);
            }

            using var response = await httpClient.PostAsJsonAsync("api/auth/refresh", new RefreshTokenRequest(refreshToken), cancellationToken);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
            {
                return new TokenRefreshResult(TokenRefreshStatus.Rejected);
            }

            if (!response.IsSuccessStatusCode)
            {
                return new TokenRefreshResult(TokenRefreshStatus.TransientFailure);
            }

            var tokens = (await response.Content.ReadFromJsonAsync<RefreshTokenResponse>(cancellationToken))!;
            await tokenStorage.SaveSessionAsync(tokens.AccessToken, tokens.AccessTokenExpiresAtUtc, tokens.RefreshToken, tokens.RefreshTokenExpiresAtUtc);
            return new TokenRefreshResult(TokenRefreshStatus.Succeeded, new AccessTokenSnapshot(tokens.AccessToken));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new TokenRefreshResult(TokenRefreshStatus.TransientFailure);
        }
        finally
        {
            gate.Release();
        }
    }

    public Task SaveSessionAsync(
        string accessToken,
        DateTime accessTokenExpiresAtUtc,
        string refreshToken,
        DateTime refreshTokenExpiresAtUtc,
        CancellationToken cancellationToken = default) =>
        tokenStorage.SaveSessionAsync(accessToken, accessTokenExpiresAtUtc, refreshToken, refreshTokenExpiresAtUtc);

    public Task ClearSessionAsync()
    {
        tokenStorage.ClearSession();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The server revokes the refresh token; an unreachable server does not keep the session here.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (await tokenStorage.GetRefreshTokenAsync() is { } refreshToken)
            {
                using var response = await httpClient.PostAsJsonAsync("api/auth/logout", new LogoutRequest(refreshToken), cancellationToken);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            await ClearSessionAsync();
        }
    }
}

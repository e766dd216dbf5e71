using GalviTec.Client.Dtos;
using GalviTec.Client.Models;

namespace GalviTec.Client.Services;

public sealed class AuthService : IAuthSessionRestorer
{
    private readonly ApiClient apiClient;
    private readonly ITokenRefreshService tokenRefreshService;
    private readonly SessionState sessionState;

    public AuthService(ApiClient apiClient, ITokenRefreshService tokenRefreshService, SessionState sessionState)
    {
        this.apiClient = apiClient;
        this.tokenRefreshService = tokenRefreshService;
        this.sessionState = sessionState;
    }

    public async Task<UserResponse> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        var login = await apiClient.SendAsync<LoginResponse>(
            HttpMethod.Post, "api/auth/login", new LoginRequest(username, password), authorized: false, cancellationToken: cancellationToken);
        await tokenRefreshService.SaveSessionAsync(
            login.AccessToken, login.AccessTokenExpiresAtUtc, login.RefreshToken, login.RefreshTokenExpiresAtUtc, cancellationToken);
        return await LoadCurrentUserAsync(true, cancellationToken);
    }

    public Task<UserResponse> RegisterAsync(string username, string password, string inviteCode, CancellationToken cancellationToken = default) =>
        apiClient.SendAsync<UserResponse>(
            HttpMethod.Post, "api/auth/register", new RegisterRequest(username, password, inviteCode), authorized: false, cancellationToken: cancellationToken);

    /// <summary>
    /// Revokes the refresh token on the server where it can, and always forgets the local session.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await tokenRefreshService.LogoutAsync(cancellationToken);
        sessionState.Clear();
    }

    public async Task<UserResponse?> TryRestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        if (await tokenRefreshService.GetAccessTokenSnapshotAsync(cancellationToken) is null)
        {
            return null;
        }

        try
        {
            return await LoadCurrentUserAsync(false, cancellationToken);
        }
        catch (ApiException exception) when (exception.StatusCode == 401)
        {
            return null;
        }
    }

    private async Task<UserResponse> LoadCurrentUserAsync(bool navigateToLogin, CancellationToken cancellationToken)
    {
        var user = await apiClient.SendAsync<UserResponse>(
            HttpMethod.Get, "api/users/me", navigateToLogin: navigateToLogin, cancellationToken: cancellationToken);
        sessionState.SetCurrentUser(user);
        return user;
    }
}

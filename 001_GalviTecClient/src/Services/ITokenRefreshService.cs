/*
 * Token session contract: reads the current access-token snapshot, refreshes after a failed
 * request, saves, clears or logs out, and reports refresh outcomes through TokenRefreshStatus.
 */
namespace GalviTec.Client.Services;

public interface ITokenRefreshService
{
    Task<AccessTokenSnapshot?> GetAccessTokenSnapshotAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Receives the failed snapshot; besides success, the outcomes include missing, rejected,
    /// transient failure and SessionChanged.
    /// </summary>
    Task<TokenRefreshResult> TryRefreshAsync(
        AccessTokenSnapshot failedSession,
        CancellationToken cancellationToken = default);

    Task SaveSessionAsync(
        string accessToken,
        DateTime accessTokenExpiresAtUtc,
        string refreshToken,
        DateTime refreshTokenExpiresAtUtc,
        CancellationToken cancellationToken = default);

    Task ClearSessionAsync();

    Task LogoutAsync(
        CancellationToken cancellationToken = default);
}

public enum TokenRefreshStatus
{
    Succeeded,
    Missing,
    Rejected,
    TransientFailure,
    SessionChanged
}

namespace GalviTec.Client.Services;

/// <summary>
/// The access token a request was sent with, so a failed refresh can tell whether the session was
/// replaced meanwhile.
/// </summary>
public sealed record AccessTokenSnapshot(string AccessToken);

public sealed record TokenRefreshResult(
    TokenRefreshStatus Status,
    AccessTokenSnapshot? Session = null);

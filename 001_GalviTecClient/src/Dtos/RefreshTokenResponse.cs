/*
 * Immutable record pairing a new access token and refresh token, each with its own UTC expiry
 * time.
 */
namespace GalviTec.Client.Dtos;

public sealed record RefreshTokenResponse(
    string AccessToken,
    DateTime AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTime RefreshTokenExpiresAtUtc);

/*
 * Immutable record of a user's id, username and online flag; LastSeenAtUtc may be null.
 */
namespace GalviTec.Client.Dtos;

public sealed record UserListItemResponse(
    int Id,
    string Username,
    bool IsOnline,
    DateTime? LastSeenAtUtc);

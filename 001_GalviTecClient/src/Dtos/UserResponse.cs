/*
 * Immutable record of a user's id, username, admin flag and UTC creation time.
 */
namespace GalviTec.Client.Dtos;

public sealed record UserResponse(
    int Id,
    string Username,
    bool IsAdmin,
    DateTime CreatedAtUtc);

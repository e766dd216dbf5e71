/*
 * Immutable record carrying a username, password and invite code together, compared by value.
 */
namespace GalviTec.Client.Dtos;

public sealed record RegisterRequest(
    string Username,
    string Password,
    string InviteCode);

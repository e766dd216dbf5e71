/*
 * Describes a chat participant, with online flag and optional last-seen time.
 */
namespace GalviTec.Client.Dtos;

public sealed record ChatUserResponse(
    int Id,
    string Username,
    bool IsOnline,
    DateTime? LastSeenAtUtc);

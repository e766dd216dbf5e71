/*
 * Holds one chat's summary; HasUnread is true whenever UnreadCount is positive.
 */
namespace GalviTec.Client.Dtos;

public sealed record ChatResponse(
    long Id,
    string Type,
    ChatUserResponse OtherUser,
    DateTime CreatedAtUtc,
    MessageResponse? LastMessage,
    int UnreadCount)
{
    public bool HasUnread => UnreadCount > 0;
}

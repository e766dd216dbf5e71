/*
 * Immutable record stating whether the user with this int id is typing in the chat with this long
 * id.
 */
namespace GalviTec.Client.Dtos;

public sealed record TypingChangedResponse(
    long ChatId,
    int UserId,
    bool IsTyping);

/*
 * Immutable record pairing a Guid ClientMessageId with the message payload as a string.
 */
namespace GalviTec.Client.Dtos;

public sealed record SendMessageRequest(
    Guid ClientMessageId,
    string Payload);

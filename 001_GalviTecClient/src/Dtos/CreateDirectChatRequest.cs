/*
 * Carries the single user id for a direct-chat creation request.
 */
namespace GalviTec.Client.Dtos;

public sealed record CreateDirectChatRequest(int UserId);

/*
 * Immutable records for the client's token refresh, logout, login, message, presence and receipt
 * payloads; MessageResponse adds a local send time and a status label for display.
 */
namespace GalviTec.Client.Dtos;

public sealed record RefreshTokenRequest(string RefreshToken);

public sealed record LogoutRequest(string RefreshToken);

public sealed record LoginResponse(
    string AccessToken,
    DateTime AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTime RefreshTokenExpiresAtUtc,
    string TokenType,
    LoginUserResponse User);

public sealed record LoginUserResponse(
    int Id,
    string Username,
    bool IsAdmin);

public sealed record MessageResponse(
    long Id,
    Guid ClientMessageId,
    long ChatId,
    int SenderUserId,
    string Payload,
    DateTime SentAtUtc,
    MessageDeliveryStatus DeliveryStatus)
{
    /// <summary>
    /// The send time in the device's local time, for display.
    /// </summary>
    public DateTime SentAt => SentAtUtc.ToLocalTime();

    /// <summary>
    /// Delivered and Read get their own labels; every other status, including any value not named
    /// here, falls back to the default label.
    /// </summary>
    public string DeliveryStatusText => DeliveryStatus switch
    {
        MessageDeliveryStatus.Delivered => "Доставлено",
        MessageDeliveryStatus.Read => "Прочитано",
        _ => "Отправлено",
    };
}

/// <summary>
/// LastSeenAtUtc is nullable, so a presence change can arrive without a last-seen time.
/// </summary>
public sealed record PresenceChangedResponse(
    int UserId,
    bool IsOnline,
    DateTime? LastSeenAtUtc);

public sealed record ReceiptChangedResponse(
    long ChatId,
    int UserId,
    long ThroughMessageId,
    DateTime OccurredAtUtc);

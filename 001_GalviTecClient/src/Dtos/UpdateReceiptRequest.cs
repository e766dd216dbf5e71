/*
 * Single-field immutable record whose ThroughMessageId is a long message id.
 */
namespace GalviTec.Client.Dtos;

public sealed record UpdateReceiptRequest(
    long ThroughMessageId);

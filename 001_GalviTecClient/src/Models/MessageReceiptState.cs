/*
 * Keeps high-water marks of delivered and read message ids. It upgrades the current user's own
 * messages to the highest status those marks imply. Advance only raises marks, Reset zeroes them,
 * and Apply returns a copy instead of changing the message.
 */
using GalviTec.Client.Dtos;

namespace GalviTec.Client.Models;

public sealed class MessageReceiptState
{
    public long DeliveredThroughMessageId { get; private set; }

    public long ReadThroughMessageId { get; private set; }

    public void Reset()
    {
        DeliveredThroughMessageId = 0;
        ReadThroughMessageId = 0;
    }

    public void Advance(long throughMessageId, MessageDeliveryStatus status)
    {
        if (throughMessageId <= 0)
        {
            return;
        }

        // A Read status also passes this >= check, so it raises the delivered mark too.
        if (status >= MessageDeliveryStatus.Delivered)
        {
            DeliveredThroughMessageId = Math.Max(DeliveredThroughMessageId, throughMessageId);
        }

        if (status >= MessageDeliveryStatus.Read)
        {
            ReadThroughMessageId = Math.Max(ReadThroughMessageId, throughMessageId);
        }
    }

    public MessageResponse Apply(MessageResponse message, int currentUserId)
    {
        if (message.SenderUserId != currentUserId)
        {
            return message;
        }

        // Example: read mark 10 and delivered mark 15 make id 8 Read, 12 Delivered and 20 Sent.
        var effectiveStatus = message.Id <= ReadThroughMessageId
            ? MessageDeliveryStatus.Read
            : message.Id <= DeliveredThroughMessageId
                ? MessageDeliveryStatus.Delivered
                : MessageDeliveryStatus.Sent;

        // Never downgrades, so a message already Read stays Read even above both marks.
        return effectiveStatus > message.DeliveryStatus
            ? message with { DeliveryStatus = effectiveStatus }
            : message;
    }
}

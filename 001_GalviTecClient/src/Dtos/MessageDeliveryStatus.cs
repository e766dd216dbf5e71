/*
 * Message delivery states, written in JSON as their names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace GalviTec.Client.Dtos;

[JsonConverter(typeof(JsonStringEnumConverter<MessageDeliveryStatus>))]
public enum MessageDeliveryStatus
{
    Sent,
    Delivered,
    Read
}

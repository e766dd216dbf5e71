/*
 * Contract with synchronous start and stop for incoming message delivery.
 */
namespace GalviTec.Client.Services;

public interface IIncomingMessageDeliveryService
{
    void Start();

    void Stop();
}

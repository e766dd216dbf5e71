/*
 * Realtime session lifetime: starts synchronously, stops asynchronously with cancellation.
 */
namespace GalviTec.Client.Services;

public interface IRealtimeSessionService
{
    void Start();

    Task StopAsync(
        CancellationToken cancellationToken = default);
}

/*
 * Realtime connection contract; connecting reports success as a bool, and disconnecting is
 * cancellable.
 */
namespace GalviTec.Client.Services;

public interface IRealtimeConnection
{
    Task<bool> ConnectAsync(
        CancellationToken cancellationToken = default);

    Task DisconnectAsync(
        CancellationToken cancellationToken = default);
}

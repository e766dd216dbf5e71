/*
 * Init-only timeouts for realtime connect, disconnect and cleanup, defaulting to ten, ten and two
 * seconds.
 */
namespace GalviTec.Client.Configuration;

public sealed class RealtimeOptions
{
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan DisconnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan CleanupTimeout { get; init; } = TimeSpan.FromSeconds(2);
}

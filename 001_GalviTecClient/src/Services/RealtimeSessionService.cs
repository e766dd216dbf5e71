namespace GalviTec.Client.Services;

/// <summary>
/// Runs the signed-in user's live connection and the delivery receipts of incoming messages.
/// </summary>
public sealed class RealtimeSessionService : IRealtimeSessionService
{
    private readonly IRealtimeConnection connection;
    private readonly IIncomingMessageDeliveryService incomingMessageDeliveryService;
    private Task<bool>? connecting;

    public RealtimeSessionService(IRealtimeConnection connection, IIncomingMessageDeliveryService incomingMessageDeliveryService)
    {
        this.connection = connection;
        this.incomingMessageDeliveryService = incomingMessageDeliveryService;
    }

    public void Start()
    {
        incomingMessageDeliveryService.Start();
        connecting = connection.ConnectAsync();
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        incomingMessageDeliveryService.Stop();
        if (connecting is { } pending)
        {
            connecting = null;
            await pending;
        }

        await connection.DisconnectAsync(cancellationToken);
    }
}

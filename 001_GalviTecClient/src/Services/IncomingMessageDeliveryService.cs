using GalviTec.Client.Dtos;
using GalviTec.Client.Models;

namespace GalviTec.Client.Services;

/// <summary>
/// Tells the server that each incoming message reached this app, whether or not its chat is open.
/// </summary>
public sealed class IncomingMessageDeliveryService : IIncomingMessageDeliveryService
{
    private readonly SignalRService signalRService;
    private readonly ChatReceiptCoordinator receiptCoordinator;
    private readonly SessionState sessionState;
    private bool isStarted;

    public IncomingMessageDeliveryService(SignalRService signalRService, ChatReceiptCoordinator receiptCoordinator, SessionState sessionState)
    {
        this.signalRService = signalRService;
        this.receiptCoordinator = receiptCoordinator;
        this.sessionState = sessionState;
    }

    public void Start()
    {
        if (isStarted)
        {
            return;
        }

        signalRService.MessageCreated += OnMessageCreated;
        isStarted = true;
    }

    public void Stop()
    {
        signalRService.MessageCreated -= OnMessageCreated;
        receiptCoordinator.Reset();
        isStarted = false;
    }

    private async void OnMessageCreated(object? sender, MessageResponse message)
    {
        if (sessionState.CurrentUser is not { } user || message.SenderUserId == user.Id)
        {
            return;
        }

        try
        {
            await receiptCoordinator.AcknowledgeAsync(message.ChatId, message.Id, isRead: false);
        }
        catch
        {
            // A failed receipt is sent again with the next message or when the chat opens.
        }
    }
}

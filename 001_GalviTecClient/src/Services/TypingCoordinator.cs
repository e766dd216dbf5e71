namespace GalviTec.Client.Services;

/// <summary>
/// Tells the other member that the user is typing while the active chat in front has text, and
/// that typing stopped when the text empties, the chat closes, the window goes back or input pauses.
/// </summary>
public sealed class TypingCoordinator
{
    /// <summary>
    /// Shorter than the five seconds after which the other side clears the indicator by itself.
    /// </summary>
    private static readonly TimeSpan PauseTimeout = TimeSpan.FromSeconds(3);

    private readonly SignalRService signalRService;
    private readonly object gate = new();
    private long? typingChatId;
    private DateTime lastStartSentAtUtc;
    private CancellationTokenSource? pauseCts;

    public TypingCoordinator(SignalRService signalRService)
    {
        this.signalRService = signalRService;
    }

    public async Task InputChangedAsync(long chatId, bool hasText, bool isActiveAndForeground)
    {
        if (!hasText || !isActiveAndForeground)
        {
            await StopAsync(chatId);
            return;
        }

        long? previousChatId;
        bool sendStart;
        CancellationToken pauseToken;
        lock (gate)
        {
            previousChatId = typingChatId == chatId ? null : typingChatId;
            // Repeated while typing goes on, so the other side's indicator does not time out.
            sendStart = typingChatId != chatId || DateTime.UtcNow - lastStartSentAtUtc >= PauseTimeout;
            typingChatId = chatId;
            if (sendStart)
            {
                lastStartSentAtUtc = DateTime.UtcNow;
            }

            pauseCts?.Cancel();
            pauseCts = new CancellationTokenSource();
            pauseToken = pauseCts.Token;
        }

        if (previousChatId is { } previous)
        {
            await SendAsync(previous, false);
        }

        _ = StopAfterPauseAsync(chatId, pauseToken);
        if (sendStart)
        {
            await SendAsync(chatId, true);
        }
    }

    public async Task StopAsync(long chatId)
    {
        lock (gate)
        {
            if (typingChatId != chatId)
            {
                return;
            }

            typingChatId = null;
            pauseCts?.Cancel();
            pauseCts = null;
        }

        await SendAsync(chatId, false);
    }

    private async Task StopAfterPauseAsync(long chatId, CancellationToken pauseToken)
    {
        try
        {
            await Task.Delay(PauseTimeout, pauseToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // New input may have come in just as the delay ended.
        if (!pauseToken.IsCancellationRequested)
        {
            await StopAsync(chatId);
        }
    }

    private async Task SendAsync(long chatId, bool isTyping)
    {
        try
        {
            await signalRService.SetTypingAsync(chatId, isTyping);
        }
        catch
        {
            // Typing is a hint; a lost signal is corrected by the next one or the other side's timeout.
        }
    }
}

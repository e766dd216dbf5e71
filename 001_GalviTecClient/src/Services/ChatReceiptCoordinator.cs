namespace GalviTec.Client.Services;

/// <summary>
/// Sends each chat's delivered and read marks once and only forwards; read implies delivered.
/// </summary>
public sealed class ChatReceiptCoordinator
{
    private readonly ChatService chatService;
    private readonly object gate = new();
    private readonly Dictionary<long, (long Delivered, long Read)> sentMarks = new();

    public ChatReceiptCoordinator(ChatService chatService)
    {
        this.chatService = chatService;
    }

    public void Reset()
    {
        lock (gate)
        {
            sentMarks.Clear();
        }
    }

    public async Task AcknowledgeAsync(long chatId, long messageId, bool isRead)
    {
        (long Delivered, long Read) previous, marks;
        lock (gate)
        {
            previous = sentMarks.GetValueOrDefault(chatId);
            if (isRead ? messageId <= previous.Read : messageId <= previous.Delivered)
            {
                return;
            }

            marks = isRead ? (Math.Max(previous.Delivered, messageId), messageId) : (messageId, previous.Read);
            sentMarks[chatId] = marks;
        }

        try
        {
            if (isRead)
            {
                await chatService.MarkReadAsync(chatId, messageId);
            }
            else
            {
                await chatService.MarkDeliveredAsync(chatId, messageId);
            }
        }
        catch
        {
            // Forgets the mark so that the next acknowledgement sends it again.
            lock (gate)
            {
                if (sentMarks.GetValueOrDefault(chatId) == marks)
                {
                    sentMarks[chatId] = previous;
                }
            }

            throw;
        }
    }
}

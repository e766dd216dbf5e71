using GalviTec.Client.Dtos;

namespace GalviTec.Client.Services;

public sealed class ChatService
{
    private readonly ApiClient apiClient;

    public ChatService(ApiClient apiClient)
    {
        this.apiClient = apiClient;
    }

    public Task<ChatResponse[]> GetChatsAsync(CancellationToken cancellationToken = default) =>
        apiClient.SendAsync<ChatResponse[]>(HttpMethod.Get, "api/chats", cancellationToken: cancellationToken);

    /// <summary>
    /// The newest messages below beforeMessageId (or the newest of all), oldest first.
    /// </summary>
    public async Task<IReadOnlyList<MessageResponse>> GetMessagesAsync(
        long chatId,
        int limit,
        long? beforeMessageId = null,
        CancellationToken cancellationToken = default) =>
        await apiClient.SendAsync<MessageResponse[]>(
            HttpMethod.Get,
            $"api/chats/{chatId}/messages?limit={limit}" + (beforeMessageId is { } before ? $"&beforeMessageId={before}" : string.Empty),
            cancellationToken: cancellationToken);

    public Task<MessageResponse> SendMessageAsync(
        long chatId,
        Guid clientMessageId,
        string payload,
        CancellationToken cancellationToken = default) =>
        apiClient.SendAsync<MessageResponse>(
            HttpMethod.Post, $"api/chats/{chatId}/messages", new SendMessageRequest(clientMessageId, payload), cancellationToken: cancellationToken);

    public Task<ChatResponse> CreateDirectChatAsync(int userId, CancellationToken cancellationToken = default) =>
        apiClient.SendAsync<ChatResponse>(
            HttpMethod.Post, "api/chats/direct", new CreateDirectChatRequest(userId), cancellationToken: cancellationToken);

    public Task MarkDeliveredAsync(long chatId, long throughMessageId, CancellationToken cancellationToken = default) =>
        apiClient.SendAsync(HttpMethod.Post, $"api/chats/{chatId}/delivered", new UpdateReceiptRequest(throughMessageId), cancellationToken);

    public Task MarkReadAsync(long chatId, long throughMessageId, CancellationToken cancellationToken = default) =>
        apiClient.SendAsync(HttpMethod.Post, $"api/chats/{chatId}/read", new UpdateReceiptRequest(throughMessageId), cancellationToken);
}

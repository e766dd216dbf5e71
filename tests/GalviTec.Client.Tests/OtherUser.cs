/*
 * Plays the second chat user from outside the client. It registers and logs in through the test
 * app's HTTP API, then uses its own HttpClient with a bearer header for REST calls. An optional
 * SignalR connection handles presence and typing. CreateAsync is the only way to build one,
 * because it fetches the access token first. ConnectAsync must run before SetTypingAsync, since
 * the hub stays null until then. Typing events from the hub are queued in arrival order for tests
 * to inspect.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GalviTec.Client.Dtos;
using Microsoft.AspNetCore.SignalR.Client;

namespace GalviTec.Client.Tests;

/// <summary>
/// The second user of a chat, driven through the server's API and hub.
/// </summary>
public sealed class OtherUser : IAsyncDisposable
{
    private readonly HttpClient http;
    private HubConnection? hub;

    private OtherUser(TestApp app, UserResponse user, string accessToken)
    {
        User = user;
        // A separate client, so setting its Authorization header leaves app.Http and other users
        // untouched.
        http = new HttpClient { BaseAddress = app.Http.BaseAddress };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        AccessToken = accessToken;
    }

    public UserResponse User { get; }

    public string AccessToken { get; }

    public ConcurrentQueue<TypingChangedResponse> Typing { get; } = new();

    public static async Task<OtherUser> CreateAsync(TestApp app, string username)
    {
        var user = await app.RegisterAsync(username);
        // Logs in with the password "secret", so the registration must have used the same one.
        using var response = await app.Http.PostAsJsonAsync("api/auth/login", new LoginRequest(username, "secret"));
        var login = (await response.Content.ReadFromJsonAsync<LoginResponse>())!;
        return new OtherUser(app, user, login.AccessToken);
    }

    public async Task ConnectAsync(TestApp app)
    {
        hub = new HubConnectionBuilder()
            .WithUrl(app.BaseUrl + "/hubs/chat", options => options.AccessTokenProvider = () => Task.FromResult<string?>(AccessToken))
            .Build();
        // Queues events only from hub connect onward; earlier typing changes are not seen.
        hub.On<TypingChangedResponse>("TypingChanged", Typing.Enqueue);
        await hub.StartAsync();
    }

    public Task SetTypingAsync(long chatId, bool isTyping) => hub!.InvokeAsync("SetTyping", chatId, isTyping);

    public async Task<ChatResponse> OpenChatAsync(int userId) => await PostAsync<ChatResponse>("api/chats/direct", new CreateDirectChatRequest(userId));

    public async Task<MessageResponse> SendAsync(long chatId, string text) =>
        await PostAsync<MessageResponse>($"api/chats/{chatId}/messages", new SendMessageRequest(Guid.NewGuid(), text));

    public async Task MarkAsync(long chatId, long throughMessageId, bool read)
    {
        using var response = await http.PostAsJsonAsync($"api/chats/{chatId}/{(read ? "read" : "delivered")}", new UpdateReceiptRequest(throughMessageId));
        response.EnsureSuccessStatusCode();
    }

    public async Task<MessageResponse[]> GetMessagesAsync(long chatId) =>
        (await http.GetFromJsonAsync<MessageResponse[]>($"api/chats/{chatId}/messages?limit=100"))!;

    public async ValueTask DisposeAsync()
    {
        // Only a user that called ConnectAsync has a hub to close.
        if (hub is not null)
        {
            await hub.DisposeAsync();
        }

        http.Dispose();
    }

    private async Task<T> PostAsync<T>(string path, object body)
    {
        using var response = await http.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}

/*
 * Checks that ChatReceiptCoordinator sends each receipt at most once and never goes back to an
 * older or weaker mark, until Reset clears what it remembers. The client is given an HttpClient
 * whose handler records the kind and throughMessageId of every delivered or read request, then
 * forwards it to the server.
 */
using GalviTec.Client.Services;

namespace GalviTec.Client.Tests;

public sealed class ReceiptCoordinatorTests
{
    [Fact]
    public async Task MarksAreSentOnceAndOnlyForwards()
    {
        var receipts = new List<string>();
        await using var app = await TestApp.StartServerAsync();
        await app.StartClientAsync(services => services.AddSingleton(
            new HttpClient(new RecordingHandler(receipts)) { BaseAddress = app.Http.BaseAddress }));
        await using var boris = await OtherUser.CreateAsync(app, "boris");
        var anna = await app.RegisterAsync("anna");
        var chat = await boris.OpenChatAsync(anna.Id);
        var first = await boris.SendAsync(chat.Id, "one");
        var second = await boris.SendAsync(chat.Id, "two");
        await app.SignInAsync("anna");
        var coordinator = app.Get<ChatReceiptCoordinator>();

        // Expected trace: delivered first is sent; the repeat is skipped; read second is sent;
        // delivered second and read first are skipped because read second already covers them;
        // after Reset, read second is sent again.
        await coordinator.AcknowledgeAsync(chat.Id, first.Id, isRead: false);
        await coordinator.AcknowledgeAsync(chat.Id, first.Id, isRead: false);
        await coordinator.AcknowledgeAsync(chat.Id, second.Id, isRead: true);
        await coordinator.AcknowledgeAsync(chat.Id, second.Id, isRead: false);
        await coordinator.AcknowledgeAsync(chat.Id, first.Id, isRead: true);
        coordinator.Reset();
        await coordinator.AcknowledgeAsync(chat.Id, second.Id, isRead: true);

        Assert.Equal([$"delivered {first.Id}", $"read {second.Id}", $"read {second.Id}"], receipts);
    }

    private sealed class RecordingHandler(List<string> receipts) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The last URL segment of the receipt routes is the kind, "delivered" or "read".
            var kind = request.RequestUri!.Segments[^1];
            if (kind is "delivered" or "read")
            {
                // Reading the body here still lets base.SendAsync forward the request afterwards.
                var body = await request.Content!.ReadAsStringAsync(cancellationToken);
                receipts.Add($"{kind} {System.Text.Json.JsonDocument.Parse(body).RootElement.GetProperty("throughMessageId").GetInt64()}");
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}

/*
 * End-to-end tests of the chat screens. Each test starts the app and the server, creates other
 * users as OtherUser objects that act through the API and hub, and drives the client with text
 * commands such as "tab", "pick", "type", "tap", "background" and "foreground". The other users'
 * sends, receipts, typing and connections are the live events the client must follow. Assertions
 * check the text the app shows, and also the receipt state the server reports back to the sender.
 * Eventually and EventuallyStatus poll for effects that land asynchronously.
 */
using GalviTec.Client.Dtos;
using GalviTec.Client.ViewModels;
using static GalviTec.Client.Tests.TestApp;

namespace GalviTec.Client.Tests;

public sealed class ChatTests
{
    [Fact]
    public async Task UsersTabShowsPresenceLiveAndOpensDirectChat()
    {
        await using var app = await TestApp.StartAsync();
        await using var boris = await OtherUser.CreateAsync(app, "boris");
        await app.RegisterAsync("anna");
        await app.SignInAsync("anna");

        // Rows read as number, initial, username and presence. Boris exists but has no hub
        // connection yet, so he shows as offline ("не в сети").
        await app.ExpectAsync("1. B | boris | не в сети", "tab UsersPage");
        await app.ReconnectAsync<UsersViewModel>(users => users.Users);
        // Connecting boris's hub must switch his row to online ("в сети") without anna reloading
        // the page.
        await boris.ConnectAsync(app);
        await app.ExpectAsync("1. B | boris | в сети");

        // Picking the first user opens the direct chat, whose page shows the message entry, a
        // header with boris's name and his presence.
        var chat = await app.ExpectAsync("MessageEntry", "pick UsersCollection 1");
        Assert.Contains("== boris", chat);
        Assert.Contains("в сети", chat);
    }

    [Fact]
    public async Task ChatsTabFollowsNewMessagesAndOpensChat()
    {
        await using var app = await TestApp.StartAsync();
        await using var boris = await OtherUser.CreateAsync(app, "boris");
        await using var vera = await OtherUser.CreateAsync(app, "vera");
        var anna = await app.RegisterAsync("anna");
        var fromBoris = await boris.OpenChatAsync(anna.Id);
        var fromVera = await vera.OpenChatAsync(anna.Id);
        await boris.SendAsync(fromBoris.Id, "first");
        await vera.SendAsync(fromVera.Id, "second");
        await app.SignInAsync("anna");

        // Rows read as number, initial, name, last message and unread count. Vera's message is
        // newer, so her chat is row 1 and boris's is row 2, each with 1 unread.
        var list = await app.ExpectAsync("2. B | boris | first | 1");
        Assert.Contains("1. V | vera | second | 1", list);

        // A live message from boris must move his chat to row 1 with the new preview and the count
        // raised from 1 to 2.
        await boris.SendAsync(fromBoris.Id, "third");
        await app.ExpectAsync("1. B | boris | third | 2");
        await app.ReconnectAsync<ChatsViewModel>(chats => chats.Chats);

        // Without the live connection, coming back to the front reloads the list.
        await app.StopClientAsync();
        await vera.SendAsync(fromVera.Id, "fourth");
        await app.ExpectAsync("1. V | vera | fourth | 2", "background", "foreground");

        // After the reload vera's chat is row 1, so picking row 1 opens her conversation.
        await app.ExpectAsync("== vera", "pick ChatsCollection 1");
    }

    [Fact]
    public async Task ConversationPagesSendsOnceAndShowsIncomingLive()
    {
        await using var app = await TestApp.StartAsync();
        await using var boris = await OtherUser.CreateAsync(app, "boris");
        var anna = await app.RegisterAsync("anna");
        var chat = await boris.OpenChatAsync(anna.Id);
        // 55 messages is more than the first page holds (50 rows below), so the older ones need a
        // second load.
        for (var number = 1; number <= 55; number++)
        {
            await boris.SendAsync(chat.Id, $"m{number}");
        }

        await app.SignInAsync("anna");
        // The first page runs from m6 as row 1 to m55 as row 50, so it holds the 50 newest
        // messages and offers to load earlier ones.
        var page = await app.ExpectAsync("50. m55", "pick ChatsCollection 1");
        Assert.Contains("1. m6 ", page);
        Assert.Contains("Загрузить более ранние", page);
        await app.ReconnectAsync<ChatPageViewModel>(chat => chat.Messages);

        page = await app.ExpectAsync("55. m55", "tap Загрузить более ранние");
        // The trailing space matters: without it, "11. m11" would also match "1. m1". All 55
        // messages are now present, so the load button is gone.
        Assert.Contains("1. m1 ", page);
        Assert.DoesNotContain("Загрузить более ранние", page);

        // Anna's own message becomes row 56. Own bubbles carry " | " after the text, where the
        // receipt status appears.
        await app.ExpectAsync("56. hello | ", "type MessageEntry hello", "tap SendMessageButton");
        await boris.SendAsync(chat.Id, "live");
        page = await app.ExpectAsync("57. live");
        // The live message must appear exactly once, as row 57. A row 58 would mean some message
        // was added twice.
        Assert.DoesNotContain("58.", page);

        // A whitespace-only entry must not be sent. The final count on the server proves that it
        // was not.
        await app.RunAsync("type MessageEntry    ");
        await app.RunAsync("tap SendMessageButton");
        var tooLong = new string('x', 16_385);
        // The overlong text is refused with "message too long" ("Сообщение слишком длинное") and
        // stays in the entry.
        page = await app.ExpectAsync("Сообщение слишком длинное", $"type MessageEntry {tooLong}", "tap SendMessageButton");
        Assert.Contains(tooLong, page);
        // 57 = 55 from boris, plus anna's hello, plus boris's "live". Neither the blank text nor
        // the overlong text reached the server.
        Assert.Equal(57, (await boris.GetMessagesAsync(chat.Id)).Length);
    }

    [Fact]
    public async Task OwnBubbleFollowsTheOtherSidesReceipts()
    {
        await using var app = await TestApp.StartAsync();
        await using var boris = await OtherUser.CreateAsync(app, "boris");
        await app.RegisterAsync("anna");
        await app.SignInAsync("anna");
        await app.ExpectAsync("boris", "tab UsersPage");
        await app.ExpectAsync("MessageEntry", "pick UsersCollection 1");

        await app.ExpectAsync("1. hi | ", "type MessageEntry hi", "tap SendMessageButton");
        await app.ExpectAsync("Отправлено");
        // Chat id 1 relies on this being the only chat created on the fresh server.
        var message = (await boris.GetMessagesAsync(1))[0];

        // Each receipt from boris must change anna's bubble live, from "Отправлено" (sent) to
        // "Доставлено" (delivered) to "Прочитано" (read).
        await boris.MarkAsync(message.ChatId, message.Id, read: false);
        await app.ExpectAsync("Доставлено");
        await boris.MarkAsync(message.ChatId, message.Id, read: true);
        await app.ExpectAsync("Прочитано");
    }

    [Fact]
    public async Task AppAcknowledgesDeliveryAndReadsOnlyInFront()
    {
        await using var app = await TestApp.StartAsync();
        await using var boris = await OtherUser.CreateAsync(app, "boris");
        var anna = await app.RegisterAsync("anna");
        var chat = await boris.OpenChatAsync(anna.Id);
        await app.SignInAsync("anna");

        await boris.SendAsync(chat.Id, "one");
        // Anna is signed in but has no chat open, so receiving a message must only acknowledge
        // delivery.
        await EventuallyStatus(boris, chat.Id, MessageDeliveryStatus.Delivered);

        await app.ExpectAsync("MessageEntry", "pick ChatsCollection 1");
        // Opening the chat while the app is in front turns the acknowledgement into read.
        await EventuallyStatus(boris, chat.Id, MessageDeliveryStatus.Read);

        await app.RunAsync("background");
        await boris.SendAsync(chat.Id, "two");
        await app.ExpectAsync("2. two");
        // In the background the message still appears on the open page, but it is only
        // acknowledged as delivered.
        await EventuallyStatus(boris, chat.Id, MessageDeliveryStatus.Delivered);

        await app.RunAsync("foreground");
        // Returning to the foreground must send the read receipt for what arrived in the meantime.
        await EventuallyStatus(boris, chat.Id, MessageDeliveryStatus.Read);
    }

    [Fact]
    public async Task TypingAndPresenceShowOnBothSides()
    {
        await using var app = await TestApp.StartAsync();
        await using var boris = await OtherUser.CreateAsync(app, "boris");
        var anna = await app.RegisterAsync("anna");
        var chat = await boris.OpenChatAsync(anna.Id);
        await boris.ConnectAsync(app);
        await app.SignInAsync("anna");
        await app.ExpectAsync("в сети", "tab UsersPage");
        await app.ExpectAsync("MessageEntry", "pick UsersCollection 1");

        await app.RunAsync("type MessageEntry hel");
        // Typing in the entry must reach boris as a TypingChanged event for this chat and this
        // user.
        await Eventually(() => boris.Typing.Any(typing => typing.ChatId == chat.Id && typing.UserId == anna.Id && typing.IsTyping));
        await app.RunAsync("type MessageEntry ");
        // Clearing the entry must make the latest event boris receives an IsTyping false.
        await Eventually(() => boris.Typing.LastOrDefault() is { IsTyping: false });

        await boris.SetTypingAsync(chat.Id, true);
        // Boris's hub call must switch anna's header to "печатает..." (typing), and the false call
        // must switch it back to online.
        await app.ExpectAsync("печатает...");
        await boris.SetTypingAsync(chat.Id, false);
        await app.ExpectAsync("в сети");

        await boris.DisposeAsync();
        // Disposing boris closes his hub connection, so anna's header turns to last-seen text.
        await app.ExpectAsync("последняя активность:");
    }

    /// <summary>
    /// Polls the last message the sender gets back, every 100 ms for up to 300 tries (about 30 s),
    /// then asserts once more so that a timeout fails showing the actual status.
    /// </summary>
    private static async Task EventuallyStatus(OtherUser sender, long chatId, MessageDeliveryStatus status)
    {
        for (var attempt = 0; attempt < 300 && (await sender.GetMessagesAsync(chatId))[^1].DeliveryStatus != status; attempt++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(status, (await sender.GetMessagesAsync(chatId))[^1].DeliveryStatus);
    }
}

/*
 * Drives one chat screen: it loads pages of messages from the chat service, sends new ones, and
 * merges messages, receipts, presence and typing events pushed by the SignalR service. Activate
 * subscribes to those events and marks the chat as active, DeactivateAsync reverses both, and
 * isActive makes repeated calls of either a no-op. Every loaded or pushed message first passes
 * through receiptState, so receipt progress that arrived earlier is applied to it, and is then
 * deduplicated by server id and client id. Event handlers hand collection and property changes to
 * the main thread through MainThread.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using GalviTec.Client.Dtos;
using GalviTec.Client.Models;
using GalviTec.Client.Services;
using Microsoft.Maui.ApplicationModel;

namespace GalviTec.Client.ViewModels;

[QueryProperty(nameof(ChatId), "chatId")]
[QueryProperty(nameof(Title), "title")]
public sealed partial class ChatPageViewModel : ViewModelBase
{
    private readonly ChatService chatService;
    private readonly SignalRService signalRService;
    private readonly SessionState sessionState;
    private readonly ActiveChatState activeChatState;
    private readonly ChatReceiptCoordinator receiptCoordinator;
    private readonly TypingCoordinator typingCoordinator;
    /// <summary>
    /// A message counts as already shown when either its server Id or its ClientMessageId is in
    /// these sets. Both sets are filled together in TryTrackMessage and cleared together in
    /// LoadAsync.
    /// </summary>
    private readonly HashSet<long> messageIds = new();
    private readonly HashSet<Guid> clientMessageIds = new();
    /// <summary>
    /// Receipt progress reported so far, kept apart from Messages so that messages added later can
    /// still be upgraded through Apply.
    /// </summary>
    private readonly MessageReceiptState receiptState = new();
    /// <summary>
    /// Timer for clearing the remote typing indicator; it is replaced on each typing-started event,
    /// and its identity is compared when it fires so that stale timers do nothing.
    /// </summary>
    private CancellationTokenSource? typingSafetyCts;
    private long chatId;

    public ObservableCollection<MessageResponse> Messages { get; } = new();
    public long ChatId { get => chatId; set => SetProperty(ref chatId, value); }
    private string title = "Чат";
    public string Title { get => title; set => SetProperty(ref title, value); }
    private string messageText = string.Empty;
    public string MessageText
    {
        get => messageText;
        set
        {
            if (!SetProperty(ref messageText, value)) return;
            // Runs only on a real change, because SetProperty returns false for an equal value.
            // The coordinator is told whether non-blank text is present and whether this chat is
            // open in the foreground; the returned task is not awaited.
            typingCoordinator.InputChangedAsync(
                ChatId,
                !string.IsNullOrWhiteSpace(value),
                activeChatState.IsActiveAndForeground(ChatId));
        }
    }
    private string presenceText = "не в сети";
    public string PresenceText { get => presenceText; private set { if (SetProperty(ref presenceText, value)) OnPropertyChanged(nameof(StatusText)); } }
    /// <summary>
    /// Typing takes precedence over presence, and both backing setters raise StatusText so bindings
    /// refresh.
    /// </summary>
    public string StatusText => IsOtherUserTyping ? "печатает..." : PresenceText;
    private bool isOtherUserTyping;
    public bool IsOtherUserTyping { get => isOtherUserTyping; private set { if (SetProperty(ref isOtherUserTyping, value)) OnPropertyChanged(nameof(StatusText)); } }
    private bool hasMore = true;
    public bool HasMore { get => hasMore; set => SetProperty(ref hasMore, value); }
    private bool isActive;
    private int otherUserId;
    /// <summary>
    /// Returns 0 when no user is signed in.
    /// </summary>
    public int CurrentUserId => sessionState.CurrentUser?.Id ?? 0;

    public ChatPageViewModel(ChatService chatService, SignalRService signalRService, SessionState sessionState,
        ActiveChatState activeChatState, ChatReceiptCoordinator receiptCoordinator, TypingCoordinator typingCoordinator)
    {
        this.chatService = chatService;
        this.signalRService = signalRService;
        this.sessionState = sessionState;
        this.activeChatState = activeChatState;
        this.receiptCoordinator = receiptCoordinator;
        this.typingCoordinator = typingCoordinator;
    }

    public void Activate()
    {
        if (isActive) return;
        signalRService.MessageCreated += OnMessageCreated;
        signalRService.MessagesDelivered += OnMessagesDelivered;
        signalRService.MessagesRead += OnMessagesRead;
        signalRService.ChatUpdated += OnChatUpdated;
        signalRService.PresenceChanged += OnPresenceChanged;
        signalRService.TypingChanged += OnTypingChanged;
        signalRService.Reconnected += OnReconnected;
        signalRService.Disconnected += OnDisconnected;
        activeChatState.ForegroundChanged += OnForegroundChanged;
        isActive = true;
        // The chat is marked active before acknowledging, so the flag passed to the receipt
        // coordinator already sees it as open; the acknowledgement task is not awaited.
        activeChatState.SetActiveChat(ChatId);
        AcknowledgeNewestIncomingAsync();
    }

    public async Task DeactivateAsync()
    {
        if (!isActive) return;
        signalRService.MessageCreated -= OnMessageCreated;
        signalRService.MessagesDelivered -= OnMessagesDelivered;
        signalRService.MessagesRead -= OnMessagesRead;
        signalRService.ChatUpdated -= OnChatUpdated;
        signalRService.PresenceChanged -= OnPresenceChanged;
        signalRService.TypingChanged -= OnTypingChanged;
        signalRService.Reconnected -= OnReconnected;
        signalRService.Disconnected -= OnDisconnected;
        activeChatState.ForegroundChanged -= OnForegroundChanged;
        isActive = false;
        activeChatState.ClearActiveChat(ChatId);
        // Clears the other side's typing indicator and stops this user's own typing signal for the
        // chat being left.
        ClearRemoteTyping();
        await typingCoordinator.StopAsync(ChatId);
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // While a load is running, another request is dropped, not queued.
        if (ChatId <= 0 || IsBusy) return;
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            // A reload, for example after a reconnect, rebuilds everything from scratch, including
            // both receipt trackers and the dedup sets.
            Messages.Clear();
            messageIds.Clear();
            clientMessageIds.Clear();
            receiptCoordinator.Reset();
            receiptState.Reset();
            // Chat state is fetched first, so otherUserId is set and a receipt from the last
            // message is already in receiptState when the page below is added.
            await RefreshChatStateAsync();
            var messages = await chatService.GetMessagesAsync(ChatId, 50);
            foreach (var message in messages) AddOrMergeMessage(message);
            // A full page of 50 means older messages may exist; exactly 50 in total leaves HasMore
            // true, and the next LoadEarlier may return nothing.
            HasMore = Messages.Count == 50;
            await AcknowledgeNewestIncomingAsync();
        }
        catch (Exception ex) { ErrorMessage = ToUserMessage(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task LoadEarlierAsync()
    {
        if (ChatId <= 0 || Messages.Count == 0 || IsBusy) return;
        try
        {
            IsBusy = true;
            // The smallest loaded Id serves as the cursor for fetching the preceding page.
            var before = Messages.Min(message => message.Id);
            var messages = await chatService.GetMessagesAsync(ChatId, 50, before);
            // Inserting at a growing offset keeps the page's own order ahead of existing items: a
            // page [a, b, c] lands at 0, 1, 2. Duplicates are skipped without advancing the
            // offset.
            var offset = 0;
            foreach (var message in messages)
            {
                var preserved = receiptState.Apply(message, CurrentUserId);
                if (TryTrackMessage(preserved))
                    Messages.Insert(offset++, preserved);
            }
            // Uses the returned count, not the number actually inserted.
            HasMore = messages.Count == 50;
            await AcknowledgeNewestIncomingAsync();
        }
        catch (Exception ex) { ErrorMessage = ToUserMessage(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        var payload = MessageText.Trim();
        if (string.IsNullOrWhiteSpace(payload) || ChatId <= 0) return;
        // The 16,384-character limit applies after trimming.
        if (payload.Length > 16_384) { ErrorMessage = "Сообщение слишком длинное"; return; }
        try
        {
            // Clearing the text fires the setter, so the typing coordinator hears of the empty
            // input before the explicit stop. On failure the text is restored, which fires the
            // setter again.
            MessageText = string.Empty;
            await typingCoordinator.StopAsync(ChatId);
            // A fresh client id is made on each attempt; when the same message is also pushed
            // through MessageCreated, the shared ClientMessageId makes AddOrMergeMessage merge it,
            // not duplicate it.
            var message = await chatService.SendMessageAsync(ChatId, Guid.NewGuid(), payload);
            AddOrMergeMessage(message);
        }
        catch (Exception ex) { ErrorMessage = ToUserMessage(ex); MessageText = payload; }
    }

    private void OnMessageCreated(object? sender, MessageResponse message)
    {
        if (message.ChatId != ChatId) return;
        _ = HandleMessageCreatedAsync(message);
    }

    private async Task HandleMessageCreatedAsync(MessageResponse message)
    {
        // The message is added on the main thread before acknowledging; the user's own messages
        // are never acknowledged.
        await MainThread.InvokeOnMainThreadAsync(() => AddOrMergeMessage(message));
        if (message.SenderUserId != CurrentUserId)
            await AcknowledgeIncomingAsync(message.Id);
    }
    private void OnMessagesDelivered(object? sender, ReceiptChangedResponse receipt)
    {
        // Only receipts from the other participant move the statuses of this user's messages.
        if (receipt.ChatId == ChatId && receipt.UserId != CurrentUserId)
            MainThread.BeginInvokeOnMainThread(() => ApplyReceipt(receipt.ThroughMessageId, MessageDeliveryStatus.Delivered));
    }
    private void OnMessagesRead(object? sender, ReceiptChangedResponse receipt)
    {
        if (receipt.ChatId == ChatId && receipt.UserId != CurrentUserId)
            MainThread.BeginInvokeOnMainThread(() => ApplyReceipt(receipt.ThroughMessageId, MessageDeliveryStatus.Read));
    }
    private void OnChatUpdated(object? sender, ChatResponse chat)
    {
        if (chat.Id == ChatId) MainThread.BeginInvokeOnMainThread(() => ApplyChatState(chat));
    }
    private void OnPresenceChanged(object? sender, PresenceChangedResponse presence)
    {
        // otherUserId stays 0 until ApplyChatState runs, and presence for any other user is
        // ignored.
        if (presence.UserId == otherUserId)
            MainThread.BeginInvokeOnMainThread(() => PresenceText = FormatPresence(presence.IsOnline, presence.LastSeenAtUtc));
    }
    private void OnTypingChanged(object? sender, TypingChangedResponse typing)
    {
        if (typing.ChatId != ChatId || typing.UserId != otherUserId) return;
        MainThread.BeginInvokeOnMainThread(() => SetRemoteTyping(typing.IsTyping));
    }
    /// <summary>
    /// A reconnect reloads the whole chat, but only while the page is active.
    /// </summary>
    private void OnReconnected(object? sender, EventArgs eventArgs) { if (isActive) MainThread.BeginInvokeOnMainThread(() => LoadAsync()); }
    private void OnDisconnected(object? sender, EventArgs eventArgs)
    {
        // Runs whether or not the page is active: it clears the remote indicator and stops this
        // user's typing signal.
        MainThread.BeginInvokeOnMainThread(ClearRemoteTyping);
        _ = typingCoordinator.StopAsync(ChatId);
    }
    private void OnForegroundChanged(object? sender, bool isForeground)
    {
        if (!isActive) return;
        // Coming to the foreground acknowledges the newest incoming message; going to the
        // background stops typing.
        if (isForeground)
            _ = AcknowledgeNewestIncomingAsync();
        else
            _ = typingCoordinator.StopAsync(ChatId);
    }

    private async Task RefreshChatStateAsync()
    {
        // Fetches the full chat list and picks this chat; if the chat is absent, nothing changes.
        var chats = await chatService.GetChatsAsync();
        var chat = chats.FirstOrDefault(item => item.Id == ChatId);
        if (chat is not null)
            await MainThread.InvokeOnMainThreadAsync(() => ApplyChatState(chat));
    }

    private void ApplyChatState(ChatResponse chat)
    {
        if (chat.OtherUser is not null)
        {
            otherUserId = chat.OtherUser.Id;
            Title = chat.OtherUser.Username;
            PresenceText = FormatPresence(chat.OtherUser.IsOnline, chat.OtherUser.LastSeenAtUtc);
        }
        // A last message counts as a receipt through its Id only when the current user sent it.
        if (chat.LastMessage?.SenderUserId == CurrentUserId)
            ApplyReceipt(chat.LastMessage.Id, chat.LastMessage.DeliveryStatus);
    }

    private async Task AcknowledgeNewestIncomingAsync()
    {
        // Picks the highest Id among messages from others, or 0 when there are none. For example,
        // incoming ids 12 and 15 lead to acknowledging 15.
        var messageId = Messages.Where(message => message.SenderUserId != CurrentUserId)
            .Select(message => message.Id).DefaultIfEmpty(0).Max();
        if (messageId > 0) await AcknowledgeIncomingAsync(messageId);
    }

    private async Task AcknowledgeIncomingAsync(long messageId)
    {
        // Failures are swallowed, so acknowledging is best effort and never reaches ErrorMessage.
        try
        {
            await receiptCoordinator.AcknowledgeAsync(
                ChatId,
                messageId,
                isActive && activeChatState.IsActiveAndForeground(ChatId));
        }
        catch
        {
        }
    }

    private void ApplyReceipt(long throughMessageId, MessageDeliveryStatus status)
    {
        receiptState.Advance(throughMessageId, status);
        // Items are replaced only when their status rises, so statuses never move backwards and
        // unchanged rows raise no Replace notification.
        for (var index = 0; index < Messages.Count; index++)
        {
            var current = Messages[index];
            var updated = receiptState.Apply(current, CurrentUserId);
            if (updated.DeliveryStatus > current.DeliveryStatus)
                Messages[index] = updated;
        }
    }

    private void SetRemoteTyping(bool isTyping)
    {
        // Cancels any earlier timer so its delayed clear does not fire.
        typingSafetyCts?.Cancel();
        typingSafetyCts?.Dispose();
        typingSafetyCts = null;
        IsOtherUserTyping = isTyping;
        if (!isTyping) return;
        typingSafetyCts = new CancellationTokenSource();
        _ = ClearRemoteTypingAfterTimeoutAsync(typingSafetyCts);
    }

    private async Task ClearRemoteTypingAfterTimeoutAsync(CancellationTokenSource cts)
    {
        try
        {
            // Five seconds after the latest typing-started event, with no newer one, the indicator
            // clears itself.
            await Task.Delay(TimeSpan.FromSeconds(5), cts.Token);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Guards against a timer that finished its delay just as a newer one replaced it.
                if (ReferenceEquals(typingSafetyCts, cts)) ClearRemoteTyping();
            });
        }
        catch (OperationCanceledException) { }
    }

    private void ClearRemoteTyping()
    {
        typingSafetyCts?.Cancel();
        typingSafetyCts?.Dispose();
        typingSafetyCts = null;
        IsOtherUserTyping = false;
    }

    private static string FormatPresence(bool isOnline, DateTime? lastSeenAtUtc)
    {
        if (isOnline) return "в сети";
        if (!lastSeenAtUtc.HasValue) return "не в сети";
        var local = lastSeenAtUtc.Value.ToLocalTime();
        // The "g" format gives the short date and time in the current culture.
        return $"последняя активность: {local:g}";
    }

    private void AddOrMergeMessage(MessageResponse message)
    {
        message = receiptState.Apply(message, CurrentUserId);
        if (TryTrackMessage(message))
        {
            Messages.Add(message);
            return;
        }
        var index = -1;
        for (var offset = 0; offset < Messages.Count; offset++)
        {
            // Matching on either id lets a second copy of a sent message find its entry. Only
            // DeliveryStatus is copied over, and only when it is higher.
            if (Messages[offset].Id == message.Id || Messages[offset].ClientMessageId == message.ClientMessageId)
            {
                index = offset;
                break;
            }
        }
        if (index >= 0 && message.DeliveryStatus > Messages[index].DeliveryStatus)
            Messages[index] = Messages[index] with { DeliveryStatus = message.DeliveryStatus };
    }

    private bool TryTrackMessage(MessageResponse message)
    {
        // Returns false when either id has been seen; otherwise it records both ids and reports
        // the message as new.
        if (messageIds.Contains(message.Id) || clientMessageIds.Contains(message.ClientMessageId)) return false;
        messageIds.Add(message.Id);
        clientMessageIds.Add(message.ClientMessageId);
        return true;
    }
}

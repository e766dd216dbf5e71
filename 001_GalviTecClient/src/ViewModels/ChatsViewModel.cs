/*
 * Keeps the chat list current: LoadAsync replaces it from the chat service, and between loads
 * pushed chat updates and presence changes are merged in through UpsertChat, which keeps the
 * newest activity first. Activate and Deactivate pair the event subscriptions, guarded by
 * isActive. A reconnect or a return to the foreground reloads the list in full.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using GalviTec.Client.Dtos;
using Microsoft.Maui.ApplicationModel;
using GalviTec.Client.Models;
using GalviTec.Client.Services;

namespace GalviTec.Client.ViewModels;

public sealed partial class ChatsViewModel : ViewModelBase
{
    private readonly ChatService chatService;
    private readonly NavigationService navigationService;
    private readonly SignalRService signalRService;
    private readonly ActiveChatState activeChatState;
    private bool isEmpty;
    private bool isActive;
    public ObservableCollection<ChatResponse> Chats { get; } = new();
    public bool IsEmpty { get => isEmpty; set => SetProperty(ref isEmpty, value); }

    public ChatsViewModel(ChatService chatService, NavigationService navigationService, SignalRService signalRService, ActiveChatState activeChatState)
    {
        this.chatService = chatService;
        this.navigationService = navigationService;
        this.signalRService = signalRService;
        this.activeChatState = activeChatState;
    }

    public void Activate()
    {
        if (isActive) return;
        signalRService.ChatUpdated += OnChatUpdated;
        signalRService.PresenceChanged += OnPresenceChanged;
        signalRService.Reconnected += OnReconnected;
        activeChatState.ForegroundChanged += OnForegroundChanged;
        isActive = true;
    }

    public void Deactivate()
    {
        if (!isActive) return;
        signalRService.ChatUpdated -= OnChatUpdated;
        signalRService.PresenceChanged -= OnPresenceChanged;
        signalRService.Reconnected -= OnReconnected;
        activeChatState.ForegroundChanged -= OnForegroundChanged;
        isActive = false;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (IsBusy) return;
        // The list is cleared only after the fetch succeeds, so a failed load keeps the previous
        // chats on screen.
        try { IsBusy = true; ErrorMessage = null; var chats = await chatService.GetChatsAsync(); Chats.Clear(); foreach (var chat in chats) Chats.Add(chat); IsEmpty = Chats.Count == 0; }
        catch (Exception ex) { ErrorMessage = ToUserMessage(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task OpenChatAsync(ChatResponse chat) => chat is null ? Task.CompletedTask : navigationService.GoToChatAsync(chat.Id, chat.OtherUser?.Username ?? "Чат");

    private void OnChatUpdated(object? sender, ChatResponse chat) => MainThread.BeginInvokeOnMainThread(() => UpsertChat(chat));
    private void OnPresenceChanged(object? sender, PresenceChangedResponse presence)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Only the first chat with that user is updated.
            var chat = Chats.FirstOrDefault(chat => chat.OtherUser?.Id == presence.UserId);
            if (chat?.OtherUser is null) return;
            var otherUser = chat.OtherUser with
            {
                IsOnline = presence.IsOnline,
                LastSeenAtUtc = presence.LastSeenAtUtc
            };
            UpsertChat(chat with { OtherUser = otherUser });
        });
    }
    private void OnReconnected(object? sender, EventArgs eventArgs) { if (isActive) MainThread.BeginInvokeOnMainThread(() => LoadAsync()); }
    /// <summary>
    /// Returning to the foreground reloads the list, but only while the page is active.
    /// </summary>
    private void OnForegroundChanged(object? sender, bool isForeground) { if (isActive && isForeground) LoadAsync(); }

    private void UpsertChat(ChatResponse chat)
    {
        // Removing and reinserting lets a changed activity time move the chat to its new position.
        var existing = Chats.FirstOrDefault(item => item.Id == chat.Id); if (existing is not null) Chats.Remove(existing);
        // The sort key is the last message time, else the creation time; the list is descending,
        // and ties put the higher Id first. For example, with keys 10:05 (id 3) and 10:00 (id 7),
        // a chat at 10:00 with id 9 stops at index 1, ahead of id 7.
        var key = chat.LastMessage?.SentAtUtc ?? chat.CreatedAtUtc;
        var index = 0; for (; index < Chats.Count; index++) { var other = Chats[index]; var otherKey = other.LastMessage?.SentAtUtc ?? other.CreatedAtUtc; if (key > otherKey || (key == otherKey && chat.Id > other.Id)) break; }
        Chats.Insert(index, chat); IsEmpty = Chats.Count == 0;
    }
}

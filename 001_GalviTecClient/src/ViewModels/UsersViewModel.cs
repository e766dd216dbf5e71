/*
 * Keeps a user directory list current with live presence. LoadAsync replaces the whole collection
 * with users from the user service. While the view model is activated, presence events patch
 * single entries and a reconnect triggers a full reload. Activate and Deactivate attach and detach
 * those realtime handlers and are meant to be paired. Selecting a user requests a direct chat with
 * them and navigates to it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalviTec.Client.Dtos;
using GalviTec.Client.Services;

namespace GalviTec.Client.ViewModels;

public sealed partial class UsersViewModel : ViewModelBase
{
    private readonly UserService userService;
    private readonly ChatService chatService;
    private readonly NavigationService navigationService;
    private readonly SignalRService signalRService;

    private bool isEmpty;
    /// <summary>
    /// Guards the event subscriptions so that repeated Activate or Deactivate calls never add or
    /// remove a handler twice.
    /// </summary>
    private bool isActive;

    public UsersViewModel(
        UserService userService,
        ChatService chatService,
        NavigationService navigationService,
        SignalRService signalRService)
    {
        this.userService = userService;
        this.chatService = chatService;
        this.navigationService = navigationService;
        this.signalRService = signalRService;
    }

    public ObservableCollection<UserListItemResponse> Users { get; } = [];

    public bool IsEmpty
    {
        get => isEmpty;
        set => SetProperty(ref isEmpty, value);
    }

    public void Activate()
    {
        if (isActive)
        {
            return;
        }

        signalRService.PresenceChanged += OnPresenceChanged;
        signalRService.Reconnected += OnReconnected;
        isActive = true;
    }

    public void Deactivate()
    {
        if (!isActive)
        {
            return;
        }

        signalRService.PresenceChanged -= OnPresenceChanged;
        signalRService.Reconnected -= OnReconnected;
        isActive = false;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;

            var users = await userService.GetUsersAsync();

            // The collection is cleared and refilled only after the fetch succeeds, so on failure
            // the previous entries and IsEmpty stay unchanged.
            Users.Clear();
            foreach (var user in users)
            {
                Users.Add(user);
            }

            IsEmpty = Users.Count == 0;
        }
        catch (Exception exception)
        {
            ErrorMessage = ToUserMessage(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenDirectChatAsync(UserListItemResponse? user)
    {
        if (user is null || IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;

            var chat = await chatService.CreateDirectChatAsync(user.Id);

            await navigationService.GoToChatAsync(
                chat.Id,
                chat.OtherUser?.Username ?? user.Username);
        }
        catch (Exception exception)
        {
            ErrorMessage = ToUserMessage(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnPresenceChanged(object? sender, PresenceChangedResponse presence)
    {
        // The bound collection is only changed on the main thread, whatever thread raised the
        // event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Events for users that aren't in the list, such as before the first load, are
            // ignored.
            var user = Users.FirstOrDefault(item => item.Id == presence.UserId);
            if (user is null)
            {
                return;
            }

            var index = Users.IndexOf(user);
            // A copy with the new presence fields replaces the entry at the same index, so the
            // collection raises a replace notification and bound views refresh that row.
            Users[index] = user with
            {
                IsOnline = presence.IsOnline,
                LastSeenAtUtc = presence.LastSeenAtUtc,
            };
        });
    }

    private void OnReconnected(object? sender, EventArgs eventArgs)
    {
        // A reconnect event that arrives after Deactivate doesn't trigger a reload.
        if (isActive)
        {
            // The returned task is discarded because LoadAsync catches its own errors. Its IsBusy
            // guard skips this reload if a load is already running.
            MainThread.BeginInvokeOnMainThread(() => _ = LoadAsync());
        }
    }
}

/*
 * Backs the profile screen. It shows the signed-in user taken from shared session state and the
 * build and package versions, and it offers logout and a manual update check. The update check
 * branches on the returned status. A mandatory update is stored in shared update state before the
 * app navigates to the required-update page. An optional one asks the user and may install.
 * Anything else ends in an informational dialog. Logout clears authentication first, then leaves
 * the page and stops the realtime session.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalviTec.Client.Configuration;
using GalviTec.Client.Dtos;
using GalviTec.Client.Models;
using GalviTec.Client.Services;

namespace GalviTec.Client.ViewModels;

public sealed partial class ProfileViewModel : ViewModelBase
{
    private readonly SessionState _sessionState;
    private readonly AuthService _authService;
    private readonly NavigationService _navigationService;
    private readonly IUpdateService _updateService;
    private readonly UpdateState _updateState;
    private readonly IRealtimeSessionService _realtimeSessionService;

    private UserResponse? currentUser;

    public ProfileViewModel(
        SessionState sessionState,
        AuthService authService,
        NavigationService navigationService,
        IUpdateService updateService,
        UpdateState updateState,
        IRealtimeSessionService realtimeSessionService)
    {
        _sessionState = sessionState;
        _authService = authService;
        _navigationService = navigationService;
        _updateService = updateService;
        _updateState = updateState;
        _realtimeSessionService = realtimeSessionService;

        // The user is seeded from the session at construction and re-read by LoadAsync; nothing
        // here subscribes to session changes.
        currentUser = _sessionState.CurrentUser;
    }

    public UserResponse? CurrentUser
    {
        get => currentUser;
        set => SetProperty(ref currentUser, value);
    }

    public string DisplayVersion => BuildInfo.DisplayVersion;

    public string PackageVersion => _updateService.CurrentPackageVersion.ToString();

    [RelayCommand]
    public Task LoadAsync()
    {
        CurrentUser = _sessionState.CurrentUser;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // If logout throws, neither navigation nor the realtime stop runs, and the exception
        // leaves the command.
        await _authService.LogoutAsync();

        try
        {
            await _navigationService.GoToLoginAsync();
        }
        finally
        {
            // Sits in finally so the realtime connection is stopped even when navigating to the
            // login page fails.
            await _realtimeSessionService.StopAsync();
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;

            var update = await _updateService.CheckForUpdatesAsync();

            if (update.Status == UpdateCheckStatus.Mandatory)
            {
                // SetRequired must precede navigation, because the required-update page reads its
                // versions and notes from this shared state.
                _updateState.SetRequired(update);
                await _navigationService.GoToRequiredUpdateAsync();
                return;
            }

            // An Optional status without release details falls through to the message dialog
            // below.
            if (update.Status == UpdateCheckStatus.Optional &&
                update.Release is not null)
            {
                var install = await _navigationService.ShowConfirmationAsync(
                    "Доступна новая версия GalviTec",
                    $"Версия {update.Release.DisplayVersion}\n\n{update.Release.ReleaseNotes}",
                    "Обновить",
                    "Позже");

                if (install)
                {
                    await _updateService.InstallUpdateAsync(update);
                }

                return;
            }

            // UpToDate gets a fixed text. Any other remaining status shows the service's error
            // message, or a generic not-yet-available text when there is none.
            var message = update.Status == UpdateCheckStatus.UpToDate
                ? "У вас установлена актуальная версия GalviTec."
                : update.ErrorMessage ?? "Информация об обновлениях пока недоступна.";

            await _navigationService.ShowMessageAsync(
                "Обновления",
                message,
                "Закрыть");
        }
        catch (Exception ex)
        {
            // Failures, including those from InstallUpdateAsync, are reported in a dialog rather
            // than through ErrorMessage.
            await _navigationService.ShowMessageAsync(
                "Обновления",
                ex.Message,
                "Закрыть");
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/*
 * Decides where the app goes at launch. It first asks the update service for the release status,
 * then tries to restore a saved session, then opens the login or main page. A mandatory update
 * ends the sequence on the required-update page, after the result is stored in shared update
 * state. An optional update is offered in a dialog, and the launch continues whether the user
 * accepts, declines or the install fails. Any other exception ends in ErrorMessage and leaves the
 * user on this page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalviTec.Client.Models;
using GalviTec.Client.Services;

namespace GalviTec.Client.ViewModels;

public sealed partial class StartupViewModel : ViewModelBase
{
    private readonly IAuthSessionRestorer _authService;
    private readonly IStartupNavigationService _navigationService;
    private readonly IUpdateService _updateService;
    private readonly UpdateState _updateState;
    private readonly IRealtimeSessionService _realtimeSessionService;

    public StartupViewModel(
        IAuthSessionRestorer authService,
        IStartupNavigationService navigationService,
        IUpdateService updateService,
        UpdateState updateState,
        IRealtimeSessionService realtimeSessionService)
    {
        _authService = authService;
        _navigationService = navigationService;
        _updateService = updateService;
        _updateState = updateState;
        _realtimeSessionService = realtimeSessionService;
    }

    [RelayCommand]
    public async Task StartAsync()
    {
        // A second call made while one is running is ignored, so the launch sequence never runs
        // twice at once.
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
                _updateState.SetRequired(update);
                await _navigationService.GoToRequiredUpdateAsync();
                return;
            }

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
                    // Install errors are caught and shown here, so a failed optional update
                    // doesn't stop session restore.
                    try
                    {
                        await _updateService.InstallUpdateAsync(update);
                    }
                    catch (Exception exception)
                    {
                        await _navigationService.ShowMessageAsync(
                            "Обновление",
                            exception.Message,
                            "Закрыть");
                    }
                }
            }

            // A null result means no session could be restored, so the user must sign in.
            var user = await _authService.TryRestoreSessionAsync();

            if (user is null)
            {
                await _navigationService.GoToLoginAsync();
                return;
            }

            await _navigationService.GoToMainAsync();
            // Realtime updates start only for a restored session, and only after the main page is
            // shown.
            _realtimeSessionService.Start();
        }
        catch (Exception ex)
        {
            ErrorMessage = ToUserMessage(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}

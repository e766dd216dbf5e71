/*
 * Backs the blocking update page. Its three display properties are read from the shared update
 * state that an earlier update check filled before navigating here. Install applies the stored
 * update. Retry checks again: it either keeps the user here with refreshed details or clears the
 * state and continues into login or the main page, as a launch does. Close quits the app.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalviTec.Client.Services;
using GalviTec.Client.Models;

namespace GalviTec.Client.ViewModels;

public sealed partial class UpdateRequiredViewModel : ViewModelBase
{
    private readonly UpdateState _updateState;
    private readonly IUpdateService _updateService;
    private readonly AuthService _authService;
    private readonly NavigationService _navigationService;
    private readonly IRealtimeSessionService _realtimeSessionService;

    public UpdateRequiredViewModel(
        UpdateState updateState,
        IUpdateService updateService,
        AuthService authService,
        NavigationService navigationService,
        IRealtimeSessionService realtimeSessionService)
    {
        _updateState = updateState;
        _updateService = updateService;
        _authService = authService;
        _navigationService = navigationService;
        _realtimeSessionService = realtimeSessionService;
    }

    /// <summary>
    /// These values are computed from UpdateState, not stored, so bound views see new values only
    /// after RefreshBindings raises change notifications.
    /// </summary>
    public string CurrentVersion =>
        _updateState.RequiredUpdate?.CurrentVersion.ToString() ?? string.Empty;

    public string LatestVersion =>
        _updateState.RequiredUpdate?.Release?.DisplayVersion ?? string.Empty;

    public string ReleaseNotes =>
        _updateState.RequiredUpdate?.Release?.ReleaseNotes ?? string.Empty;

    /// <summary>
    /// Needed whenever UpdateState changes while this view model is alive, as RetryAsync does after
    /// SetRequired.
    /// </summary>
    public void RefreshBindings()
    {
        OnPropertyChanged(nameof(CurrentVersion));
        OnPropertyChanged(nameof(LatestVersion));
        OnPropertyChanged(nameof(ReleaseNotes));
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Nothing happens when no required update is stored, or while another command is running.
        if (_updateState.RequiredUpdate is not { } update || IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;
            await _updateService.InstallUpdateAsync(update);
        }
        catch (Exception exception)
        {
            // The raw exception message is shown here, whereas Retry passes its exception through
            // ToUserMessage.
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RetryAsync()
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

            // A still-mandatory result keeps the user on this page, showing the newly stored
            // version and notes.
            if (update.Status == UpdateCheckStatus.Mandatory)
            {
                _updateState.SetRequired(update);
                RefreshBindings();
                return;
            }

            // Every status other than Mandatory, including Optional and error results, clears the
            // requirement and lets the user proceed.
            _updateState.Clear();
            var user = await _authService.TryRestoreSessionAsync();

            if (user is null)
            {
                await _navigationService.GoToLoginAsync();
                return;
            }

            await _navigationService.GoToMainAsync();
            _realtimeSessionService.Start();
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
    private void Close()
    {
        // Application.Current can be null, in which case the command does nothing.
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }
}

/*
 * Drives the sign-in screen. Username and Password are bound fields. The Login command validates
 * them, authenticates through the auth service, navigates to the main area and then starts the
 * realtime session. The register command only switches pages. IsBusy and ErrorMessage from the
 * base class report progress and failures to the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalviTec.Client.Services;

namespace GalviTec.Client.ViewModels;

public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly AuthService _authService;
    private readonly NavigationService _navigationService;
    private readonly IRealtimeSessionService _realtimeSessionService;

    private string username;
    private string password;

    public LoginViewModel(
        AuthService authService,
        NavigationService navigationService,
        IRealtimeSessionService realtimeSessionService)
    {
        _authService = authService;
        _navigationService = navigationService;
        _realtimeSessionService = realtimeSessionService;

        username = string.Empty;
        password = string.Empty;
    }

    public string Username
    {
        get => username;
        set => SetProperty(ref username, value);
    }

    public string Password
    {
        get => password;
        set => SetProperty(ref password, value);
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Taps made while a login is still running are dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;

        // Both fields must hold non-whitespace text; otherwise the auth service is never called.
        if (string.IsNullOrWhiteSpace(Username) ||
            string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Введите имя пользователя и пароль";
            return;
        }

        try
        {
            IsBusy = true;

            // Only the username is trimmed; the password is sent exactly as typed.
            await _authService.LoginAsync(Username.Trim(), Password);

            // The password is cleared only after authentication succeeds, so a failed attempt
            // keeps it for a retry.
            Password = string.Empty;

            await _navigationService.GoToMainAsync();
            // The realtime session starts only after navigation completes; if navigation throws,
            // Start is skipped and the error lands in ErrorMessage.
            _realtimeSessionService.Start();
        }
        catch (Exception ex)
        {
            // An ApiException's own message is shown as-is; every other exception becomes a
            // generic wrong login or password text.
            ErrorMessage = ex is ApiException
                ? ex.Message
                : "Неверный логин или пароль";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task GoToRegisterAsync()
    {
        return _navigationService.GoToRegisterAsync();
    }
}

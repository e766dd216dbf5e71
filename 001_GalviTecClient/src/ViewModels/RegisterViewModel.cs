/*
 * Runs account creation. Four bound fields are validated in order, then the auth service registers
 * the user with an invite code. On success a dialog is shown before the app returns to the login
 * page. Only the first failed check is reported through ErrorMessage. SuccessMessage is set only
 * after the service call succeeds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalviTec.Client.Services;

namespace GalviTec.Client.ViewModels;

public sealed partial class RegisterViewModel : ViewModelBase
{
    private readonly AuthService _authService;
    private readonly NavigationService _navigationService;

    private string username;
    private string password;
    private string confirmPassword;
    private string inviteCode;
    private string? successMessage;

    public RegisterViewModel(AuthService authService, NavigationService navigationService)
    {
        _authService = authService;
        _navigationService = navigationService;

        username = string.Empty;
        password = string.Empty;
        confirmPassword = string.Empty;
        inviteCode = string.Empty;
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

    public string ConfirmPassword
    {
        get => confirmPassword;
        set => SetProperty(ref confirmPassword, value);
    }

    public string InviteCode
    {
        get => inviteCode;
        set => SetProperty(ref inviteCode, value);
    }

    public string? SuccessMessage
    {
        get => successMessage;
        set => SetProperty(ref successMessage, value);
    }

    [RelayCommand]
    private async Task RegisterAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Both messages are cleared first so a result from an earlier attempt doesn't stay
        // visible.
        ErrorMessage = null;
        SuccessMessage = null;

        if (string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = "Введите имя пользователя";
            return;
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Введите пароль";
            return;
        }

        // This is an exact ordinal comparison without trimming, so "abc" and "abc " count as a
        // mismatch.
        if (Password != ConfirmPassword)
        {
            ErrorMessage = "Пароли не совпадают";
            return;
        }

        if (string.IsNullOrWhiteSpace(InviteCode))
        {
            ErrorMessage = "Введите инвайт-код";
            return;
        }

        try
        {
            IsBusy = true;

            // Username and invite code are trimmed but the password is not, so leading or trailing
            // spaces become part of it.
            await _authService.RegisterAsync(
                Username.Trim(),
                Password,
                InviteCode.Trim());

            // The password fields and invite code are wiped once the account exists; Username is
            // kept. On failure every field keeps its value for another attempt.
            Password = string.Empty;
            ConfirmPassword = string.Empty;
            InviteCode = string.Empty;

            SuccessMessage = "Аккаунт создан. Теперь можно войти.";

            await _navigationService.ShowMessageAsync(
                "Регистрация",
                SuccessMessage,
                "Войти");

            // Navigation waits until the user closes the success dialog.
            await _navigationService.GoToLoginAsync();
        }
        catch (Exception ex)
        {
            // Any failure lands here, including failures from the dialog or from navigation after
            // a successful registration.
            ErrorMessage = ToUserMessage(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}

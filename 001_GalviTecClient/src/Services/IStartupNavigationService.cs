/*
 * Startup navigation to the login, main or required-update screens, plus a message dialog and a
 * confirmation dialog whose answer is a bool.
 */
namespace GalviTec.Client.Services;

public interface IStartupNavigationService
{
    Task GoToLoginAsync();

    Task GoToMainAsync();

    Task GoToRequiredUpdateAsync();

    Task ShowMessageAsync(
        string title,
        string message,
        string cancel);

    Task<bool> ShowConfirmationAsync(
        string title,
        string message,
        string accept,
        string cancel);
}

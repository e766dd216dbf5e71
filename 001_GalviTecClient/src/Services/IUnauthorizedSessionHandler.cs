/*
 * Handles a lost authorization, navigating to login unless told not to.
 */
namespace GalviTec.Client.Services;

public interface IUnauthorizedSessionHandler
{
    Task HandleAsync(bool navigateToLogin = true);
}

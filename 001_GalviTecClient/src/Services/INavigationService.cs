namespace GalviTec.Client.Services;

public interface INavigationService
{
    Task GoToLoginAsync();

    Task GoToRegisterAsync();

    Task GoToChatsAsync();

    Task GoToUsersAsync();

    Task GoToAdminAsync();

    Task GoToProfileAsync();
}

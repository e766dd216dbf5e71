/*
 * Fetches the user list as a GET on api/users through the shared ApiClient and returns the
 * deserialized array as is. The caller's cancellation token goes straight to the request.
 */
using GalviTec.Client.Dtos;

namespace GalviTec.Client.Services;

public sealed class UserService
{
    private readonly ApiClient apiClient;

    public UserService(ApiClient apiClient)
    {
        this.apiClient = apiClient;
    }

    /// <summary>
    /// Everyone but the signed-in user.
    /// </summary>
    public Task<UserListItemResponse[]> GetUsersAsync(CancellationToken cancellationToken = default) =>
        apiClient.SendAsync<UserListItemResponse[]>(HttpMethod.Get, "api/users", cancellationToken: cancellationToken);
}

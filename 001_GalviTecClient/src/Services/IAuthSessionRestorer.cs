/*
 * Tries to restore a saved login, yielding the user or null.
 */
using GalviTec.Client.Dtos;

namespace GalviTec.Client.Services;

public interface IAuthSessionRestorer
{
    Task<UserResponse?> TryRestoreSessionAsync(
        CancellationToken cancellationToken = default);
}

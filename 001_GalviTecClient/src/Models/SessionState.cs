/*
 * Holds the signed-in user, and authentication means a user is present. Setting and clearing both
 * raise CurrentUserChanged, even when the value is unchanged.
 */
using GalviTec.Client.Dtos;

namespace GalviTec.Client.Models;

public sealed class SessionState
{
    public UserResponse? CurrentUser { get; private set; }

    public bool IsAuthenticated => CurrentUser is not null;

    public event EventHandler? CurrentUserChanged;

    public void SetCurrentUser(UserResponse user)
    {
        CurrentUser = user;
        CurrentUserChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        CurrentUser = null;
        CurrentUserChanged?.Invoke(this, EventArgs.Empty);
    }
}

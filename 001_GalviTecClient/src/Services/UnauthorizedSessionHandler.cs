using GalviTec.Client.Models;

namespace GalviTec.Client.Services;

/// <summary>
/// Ends a session the server no longer accepts: tokens and user cleared, realtime stopped, and the
/// sign-in page shown.
/// </summary>
public sealed class UnauthorizedSessionHandler : IUnauthorizedSessionHandler
{
    private readonly ITokenRefreshService tokenRefreshService;
    private readonly SessionState sessionState;
    private readonly IServiceProvider serviceProvider;

    public UnauthorizedSessionHandler(ITokenRefreshService tokenRefreshService, SessionState sessionState, IServiceProvider serviceProvider)
    {
        this.tokenRefreshService = tokenRefreshService;
        this.sessionState = sessionState;
        this.serviceProvider = serviceProvider;
    }

    public async Task HandleAsync(bool navigateToLogin = true)
    {
        // Several requests can fail together; only the first one that ends a signed-in session navigates.
        var wasSignedIn = sessionState.IsAuthenticated;
        await tokenRefreshService.ClearSessionAsync();
        sessionState.Clear();
        // Resolved here: the realtime session's services send requests through this handler.
        await serviceProvider.GetRequiredService<IRealtimeSessionService>().StopAsync();

        if (navigateToLogin && wasSignedIn)
        {
            await MainThread.InvokeOnMainThreadAsync(serviceProvider.GetRequiredService<NavigationService>().GoToLoginAsync);
        }
    }
}

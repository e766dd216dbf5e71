/*
 * Switches the app's first window between the sign-in page, the registration page and the tabbed
 * AppShell, taking pages from the service provider. Sign-in and registration replace the window's
 * root page, or open a new window when none exists. The other moves use Shell routes, and the
 * users, admin and profile moves first make sure an AppShell is the root.
 */
using GalviTec.Client.Services;
using GalviTec.Client.Views;

namespace GalviTec.Client.Presentation.Services;

public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task GoToLoginAsync()
    {
        var loginPage = _serviceProvider.GetRequiredService<LoginPage>();

        if (Application.Current is null)
        {
            return;
        }

        if (Application.Current.Windows.Count == 0)
        {
            // With no window yet, the sign-in page gets a new window of its own, wrapped in a
            // NavigationPage so later pages can be pushed on top of it.
            Application.Current.OpenWindow(new Window(new NavigationPage(loginPage)));
            return;
        }

        Application.Current.Windows[0].Page = new NavigationPage(loginPage);
        await Task.Yield();
    }

    public async Task GoToRegisterAsync()
    {
        if (Shell.Current is not null)
        {
            // Inside a shell, registration is a relative route pushed onto the current stack
            // rather than a swap of the root page.
            await Shell.Current.GoToAsync(nameof(RegisterPage));
            return;
        }

        var registerPage = _serviceProvider.GetRequiredService<RegisterPage>();

        if (Application.Current is null)
        {
            return;
        }

        if (Application.Current.Windows.Count == 0)
        {
            // Outside a shell the registration page becomes the root with no NavigationPage around
            // it.
            Application.Current.OpenWindow(new Window(registerPage));
            return;
        }

        Application.Current.Windows[0].Page = registerPage;
        await Task.Yield();
    }

    public async Task GoToChatsAsync()
    {
        if (Application.Current?.Windows.Count > 0)
        {
            // A new AppShell is built here even when one is already showing, and the yield falls
            // between the swap and the Shell.Current check.
            Application.Current.Windows[0].Page = new AppShell();
            await Task.Yield();
        }

        if (Shell.Current is not null)
        {
            await Shell.Current.GoToAsync($"//{nameof(ChatsPage)}");
        }
    }

    public async Task GoToUsersAsync()
    {
        await EnsureShellAsync();

        if (Shell.Current is not null)
        {
            await Shell.Current.GoToAsync($"//{nameof(UsersPage)}");
        }
    }

    public async Task GoToAdminAsync()
    {
        await EnsureShellAsync();

        if (Shell.Current is not null)
        {
            await Shell.Current.GoToAsync($"//{nameof(AdminPage)}");
        }
    }

    public async Task GoToProfileAsync()
    {
        await EnsureShellAsync();

        if (Shell.Current is not null)
        {
            await Shell.Current.GoToAsync($"//{nameof(ProfilePage)}");
        }
    }

    private async Task EnsureShellAsync()
    {
        // Swaps only when the root isn't already an AppShell, so repeated tab moves keep the
        // existing shell and its navigation state.
        if (Application.Current?.Windows.Count > 0 && Application.Current.Windows[0].Page is not AppShell)
        {
            Application.Current.Windows[0].Page = new AppShell();
            await Task.Yield();
        }
    }
}

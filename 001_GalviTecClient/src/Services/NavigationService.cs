/*
 * Moves the app between the sign-in and registration pages, the shell's tabs, a single chat and a
 * blocking update page, and shows alerts on the first window's root page. Outside a shell the root
 * page is replaced directly. Inside one, pages are pushed by route, or the stack is reset with a
 * leading //. Several members assume Application.Current has at least one window.
 */
using GalviTec.Client.ViewModels;
using GalviTec.Client.Views;

namespace GalviTec.Client.Services;

public sealed class NavigationService : INavigationService, IStartupNavigationService
{
    private readonly IServiceProvider serviceProvider;

    public NavigationService(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public async Task GoToLoginAsync()
    {
        if (Shell.Current is null)
        {
            // CreateLoginPage runs before the assignment, so it still sees the registration page
            // as the current root.
            Application.Current!.Windows[0].Page = new NavigationPage(CreateLoginPage());
            return;
        }

        await Shell.Current.GoToAsync(nameof(LoginPage));
    }

    public async Task GoToRegisterAsync()
    {
        if (Shell.Current is null)
        {
            Application.Current!.Windows[0].Page = new NavigationPage(serviceProvider.GetRequiredService<RegisterPage>());
            return;
        }

        await Shell.Current.GoToAsync(nameof(RegisterPage));
    }

    public async Task GoToChatsAsync()
    {
        if (Application.Current?.Windows.Count > 0)
        {
            // Unlike the users, admin and profile moves below, which do nothing without a shell,
            // this always installs a fresh AppShell first.
            Application.Current.Windows[0].Page = new AppShell();
        }

        if (Shell.Current is not null)
        {
            await Shell.Current.GoToAsync($"//{nameof(ChatsPage)}");
        }
    }

    public Task GoToUsersAsync() =>
        Shell.Current?.GoToAsync($"//{nameof(UsersPage)}") ?? Task.CompletedTask;

    public Task GoToAdminAsync() =>
        Shell.Current?.GoToAsync($"//{nameof(AdminPage)}") ?? Task.CompletedTask;

    public Task GoToProfileAsync() =>
        Shell.Current?.GoToAsync($"//{nameof(ProfilePage)}") ?? Task.CompletedTask;

    public Task GoToMainAsync() => GoToChatsAsync();

    /// <summary>
    /// The title is escaped so characters such as &amp; or spaces can't break the query, e.g. chat
    /// 7 titled "A&amp;B" gives ChatPage?chatId=7&amp;title=A%26B.
    /// </summary>
    public Task GoToChatAsync(long chatId, string title) =>
        Shell.Current?.GoToAsync($"{nameof(ChatPage)}?chatId={chatId}&title={Uri.EscapeDataString(title)}") ?? Task.CompletedTask;

    /// <summary>
    /// The required-update page replaces the whole window, so nothing else can be reached.
    /// </summary>
    public Task GoToRequiredUpdateAsync()
    {
        Application.Current!.Windows[0].Page = serviceProvider.GetRequiredService<UpdateRequiredPage>();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Alerts go through the window's root page, whatever page is on top of it.
    /// </summary>
    public Task ShowMessageAsync(string title, string message, string cancel) =>
        CurrentPage.DisplayAlertAsync(title, message, cancel);

    /// <summary>
    /// Resolves to true when the accept button is chosen.
    /// </summary>
    public Task<bool> ShowConfirmationAsync(string title, string message, string accept, string cancel) =>
        CurrentPage.DisplayAlertAsync(title, message, accept, cancel);

    /// <summary>
    /// A name just registered stays filled in on the sign-in page.
    /// </summary>
    private LoginPage CreateLoginPage()
    {
        var loginPage = serviceProvider.GetRequiredService<LoginPage>();
        // Matches only when registration was reached outside a shell, since that path wraps it in
        // a NavigationPage. Under a shell the root is AppShell and no name is carried over.
        if (CurrentPage is NavigationPage { CurrentPage.BindingContext: RegisterViewModel registration } &&
            loginPage.BindingContext is LoginViewModel login)
        {
            login.Username = registration.Username;
        }

        return loginPage;
    }

    private static Page CurrentPage => Application.Current!.Windows[0].Page!;
}

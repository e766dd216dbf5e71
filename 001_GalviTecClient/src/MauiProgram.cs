using GalviTec.Client.Configuration;
using GalviTec.Client.Models;
using GalviTec.Client.Services;
using GalviTec.Client.ViewModels;
using GalviTec.Client.Views;

namespace GalviTec.Client;

public static class MauiProgram
{
    /// <summary>
    /// The head adds or replaces services through configureServices; the host's own ones
    /// (ISecureStorage, IAppUpdateInstaller) come from it.
    /// </summary>
    public static MauiApp CreateMauiApp(Action<IServiceCollection>? configureServices = null)
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        var services = builder.Services;

        services.AddSingleton(_ => new ServerOptions());
        services.AddSingleton(new RealtimeOptions());
        services.AddSingleton(provider => new HttpClient
        {
            BaseAddress = new Uri(provider.GetRequiredService<ServerOptions>().BaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        });

        services.AddSingleton<SessionState>();
        services.AddSingleton<UpdateState>();
        services.AddSingleton<ActiveChatState>();

        services.AddSingleton<ITokenStorageService, TokenStorageService>();
        services.AddSingleton<ITokenRefreshService, TokenRefreshService>();
        services.AddSingleton<IUnauthorizedSessionHandler, UnauthorizedSessionHandler>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<IAuthSessionRestorer>(provider => provider.GetRequiredService<AuthService>());
        services.AddSingleton<UserService>();
        services.AddSingleton<ChatService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<INavigationService>(provider => provider.GetRequiredService<NavigationService>());
        services.AddSingleton<IStartupNavigationService>(provider => provider.GetRequiredService<NavigationService>());

        services.AddSingleton<SignalRService>();
        services.AddSingleton<IRealtimeConnection>(provider => provider.GetRequiredService<SignalRService>());
        services.AddSingleton<IRealtimeSessionService, RealtimeSessionService>();
        services.AddSingleton<IIncomingMessageDeliveryService, IncomingMessageDeliveryService>();
        services.AddTransient<ChatReceiptCoordinator>();
        services.AddSingleton<TypingCoordinator>();

        services.AddTransient<StartupViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<RegisterViewModel>();
        services.AddTransient<ChatsViewModel>();
        services.AddTransient<UsersViewModel>();
        services.AddTransient<ChatPageViewModel>();
        services.AddTransient<ProfileViewModel>();
        services.AddTransient<UpdateRequiredViewModel>();

        services.AddTransient<StartupPage>();
        services.AddTransient<LoginPage>();
        services.AddTransient<RegisterPage>();
        services.AddTransient<ChatsPage>();
        services.AddTransient<UsersPage>();
        services.AddTransient<ChatPage>();
        services.AddTransient<ProfilePage>();
        services.AddTransient<UpdateRequiredPage>();
        services.AddTransient<AdminPage>();

        Routing.RegisterRoute(nameof(ChatPage), typeof(ChatPage));
        Routing.RegisterRoute(nameof(LoginPage), typeof(LoginPage));
        Routing.RegisterRoute(nameof(RegisterPage), typeof(RegisterPage));

#if WINDOWS
        services.AddSingleton(SecureStorage.Default);
        services.AddSingleton<IAppUpdateInstaller, WinUI.PackagedAppUpdateInstaller>();
#endif
        configureServices?.Invoke(services);
        return builder.Build();
    }
}

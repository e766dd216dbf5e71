using GalviTec.Client.Models;
using GalviTec.Client.Views;

namespace GalviTec.Client;

public partial class App : Application
{
    private readonly IServiceProvider serviceProvider;

    public App(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        this.serviceProvider = serviceProvider;
    }

    /// <summary>
    /// The window starts on the start-up page; its activation tells the chats whether the app is in front.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(serviceProvider.GetRequiredService<StartupPage>());
        var activeChatState = serviceProvider.GetRequiredService<ActiveChatState>();
        window.Activated += (_, _) => activeChatState.SetForeground(true);
        window.Deactivated += (_, _) => activeChatState.SetForeground(false);
        return window;
    }
}

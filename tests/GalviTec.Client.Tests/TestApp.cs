extern alias server;

using System.Net.Http.Json;
using GalviTec.Client.Configuration;
using GalviTec.Client.Dtos;
using GalviTec.Client.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using ServerApp = server::GalviTec.Server.ServerApp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalviTec.Client.Tests;

/// <summary>
/// A server stand-in on a free loopback port and the client app on its host stand-in, as a new user
/// would start them.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    private int inviteCount;

    private TestApp(WebApplication server, string baseUrl)
    {
        Server = server;
        BaseUrl = baseUrl;
        Http = new HttpClient { BaseAddress = new Uri(baseUrl + "/") };
    }

    public WebApplication Server { get; }

    public string BaseUrl { get; }

    public HttpClient Http { get; }

    public IConfiguration Settings => Server.Configuration;

    public ClientHost Host { get; private set; } = null!;

    public StringWriter Output { get; } = new();

    public string Storage { get; } = Directory.CreateTempSubdirectory("galvitec-client-tests").FullName;

    public static async Task<TestApp> StartServerAsync(params string[] settings)
    {
        var server = ServerApp.Build(["--urls", "http://127.0.0.1:0", .. settings]);
        await server.StartAsync();
        var address = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new TestApp(server, address);
    }

    public static async Task<TestApp> StartAsync(params string[] settings)
    {
        var app = await StartServerAsync(settings);
        await app.StartClientAsync();
        return app;
    }

    /// <summary>
    /// Starts the app; an app started before is stopped first, as when the user restarts it.
    /// </summary>
    public async Task StartClientAsync(Action<IServiceCollection>? configureServices = null)
    {
        await StopClientAsync();
        Host = new ClientHost(Output);
        await Host.StartAsync(Storage, services =>
        {
            services.AddSingleton(new ServerOptions(BaseUrl));
            configureServices?.Invoke(services);
        });
    }

    public T Get<T>()
        where T : notnull => Host.App.Services.GetRequiredService<T>();

    public Task<string> RunAsync(string command) => Host.RunAsync(command);

    /// <summary>
    /// Runs the commands, then waits until the screen shows the text.
    /// </summary>
    public async Task<string> ExpectAsync(string text, params string[] commands)
    {
        foreach (var command in commands)
        {
            await RunAsync(command);
        }

        var screen = string.Empty;
        for (var attempt = 0; attempt < 300; attempt++)
        {
            screen = await RunAsync("show");
            if (screen.Contains(text, StringComparison.Ordinal))
            {
                return screen;
            }

            await Task.Delay(100);
        }

        throw new Xunit.Sdk.XunitException($"«{text}» did not appear. The screen:\n{screen}\nOutput:\n{Output}");
    }

    /// <summary>
    /// Registers a user through the server's API with a fresh one-time invite.
    /// </summary>
    public async Task<UserResponse> RegisterAsync(string username, string password = "secret")
    {
        var invite = NewInvite();
        using var response = await Http.PostAsJsonAsync("api/auth/register", new RegisterRequest(username, password, invite));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<UserResponse>())!;
    }

    public string NewInvite()
    {
        var invite = $"INVITE{++inviteCount}";
        Settings["Invites"] = string.Join(',', Settings["Invites"], invite);
        return invite;
    }

    public async Task SignInAsync(string username, string password = "secret")
    {
        await ExpectAsync("LoginButton");
        await ExpectAsync("ChatsCollection", $"type LoginUsernameEntry {username}", $"type LoginPasswordEntry {password}", "tap LoginButton");
        await Eventually(() => Get<GalviTec.Client.Services.SignalRService>().IsConnected);
    }

    public static async Task Eventually(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 300 && !condition(); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    public async Task StopClientAsync()
    {
        if (Host is not null)
        {
            await Host.InvokeAsync(() => Get<GalviTec.Client.Services.IRealtimeSessionService>().StopAsync().ContinueWith(_ => true));
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopClientAsync();
        await Server.StopAsync();
        await Server.DisposeAsync();
        Http.Dispose();
        Directory.Delete(Storage, recursive: true);
    }
}

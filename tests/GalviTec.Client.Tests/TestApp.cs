/*
 * Runs the real server in-process on a loopback port chosen at start, and drives the client host
 * through text commands that return the screen as text. StartServerAsync must come before
 * StartClientAsync, because the client is given the server's address; StartAsync does both. Tests
 * poll the screen with ExpectAsync, or any condition with Eventually, and each gives up after 300
 * tries 100 ms apart, about 30 seconds. Middleware added at server start records chat hub requests
 * while they run, so ReconnectAsync can abort them. The client's storage folder outlives client
 * restarts until disposal.
 */
extern alias server;

using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net.Http.Json;
using GalviTec.Client.Configuration;
using GalviTec.Client.Dtos;
using GalviTec.Client.Host;
using GalviTec.Client.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.ApplicationModel;
using ServerApp = server::GalviTec.Server.ServerApp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalviTec.Client.Tests;

/// <summary>
/// A server stand-in on a free loopback port and the client app on its host stand-in, as a new user
/// would start them.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    /// <summary>
    /// Holds chat hub requests that are still running: a key is added when such a request enters
    /// the pipeline and removed when it leaves, so only open connections are ever cut.
    /// </summary>
    private readonly ConcurrentDictionary<HttpContext, bool> liveConnections = new();
    /// <summary>
    /// Counter behind NewInvite; it only goes up, so every invite from one TestApp has a different
    /// code.
    /// </summary>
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

    /// <summary>
    /// Null until StartClientAsync first runs; StopClientAsync checks for that.
    /// </summary>
    public ClientHost Host { get; private set; } = null!;

    public StringWriter Output { get; } = new();

    /// <summary>
    /// One temporary folder for the whole TestApp is passed to every client start, so data saved by
    /// one run is still there after a restart; DisposeAsync deletes it.
    /// </summary>
    public string Storage { get; } = Directory.CreateTempSubdirectory("galvitec-client-tests").FullName;

    public static async Task<TestApp> StartServerAsync(params string[] settings)
    {
        // Port 0 lets the operating system pick a free port, which is read back after start below.
        var server = ServerApp.Build(["--urls", "http://127.0.0.1:0", .. settings]);
        // Captured by the middleware and read only when a request arrives; it is assigned on
        // return, once the server is listening and its address is known.
        TestApp? app = null;
        server.Use(async (context, next) =>
        {
            // The live connections are kept while they last, so that a test can cut them.
            var isLive = context.Request.Path == "/hubs/chat" && app!.liveConnections.TryAdd(context, true);
            try
            {
                await next(context);
            }
            finally
            {
                // The removal sits in finally, so an aborted or failing hub request still leaves
                // the dictionary.
                if (isLive)
                {
                    app!.liveConnections.TryRemove(context, out _);
                }
            }
        });
        await server.StartAsync();
        var address = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return app = new TestApp(server, address);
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
        // Stopping first ends the previous host's realtime session before a new host is built over
        // the same Storage.
        await StopClientAsync();
        Host = new ClientHost(Output);
        await Host.StartAsync(Storage, services =>
        {
            // Registered before the test's own configuration, so a test that registers its own
            // ServerOptions gets that one resolved.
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

        // Kept outside the loop so that the failure message shows the last screen seen.
        var screen = string.Empty;
        // 300 tries with 100 ms pauses wait about 30 seconds, plus the time each show command
        // takes.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            screen = await RunAsync("show");
            // The match is ordinal, so the text must appear exactly, with the same case.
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
        // The counter goes up before use, so the first code is INVITE1, then INVITE2.
        var invite = $"INVITE{++inviteCount}";
        // Appends to the server's live configuration, so earlier invites stay listed; when no
        // Invites key exists, string.Join treats the null as empty and the value becomes
        // ",INVITE1".
        Settings["Invites"] = string.Join(',', Settings["Invites"], invite);
        return invite;
    }

    public async Task SignInAsync(string username, string password = "secret")
    {
        // Waits for the sign-in page first, so typing does not begin while an earlier page is
        // still shown.
        await ExpectAsync("LoginButton");
        await ExpectAsync("ChatsCollection", $"type LoginUsernameEntry {username}", $"type LoginPasswordEntry {password}", "tap LoginButton");
        // Seeing the chat list is not enough; the method also waits until the SignalR service
        // reports a connection.
        await Eventually(() => Get<GalviTec.Client.Services.SignalRService>().IsConnected);
    }

    public static async Task Eventually(Func<bool> condition)
    {
        // The condition is checked before each pause and once more in the assertion, so a
        // condition that turns true on the last try still passes.
        for (var attempt = 0; attempt < 300 && !condition(); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    /// <summary>
    /// Cuts the live connections, as a lost network does, and waits until the shown page's list has
    /// been reloaded after the app reconnected; a real screen takes every change of it only on the
    /// main thread.
    /// </summary>
    public async Task ReconnectAsync<T>(Func<T, INotifyCollectionChanged> list)
        where T : ViewModelBase
    {
        // The page and its BindingContext are read through Host.InvokeAsync; T must match the
        // shown page's view model, or the cast throws.
        var viewModel = await Host.InvokeAsync(() => (T)Host.CurrentPage!.BindingContext);
        var changes = new ConcurrentQueue<(NotifyCollectionChangedAction Action, bool OnMainThread)>();
        // Subscribing before the connections are cut ensures the reload's Reset is not missed;
        // each change records whether it arrived on the main thread.
        list(viewModel).CollectionChanged += (_, change) => changes.Enqueue((change.Action, MainThread.IsMainThread));
        // ConcurrentDictionary.Keys is a snapshot, so entries removed by the middleware during the
        // aborts do not disturb the loop.
        foreach (var connection in liveConnections.Keys)
        {
            connection.Abort();
        }

        // Ends only when a Reset has been seen and the view model is no longer busy, so a reload
        // that is still running does not count.
        await Eventually(() => changes.Any(change => change.Action == NotifyCollectionChangedAction.Reset) && !viewModel.IsBusy);
        Assert.All(changes, change => Assert.True(change.OnMainThread));
    }

    public async Task StopClientAsync()
    {
        if (Host is not null)
        {
            // ContinueWith yields true whether StopAsync succeeded or failed, so a session that
            // cannot stop cleanly does not fail the test or its disposal.
            await Host.InvokeAsync(() => Get<GalviTec.Client.Services.IRealtimeSessionService>().StopAsync().ContinueWith(_ => true));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The client is stopped before the server, and Storage is deleted only after both are
        // down.
        await StopClientAsync();
        await Server.StopAsync();
        await Server.DisposeAsync();
        Http.Dispose();
        Directory.Delete(Storage, recursive: true);
    }
}

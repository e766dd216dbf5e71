// Stand-in for the GalviTec server: the HTTP routes, token sign-in and the SignalR hub of the contract.
using System.Security.Claims;
using System.Text.Encodings.Web;
using GalviTec.Client.Dtos;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace GalviTec.Server;

public static class ServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.AddSingleton<ChatStore>();
        builder.Services.AddAuthentication(TokenAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>(TokenAuthenticationHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        builder.Services.AddSignalR();

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (ApiProblem problem)
            {
                context.Response.StatusCode = problem.StatusCode;
                await context.Response.WriteAsJsonAsync(new { message = problem.Message });
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();

        var store = app.Services.GetRequiredService<ChatStore>();
        var hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();

        app.MapPost("/api/auth/register", (RegisterRequest request) => Results.Created("/api/users/me", store.Register(request)));
        app.MapPost("/api/auth/login", (LoginRequest request) => store.Login(request));
        app.MapPost("/api/auth/refresh", (RefreshTokenRequest request) => store.Refresh(request.RefreshToken));
        app.MapPost("/api/auth/logout", (LogoutRequest request) =>
        {
            store.Logout(request.RefreshToken);
            return Results.NoContent();
        });
        app.MapGet("/api/releases/windows", () => ReadRelease(app.Configuration.GetSection("Release")) is { } release
            ? Results.Ok(release)
            : Results.NotFound(new { message = "Сведения о выпуске для Windows не опубликованы" }));

        var api = app.MapGroup("/api").RequireAuthorization();
        api.MapGet("/users/me", (ClaimsPrincipal user) => store.GetUser(UserId(user)));
        api.MapGet("/users", (ClaimsPrincipal user) => store.GetUsers(UserId(user)));
        api.MapGet("/chats", (ClaimsPrincipal user) => store.GetChats(UserId(user)));
        api.MapPost("/chats/direct", (ClaimsPrincipal user, CreateDirectChatRequest request) => store.OpenDirectChat(UserId(user), request.UserId));
        api.MapGet("/chats/{chatId:long}/messages", (ClaimsPrincipal user, long chatId, int? limit, long? beforeMessageId) =>
            store.GetMessages(UserId(user), chatId, limit ?? 50, beforeMessageId));
        api.MapPost("/chats/{chatId:long}/messages", async (ClaimsPrincipal user, long chatId, SendMessageRequest request) =>
        {
            var (message, created) = store.Send(UserId(user), chatId, request);
            if (created)
            {
                await PushAsync(chatId, "MessageCreated", message);
            }

            return message;
        });
        api.MapPost("/chats/{chatId:long}/delivered", (ClaimsPrincipal user, long chatId, UpdateReceiptRequest request) =>
            MarkAsync(UserId(user), chatId, request.ThroughMessageId, read: false));
        api.MapPost("/chats/{chatId:long}/read", (ClaimsPrincipal user, long chatId, UpdateReceiptRequest request) =>
            MarkAsync(UserId(user), chatId, request.ThroughMessageId, read: true));

        app.MapHub<ChatHub>("/hubs/chat").RequireAuthorization();
        return app;

        async Task<IResult> MarkAsync(int userId, long chatId, long throughMessageId, bool read)
        {
            if (store.MarkReceipt(userId, chatId, throughMessageId, read) is { } receipt)
            {
                await PushAsync(chatId, read ? "MessagesRead" : "MessagesDelivered", receipt);
            }

            return Results.NoContent();
        }

        // The event goes to both members, then each member gets the chat as they see it.
        async Task PushAsync(long chatId, string method, object payload)
        {
            var views = store.ViewsOf(chatId);
            await hub.Clients.Users(views.Select(view => view.UserId.ToString()).ToArray()).SendAsync(method, payload);
            foreach (var (userId, chat) in views)
            {
                await hub.Clients.User(userId.ToString()).SendAsync("ChatUpdated", chat);
            }
        }
    }

    public static int UserId(ClaimsPrincipal user) => int.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private static WindowsReleaseManifestResponse? ReadRelease(IConfigurationSection section) =>
        section["PackageVersion"] is not { } packageVersion
            ? null
            : new WindowsReleaseManifestResponse(
                section["Platform"] ?? "windows",
                section["DisplayVersion"] ?? packageVersion,
                packageVersion,
                section["MinimumSupportedPackageVersion"] ?? "0.0.0.0",
                section.GetValue("Mandatory", false),
                section["AppInstallerUrl"] ?? string.Empty,
                section["PackageUrl"] ?? string.Empty,
                section["Sha256"] ?? string.Empty,
                section.GetValue("PublishedAtUtc", DateTime.UnixEpoch),
                section["ReleaseNotes"] ?? string.Empty);
}

[Authorize]
public sealed class ChatHub(ChatStore store) : Hub
{
    private int CurrentUserId => ServerApp.UserId(Context.User!);

    public override async Task OnConnectedAsync()
    {
        if (store.ChangeConnections(CurrentUserId, +1) is { } presence)
        {
            await Clients.All.SendAsync("PresenceChanged", presence);
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (store.ChangeConnections(CurrentUserId, -1) is { } presence)
        {
            await Clients.All.SendAsync("PresenceChanged", presence);
        }
    }

    public Task SetTyping(long chatId, bool isTyping)
    {
        int otherUserId;
        try
        {
            otherUserId = store.OtherMember(CurrentUserId, chatId);
        }
        catch (ApiProblem problem)
        {
            throw new HubException(problem.Message);
        }

        return Clients.User(otherUserId.ToString()).SendAsync("TypingChanged", new TypingChangedResponse(chatId, CurrentUserId, isTyping));
    }
}

/// <summary>
/// Opaque bearer tokens: the Authorization header, or access_token in the query for the hub.
/// </summary>
public sealed class TokenAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    ChatStore store) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "GalviTecToken";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : Request.Query["access_token"].ToString();
        if (store.ResolveAccessToken(token) is not { } userId)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId.ToString())], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}

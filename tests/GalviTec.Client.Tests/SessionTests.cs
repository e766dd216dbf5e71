/*
 * Tests of sign-in, registration, saved sessions and token lifetime. They drive the client with
 * the same text commands and check both the screen and SessionState, ITokenStorageService and
 * SignalRService. Some tests call the server directly through app.Http to create a state the
 * client must then meet, such as an invite already used or a refresh token already revoked. Token
 * expiry comes from passing --AccessTokenSeconds=1 and waiting 1.5 s. AssertSignedOutAsync gathers
 * the checks for a complete sign-out.
 */
using System.Net;
using System.Net.Http.Json;
using GalviTec.Client.Dtos;
using GalviTec.Client.Models;
using GalviTec.Client.Services;
using static GalviTec.Client.Tests.TestApp;

namespace GalviTec.Client.Tests;

public sealed class SessionTests
{
    [Fact]
    public async Task SignInOpensChatsWithUserAndRealtime()
    {
        await using var app = await TestApp.StartAsync();
        await app.RegisterAsync("anna");

        await app.SignInAsync("anna");

        Assert.Equal("anna", app.Get<SessionState>().CurrentUser?.Username);
        await Eventually(() => app.Get<SignalRService>().IsConnected);
    }

    [Fact]
    public async Task SignInRefusesEmptyFieldsAndWrongPassword()
    {
        await using var app = await TestApp.StartAsync();
        await app.RegisterAsync("anna");
        // Waits for the sign-in page before typing into it.
        await app.ExpectAsync("LoginButton");

        // Only the username is filled, so sign-in is refused with the empty-fields message and no
        // access token is stored.
        await app.ExpectAsync("Введите имя пользователя и пароль", "type LoginUsernameEntry anna", "tap LoginButton");
        Assert.Null(await app.Get<ITokenStorageService>().GetAccessTokenAsync());

        // With a wrong password the server's refusal must be shown and no current user set.
        await app.ExpectAsync("Неверное имя пользователя или пароль", "type LoginPasswordEntry wrong", "tap LoginButton");
        Assert.Null(app.Get<SessionState>().CurrentUser);
    }

    [Fact]
    public async Task RegisterChecksFieldsInOrderThenShowsDialogAndSignIn()
    {
        await using var app = await TestApp.StartAsync();
        var invite = app.NewInvite();
        await app.ExpectAsync("LoginButton");
        await app.ExpectAsync("RegisterButton", "tap GoToRegisterButton");

        // Each step fills one more field. The errors must therefore come in order: username,
        // password, mismatch, invite.
        await app.ExpectAsync("Введите имя пользователя", "tap RegisterButton");
        await app.ExpectAsync("Введите пароль", "type RegisterUsernameEntry boris", "tap RegisterButton");
        await app.ExpectAsync("Пароли не совпадают", "type RegisterPasswordEntry secret", "type RegisterConfirmPasswordEntry other", "tap RegisterButton");
        await app.ExpectAsync("Введите инвайт-код", "type RegisterConfirmPasswordEntry secret", "tap RegisterButton");
        var dialog = await app.ExpectAsync("Диалог: Регистрация", $"type RegisterInviteCodeEntry {invite}", "tap RegisterButton");
        Assert.Contains("Аккаунт создан. Теперь можно войти.", dialog);

        // Dismissing the dialog with "no" must land on sign-in with boris already in the username
        // field.
        var signIn = await app.ExpectAsync("LoginButton", "no");
        Assert.Contains("[LoginUsernameEntry] Username: boris", signIn);
        await app.SignInAsync("boris");
    }

    [Fact]
    public async Task RegisterWithUsedInviteShowsServerMessage()
    {
        await using var app = await TestApp.StartAsync();
        var invite = app.NewInvite();
        // Anna uses the invite first through the API; the empty using block only disposes the
        // response.
        using (await app.Http.PostAsJsonAsync("api/auth/register", new RegisterRequest("anna", "secret", invite)))
        {
        }

        await app.ExpectAsync("LoginButton");
        await app.ExpectAsync("RegisterButton", "tap GoToRegisterButton");
        // The server's message for a used invite must be shown to the user as it is.
        await app.ExpectAsync(
            "Инвайт-код недействителен или уже использован",
            "type RegisterUsernameEntry boris", "type RegisterPasswordEntry secret", "type RegisterConfirmPasswordEntry secret",
            $"type RegisterInviteCodeEntry {invite}", "tap RegisterButton");
    }

    [Fact]
    public async Task SavedSessionIsRestoredOnNextStart()
    {
        await using var app = await TestApp.StartAsync();
        await app.RegisterAsync("anna");
        await app.SignInAsync("anna");

        // Starting the client again must restore anna from the saved tokens straight to the chats
        // list.
        await app.StartClientAsync();

        await app.ExpectAsync("ChatsCollection");
        Assert.Equal("anna", app.Get<SessionState>().CurrentUser?.Username);
    }

    [Fact]
    public async Task UnreachableServerShowsErrorAndRetryTriesAgain()
    {
        await using var first = await TestApp.StartAsync();
        await first.RegisterAsync("anna");
        await first.SignInAsync("anna");
        // The port is kept so the next server can listen at the address the client already uses.
        var port = new Uri(first.BaseUrl).Port;
        await first.Server.StopAsync();

        await first.StartClientAsync();
        // The new client finds no server there and shows the unreachable-server message.
        await first.ExpectAsync("Сервер недоступен. Проверьте подключение к сети.");

        // The restarted server no longer knows the session, so the retry ends on the sign-in page.
        await using var restarted = await TestApp.StartServerAsync("--urls", $"http://127.0.0.1:{port}");
        await first.ExpectAsync("LoginButton", "tap Повторить");
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedOnce()
    {
        await using var app = await TestApp.StartAsync("--AccessTokenSeconds=1");
        await app.RegisterAsync("anna");
        await app.RegisterAsync("boris");
        await app.SignInAsync("anna");
        var storage = app.Get<ITokenStorageService>();
        // The first refresh token is kept to prove below that it was replaced.
        var refreshToken = await storage.GetRefreshTokenAsync();
        await Task.Delay(1500);

        // Listing users needs an API call with the expired access token, so a refresh must happen.
        // Seeing boris shows that the call then succeeded.
        await app.ExpectAsync("boris", "tab UsersPage");

        Assert.NotEqual(refreshToken, await storage.GetRefreshTokenAsync());
        // A new refresh token is stored and the old one now gets 401, so it was used once and
        // rotated.
        Assert.Equal(HttpStatusCode.Unauthorized, await RefreshStatusAsync(app, refreshToken!));
    }

    [Fact]
    public async Task RefusedRefreshEndsSession()
    {
        await using var app = await TestApp.StartAsync("--AccessTokenSeconds=1");
        await app.RegisterAsync("anna");
        await app.SignInAsync("anna");
        var storage = app.Get<ITokenStorageService>();
        // Logging out through the API revokes the client's refresh token without the client
        // knowing.
        using (await app.Http.PostAsJsonAsync("api/auth/logout", new LogoutRequest((await storage.GetRefreshTokenAsync())!)))
        {
        }

        await Task.Delay(1500);
        // Once the access token expires, the refused refresh must send the client back to sign-in.
        await app.ExpectAsync("LoginButton", "tab UsersPage");

        await AssertSignedOutAsync(app);
    }

    [Fact]
    public async Task SignOutRevokesSessionAndShowsSignIn()
    {
        await using var app = await TestApp.StartAsync();
        await app.RegisterAsync("anna");
        await app.SignInAsync("anna");
        var refreshToken = await app.Get<ITokenStorageService>().GetRefreshTokenAsync();

        await app.ExpectAsync("LoginButton", "tab ProfilePage", "tap LogoutButton");

        // Signing out from the profile page must revoke the refresh token on the server, not just
        // clear it locally.
        Assert.Equal(HttpStatusCode.Unauthorized, await RefreshStatusAsync(app, refreshToken!));
        await AssertSignedOutAsync(app);
    }

    private static async Task AssertSignedOutAsync(TestApp app)
    {
        var storage = app.Get<ITokenStorageService>();
        Assert.Null(await storage.GetAccessTokenAsync());
        Assert.Null(await storage.GetRefreshTokenAsync());
        Assert.Null(app.Get<SessionState>().CurrentUser);
        // The realtime connection closes asynchronously, so it is polled rather than checked once.
        await Eventually(() => !app.Get<SignalRService>().IsConnected);
    }

    private static async Task<HttpStatusCode> RefreshStatusAsync(TestApp app, string refreshToken)
    {
        // Returns the status code as it is, so a refused refresh gives 401 rather than throwing.
        using var response = await app.Http.PostAsJsonAsync("api/auth/refresh", new RefreshTokenRequest(refreshToken));
        return response.StatusCode;
    }
}

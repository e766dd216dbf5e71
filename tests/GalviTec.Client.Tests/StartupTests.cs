/*
 * Checks that a freshly started client with empty storage first reaches the sign-in page.
 */
namespace GalviTec.Client.Tests;

public sealed class StartupTests
{
    [Fact]
    public async Task FreshAppEndsOnSignInPage()
    {
        await using var app = await TestApp.StartAsync();

        var screen = await app.ExpectAsync("LoginButton");

        Assert.Contains("== Вход", screen);
    }
}

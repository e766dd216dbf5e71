using GalviTec.Client.Models;
using GalviTec.Client.Services;

namespace GalviTec.Client.Tests;

public sealed class UpdateTests
{
    private const string Link = "https://updates.galvitec.test/GalviTec.appinstaller";

    [Fact]
    public async Task RequiredUpdateAtStartupShowsVersionsAndInstalls()
    {
        await using var app = await TestApp.StartServerAsync(Release("2.0.0.0", minimum: "1.5.0.0"));
        await app.StartClientAsync();

        var page = await app.ExpectAsync("InstallUpdateButton");
        Assert.Contains("Текущая версия: 1.0.0.0", page);
        Assert.Contains("Новая версия: 2.0.0", page);
        Assert.Contains("Исправления", page);

        await app.RunAsync("tap InstallUpdateButton");
        await TestApp.Eventually(() => app.Output.ToString().Contains($"App Installer: {Link}"));
    }

    [Fact]
    public async Task OptionalUpdateAtStartupAsksThenGoesOn()
    {
        await using var app = await TestApp.StartServerAsync(Release("1.1.0.0"));
        await app.StartClientAsync();
        await app.ExpectAsync("Доступна новая версия GalviTec");
        await app.ExpectAsync("LoginButton", "yes");
        Assert.Contains($"App Installer: {Link}", app.Output.ToString());

        // Restarting the client repeats the startup check, while Output keeps the lines from the
        // earlier run.
        await app.StartClientAsync();
        await app.ExpectAsync("Доступна новая версия GalviTec");
        await app.ExpectAsync("LoginButton", "no");
        // Split yields one more piece than there are App Installer lines, so exactly one piece
        // after Skip(1) shows that answering no installed nothing.
        Assert.Single(app.Output.ToString().Split("App Installer:").Skip(1));
    }

    [Fact]
    public async Task ProfileCheckAnswersEachStatus()
    {
        await using var app = await TestApp.StartAsync();
        await app.RegisterAsync("anna");
        await app.SignInAsync("anna");
        await app.ExpectAsync("CheckForUpdatesButton", "tab ProfilePage");

        // No release settings were given at start, so the first check finds no update information.
        await app.ExpectAsync("Информация об обновлениях пока недоступна.", "tap CheckForUpdatesButton");
        app.Settings["Release:PackageVersion"] = "1.0.0.0";
        await app.ExpectAsync("У вас установлена актуальная версия GalviTec.", "no", "tap CheckForUpdatesButton");
        app.Settings["Release:PackageVersion"] = "1.2.0.0";
        await app.ExpectAsync("Доступна новая версия GalviTec", "no", "tap CheckForUpdatesButton");
        app.Settings["Release:Mandatory"] = "true";
        // With Mandatory true, the same version becomes required and the required-update page
        // appears.
        await app.ExpectAsync("InstallUpdateButton", "no", "tap CheckForUpdatesButton");
    }

    [Fact]
    public async Task RequiredUpdatePageReportsErrorsRetriesAndCloses()
    {
        await using var app = await TestApp.StartAsync();
        await app.RegisterAsync("anna");
        await app.SignInAsync("anna");
        // No AppInstallerUrl is set in this test, so installing from the required page ends in the
        // missing-link error.
        app.Settings["Release:PackageVersion"] = "3.0.0.0";
        app.Settings["Release:DisplayVersion"] = "3.0.0";
        app.Settings["Release:Mandatory"] = "true";
        // The restart reuses Storage, so the client comes back signed in and runs the startup
        // check.
        await app.StartClientAsync();
        await app.ExpectAsync("InstallUpdateButton");

        await app.ExpectAsync("Ссылка на установку обновления недоступна.", "tap InstallUpdateButton");
        app.Settings["Release:DisplayVersion"] = "3.0.1";
        // Retry checks again and picks up the changed DisplayVersion.
        await app.ExpectAsync("Новая версия: 3.0.1", "tap RetryUpdateCheckButton");

        app.Settings["Release:Mandatory"] = "false";
        // Once the update is no longer mandatory, retrying leaves the page for the chat list.
        await app.ExpectAsync("ChatsCollection", "tap RetryUpdateCheckButton");

        app.Settings["Release:Mandatory"] = "true";
        await app.StartClientAsync();
        await app.ExpectAsync("CloseAppButton");
        await app.RunAsync("tap CloseAppButton");
        Assert.True(app.Host.HasQuit);
    }

    [Fact]
    public async Task CheckFollowsReleaseRules()
    {
        await using var app = await TestApp.StartAsync();
        var updates = app.Get<IUpdateService>();

        // Before any release settings exist, the check answers Unavailable.
        Assert.Equal(UpdateCheckStatus.Unavailable, (await updates.CheckForUpdatesAsync()).Status);
        (string Version, string Minimum, string Mandatory, UpdateCheckStatus Expected)[] cases =
        [
            ("1.0.0.0", "1.0.0.1", "false", UpdateCheckStatus.Mandatory),
            ("1.0.1.0", "1.0.0.0", "true", UpdateCheckStatus.Mandatory),
            ("1.0.1.0", "1.0.0.0", "false", UpdateCheckStatus.Optional),
            ("1.0.0.0", "0.9.0.0", "true", UpdateCheckStatus.UpToDate),
            ("0.9.0.0", "0.9.0.0", "false", UpdateCheckStatus.UpToDate),
        ];
        // The installed version is 1.0.0.0. A minimum above it forces Mandatory even with the flag
        // false; a newer version is Mandatory with the flag and Optional without it; an equal or
        // older version is UpToDate, even with the flag true.
        foreach (var (version, minimum, mandatory, expected) in cases)
        {
            app.Settings["Release:PackageVersion"] = version;
            app.Settings["Release:MinimumSupportedPackageVersion"] = minimum;
            app.Settings["Release:Mandatory"] = mandatory;
            Assert.Equal(expected, (await updates.CheckForUpdatesAsync()).Status);
        }

        // With the server stopped, the check still returns a result, Unavailable with an error
        // message, rather than throwing.
        await app.Server.StopAsync();
        var unreachable = await updates.CheckForUpdatesAsync();
        Assert.Equal(UpdateCheckStatus.Unavailable, unreachable.Status);
        Assert.NotNull(unreachable.ErrorMessage);

        // The test's installer is registered after the defaults, so it is the one resolved and
        // reports the app as not packaged.
        await app.StartClientAsync(services => services.AddSingleton<IAppUpdateInstaller>(new NotPackaged()));
        var notPackaged = await app.Get<IUpdateService>().CheckForUpdatesAsync();
        Assert.Equal((UpdateCheckStatus.Unavailable, "Обновления доступны только для установленного приложения GalviTec."), (notPackaged.Status, notPackaged.ErrorMessage));
    }

    private static string[] Release(string version, string minimum = "1.0.0.0") =>
    [
        $"--Release:PackageVersion={version}",
        $"--Release:DisplayVersion={version[..^2]}",
        $"--Release:MinimumSupportedPackageVersion={minimum}",
        $"--Release:AppInstallerUrl={Link}",
        "--Release:ReleaseNotes=Исправления",
    ];

    /// <summary>
    /// Reports the app as not packaged; its other members throw if called.
    /// </summary>
    private sealed class NotPackaged : IAppUpdateInstaller
    {
        public bool IsPackaged => false;

        public Version GetCurrentPackageVersion() => throw new InvalidOperationException();

        public Task InstallAsync(Uri appInstallerUri, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
    }
}

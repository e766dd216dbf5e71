// Stand-ins for what the Windows head gives the app: secure storage, the MSIX package and App
// Installer, and the platform handlers that let windows, pages and dialogs work without a screen.
using System.Text.Json;
using GalviTec.Client.Configuration;
using GalviTec.Client.Services;
using Microsoft.Maui.Handlers;

namespace GalviTec.Client.Host;

/// <summary>
/// Secure storage in a file of a folder, so that a saved session survives a restart of the host.
/// </summary>
public sealed class FileSecureStorage : ISecureStorage
{
    private readonly string path;
    private readonly object gate = new();

    public FileSecureStorage(string folder)
    {
        Directory.CreateDirectory(folder);
        path = Path.Combine(folder, "secure-storage.json");
    }

    public Task<string?> GetAsync(string key) => Task.FromResult(Read().GetValueOrDefault(key));

    public Task SetAsync(string key, string value)
    {
        Change(values =>
        {
            values[key] = value;
            return true;
        });
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var removed = false;
        Change(values => removed = values.Remove(key));
        return removed;
    }

    public void RemoveAll() => Change(values =>
    {
        values.Clear();
        return true;
    });

    private Dictionary<string, string> Read()
    {
        lock (gate)
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
                : [];
        }
    }

    /// <summary>
    /// Writes the file only when the change did something: removing an absent key writes nothing.
    /// </summary>
    private void Change(Func<Dictionary<string, string>, bool> change)
    {
        lock (gate)
        {
            var values = Read();
            if (change(values))
            {
                File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
        }
    }
}

/// <summary>
/// The app runs as if packaged at the build's package version; App Installer gets the link printed.
/// </summary>
public sealed class HostAppUpdateInstaller(TextWriter output) : IAppUpdateInstaller
{
    public bool IsPackaged => true;

    public Version GetCurrentPackageVersion() => BuildInfo.PackageVersion;

    public Task InstallAsync(Uri appInstallerUri, CancellationToken cancellationToken = default)
    {
        output.WriteLine($"App Installer: {appInstallerUri}");
        return Task.CompletedTask;
    }
}

public sealed class HostWindowHandler : WindowHandler
{
    protected override object CreatePlatformElement() => new();
}

public sealed class HostViewHandler() : ViewHandler<IView, object>(ViewHandler.ViewMapper)
{
    protected override object CreatePlatformView() => new();
}

/// <summary>
/// Application.Quit reaches the host through the Terminate command.
/// </summary>
public sealed class HostApplicationHandler(Action quit) : ElementHandler<IApplication, object>(
    ElementHandler.ElementMapper,
    new CommandMapper<IApplication, IElementHandler>(ElementHandler.ElementCommandMapper) { ["Terminate"] = (_, _, _) => quit() })
{
    protected override object CreatePlatformElement() => new();
}

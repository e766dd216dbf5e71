/*
 * Abstracts package state, the current package version and installing an update from an App
 * Installer URI.
 */
namespace GalviTec.Client.Services;

public interface IAppUpdateInstaller
{
    bool IsPackaged { get; }

    Version GetCurrentPackageVersion();

    Task InstallAsync(
        Uri appInstallerUri,
        CancellationToken cancellationToken = default);
}

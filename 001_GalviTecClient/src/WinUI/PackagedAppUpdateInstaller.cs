/*
 * Windows implementation of the update installer. It detects package identity, copies the package
 * version into a System.Version, and hands an App Installer link to Windows through the
 * ms-appinstaller protocol. Only IsPackaged catches the exception Package.Current throws without
 * identity. Callers therefore check it before the other members, as UpdateService does.
 */
using GalviTec.Client.Services;
using Windows.ApplicationModel;
using Windows.System;

namespace GalviTec.Client.WinUI;

/// <summary>
/// The running MSIX package's version, and updates handed to App Installer.
/// </summary>
public sealed class PackagedAppUpdateInstaller : IAppUpdateInstaller
{
    public bool IsPackaged
    {
        get
        {
            try
            {
                return Package.Current is not null;
            }
            catch (InvalidOperationException)
            {
                // Package.Current throws when the app runs without package identity.
                return false;
            }
        }
    }

    public Version GetCurrentPackageVersion()
    {
        var version = Package.Current.Id.Version;
        return new Version(version.Major, version.Minor, version.Build, version.Revision);
    }

    public async Task InstallAsync(Uri appInstallerUri, CancellationToken cancellationToken = default)
    {
        // The link is escaped as one query value so its own ? and & characters stay inside the
        // source parameter.
        var launched = await Launcher.LaunchUriAsync(new Uri("ms-appinstaller:?source=" + Uri.EscapeDataString(appInstallerUri.AbsoluteUri)))
            .AsTask(cancellationToken);
        // Windows returns false when it could not launch the protocol; that is raised as an
        // exception so the caller sees the failure.
        if (!launched)
        {
            throw new InvalidOperationException("Не удалось открыть установщик приложений Windows.");
        }
    }
}

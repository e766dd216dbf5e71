/*
 * Decides whether the installed app needs an update. It reads the running version from the
 * installer and fetches the server's Windows release manifest without authorization. It then ranks
 * the result as Unavailable, UpToDate, Optional or Mandatory. InstallUpdateAsync takes a result
 * from the check and passes its App Installer link to the installer. Server errors, an unreachable
 * server and timeouts come back as Unavailable results with a Russian message instead of
 * exceptions, unless the caller's token was cancelled.
 */
using GalviTec.Client.Configuration;
using GalviTec.Client.Dtos;
using GalviTec.Client.Models;

namespace GalviTec.Client.Services;

/// <summary>
/// Compares the running package with the server's Windows release and installs through App Installer.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly IAppUpdateInstaller installer;
    private readonly ApiClient apiClient;

    public UpdateService(IAppUpdateInstaller installer, ApiClient apiClient)
    {
        this.installer = installer;
        this.apiClient = apiClient;
    }

    public bool IsPackaged => installer.IsPackaged;

    /// <summary>
    /// Without package identity, the build's version constant stands in, so even an Unavailable
    /// result carries a version.
    /// </summary>
    public Version CurrentPackageVersion => IsPackaged ? installer.GetCurrentPackageVersion() : BuildInfo.PackageVersion;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var current = CurrentPackageVersion;
        // The unpackaged case returns before any request, so no network call is made.
        if (!IsPackaged)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Unavailable, current, null, "Обновления доступны только для установленного приложения GalviTec.");
        }

        WindowsReleaseManifestResponse release;
        try
        {
            release = await apiClient.SendAsync<WindowsReleaseManifestResponse>(
                HttpMethod.Get, "api/releases/windows", authorized: false, cancellationToken: cancellationToken);
        }
        catch (ApiException exception) when (exception.StatusCode == 404)
        {
            // No release is published: nothing to offer, and nothing is wrong.
            return new UpdateCheckResult(UpdateCheckStatus.Unavailable, current, null);
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports a timeout as TaskCanceledException while the caller's token is
            // still uncancelled, so it lands here as "server unavailable". A cancellation the
            // caller asked for fails the filter and propagates.
            var reason = exception is ApiException ? exception.Message : "сервер недоступен.";
            return new UpdateCheckResult(UpdateCheckStatus.Unavailable, current, null, $"Не удалось проверить обновления: {reason}");
        }

        // Both versions must parse. The release is still returned with the error so the caller can
        // see what the server sent.
        if (!Version.TryParse(release.PackageVersion, out var latest) ||
            !Version.TryParse(release.MinimumSupportedPackageVersion, out var minimum))
        {
            return new UpdateCheckResult(UpdateCheckStatus.Unavailable, current, release, "Сервер вернул неверные сведения о версии.");
        }

        var status = current < minimum || (latest > current && release.Mandatory)
            ? UpdateCheckStatus.Mandatory
            : latest > current
                ? UpdateCheckStatus.Optional
                : UpdateCheckStatus.UpToDate;
        return new UpdateCheckResult(status, current, release);
    }

    public Task InstallUpdateAsync(UpdateCheckResult update, CancellationToken cancellationToken = default)
    {
        // Throws instead of returning when the result says no update is available or its link is
        // not an absolute URI, for example when a failed check left Release null.
        if (!update.IsUpdateAvailable ||
            !Uri.TryCreate(update.Release?.AppInstallerUrl, UriKind.Absolute, out var appInstallerUri))
        {
            throw new InvalidOperationException("Ссылка на установку обновления недоступна.");
        }

        return installer.InstallAsync(appInstallerUri, cancellationToken);
    }
}

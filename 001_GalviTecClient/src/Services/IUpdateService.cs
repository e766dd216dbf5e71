/*
 * Update service contract: reports packaging and the current version, checks for updates, and
 * installs from a check result.
 */
using GalviTec.Client.Models;

namespace GalviTec.Client.Services;

public interface IUpdateService
{
    bool IsPackaged { get; }

    Version CurrentPackageVersion { get; }

    Task<UpdateCheckResult> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default);

    Task InstallUpdateAsync(
        UpdateCheckResult update,
        CancellationToken cancellationToken = default);
}

/*
 * Reports an update-check outcome; only Optional or Mandatory statuses count as an available
 * update.
 */
using GalviTec.Client.Dtos;

namespace GalviTec.Client.Models;

public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    Version CurrentVersion,
    WindowsReleaseManifestResponse? Release,
    string? ErrorMessage = null)
{
    public bool IsUpdateAvailable =>
        Status is UpdateCheckStatus.Optional or UpdateCheckStatus.Mandatory;
}

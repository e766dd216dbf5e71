/*
 * Record describing a Windows release: versions, mandatory flag, download URLs, SHA-256 hash and
 * notes.
 */
namespace GalviTec.Client.Dtos;

public sealed record WindowsReleaseManifestResponse(
    string Platform,
    string DisplayVersion,
    string PackageVersion,
    string MinimumSupportedPackageVersion,
    bool Mandatory,
    string AppInstallerUrl,
    string PackageUrl,
    string Sha256,
    DateTime PublishedAtUtc,
    string ReleaseNotes);

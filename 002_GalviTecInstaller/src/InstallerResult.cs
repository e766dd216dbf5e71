/*
 * Result of InstallAsync. InstalledNow is false when the same version was already present.
 */
namespace GalviTec.Installer;

public sealed record InstallerResult(
    Version PackageVersion,
    bool InstalledNow);

/*
 * Record holding a package's name, publisher, version and processor architecture.
 */
namespace GalviTec.Installer;

public sealed record PackageManifestInfo(
    string Name,
    string Publisher,
    Version Version,
    string Architecture);

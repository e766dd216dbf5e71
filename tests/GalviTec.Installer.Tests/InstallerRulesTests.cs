/*
 * Checks the installer's rules: InstallerPolicy.GetDecision compares an installed version with the
 * embedded one, and PackageVerifier.ReadAndValidateManifest reads a package's identity and refuses
 * a package that does not match. Packages are built here as zip files with one AppxManifest.xml
 * entry, or only a readme when no manifest is given, inside a temporary folder that Dispose
 * deletes. The expected version is the installer assembly's own version, which the manifest
 * carries unless a test overrides it.
 */
using System.IO.Compression;
using GalviTec.Installer;

namespace GalviTec.Installer.Tests;

public sealed class InstallerRulesTests : IDisposable
{
    /// <summary>
    /// Read once from the assembly that holds PackageVerifier; the default manifest uses it, so a
    /// good package matches whatever version the build gives.
    /// </summary>
    private static readonly Version InstallerVersion = typeof(PackageVerifier).Assembly.GetName().Version!;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("galvitec-installer-tests").FullName;

    [Fact]
    public void DecisionFollowsInstalledVersion()
    {
        var embedded = new Version(1, 2, 0, 0);

        Assert.Equal(InstallDecision.Install, InstallerPolicy.GetDecision(null, embedded));
        Assert.Equal(InstallDecision.Upgrade, InstallerPolicy.GetDecision(new Version(1, 1, 9, 0), embedded));
        Assert.Equal(InstallDecision.AlreadyInstalled, InstallerPolicy.GetDecision(new Version(1, 2, 0, 0), embedded));
        Assert.Equal(InstallDecision.ConfirmDowngrade, InstallerPolicy.GetDecision(new Version(1, 2, 0, 1), embedded));
    }

    [Fact]
    public void GoodManifestIsRead()
    {
        var package = CreatePackage(Manifest());

        var manifest = PackageVerifier.ReadAndValidateManifest(package, requireInstallerVersion: true);

        Assert.Equal(new PackageManifestInfo(InstallerConstants.PackageName, InstallerConstants.Publisher, InstallerVersion, "x64"), manifest);
    }

    [Fact]
    public void ForeignOrBrokenPackagesAreRefused()
    {
        // Each package breaks one rule: another name, another publisher, x86, no manifest entry,
        // or cut-off XML.
        string[] packages =
        [
            CreatePackage(Manifest(name: "com.other.client")),
            CreatePackage(Manifest(publisher: "CN=Someone Else")),
            CreatePackage(Manifest(architecture: "x86")),
            CreatePackage(null),
            CreatePackage("<Package><Identity"),
        ];

        foreach (var package in packages)
        {
            Assert.Throws<InstallerException>(() => PackageVerifier.ReadAndValidateManifest(package, requireInstallerVersion: false));
        }
    }

    [Fact]
    public void OtherVersionIsRefusedOnlyWhereInstallerVersionIsRequired()
    {
        var other = new Version(InstallerVersion.Major + 1, 0, 0, 0);
        var package = CreatePackage(Manifest(version: other.ToString()));

        Assert.Equal(other, PackageVerifier.ReadAndValidateManifest(package, requireInstallerVersion: false).Version);
        Assert.Throws<InstallerException>(() => PackageVerifier.ReadAndValidateManifest(package, requireInstallerVersion: true));
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The raw string's closing quotes set the indentation that is removed, so the XML declaration
    /// is the first thing in the file.
    /// </summary>
    private static string Manifest(
        string name = InstallerConstants.PackageName,
        string publisher = InstallerConstants.Publisher,
        string architecture = "x64",
        string? version = null) =>
        $"""
        <?xml version="1.0" encoding="utf-8"?>
        <Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10">
          <Identity Name="{name}" Publisher="{publisher}" Version="{version ?? InstallerVersion.ToString()}" ProcessorArchitecture="{architecture}" />
        </Package>
        """;

    private string CreatePackage(string? manifest)
    {
        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".msix");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // Without a manifest, an entry under another name is written, so the archive is not empty
        // yet has no AppxManifest.xml; the inner using closes the entry before the archive is
        // disposed.
        using (var writer = new StreamWriter(archive.CreateEntry(manifest is null ? "readme.txt" : "AppxManifest.xml").Open()))
        {
            writer.Write(manifest ?? "no manifest");
        }

        return path;
    }
}

/*
 * Holds the installer's fixed values: the package identity the verifier expects, embedded resource
 * names, command-line switch strings, the application ID and a minimum Windows build number.
 */
namespace GalviTec.Installer;

public static class InstallerConstants
{
    public const string PackageName = "com.galvitec.client";
    public const string Publisher = "CN=GalviTec Development";
    public const string PackageArchitecture = "x64";
    public const string PackageResourceName = "GalviTec.Payload.msix";
    public const string CertificateResourceName = "GalviTec.Development.cer";
    public const string InstallCertificateArgument = "--install-certificate";
    public const string VerifyPayloadArgument = "--verify-payload";
    public const string ApplicationId = "App";
    public const int MinimumWindowsBuild = 17763;
}

/*
 * Installs the embedded app package through the Windows PackageManager and can launch it
 * afterwards. InstallAsync runs in a fixed order: platform check, certificate trust, payload
 * extraction and verification against the embedded certificate, then a version decision from
 * InstallerPolicy. It finishes with AddPackageAsync and a fresh query to confirm the installed
 * version. VerifyEmbeddedPayload repeats the verification without installing and reports the
 * outcome as an exit code. FindInstalledPackage serves both installing and launching and returns
 * the highest version registered for the current user.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace GalviTec.Installer;

public sealed class InstallerService
{
    private const int PayloadValidExitCode = 0;
    private const int PayloadInvalidExitCode = 30;

    private readonly CertificateTrustService _certificateTrustService = new();
    private readonly PackageVerifier _packageVerifier = new();
    private readonly PackageManager _packageManager = new();

    public async Task<InstallerResult?> InstallAsync(
        Func<Version?, Version, bool> confirmDowngrade,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        // Fails early, before any elevation prompt, unless the system is 64-bit Windows at the
        // required build and this process runs as x64.
        ValidateCompatibility();

        progress.Report("Проверка сертификата подписи...");
        // May show a UAC prompt. Throws if the user declines or if the certificate is still not
        // trusted afterwards.
        await _certificateTrustService.EnsureTrustedAsync(cancellationToken);

        progress.Report("Проверка установочного пакета...");
        // The using scope keeps the workspace until the method returns, which covers
        // AddPackageAsync reading workspace.PackagePath.
        using var workspace = PayloadWorkspace.Create();
        using var certificate = _certificateTrustService.LoadEmbeddedCertificate();
        var embeddedPackage = _packageVerifier.Verify(
            workspace.PackagePath,
            certificate,
            requireInstallerVersion: false);
        var installedPackage = FindInstalledPackage();
        var installedVersion = installedPackage is null
            ? null
            : ToVersion(installedPackage.Id.Version);
        var decision = InstallerPolicy.GetDecision(installedVersion, embeddedPackage.Version);
        if (decision == InstallDecision.AlreadyInstalled)
        {
            return new InstallerResult(embeddedPackage.Version, false);
        }

        // ForceApplicationShutdown lets deployment close a running copy of the app. A downgrade
        // also needs ForceUpdateFromAnyVersion.
        var deploymentOptions = DeploymentOptions.ForceApplicationShutdown;
        if (decision == InstallDecision.ConfirmDowngrade)
        {
            if (!confirmDowngrade(installedVersion, embeddedPackage.Version))
            {
                // Null tells the window the user declined the downgrade, so the window closes
                // without showing an error.
                return null;
            }

            deploymentOptions |= DeploymentOptions.ForceUpdateFromAnyVersion;
        }

        progress.Report(decision switch
        {
            InstallDecision.Install => "Установка GalviTec...",
            InstallDecision.Upgrade => "Обновление GalviTec...",
            InstallDecision.ConfirmDowngrade => "Установка выбранной более ранней версии...",
            _ => "Установка GalviTec..."
        });
        var deployment = await _packageManager.AddPackageAsync(
            new Uri(workspace.PackagePath),
            [],
            deploymentOptions).AsTask(cancellationToken);

        // A non-empty ErrorText counts as failure even though the call completed.
        if (!string.IsNullOrWhiteSpace(deployment.ErrorText))
        {
            throw new InstallerException("Windows не удалось установить пакет GalviTec.");
        }

        var verifiedPackage = FindInstalledPackage();
        if (verifiedPackage is null ||
            ToVersion(verifiedPackage.Id.Version) != embeddedPackage.Version)
        {
            throw new InstallerException("Windows не подтвердила установку GalviTec.");
        }

        return new InstallerResult(embeddedPackage.Version, true);
    }

    public async Task<bool> LaunchAsync()
    {
        var package = FindInstalledPackage();
        if (package is null)
        {
            return false;
        }

        var appList = await package.GetAppListEntriesAsync().AsTask();
        // Prefers the entry whose AppUserModelId text after the last '!' equals the configured
        // application id, and otherwise takes the first entry. With no entries the method returns
        // false.
        var entry = appList.FirstOrDefault(item =>
                string.Equals(item.AppUserModelId.Split('!').LastOrDefault(), InstallerConstants.ApplicationId, StringComparison.Ordinal))
            ?? appList.FirstOrDefault();

        return entry is not null && await entry.LaunchAsync().AsTask();
    }

    /// <summary>
    /// Backs the command-line switch. Returns 0 only when verification passes and the package name
    /// matches, and 30 otherwise, including after any exception.
    /// </summary>
    public static int VerifyEmbeddedPayload()
    {
        try
        {
            using var workspace = PayloadWorkspace.Create();
            var certificateTrustService = new CertificateTrustService();
            using var certificate = certificateTrustService.LoadEmbeddedCertificate();
            var verifier = new PackageVerifier();
            var package = verifier.Verify(
                workspace.PackagePath,
                certificate,
                requireInstallerVersion: true);

            return package.Name == InstallerConstants.PackageName
                ? PayloadValidExitCode
                : PayloadInvalidExitCode;
        }
        catch
        {
            return PayloadInvalidExitCode;
        }
    }

    private Package? FindInstalledPackage()
    {
        // An empty user security id means the current user.
        var packages = _packageManager.FindPackagesForUser(
            string.Empty,
            InstallerConstants.PackageName,
            InstallerConstants.Publisher);

        // Several versions can be registered; the highest four-part version wins, or null if there
        // are none.
        return packages
            .OrderByDescending(package => ToVersion(package.Id.Version))
            .FirstOrDefault();
    }

    private static void ValidateCompatibility()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, InstallerConstants.MinimumWindowsBuild, 0) ||
            !Environment.Is64BitOperatingSystem ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            throw new InstallerException("Для GalviTec требуется Windows 10 x64 версии 1809 или новее.");
        }
    }

    /// <summary>
    /// Converts to System.Version so the installed version can be compared with the verified
    /// payload's version.
    /// </summary>
    private static Version ToVersion(PackageVersion version)
    {
        return new Version(
            version.Major,
            version.Minor,
            version.Build,
            version.Revision);
    }
}

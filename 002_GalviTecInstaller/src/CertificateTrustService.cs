/*
 * Ensures the certificate embedded as a resource is present in the machine-wide Trusted People
 * store. If it is missing, the installer relaunches itself elevated to add it.
 * LoadEmbeddedCertificate reads and checks the resource, and IsTrusted looks for it in the store.
 * EnsureTrustedAsync drives the non-elevated side. InstallEmbeddedCertificateElevated runs in the
 * elevated child and reports back only through the process exit code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace GalviTec.Installer;

public sealed class CertificateTrustService
{
    private const int SuccessExitCode = 0;
    private const int CertificateInstallFailedExitCode = 20;
    /// <summary>
    /// 1223 is the Win32 cancelled error, which Process.Start raises when the UAC prompt is
    /// declined.
    /// </summary>
    private const int UacCancelledErrorCode = 1223;

    public X509Certificate2 LoadEmbeddedCertificate()
    {
        using var resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(InstallerConstants.CertificateResourceName)
            ?? throw new InstallerException("Сертификат подписи GalviTec отсутствует или повреждён.");

        using var stream = new MemoryStream();
        resource.CopyTo(stream);
        var bytes = stream.ToArray();

        var certificate = X509CertificateLoader.LoadCertificate(bytes);
        // Rejects a certificate that carries a private key or has an unexpected subject. It is
        // disposed before throwing because the caller never receives it.
        if (certificate.HasPrivateKey ||
            !string.Equals(certificate.Subject, InstallerConstants.Publisher, StringComparison.Ordinal))
        {
            certificate.Dispose();
            throw new InstallerException("Сертификат подписи GalviTec не прошёл проверку.");
        }

        return certificate;
    }

    public bool IsTrusted(X509Certificate2 expectedCertificate)
    {
        using var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        store.Open(OpenFlags.OpenExistingOnly);

        // A thumbprint match is not enough on its own; the raw certificate bytes must also be
        // identical.
        return store.Certificates
            .Find(X509FindType.FindByThumbprint, expectedCertificate.Thumbprint, false)
            .OfType<X509Certificate2>()
            .Any(candidate => candidate.RawData.AsSpan().SequenceEqual(expectedCertificate.RawData));
    }

    public async Task EnsureTrustedAsync(CancellationToken cancellationToken)
    {
        using var expectedCertificate = LoadEmbeddedCertificate();
        if (IsTrusted(expectedCertificate))
        {
            return;
        }

        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            throw new InstallerException("Не удалось определить путь к установщику.");
        }

        // Shell execute with the runas verb triggers the UAC elevation prompt for the child
        // process.
        var startInfo = new ProcessStartInfo(processPath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        };
        startInfo.ArgumentList.Add(InstallerConstants.InstallCertificateArgument);

        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InstallerException("Не удалось запросить права администратора.");
            await process.WaitForExitAsync(cancellationToken);
            // The exit code is the child's only channel back, so any non-zero value, such as 20,
            // counts as failure.
            if (process.ExitCode != SuccessExitCode)
            {
                throw new InstallerException(
                    "Не удалось установить сертификат GalviTec в Trusted People.");
            }
        }
        catch (Win32Exception exception) when (
            exception.NativeErrorCode == UacCancelledErrorCode)
        {
            throw new InstallerException(
                "Установка отменена: нужны права администратора для сертификата.");
        }

        // Re-checks the store from this process so that success is confirmed by the store itself,
        // not only by the exit code.
        if (!IsTrusted(expectedCertificate))
        {
            throw new InstallerException(
                "Сертификат GalviTec не найден в Local Machine Trusted People.");
        }
    }

    /// <summary>
    /// Runs in the elevated child. Returns 0 when the certificate is already trusted or was added
    /// and found. Returns 20 on any exception or when the added certificate is still missing.
    /// </summary>
    public static int InstallEmbeddedCertificateElevated()
    {
        try
        {
            var service = new CertificateTrustService();
            using var certificate = service.LoadEmbeddedCertificate();
            if (service.IsTrusted(certificate))
            {
                return SuccessExitCode;
            }

            using var store = new X509Store(
                StoreName.TrustedPeople,
                StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            return service.IsTrusted(certificate) ? SuccessExitCode : CertificateInstallFailedExitCode;
        }
        catch
        {
            return CertificateInstallFailedExitCode;
        }
    }
}

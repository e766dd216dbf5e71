/*
 * Handles startup in one of two ways. If there is exactly one argument and it matches a known
 * switch, the app runs that headless task (certificate install or payload check) and exits with
 * the task's exit code. Anything else opens the interactive installer window.
 */
using System.Windows;

namespace GalviTec.Installer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The comparison is ordinal and needs exactly one argument, so a switch in a different
        // case or with extra arguments falls through to the window.
        if (e.Args.Length == 1 &&
            string.Equals(e.Args[0], InstallerConstants.InstallCertificateArgument, StringComparison.Ordinal))
        {
            var exitCode = CertificateTrustService.InstallEmbeddedCertificateElevated();
            Shutdown(exitCode);
            return;
        }

        if (e.Args.Length == 1 &&
            string.Equals(e.Args[0], InstallerConstants.VerifyPayloadArgument, StringComparison.Ordinal))
        {
            var exitCode = InstallerService.VerifyEmbeddedPayload();
            Shutdown(exitCode);
            return;
        }

        var window = new MainWindow(new InstallerService());
        MainWindow = window;
        window.Show();
    }
}

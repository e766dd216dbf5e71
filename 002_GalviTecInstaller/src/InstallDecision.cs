/*
 * Enumerates four install outcomes, including a downgrade that needs confirmation.
 */
namespace GalviTec.Installer;

public enum InstallDecision
{
    Install,
    Upgrade,
    AlreadyInstalled,
    ConfirmDowngrade
}

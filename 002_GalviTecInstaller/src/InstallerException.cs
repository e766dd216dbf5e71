/*
 * Carries a user-facing message, which the window shows as the error text.
 */
namespace GalviTec.Installer;

public sealed class InstallerException : Exception
{
    public InstallerException(string message)
        : base(message)
    {
    }
}

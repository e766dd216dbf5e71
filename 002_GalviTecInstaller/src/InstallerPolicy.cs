namespace GalviTec.Installer;

public static class InstallerPolicy
{
    /// <summary>
    /// Only a strictly newer embedded version counts as an upgrade. Equal versions mean nothing to
    /// do, and an older one needs confirmation.
    /// </summary>
    public static InstallDecision GetDecision(Version? installedVersion, Version embeddedVersion)
    {
        ArgumentNullException.ThrowIfNull(embeddedVersion);

        if (installedVersion is null)
        {
            return InstallDecision.Install;
        }

        var comparison = embeddedVersion.CompareTo(installedVersion);
        if (comparison > 0)
        {
            return InstallDecision.Upgrade;
        }

        return comparison < 0
            ? InstallDecision.ConfirmDowngrade
            : InstallDecision.AlreadyInstalled;
    }
}

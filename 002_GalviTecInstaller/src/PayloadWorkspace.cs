/*
 * Extracts the embedded MSIX payload into a new temporary folder and deletes that folder again on
 * disposal. Create returns a workspace only after the package file has been fully written and
 * flushed. PackagePath stays usable until Dispose, and cleanup never throws.
 */
using System.IO;
using System.Reflection;

namespace GalviTec.Installer;

public sealed class PayloadWorkspace : IDisposable
{
    private readonly string _directory;

    private PayloadWorkspace(string directory, string packagePath)
    {
        _directory = directory;
        PackagePath = packagePath;
    }

    public string PackagePath { get; }

    public static PayloadWorkspace Create()
    {
        // The GUID gives each run its own folder, so separate setups do not share a package file.
        var directory = Path.Combine(Path.GetTempPath(), "GalviTec.Setup", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);

        try
        {
            var packagePath = Path.Combine(directory, "GalviTec.msix");

            using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(InstallerConstants.PackageResourceName)
                ?? throw new InstallerException("Установочный пакет GalviTec отсутствует или повреждён.");
            using var target = new FileStream(packagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);

            resource.CopyTo(target);
            target.Flush(flushToDisk: true);

            return new PayloadWorkspace(directory, packagePath);
        }
        catch
        {
            // The using declarations inside the try have already closed both streams by this
            // point, so the partly written file can be deleted.
            TryDeleteDirectory(directory);
            throw;
        }
    }

    public void Dispose()
    {
        TryDeleteDirectory(_directory);
    }

    private static void TryDeleteDirectory(string directory)
    {
        // Makes up to three attempts, pausing 150 ms after an IO or access error. A third failure,
        // or any other exception, is swallowed.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }

                return;
            }
            catch (IOException) when (attempt < 2)
            {
                Thread.Sleep(150);
            }
            catch (UnauthorizedAccessException) when (attempt < 2)
            {
                Thread.Sleep(150);
            }
            catch
            {
                return;
            }
        }
    }
}

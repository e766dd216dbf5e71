/*
 * Confirms that an MSIX payload is the expected package before it is used. Verify first reads
 * AppxManifest.xml out of the zip and checks its identity and version. It then compares the
 * embedded signer certificate byte for byte with the caller's certificate. Last, it asks
 * WinVerifyTrust for the Windows signature verdict through two interop structures laid out by
 * hand. Each step throws InstallerException on failure, so a step runs only after the earlier ones
 * have passed.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace GalviTec.Installer;

public sealed partial class PackageVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint NoUi = 2;
    private const uint FileChoice = 1;
    private const uint StateActionIgnore = 0;
    private const uint RevokeNone = 0;
    private const uint CacheOnlyUrlRetrieval = 0x00000000 | 0x00001000;
    /// <summary>
    /// The only nonzero WinVerifyTrust result that Verify can accept, and only when
    /// allowUntrustedRoot is set.
    /// </summary>
    private const int CertificateUntrustedRoot = unchecked((int)0x800B0109);

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
        nint hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        ref WinTrustData trustData);

    /// <summary>
    /// Returns the manifest only after three checks pass in order: manifest contents, exact signer
    /// certificate match, then the Windows trust verdict. Any failure throws InstallerException.
    /// With requireInstallerVersion the package version must equal this installer's own version.
    /// </summary>
    public PackageManifestInfo Verify(string packagePath, X509Certificate2 expectedCertificate, bool allowUntrustedRoot = false, bool requireInstallerVersion = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentNullException.ThrowIfNull(expectedCertificate);

        // Checked up front so a missing file gets its own message instead of surfacing as a zip or
        // signature error.
        if (!File.Exists(packagePath))
        {
            throw new InstallerException("Установочный пакет GalviTec не найден.");
        }

        // The manifest check runs before any signature work, so an unrelated or non-x64 package is
        // rejected with the identity message even if it is validly signed.
        var manifest = ReadAndValidateManifest(packagePath, requireInstallerVersion);
        VerifySignerCertificate(packagePath, expectedCertificate);

        var status = GetWindowsSignatureStatus(packagePath);
        // Status 0 always passes. Status CertificateUntrustedRoot passes only when
        // allowUntrustedRoot is true. Any other code throws, as does the untrusted-root code when
        // the flag is false.
        if (status != 0 && (!allowUntrustedRoot || status != CertificateUntrustedRoot))
        {
            throw new InstallerException("Подпись установочного пакета GalviTec недействительна.");
        }

        return manifest;
    }

    internal static PackageManifestInfo ReadAndValidateManifest(string packagePath, bool requireInstallerVersion)
    {
        XElement? identity;
        try
        {
            // OpenRead throws InvalidDataException for a file that is not a zip archive, and the
            // filter below turns that into the unreadable-manifest message.
            using var archive = ZipFile.OpenRead(packagePath);
            // This InstallerException is not one of the filtered types, so it leaves the try block
            // with its own missing-manifest message.
            using var stream = archive.GetEntry("AppxManifest.xml")?.Open()
                ?? throw new InstallerException("В установочном пакете GalviTec нет манифеста.");
            // Matches on LocalName so Identity is found whatever XML namespace the manifest uses.
            // Only direct children of the root are searched, and a missing element leaves identity
            // null, which fails the checks below.
            identity = XDocument.Load(stream).Root?.Elements().FirstOrDefault(element => element.Name.LocalName == "Identity");
        }
        catch (Exception exception) when (exception is InvalidDataException or System.Xml.XmlException or IOException)
        {
            throw new InstallerException("Манифест установочного пакета GalviTec не читается.");
        }

        var name = (string?)identity?.Attribute("Name");
        var publisher = (string?)identity?.Attribute("Publisher");
        var architecture = (string?)identity?.Attribute("ProcessorArchitecture");
        if (!string.Equals(name, InstallerConstants.PackageName, StringComparison.Ordinal) ||
            !string.Equals(publisher, InstallerConstants.Publisher, StringComparison.Ordinal) ||
            !string.Equals(architecture, InstallerConstants.PackageArchitecture, StringComparison.OrdinalIgnoreCase) ||
            !Version.TryParse((string?)identity?.Attribute("Version"), out var version) ||
            version.Revision < 0)
        {
            throw new InstallerException("Установочный пакет не является пакетом GalviTec для x64.");
        }

        // Version equality compares all four components. If the assembly carries no version, the
        // comparison is against null and the package is rejected.
        if (requireInstallerVersion && version != typeof(PackageVerifier).Assembly.GetName().Version)
        {
            throw new InstallerException("Версия установочного пакета GalviTec не совпадает с версией установщика.");
        }

        return new PackageManifestInfo(name!, publisher!, version, architecture!);
    }

    private static void VerifySignerCertificate(string packagePath, X509Certificate2 expectedCertificate)
    {
        try
        {
            using var signerFullCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(packagePath));
            // Compares the raw DER encoding, so any certificate other than this exact one is
            // rejected, even one with the same subject.
            if (!signerFullCertificate.RawData.AsSpan().SequenceEqual(expectedCertificate.RawData))
            {
                throw new InstallerException("Пакет GalviTec подписан неожиданным сертификатом.");
            }
        }
        catch (InstallerException)
        {
            throw;
        }
        catch (CryptographicException)
        {
            throw new InstallerException("Установочный пакет GalviTec не имеет корректной подписи.");
        }
    }

    private static int GetWindowsSignatureStatus(string packagePath)
    {
        var fileInfo = new WinTrustFileInfo(packagePath);
        // WinTrustData carries only a pointer to the file info, so the structure is copied into
        // unmanaged memory that stays valid for the whole WinVerifyTrust call.
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // fDeleteOld is false because the fresh block holds nothing to release. Marshalling
            // also allocates a native copy of FilePath.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var trustData = new WinTrustData(fileInfoPointer);
            return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref trustData);
        }
        finally
        {
            // DestroyStructure frees the native path string while the block is still allocated,
            // and only then does FreeHGlobal release the block itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructureSize;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;

        public nint FileHandle;
        public nint KnownSubject;

        public WinTrustFileInfo(string filePath)
        {
            StructureSize = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            FilePath = filePath;
            FileHandle = IntPtr.Zero;
            KnownSubject = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructureSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfoPointer;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;

        public WinTrustData(nint fileInfoPointer)
        {
            StructureSize = (uint)Marshal.SizeOf<WinTrustData>();
            PolicyCallbackData = IntPtr.Zero;
            SipClientData = IntPtr.Zero;
            // With no UI, no revocation checking and an ignored state action, nothing is displayed
            // and no state handle needs closing after the call.
            UiChoice = NoUi;
            RevocationChecks = RevokeNone;
            UnionChoice = FileChoice;
            FileInfoPointer = fileInfoPointer;
            StateAction = StateActionIgnore;
            StateData = IntPtr.Zero;
            UrlReference = IntPtr.Zero;
            ProviderFlags = CacheOnlyUrlRetrieval;
            UiContext = 0;
            SignatureSettings = IntPtr.Zero;
        }
    }
}

/*
 * Loads the assembly's non-blank metadata once and serves the required build values, throwing
 * InvalidOperationException for any key that is absent.
 */
using System.Reflection;

namespace GalviTec.Client.Configuration;

public static class BuildInfo
{
    /// <summary>
    /// Blank values are filtered out here, so they count as missing; duplicate keys make
    /// ToDictionary throw during type initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Metadata = typeof(BuildInfo).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Where(attribute => !string.IsNullOrWhiteSpace(attribute.Value))
        .ToDictionary(
            attribute => attribute.Key,
            attribute => attribute.Value!);

    public static string ServerBaseUrl => GetRequired("GalviTecServerBaseUrl");

    public static string DisplayVersion => GetRequired("GalviTecDisplayVersion");

    /// <summary>
    /// Version.Parse throws on malformed text.
    /// </summary>
    public static Version PackageVersion =>
        Version.Parse(GetRequired("GalviTecPackageVersion"));

    private static string GetRequired(string key)
    {
        if (!Metadata.TryGetValue(key, out var value))
        {
            throw new InvalidOperationException(
                $"Build metadata '{key}' is missing.");
        }

        return value;
    }
}

/*
 * Holds the server base URL, taken from build metadata by default; a null, empty or whitespace URL
 * throws ArgumentException.
 */
namespace GalviTec.Client.Configuration;

public sealed class ServerOptions
{
    public ServerOptions()
        : this(BuildInfo.ServerBaseUrl)
    {
    }

    public ServerOptions(string baseUrl)
    {
        BaseUrl = string.IsNullOrWhiteSpace(baseUrl)
            ? throw new ArgumentException("Server base URL is required.", nameof(baseUrl))
            : baseUrl;
    }

    public string BaseUrl { get; }
}

namespace GalviTec.Client.Services;

/// <summary>
/// A failure answered by the server; the message is its user-facing text.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

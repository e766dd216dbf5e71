using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace GalviTec.Client.Services;

/// <summary>
/// Sends requests to the GalviTec server. Signed-in calls carry the bearer token; a 401 refreshes
/// the session once and retries, and a refused refresh ends the session.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient httpClient;
    private readonly ITokenRefreshService tokenRefreshService;
    private readonly IUnauthorizedSessionHandler unauthorizedSessionHandler;

    public ApiClient(
        HttpClient httpClient,
        ITokenRefreshService tokenRefreshService,
        IUnauthorizedSessionHandler unauthorizedSessionHandler)
    {
        this.httpClient = httpClient;
        this.tokenRefreshService = tokenRefreshService;
        this.unauthorizedSessionHandler = unauthorizedSessionHandler;
    }

    public async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body = null,
        bool authorized = true,
        bool navigateToLogin = true,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendCoreAsync(method, path, body, authorized, navigateToLogin, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<T>(cancellationToken))!;
    }

    public async Task SendAsync(
        HttpMethod method,
        string path,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendCoreAsync(method, path, body, true, true, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendCoreAsync(
        HttpMethod method,
        string path,
        object? body,
        bool authorized,
        bool navigateToLogin,
        CancellationToken cancellationToken)
    {
        var session = authorized
            ? await tokenRefreshService.GetAccessTokenSnapshotAsync(cancellationToken)
            : null;
        if (authorized && session is null)
        {
            throw await EndSessionAsync(navigateToLogin);
        }

        var response = await SendOnceAsync(method, path, body, session, cancellationToken);
        if (authorized && response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            var refresh = await tokenRefreshService.TryRefreshAsync(session!, cancellationToken);
            if (refresh.Status == TokenRefreshStatus.TransientFailure)
            {
                throw new HttpRequestException("The session could not be refreshed.");
            }

            if (refresh.Session is null)
            {
                throw await EndSessionAsync(navigateToLogin);
            }

            response = await SendOnceAsync(method, path, body, refresh.Session, cancellationToken);
        }

        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            throw new ApiException((int)response.StatusCode, await ReadMessageAsync(response, cancellationToken));
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(
        HttpMethod method,
        string path,
        object? body,
        AccessTokenSnapshot? session,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType());
        }

        if (session is not null)
        {
            request.Headers.Authorization = new("Bearer", session.AccessToken);
        }

        return await httpClient.SendAsync(request, cancellationToken);
    }

    private async Task<ApiException> EndSessionAsync(bool navigateToLogin)
    {
        await unauthorizedSessionHandler.HandleAsync(navigateToLogin);
        return new ApiException(401, "Сессия истекла. Войдите снова.");
    }

    private static async Task<string> ReadMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.TryGetProperty("message", out var message) &&
                message.GetString() is { Length: > 0 } text)
            {
                return text;
            }
        }
        catch (JsonException)
        {
        }

        return $"Сервер ответил ошибкой ({(int)response.StatusCode}).";
    }
}

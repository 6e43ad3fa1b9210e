/*
 * Wraps the server's channel-link endpoints for the desktop app: reading the link state, starting
 * the authorization flow, renewing subscriptions and unlinking. Every public call goes through
 * SendAsync, which fetches the session token and device id at request time and attaches them as
 * headers. The caller disposes the response once its body has been read. Non-success statuses are
 * turned into an InvalidOperationException by Describe, which prefers the server's error message
 * over a generic status text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// Cliente de los endpoints de vínculo con Kick de SyreMex.Api. Cada operación exige la
/// sesión y el identificador de dispositivo.
/// </summary>
public sealed class KickLinkClient : IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON from the server bind to the PascalCase record
    /// parameters below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Shared result returned both for a 404 and for a payload that reports no link, so callers see
    /// one unlinked shape.
    /// </summary>
    private static readonly KickLinkStatus NotLinked = new(false, string.Empty, string.Empty, string.Empty, null);

    private readonly HttpClient _api;
    /// <summary>
    /// Invoked on every request rather than captured once, so a refreshed token is picked up
    /// without rebuilding the client.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _accessToken;
    private readonly Func<string> _deviceId;

    public KickLinkClient(string apiBaseUrl, Func<CancellationToken, Task<string>> accessToken, Func<string> deviceId)
    {
        _api = new HttpClient { BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(45) };
        _accessToken = accessToken;
        _deviceId = deviceId;
    }

    /// <summary>Estado real del vínculo con el servidor.</summary>
    public async Task<KickLinkStatus> GetAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "v1/kick/link", cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A 404 means no link exists and is reported as unlinked rather than thrown; the body is
        // read before this check so Describe can use it.
        if (response.StatusCode == HttpStatusCode.NotFound) return NotLinked;
        if (!response.IsSuccessStatusCode) throw Describe(response.StatusCode, body);
        var payload = JsonSerializer.Deserialize<KickLinkResponse>(body, JsonOptions);
        if (payload is null || !payload.Linked) return NotLinked;
        // SubscribedAt becomes null when the server omits it or sends text that DateTimeOffset
        // cannot parse.
        return new KickLinkStatus(
            Linked: true,
            ChannelSlug: payload.ChannelSlug,
            DisplayName: payload.DisplayName,
            RelaySecret: payload.RelaySecret,
            SubscribedAt: DateTimeOffset.TryParse(payload.SubscribedAt, out var parsed) ? parsed : null);
    }

    /// <summary>Inicia el vínculo y devuelve la dirección de OAuth de Kick lista para abrir en el navegador.</summary>
    public async Task<Uri> StartLinkAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "v1/kick/link/start", cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw Describe(response.StatusCode, body);
        var payload = JsonSerializer.Deserialize<KickStartResponse>(body, JsonOptions);
        // Only an absolute https address is returned; a missing, relative or http address throws
        // instead of being opened.
        if (payload?.AuthorizationUrl is null || !Uri.TryCreate(payload.AuthorizationUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("El servidor no devolvió una dirección de autorización válida.");
        return uri;
    }

    /// <summary>Pide al servidor crear o reemplazar las suscripciones de Kick del vínculo de este escritorio.</summary>
    public async Task RenewSubscriptionsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "v1/kick/link/subscriptions", cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw Describe(response.StatusCode, body);
    }

    /// <summary>Elimina el vínculo. Es idempotente si el vínculo ya no existe.</summary>
    public async Task UnlinkAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, "v1/kick/link", cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Treating 404 as success makes a repeated unlink a no-op instead of an error.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            throw Describe(response.StatusCode, body);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        var accessToken = await _accessToken(cancellationToken);
        // A blank token throws before any network request is made.
        if (string.IsNullOrWhiteSpace(accessToken)) throw new InvalidOperationException("Inicia sesión para administrar el vínculo con Kick.");
        // The request is disposed when this method returns, but the response is handed back and
        // disposed by the caller's using.
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // TryAddWithoutValidation adds the device id without the header-format checks that Add
        // would apply.
        request.Headers.TryAddWithoutValidation("X-Drive-Device", _deviceId());
        return await _api.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write "throw Describe(...)". A
    /// body shaped like {"error":{"message":...}} supplies the message; a non-JSON or empty body
    /// raises JsonException, which is swallowed, and for example status 502 then yields a generic
    /// message that contains 502.
    /// </summary>
    private static Exception Describe(HttpStatusCode statusCode, string body)
    {
        try
        {
            var error = JsonSerializer.Deserialize<ApiErrorEnvelope>(body, JsonOptions)?.Error;
            if (!string.IsNullOrWhiteSpace(error?.Message)) return new InvalidOperationException(error.Message);
        }
        catch (JsonException) { }
        return new InvalidOperationException($"El servicio de Kick respondió con el estado {(int)statusCode}.");
    }

    public void Dispose() => _api.Dispose();

    private sealed record KickLinkResponse(bool Linked, string? ChannelSlug, string? DisplayName, string? RelaySecret, string? SubscribedAt);
    private sealed record KickStartResponse(string? AuthorizationUrl, int ExpiresInSeconds);
    private sealed record ApiErrorEnvelope(ApiErrorBody? Error);
    private sealed record ApiErrorBody(string? Code, string? Message, string? RequestId);
}

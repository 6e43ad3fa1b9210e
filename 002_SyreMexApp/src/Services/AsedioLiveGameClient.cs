using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Mismo contrato local que BBR2Connector / CamionConnector
/// (<c>GET /health</c> + <c>POST /event</c>), pero la acción se ejecuta en
/// AsedioLive (juego en Unity).
///
/// El avatar viaja como JPEG 128×128 en base64; el cliente manda también
/// la URL del avatar.
/// </summary>
public sealed class AsedioLiveGameClient : IGameConnectorClient, IDisposable
{
    /// <summary>Identidad del servicio que AsedioLive anuncia en /health.</summary>
    public const string ServiceName = "asediolive";

    // Longitud máxima del identificador de usuario que se envía al juego;
    // uno más largo se recorta a este tope.
    private const int MaxUserIdLength = 64;

    /// <summary>
    /// One client per instance, shared by health checks and deliveries; the Dispose method releases
    /// it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public AsedioLiveGameClient(string baseUrl)
        : this(baseUrl, messageHandler: null)
    {
    }

    public AsedioLiveGameClient(string baseUrl, HttpMessageHandler messageHandler)
    {
        // Only loopback URLs are accepted, so events never leave the machine; anything else fails
        // construction instead of failing on each call.
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(
                baseUrl, out var parsed, out var error))
            throw new ArgumentException(error, nameof(baseUrl));

        _baseUri = parsed!;
        _http = messageHandler is null
            ? new HttpClient()
            : new HttpClient(messageHandler);
        // Five seconds bounds both /health and /event; expiry shows up as an
        // OperationCanceledException that the catch blocks below treat as a timeout.
        _http.Timeout = TimeSpan.FromSeconds(5);
    }

    /// <summary>Cadencia mínima entre envíos.</summary>
    public int MinimumIntervalMs => 100;

    public async Task<ConnectorHealth> CheckHealthAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Relative "health" resolves against the base path, so a base URL without a trailing
            // slash would replace its last segment instead of appending.
            using var response = await _http.GetAsync(
                new Uri(_baseUri, "health"), cancellationToken);
            // A non-JSON or empty body yields null, and every field read from it then falls back
            // to false or null.
            var body = await ReadJsonAsync(response, cancellationToken);

            // Solo AsedioLive: otro servicio que responda en el mismo puerto
            // no cuenta como servidor activo.
            var isAsedioLive = string.Equals(
                String(body, "service"), ServiceName, StringComparison.OrdinalIgnoreCase)
                && Bool(body, "connector_running");

            // Reports the HTTP status even on rejection, so a foreign service on the port is told
            // apart from a closed port, which has no status.
            if (!isAsedioLive)
                return new ConnectorHealth(
                    false,
                    (int)response.StatusCode,
                    null,
                    null,
                    $"Lo que responde en {_baseUri} no es AsedioLive " +
                    $"(HTTP {(int)response.StatusCode}).");

            // Ready needs both a success status and game_loaded true; the connector can run with
            // no game loaded yet.
            var gameLoaded = response.IsSuccessStatusCode
                             && Bool(body, "game_loaded");
            return new ConnectorHealth(
                gameLoaded,
                (int)response.StatusCode,
                String(body, "status") ?? "connector_running",
                String(body, "connector_version"),
                String(body, "message") ?? (gameLoaded
                    ? "AsedioLive está listo."
                    : "AsedioLive todavía no está listo."),
                GameReady: gameLoaded);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the client timeout lands here; a cancellation by the caller's token is
            // rethrown.
            return new ConnectorHealth(
                false, null, null, null,
                "AsedioLive no respondió antes del límite de tiempo.");
        }
        catch (HttpRequestException)
        {
            return new ConnectorHealth(
                false, null, null, null,
                "AsedioLive no está abierto. Ábrelo (o pulsa Play en Unity) " +
                "y vuelve a activar el juego.");
        }
    }

    // Espera máxima por el avatar; pasado este tiempo el evento se envía sin
    // imagen embebida.
    private static readonly TimeSpan AvatarWait = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Never throws for network or HTTP failures; the caller's cancellation still propagates.
    /// </summary>
    public async Task<GameDeliveryResult> DeliverAsync(
        AssignmentCommandItem command,
        NormalizedLiveEvent? liveEvent = null,
        CancellationToken cancellationToken = default)
    {
        // Avatar resolution is shared with CamionLiveGameClient so both games receive the same
        // user and avatar fields.
        var avatar = CamionLiveGameClient.AvatarFor(liveEvent);
        // A new request_id on every call, so a resent action is a distinct event, not a duplicate
        // of the earlier one.
        var request = new AsedioLiveEventRequest(
            RequestId: Guid.NewGuid().ToString("D"),
            ActionKey: command.Key,
            User: CamionLiveGameClient.UserFor(liveEvent),
            UserId: UserIdFor(liveEvent),
            Avatar: avatar,
            AvatarJpeg: await AvatarJpegBase64Async(avatar, cancellationToken));

        try
        {
            using var response = await _http.PostAsJsonAsync(
                new Uri(_baseUri, "event"), request, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);

            var status = String(body, "status") ?? "invalid_response";
            // Executed only when all three agree: 2xx, ok true and status "executed"; a 200 with
            // any other status counts as not executed.
            var executed = response.IsSuccessStatusCode
                           && Bool(body, "ok")
                           && status == "executed";

            return new GameDeliveryResult(
                executed,
                Unknown: false,
                (int)response.StatusCode,
                status,
                String(body, "message")
                    ?? $"AsedioLive respondió HTTP {(int)response.StatusCode}.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Marked retryable, but the message tells the user no automatic retry follows; the
            // game may already have run the action.
            return new GameDeliveryResult(
                false,
                Unknown: true,
                null,
                "timeout",
                "La solicitud agotó el tiempo; no se reintentará automáticamente.");
        }
        catch (HttpRequestException ex)
        {
            return new GameDeliveryResult(
                false,
                Unknown: true,
                null,
                "connection_error",
                ex.Message);
        }
    }

    /// <summary>
    /// Identificador del usuario para el juego: en minúsculas, sin @ y
    /// recortado a <see cref="MaxUserIdLength"/> caracteres.
    /// </summary>
    public static string? UserIdFor(NormalizedLiveEvent? liveEvent)
    {
        // Nick único resuelto por el conector, con la sesión como respaldo.
        var raw = liveEvent?.UserHandle;
        // Falls back to the session id only when the handle is null, empty or whitespace.
        if (string.IsNullOrWhiteSpace(raw))
            raw = liveEvent?.ActorSessionId;

        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Example: " @Ana_Live " becomes "ana_live"; all leading @ characters are removed, not
        // just one.
        raw = raw.Trim().TrimStart('@').ToLowerInvariant();
        return raw.Length <= MaxUserIdLength
            ? raw
            : raw[..MaxUserIdLength];
    }

    /// <summary>
    /// JPEG de la imagen de perfil del usuario en base64, o null si no se
    /// consigue a tiempo. Las cancelaciones externas se respetan; el tiempo
    /// agotado solo devuelve null.
    /// </summary>
    private static async Task<string?> AvatarJpegBase64Async(
        string? avatar, CancellationToken cancellationToken)
    {
        var fetch = CamionLiveGameClient.AvatarJpeg;
        // With no URL or no fetch delegate registered, the event goes without avatar_jpg rather
        // than waiting.
        if (avatar is null || fetch is null) return null;

        // linked: la espera siempre termina a los AvatarWait, pero una
        // cancelación externa va por delante y se respeta.
        using var wait = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        // Example: a 2.5 s fetch limit inside the 5 s HTTP timeout leaves room for the POST
        // itself.
        wait.CancelAfter(AvatarWait);
        try
        {
            var jpeg = await fetch(avatar, wait.Token);
            // An empty or null result is sent as no image, and the field is then omitted from the
            // JSON.
            return jpeg is { Length: > 0 }
                ? Convert.ToBase64String(jpeg)
                : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Only malformed JSON is absorbed; network errors while reading the body reach the caller's
    /// catch blocks.
    /// </summary>
    private static async Task<JsonElement?> ReadJsonAsync(
        HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<JsonElement>(token);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a JSON literal true counts; "true" as a string, 1 or a missing field all give false.
    /// </summary>
    private static bool Bool(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } value
        && value.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string values such as numbers return null, so the callers' defaults apply.
    /// </summary>
    private static string? String(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } value
        && value.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// avatar = URL de la imagen de perfil del emisor. avatar_jpg = el mismo
    /// avatar ya convertido a JPEG 128×128 en base64. Los campos nulos se
    /// omiten.
    /// </summary>
    private sealed record AsedioLiveEventRequest(
        [property: JsonPropertyName("request_id")] string RequestId,
        [property: JsonPropertyName("action_key")] string ActionKey,
        [property: JsonPropertyName("user")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? User,
        [property: JsonPropertyName("user_id")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? UserId,
        [property: JsonPropertyName("avatar")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? Avatar,
        [property: JsonPropertyName("avatar_jpg")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? AvatarJpeg);
}

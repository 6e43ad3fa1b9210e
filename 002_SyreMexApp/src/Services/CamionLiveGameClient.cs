/*
 * Sends chat-driven actions to a CamionLive connector on a loopback address over HTTP, and checks
 * whether that connector is up. Health checks GET "health", and DeliverAsync POSTs to "event".
 * Each event carries a new GUID, the command key, an optional trimmed user name, an https avatar
 * URL and, if the static AvatarJpeg hook is set, the avatar image as base64. Response bodies are
 * read leniently: a body that isn't valid JSON becomes null, and the Bool and String helpers turn
 * missing or wrongly typed fields into false or null. Exception filters separate the client's own
 * timeout, which becomes a result, from caller cancellation, which propagates.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.Json;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public sealed class CamionLiveGameClient : IGameConnectorClient, IDisposable
{
    public const string ServiceName = "camionlive";
    /// <summary>
    /// Upper bound on how long the avatar download may hold up an event before it is sent without
    /// the JPEG.
    /// </summary>
    private static readonly TimeSpan AvatarWait = TimeSpan.FromSeconds(2.5);
    private const int MaxUserLength = 24;
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    /// <summary>
    /// Descarga el avatar en JPG para enviarlo en base64 junto al evento.
    /// Si no está asignado, el evento sale sin JPEG.
    /// </summary>
    public static Func<string, CancellationToken, Task<byte[]>>? AvatarJpeg { get; set; }

    public CamionLiveGameClient(string baseUrl) : this(baseUrl, null)
    {
    }

    public CamionLiveGameClient(string baseUrl, HttpMessageHandler? messageHandler)
    {
        // An invalid or non-loopback URL fails here with the factory's error message, so no
        // instance exists without a usable base URI.
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(
                baseUrl, out var uri, out var error))
            throw new ArgumentException(error, nameof(baseUrl));
        _baseUri = uri!;
        _http = messageHandler == null
            ? new HttpClient()
            : new HttpClient(messageHandler);
        // When this 5-second limit elapses, HttpClient throws a cancellation exception while the
        // caller's token is still uncancelled, which is what the catch filters below test for.
        _http.Timeout = TimeSpan.FromSeconds(5);
    }

    public int MinimumIntervalMs => 100;

    public async Task<ConnectorHealth> CheckHealthAsync(
    CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(
                new Uri(_baseUri, "health"), cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            // En la misma dirección de loopback puede responder otro servidor.
            // Si no es CamionLive, no debe entrar por la ruta de "no está
            // abierto": es otra cosa en la misma dirección.
            if (!string.Equals(String(body, "service"), ServiceName,
                    StringComparison.OrdinalIgnoreCase) ||
                !Bool(body, "connector_running"))
            {
                // Any body without service equal to "camionlive" (case-insensitive) and
                // connector_running exactly true, including a non-JSON body, lands here whatever
                // the HTTP status.
                return new ConnectorHealth(false, (int)response.StatusCode, null, null,
                    "Lo que responde en " + _baseUri +
                    " no es CamionLive (HTTP " + (int)response.StatusCode + ").");
            }
            // Ready needs both a 2xx status and game_loaded true; for example, a 503 carrying
            // game_loaded true still reports not loaded.
            var gameLoaded = response.IsSuccessStatusCode && Bool(body, "game_loaded");
            return new ConnectorHealth(gameLoaded, (int)response.StatusCode,
                String(body, "status") ?? "connector_running",
                String(body, "connector_version"),
                String(body, "message") ?? (gameLoaded
                    ? "CamionLive está listo."
                    : "CamionLive todavía no está listo."), gameLoaded);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the HttpClient timeout fired; a cancellation requested by the
            // caller is not caught and propagates.
            return new ConnectorHealth(false, null, null, null,
                "CamionLive no respondió antes del límite de tiempo.");
        }
        catch (HttpRequestException)
        {
            // Covers failures such as a refused connection when nothing listens on the port.
            return new ConnectorHealth(false, null, null, null,
                "CamionLive no está abierto. Ábrelo (o pulsa Play en Unity) y vuelve a activar el juego.");
        }
    }

    public async Task<GameDeliveryResult> DeliverAsync(
        AssignmentCommandItem command,
        NormalizedLiveEvent? liveEvent = null,
        CancellationToken cancellationToken = default)
    {
        var avatar = AvatarFor(liveEvent);
        // The JPEG download is awaited before the POST starts, so it can add up to 2.5 s ahead of
        // the 5 s request limit.
        var request = new CamionLiveEventRequest(
            Guid.NewGuid().ToString("D"),
            command.Key,
            UserFor(liveEvent),
            avatar,
            await AvatarJpegBase64Async(avatar, cancellationToken));
        try
        {
            using var response = await _http.PostAsJsonAsync(
                new Uri(_baseUri, "event"), request, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            // A missing or non-string status is reported as "invalid_response".
            var status = String(body, "status") ?? "invalid_response";
            var message = String(body, "message") ??
                "CamionLive respondió HTTP " + (int)response.StatusCode + ".";
            // Success needs all three: a 2xx status, ok exactly true, and status exactly
            // "executed" (case-sensitive); "Executed" counts as failure.
            return new GameDeliveryResult(
                response.IsSuccessStatusCode && Bool(body, "ok") && status == "executed",
                false, (int)response.StatusCode, status, message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new GameDeliveryResult(
                false, true, null, "timeout",
                "La solicitud agotó el tiempo; no se reintentará automáticamente.");
        }
        catch (HttpRequestException exception)
        {
            return new GameDeliveryResult(false, true, null, "connection_error", exception.Message);
        }
    }

    /// <summary>
    /// Nombre para mostrar del chat, sin '@' inicial y recortado a 24
    /// caracteres.
    /// </summary>
    public static string? UserFor(NormalizedLiveEvent? liveEvent)
    {
        // DisplayName is preferred, and UserHandle is used only when it is blank. Example: "
        // @@ana " trims to "@@ana", then every leading '@' goes, giving "ana"; a 30-character name
        // keeps its first 24.
        var text = liveEvent?.DisplayName;
        if (string.IsNullOrWhiteSpace(text)) text = liveEvent?.UserHandle;
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim().TrimStart('@');
        return text.Length <= MaxUserLength ? text : text[..MaxUserLength];
    }

    private static async Task<string?> AvatarJpegBase64Async(
        string? avatar, CancellationToken cancellationToken)
    {
        // Reading the static hook once means a reassignment between the null check and the call
        // cannot change which delegate runs.
        var download = AvatarJpeg;
        if (avatar == null || download == null) return null;
        // La descarga no retiene el envío más de 2.5 s: si tarda más, el
        // evento sale sin JPEG. Si el llamador canceló, la cancelación sigue.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels at 2.5 s or when the caller cancels, whichever is first.
        wait.CancelAfter(AvatarWait);
        try
        {
            var jpeg = await download(avatar, wait.Token);
            // A null or empty download gives null, so avatar_jpg is left out of the request.
            return jpeg != null && jpeg.Length > 0 ? Convert.ToBase64String(jpeg) : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the 2.5 s limit lands here; caller cancellation passes through the filter and
            // propagates.
            return null;
        }
    }

    /// <summary>Solo URLs https acotadas.</summary>
    public static string? AvatarFor(NormalizedLiveEvent? liveEvent)
    {
        // Accepts only https URIs of at most 2048 characters; anything else means no avatar and no
        // download.
        var uri = liveEvent?.AvatarUri;
        if (uri == null || uri.Scheme != Uri.UriSchemeHttps ||
            uri.AbsoluteUri.Length > 2048)
            return null;
        return uri.AbsoluteUri;
    }

    private static async Task<JsonElement?> ReadJsonAsync(
        HttpResponseMessage response, CancellationToken token)
    {
        // Only JsonException is turned into null; other read failures reach the caller's catch
        // blocks.
        try { return await response.Content.ReadFromJsonAsync<JsonElement>(token); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// True only for the JSON literal true; the string "true" or the number 1 gives false.
    /// </summary>
    private static bool Bool(JsonElement? body, string name)
        => body is { ValueKind: JsonValueKind.Object } &&
           body.Value.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns null for absent, non-string or JSON null values, so callers can fall back with ??.
    /// </summary>
    private static string? String(JsonElement? body, string name)
        => body is { ValueKind: JsonValueKind.Object } &&
           body.Value.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Null user, avatar or avatar_jpg is omitted from the JSON rather than sent as null.
    /// </summary>
    private sealed record CamionLiveEventRequest(
        [property: JsonPropertyName("request_id")] string RequestId,
        [property: JsonPropertyName("action_key")] string ActionKey,
        [property: JsonPropertyName("user"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            string? User,
        [property: JsonPropertyName("avatar"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            string? Avatar,
        [property: JsonPropertyName("avatar_jpg"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            string? AvatarJpeg);
}

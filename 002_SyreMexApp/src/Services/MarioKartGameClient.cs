/*
 * Sends actions to a local game connector over HTTP and checks that the connector answering is the
 * expected one. The constructor accepts only a loopback base URL, and both calls resolve relative
 * paths against it. CheckHealthAsync reads the JSON from "health" and marks the connector
 * compatible only if every check passes. DeliverAsync posts a gift-shaped JSON event to "event"
 * and counts it as queued only on a plain "OK" reply. Client timeouts and connection failures come
 * back as result objects, while cancellation by the caller still throws.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Adapter for a local Mario Kart game-connector. Actions are sent as gift events
/// to the connector's queue.
/// </summary>
public sealed class MarioKartGameClient : IGameConnectorClient, IDisposable
{
    /// <summary>
    /// One client serves every request and is released in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public MarioKartGameClient(string baseUrl)
    {
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(baseUrl, out var validated, out var error))
            throw new ArgumentException(error, nameof(baseUrl));

        _baseUri = validated!;
        // When this three-second limit expires, the request throws an OperationCanceledException
        // while the caller's token is still uncancelled, which the catch filters below turn into a
        // timeout result.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
    }

    public int MinimumIntervalMs => 100;

    public async Task<ConnectorHealth> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(new Uri(_baseUri, "health"), cancellationToken);
            // This yields null for a body that is not valid JSON, so Bool returns false and String
            // returns null instead of throwing.
            var body = await ReadJsonAsync(response, cancellationToken);
            // For example, a 200 reply whose "ok" is the JSON literal true and whose "server"
            // matches the expected name in any letter case is compatible. A 200 reply with
            // "ok":"true" as a string is not.
            var compatible = response.IsSuccessStatusCode
                && Bool(body, "ok")
                && string.Equals(String(body, "server"), "MarioKartTikTok", StringComparison.OrdinalIgnoreCase);
            var version = String(body, "version");
            return new ConnectorHealth(compatible, (int)response.StatusCode,
                compatible ? "queue_ready" : null, version,
                compatible
                    ? "Conector de Mario Kart listo. Dolphin y la carrera se validan al ejecutar la acción."
                    : $"La respuesta no corresponde al conector de Mario Kart (HTTP {(int)response.StatusCode}).");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter sends only client-timeout cancellations here, so a cancellation requested
            // by the caller still propagates.
            return new ConnectorHealth(false, null, null, null, "El conector de Mario Kart no respondió antes del límite de tiempo.");
        }
        catch (HttpRequestException ex)
        {
            return new ConnectorHealth(false, null, null, null,
                "No se pudo conectar con Mario Kart. Inicia MarioKartTikTok V2 y vuelve a comprobar. " +
                $"Detalle: {ex.Message}");
        }
    }

    public async Task<GameDeliveryResult> DeliverAsync(AssignmentCommandItem command, NormalizedLiveEvent? liveEvent = null,
        CancellationToken cancellationToken = default)
    {
        // This flag decides which payload field gets the command key: "Efecto" commands put it in
        // rutaPersonalizada, and all others put it in giftId.
        var isEffect = string.Equals(command.Category, "Efecto", StringComparison.OrdinalIgnoreCase);

        // Without a live event, fixed fallback names, an empty picture URL and a repeatEnd of 0
        // are sent. A fresh GUID makes each delivery's eventId distinct.
        var payload = new
        {
            type = "gift",
            username = liveEvent?.DisplayName ?? "SelvaLix",
            nickname = liveEvent?.DisplayName ?? "SelvaLix",
            profilePictureUrl = liveEvent?.AvatarUri?.AbsoluteUri ?? string.Empty,
            giftName = command.Name,
            giftIcon = command.Name,
            giftId = isEffect ? null : command.Key,
            rutaPersonalizada = isEffect ? command.Key : null,
            repeatCount = 1,
            diamondCount = 1,
            repeatEnd = liveEvent?.Coins ?? 0,
            source = "selvalix",
            eventId = Guid.NewGuid().ToString("D")
        };

        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        using var content = new ByteArrayContent(json);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        // Together with the exact HTTP/1.0 version below, this sends a fixed-length body with no
        // fallback to another protocol version.
        content.Headers.ContentLength = json.Length;

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "event"))
        {
            Version = HttpVersion.Version10,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
            Content = content
        };

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A 2xx status alone is not enough. The trimmed body must also equal "OK", ignoring
            // case.
            if (response.IsSuccessStatusCode && string.Equals(body.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
                return new GameDeliveryResult(true, false, (int)response.StatusCode, "queued", "Acción aceptada por la cola de Mario Kart.");

            return new GameDeliveryResult(false, false, (int)response.StatusCode, "rejected",
                $"El conector de Mario Kart rechazó la acción (HTTP {(int)response.StatusCode}).");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only timeout and connection failures set the second flag. A reply that arrives but
            // is refused leaves it false.
            return new GameDeliveryResult(false, true, null, "timeout", "No se confirmó si el conector recibió la acción antes del límite de tiempo.");
        }
        catch (HttpRequestException ex)
        {
            return new GameDeliveryResult(false, true, null, "connection_error", ex.Message);
        }
    }

    private static async Task<JsonElement?> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Only malformed JSON is turned into null here. Other failures while reading the body
        // still propagate.
        try { return await response.Content.ReadFromJsonAsync<JsonElement>(token); }
        catch (JsonException) { return null; }
    }

    private static bool Bool(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } o
        && o.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// This returns null when the body is not an object, the property is missing, or the property
    /// is not a JSON string.
    /// </summary>
    private static string? String(JsonElement? body, string name)
    {
        if (body is not { ValueKind: JsonValueKind.Object } o
            || !o.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String)
            return null;

        return value.GetString();
    }

    public void Dispose() => _http.Dispose();
}

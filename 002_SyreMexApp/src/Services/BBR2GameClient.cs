/*
 * Talks over HTTP to a local connector service for one game, wrapping four endpoints: health,
 * event, track power-up settings and race warmup. Each public call posts or gets against a path
 * resolved relative to the validated base URI, reads the reply as JSON if it can, and turns it
 * into a result record instead of throwing on transport trouble. A timeout or a connection failure
 * becomes a failed result, while cancellation by the caller still propagates. Replies are read
 * defensively: a field counts only when it has the exact JSON kind expected, so malformed bodies
 * turn into defaults rather than errors.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Owns one HttpClient for its lifetime, and Dispose releases it.
/// </summary>
public sealed class BBR2GameClient : IGameConnectorClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    public const string RemovePowerUpKey = "remove_powerup_p1";

    public BBR2GameClient(string baseUrl)
        : this(baseUrl, messageHandler: null) { }

    public BBR2GameClient(string baseUrl, HttpMessageHandler? messageHandler)
    {
        // A URL that fails validation throws ArgumentException carrying the validator's message,
        // so no instance exists with an unchecked base.
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(
            baseUrl,
            out var validatedUri,
            out var validationError))
            throw new ArgumentException(validationError, nameof(baseUrl));

        _baseUri = validatedUri!;
        // A supplied handler lets the HTTP layer be replaced; the client built on it takes
        // ownership and disposes it along with the client.
        _http = messageHandler is null ? new HttpClient() : new HttpClient(messageHandler);
        // The four-second limit covers every request below, and its expiry surfaces as the
        // OperationCanceledException filtered in each catch.
        _http.Timeout = TimeSpan.FromSeconds(4);
    }

    public int MinimumIntervalMs => 100;

    /// <summary>
    /// The comparison ignores case, so "REMOVE_POWERUP_P1" matches too.
    /// </summary>
    public static bool SkipsDeliveryQueue(string commandKey)
        => string.Equals(commandKey, RemovePowerUpKey, StringComparison.OrdinalIgnoreCase);

    public async Task<ConnectorHealth> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(new Uri(_baseUri, "health"), cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            // The body must name the expected service and report connector_running as JSON true
            // before any readiness field is trusted; otherwise a foreign server on the port is
            // reported as unhealthy.
            var official = String(body, "service") is string service &&
                string.Equals(service, "bbr2-connector", StringComparison.OrdinalIgnoreCase) &&
                Bool(body, "connector_running");
            if (!official)
                return new ConnectorHealth(
                    false,
                    (int)response.StatusCode,
                    null,
                    null,
                    $"La respuesta no corresponde a BBR2Connector (HTTP {(int)response.StatusCode}).",
                    null,
                    null);

            // Readiness needs a 2xx status plus all three flags true; one missing flag or a string
            // "true" makes it false.
            var isReady = response.IsSuccessStatusCode &&
                Bool(body, "game_process_found") &&
                Bool(body, "memory_profile_loaded") &&
                Bool(body, "memory_ready");
            return new ConnectorHealth(
                isReady,
                (int)response.StatusCode,
                String(body, "status") ?? "connector_running",
                String(body, "connector_version"),
                String(body, "message") ?? (isReady ? "BBR2 y memoria listos." : "BBR2 todavía no está preparado."));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ConnectorHealth(false, null, null, null, "BBR2Connector no respondió antes del límite de tiempo.");
        }
        catch (HttpRequestException ex)
        {
            return new ConnectorHealth(false, null, null, null, $"No se pudo conectar con BBR2Connector: {ex.Message}");
        }
    }

    public async Task<GameDeliveryResult> DeliverAsync(
        AssignmentCommandItem command,
        NormalizedLiveEvent? liveEvent = null,
        CancellationToken cancellationToken = default)
    {
        // Each direct delivery gets a fresh GUID in hyphenated "D" format as its request id.
        return await DeliverQueuedAsync(
            command,
            Guid.NewGuid().ToString("D"),
            liveEvent,
            cancellationToken);
    }

    public async Task<GameDeliveryResult> DeliverQueuedAsync(
        AssignmentCommandItem command,
        string requestId,
        NormalizedLiveEvent? liveEvent = null,
        CancellationToken cancellationToken = default)
    {
        // Value and duration are always null here; only the key and the player derived from it
        // carry data.
        var request = new BBR2EventRequest(
            requestId,
            command.Key,
            PlayerFromKey(command.Key),
            null,
            null);

        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, "event"), request, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            var status = String(body, "status") ?? "invalid_response";
            var message = String(body, "message") ?? $"BBR2Connector respondió HTTP {(int)response.StatusCode}.";
            // Success needs all three conditions: a 2xx status, ok as JSON true, and status
            // exactly "executed" (case-sensitive). A 200 reply with status "queued" counts as a
            // failure.
            return new GameDeliveryResult(
                response.IsSuccessStatusCode && Bool(body, "ok") && status == "executed",
                false,
                (int)response.StatusCode,
                status,
                message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new GameDeliveryResult(false, true, null, "timeout", "La solicitud agotó el tiempo; no se reintentará automáticamente.");
        }
        catch (HttpRequestException ex)
        {
            return new GameDeliveryResult(false, true, null, "connection_error", ex.Message);
        }
    }

    /// <summary>
    /// Envía la preferencia del toggle Track al conector.
    /// Usa una petición separada (no la cola PowerUp): changing a setting must not be treated as a PowerUp command.
    /// </summary>
    public async Task<BBR2TrackPowerUpModeResult> SetTrackPowerUpModeAsync(
        bool trackBubblesEnabled,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new BBR2TrackPowerUpModeRequest(trackBubblesEnabled);
            using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, "settings/track-powerups"), request, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            var status = String(body, "status") ?? "invalid_response";
            var message = String(body, "message") ?? $"BBR2Connector respondió HTTP {(int)response.StatusCode}.";
            // Unlike event delivery, this succeeds on 2xx plus ok alone, whatever the status text.
            return new BBR2TrackPowerUpModeResult(
                response.IsSuccessStatusCode && Bool(body, "ok"),
                status,
                message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new BBR2TrackPowerUpModeResult(false, "timeout", "BBR2Connector no respondió antes del límite de tiempo.");
        }
        catch (HttpRequestException ex)
        {
            return new BBR2TrackPowerUpModeResult(false, "connection_error", ex.Message);
        }
    }

    public async Task<BBR2RaceWarmupResult> StartRaceWarmupAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The warmup request is posted with no body; success again needs a 2xx status and ok
            // as JSON true.
            using var response = await _http.PostAsync(new Uri(_baseUri, "race/warmup"), content: null, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            return new BBR2RaceWarmupResult(
                response.IsSuccessStatusCode && Bool(body, "ok"),
                String(body, "status") ?? "invalid_response",
                String(body, "message") ?? "No se pudo iniciar la preparación anticipada de BBR2.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new BBR2RaceWarmupResult(false, "timeout", "BBR2Connector no respondió antes del límite de tiempo.");
        }
        catch (HttpRequestException ex)
        {
            return new BBR2RaceWarmupResult(false, "connection_error", ex.Message);
        }
    }

    /// <summary>
    /// Checks suffixes _p1 to _p4 case-insensitively: "boost_P3" yields 3, while "boost_p5" or a
    /// key with no suffix falls back to 1.
    /// </summary>
    private static int PlayerFromKey(string key)
    {
        for (var player = 1; player <= 4; player++)
            if (key.EndsWith($"_p{player}", StringComparison.OrdinalIgnoreCase))
                return player;
        return 1;
    }

    /// <summary>
    /// A body that cannot be parsed as JSON yields null, so the Bool and String helpers then return
    /// their defaults instead of throwing.
    /// </summary>
    private static async Task<JsonElement?> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
    {
        try { return await response.Content.ReadFromJsonAsync<JsonElement>(token); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only a JSON true counts; false, 1, "true", a missing property, a non-object body or null all
    /// give false.
    /// </summary>
    private static bool Bool(JsonElement? body, string name)
        => body is { ValueKind: JsonValueKind.Object } element &&
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns null unless the property exists and is a JSON string, so numbers or nested objects
    /// under that name are ignored and the caller's fallback text is used.
    /// </summary>
    private static string? String(JsonElement? body, string name)
        => body is { ValueKind: JsonValueKind.Object } element &&
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Property names are snake_case on the wire, for example request_id and action_key.
    /// </summary>
    private sealed record BBR2EventRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("request_id")] string RequestId,
        [property: System.Text.Json.Serialization.JsonPropertyName("action_key")] string ActionKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("player")] int Player,
        [property: System.Text.Json.Serialization.JsonPropertyName("value")] double? Value,
        [property: System.Text.Json.Serialization.JsonPropertyName("duration_ms")] int? DurationMs);

    /// <summary>
    /// Serialised as a single track_bubbles_enabled boolean.
    /// </summary>
    private sealed record BBR2TrackPowerUpModeRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("track_bubbles_enabled")] bool TrackBubblesEnabled);
}

/// <summary>
/// Resultado del cambio del modo Track.
/// </summary>
public sealed record BBR2TrackPowerUpModeResult(bool Success, string Status, string Message);

/// <summary>
/// Outcome of a warmup request: the success flag plus the connector's status and message, or
/// fallback text when it sent none.
/// </summary>
public sealed record BBR2RaceWarmupResult(bool Success, string Status, string Message);

/*
 * Talks HTTP to CrashConnector on a loopback URL. GET health reports whether the connector,
 * emulator and game are ready, and POST event sends one action key. Each body is parsed once as
 * JSON and read through Bool and String, so a missing, mistyped or unparseable field becomes false
 * or null rather than an exception. Timeouts and connection failures become result objects.
 * Cancellation from the caller's token is rethrown. CrashConnectorProcessService relies on
 * CheckHealthAsync leaving Mode null when the responder is not CrashConnector.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public sealed class CrashGameClient : IGameConnectorClient
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public CrashGameClient(string baseUrl)
        : this(baseUrl, null) { }

    /// <summary>
    /// The URL must pass the loopback check or an ArgumentException is thrown. The optional handler
    /// replaces the default HTTP pipeline.
    /// </summary>
    public CrashGameClient(string baseUrl, HttpMessageHandler? messageHandler)
    {
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(
                baseUrl, out var uri, out var uriError))
        {
            throw new ArgumentException(uriError, nameof(baseUrl));
        }
        _baseUri = uri!;
        _http = messageHandler is null ? new HttpClient() : new HttpClient(messageHandler);
        // When this timeout fires, it surfaces as OperationCanceledException while the caller's
        // token is not cancelled. The catch filters below turn it into a timeout result.
        _http.Timeout = TimeSpan.FromSeconds(5);
    }

    public int MinimumIntervalMs => 150;

    public async Task<ConnectorHealth> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(new Uri(_baseUri, "health"), cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            // The responder must report service "crash-connector" (any case) and connector_running
            // true. Anything else, including a non-JSON body, is treated as a foreign service.
            var isCrash = string.Equals(String(body, "service"), "crash-connector", StringComparison.OrdinalIgnoreCase) &&
                          Bool(body, "connector_running");

            if (!isCrash)
                return new ConnectorHealth(false, (int)response.StatusCode, null, null,
                    $"La respuesta no corresponde a CrashConnector (HTTP {(int)response.StatusCode}).");

            var gameLoaded = Bool(body, "game_loaded");
            // Readiness needs a success status plus all three flags. For example, emulator
            // reachable with bootstrap loaded but no game gives ready false while Mode is still
            // set.
            var ready = response.IsSuccessStatusCode &&
                        Bool(body, "emulator_reachable") &&
                        Bool(body, "bootstrap_loaded") &&
                        gameLoaded;

            return new ConnectorHealth(
                ready, (int)response.StatusCode,
                String(body, "status") ?? "connector_running",
                String(body, "connector_version"),
                String(body, "message") ?? (ready
                    ? "PCSX-Redux y Crash Bandicoot están listos."
                    : "Crash Bandicoot todavía no está preparado."),
                gameLoaded);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The caller did not cancel, so this cancellation came from the 5 s HttpClient
            // timeout.
            return new ConnectorHealth(false, null, null, null, "CrashConnector no respondió antes del límite de tiempo.");
        }
        catch (HttpRequestException ex)
        {
            return new ConnectorHealth(false, null, null, null, "No se pudo conectar con CrashConnector: " + ex.Message);
        }
    }

    public async Task<GameDeliveryResult> DeliverAsync(
        AssignmentCommandItem command,
        NormalizedLiveEvent? liveEvent = null,
        CancellationToken cancellationToken = default)
    {
        // Each delivery gets a new GUID in hyphenated "D" form, so repeated deliveries of the same
        // key carry different request ids.
        var request = new CrashEventRequest(Guid.NewGuid().ToString("D"), command.Key);
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, "event"), request, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            var status = String(body, "status") ?? "invalid_response";
            var message = String(body, "message") ?? $"CrashConnector respondió HTTP {(int)response.StatusCode}.";
            // Success needs a success status, ok true and status exactly "executed". A 200 with
            // any other status still counts as a failed delivery.
            return new GameDeliveryResult(response.IsSuccessStatusCode && Bool(body, "ok") && status == "executed",
                false, (int)response.StatusCode, status, message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new GameDeliveryResult(false, true, null, "timeout",
                "La solicitud agotó el tiempo; no se reintentará automáticamente.");
        }
        catch (HttpRequestException ex)
        {
            return new GameDeliveryResult(false, true, null, "connection_error", ex.Message);
        }
    }

    /// <summary>
    /// Unparseable JSON yields null, which Bool and String read as an absent field.
    /// </summary>
    private static async Task<JsonElement?> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
    {
        try { return await response.Content.ReadFromJsonAsync<JsonElement>(token); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only a JSON true counts. Strings such as "true" or numbers such as 1 read as false.
    /// </summary>
    private static bool Bool(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty(name, out var result) &&
        result.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string values such as numbers or null return null rather than their text.
    /// </summary>
    private static string? String(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty(name, out var result) &&
        result.ValueKind == JsonValueKind.String ? result.GetString() : null;

    public void Dispose() => _http.Dispose();

    private sealed record CrashEventRequest(
        [property: JsonPropertyName("request_id")] string RequestId,
        [property: JsonPropertyName("action_key")] string ActionKey);
}

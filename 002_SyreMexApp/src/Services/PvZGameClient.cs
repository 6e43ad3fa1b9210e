/*
 * HTTP client for a game connector, which it refuses to build unless the base URL passes the
 * loopback check. Every request shares one HttpClient with a three-second timeout. A delivery
 * turns the command into an item key and, for catalog entities or mowers without a live event,
 * arms a one-time run through PUT arm/{kind}. It then posts a gift-shaped body and classifies the
 * answer, polling result/{requestId} while that answer is unsettled. Arming is undone in a finally
 * block. Responses are read leniently: a body that is not JSON becomes null, and the field readers
 * then yield false or null.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Minimal PvZ Fusion client. It connects only to the connector's loopback endpoint.
/// </summary>
public sealed partial class PvZGameClient : IGameConnectorClient, IDisposable
{
    /// <summary>
    /// Sent as the confirmation text of an arm request; ArmAsync picks the phrase that matches the
    /// kind.
    /// </summary>
    private const string PlantConfirmation = "ARMAR PLANTA DE CATALOGO UNA VEZ";
    private const string ZombieConfirmation = "ARMAR ZOMBI DE CATALOGO UNA VEZ";
    private const string MowerConfirmation = "ARMAR PODADORAS UNA VEZ";
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public PvZGameClient(string baseUrl)
        : this(baseUrl, null)
    {
    }

    /// <summary>
    /// Accepts a custom handler; with null a default HttpClient is created. An invalid URL raises
    /// ArgumentException with the validator's message.
    /// </summary>
    internal PvZGameClient(string baseUrl, HttpMessageHandler? handler)
    {
        if (!TryValidateLoopbackUrl(baseUrl, out var validatedUri, out var error))
        {
            throw new ArgumentException(error, nameof(baseUrl));
        }

        _baseUri = validatedUri!;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Applies to every request this client sends, including each poll attempt.
        _http.Timeout = TimeSpan.FromSeconds(3);
    }

    public int MinimumIntervalMs => 0;

    public static bool TryValidateLoopbackUrl(string? value, out Uri? uri, out string error)
    {
        return GameConnectorClientFactory.TryValidateLoopbackUrl(value, out uri, out error);
    }

    /// <summary>
    /// Ready requires a success status, "ok" true, the expected service name, and both "game_ready"
    /// and "scene_ready" true. A timeout or connection error becomes a not-ready result;
    /// cancellation requested by the caller still propagates.
    /// </summary>
    public async Task<ConnectorHealth> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The relative path is combined with the base address by URI rules, so a base path
            // without a trailing slash loses its last segment.
            using var response = await _http.GetAsync(new Uri(_baseUri, "health"), cancellationToken);
            var payload = await ReadJsonAsync(response, cancellationToken);
            var isConnector = response.IsSuccessStatusCode
                && Bool(payload, "ok")
                && String(payload, "service") == "pvz-fusion-connector";
            var gameReady = isConnector && Bool(payload, "game_ready");
            var sceneReady = isConnector && Bool(payload, "scene_ready");
            var ready = gameReady && sceneReady;
            return new ConnectorHealth(
                ready,
                (int?)response.StatusCode,
                String(payload, "mode"),
                String(payload, "version"),
                ready ? "Conector y tablero listos." : DescribeHealth(payload, response.StatusCode),
                gameReady,
                sceneReady);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ConnectorHealth(false, default, null, null, "El conector no respondió antes del límite de tiempo.");
        }
        catch (HttpRequestException exception)
        {
            return new ConnectorHealth(false, default, null, null, "No se pudo conectar: " + exception.Message);
        }
    }

    /// <summary>
    /// Each call gets a fresh GUID, so separate deliveries never share a request id.
    /// </summary>
    public async Task<GameDeliveryResult> DeliverAsync(AssignmentCommandItem command, NormalizedLiveEvent? liveEvent = null, CancellationToken cancellationToken = default)
        => await DeliverQueuedAsync(command, Guid.NewGuid().ToString("D"), liveEvent, cancellationToken);

    /// <summary>
    /// A live event goes to /live-event, which runs any catalog action directly. Without one the
    /// command goes to /event; catalog plants, zombies and mowers are then armed for this one
    /// execution first and disarmed afterwards. An unsettled answer is polled under requestId.
    /// </summary>
    public async Task<GameDeliveryResult> DeliverQueuedAsync(AssignmentCommandItem command, string requestId, NormalizedLiveEvent? liveEvent = null, CancellationToken cancellationToken = default)
    {
        var itemKey = TranslateItemKey(command);
        string? armedKind = null;
        try
        {
            // Kind is chosen in the order mower, zombie, plant. Live events skip arming because
            // /live-event runs catalog actions itself.
            if (liveEvent is null && (IsMowerAction(itemKey) || command.Category is "Planta" or "Zombi"))
            {
                var kind = IsMowerAction(itemKey) ? "mower" : command.Category == "Zombi" ? "zombie" : "plant";
                var armed = await ArmAsync(kind, itemKey, cancellationToken);
                // A rejected arm is returned unchanged; armedKind stays null, so nothing is
                // disarmed.
                if (!armed.Success) return armed;
                armedKind = kind;
            }

            // Coins are clamped to 0 to 1,000,000, so 2,500,000 is sent as 1,000,000 and a
            // negative value as 0. Without a live event, user and uniqueid are empty and coins is
            // 0.
            var body = new Dictionary<string, object?>
            {
                ["event"] = "gift",
                ["user"] = liveEvent?.DisplayName ?? string.Empty,
                ["uniqueid"] = liveEvent?.AvatarUri?.ToString() ?? string.Empty,
                ["gift"] = TechnicalName(command, itemKey),
                ["item_key"] = itemKey,
                ["count"] = 1,
                ["coins"] = Math.Clamp(liveEvent?.Coins ?? 0, 0, 1_000_000),
                ["source"] = "live_gifts_connector",
                ["request_id"] = requestId
            };
            using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, liveEvent is null ? "event" : "live-event"), body, cancellationToken);
            var result = Classify(response.StatusCode, await ReadJsonAsync(response, cancellationToken));
            return result.Unknown ? await PollResultAsync(requestId, result, cancellationToken) : result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The request may still have reached the game, so a timeout counts as unknown and is
            // polled rather than reported as failed.
            return await PollResultAsync(requestId, new GameDeliveryResult(false, true, null, "timeout", "El conector no respondió antes del límite de tiempo."), cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            return new GameDeliveryResult(false, false, null, "connection_error", "No se pudo conectar: " + exception.Message);
        }
        finally
        {
            // Runs with CancellationToken.None so it is still sent after the caller cancels, and
            // only after any polling has finished. Its outcome is ignored.
            if (armedKind is not null) await DisarmAsync(armedKind, CancellationToken.None);
        }
    }

    /// <summary>
    /// Accepted only when the status is a success, "ok" is true and "mode" equals the mode expected
    /// for the kind. The result is never marked unknown.
    /// </summary>
    private async Task<GameDeliveryResult> ArmAsync(string kind, string itemKey, CancellationToken cancellationToken)
    {
        var confirmation = kind == "zombie" ? ZombieConfirmation : kind == "mower" ? MowerConfirmation : PlantConfirmation;
        using var request = new HttpRequestMessage(HttpMethod.Put, new Uri(_baseUri, "arm/" + kind))
        {
            Content = JsonContent.Create(new { action = itemKey, confirmation })
        };
        using var response = await _http.SendAsync(request, cancellationToken);
        var payload = await ReadJsonAsync(response, cancellationToken);
        var expectedMode = kind == "zombie" ? "armed_catalog_zombie_test" : kind == "mower" ? "armed_mower_test" : "armed_catalog_plant_test";
        var accepted = response.IsSuccessStatusCode && Bool(payload, "ok") && String(payload, "mode") == expectedMode;
        return new GameDeliveryResult(accepted, false, (int)response.StatusCode, String(payload, "status"),
            accepted ? "Entidad armada para una ejecución." : "El conector rechazó el armado de la entidad.");
    }

    /// <summary>
    /// True only when the connector reports the mode "validated_only"; the one caller here discards
    /// the value.
    /// </summary>
    private async Task<bool> DisarmAsync(string kind, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(_baseUri, "arm/" + kind));
            using var response = await _http.SendAsync(request, cancellationToken);
            var payload = await ReadJsonAsync(response, cancellationToken);
            return response.IsSuccessStatusCode && String(payload, "mode") == "validated_only";
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Makes up to three GET requests with a 150 ms pause before the second and third. Caller
    /// cancellation during a pause throws instead of returning.
    /// </summary>
    private async Task<GameDeliveryResult> PollResultAsync(string requestId, GameDeliveryResult fallback, CancellationToken cancellationToken)
    {
        GameDeliveryResult? lastUnknown = null;
        // A transport failure or an early 404 does not settle the game operation. Prefer a later
        // confirmation within the bounded attempts; otherwise keep the original fallback.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(150, cancellationToken);
            }

            try
            {
                using var response = await _http.GetAsync(new Uri(_baseUri, "result/" + requestId), cancellationToken);
                var payload = await ReadJsonAsync(response, cancellationToken);
                var classified = Classify(response.StatusCode, payload);
                // A 404 is skipped without updating lastUnknown, even though it was classified.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    continue;
                }
                if (!classified.Unknown)
                {
                    return classified;
                }

                lastUnknown = classified;
            }
            catch (HttpRequestException)
            {
            }
        }

        // For example, answers of 202, 404, 202 return the last 202 classification, and three 404s
        // return the fallback.
        return lastUnknown ?? fallback;
    }

    /// <summary>
    /// Verified needs HTTP 200, "delivery_confirmed" and "executed". Unknown is set by a 202,
    /// "delivery_unknown", or a status of in_progress, action_unknown or unknown. The two cannot
    /// both hold, and a missing status becomes "respuesta_desconocida", which is a settled failure.
    /// For instance, 200 with "mowers_full" is settled, not verified, and gets the mower message.
    /// </summary>
    private static GameDeliveryResult Classify(HttpStatusCode statusCode, JsonElement? body)
    {
        var status = String(body, "status") ?? "respuesta_desconocida";
        var delivery = String(body, "delivery");
        var verified = statusCode == HttpStatusCode.OK && delivery == "delivery_confirmed" && status == "executed";
        var unknown = statusCode == HttpStatusCode.Accepted || delivery == "delivery_unknown" || status == "in_progress" || status == "action_unknown" || status == "unknown";
        var message = verified
            ? "Acción confirmada por el juego."
            : status switch
            {
                "mowers_full" => "Las podadoras ya están completas.",
                "mowers_empty" => "No hay podadoras para quitar.",
                "mowers_unsupported" => "Este tablero no admite podadoras.",
                _ => "Respuesta del conector: " + status + "."
            };
        return new GameDeliveryResult(verified, unknown, (int)statusCode, status, message);
    }

    /// <summary>
    /// Catalog categories get a prefix, so a plant with key "12" becomes "pvz_spawn_catalog_12";
    /// other keys pass through unchanged.
    /// </summary>
    private static string TranslateItemKey(AssignmentCommandItem command)
        => command.Category is "Planta" or "Zombi"
            ? "pvz_spawn_catalog_" + command.Key
            : command.Key;

    /// <summary>
    /// The three fixed action keys get fixed labels; any other key is labelled with the command's
    /// display name.
    /// </summary>
    private static string TechnicalName(AssignmentCommandItem command, string itemKey) => itemKey switch
    {
        "pvz_add_sun_25" => "PvZ add sun 25",
        "pvz_restore_mowers" => "PvZ restore mowers",
        "pvz_remove_mowers" => "PvZ remove mowers",
        _ => "PvZ spawn " + command.Name
    };

    private static bool IsMowerAction(string itemKey)
        => itemKey is "pvz_restore_mowers" or "pvz_remove_mowers";

    /// <summary>
    /// A body that fails to parse as JSON yields null instead of an exception, so callers treat it
    /// like missing fields.
    /// </summary>
    private static async Task<JsonElement?> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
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

    private static bool Bool(JsonElement? body, string name)
        => body is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.True;

    private static string? String(JsonElement? body, string name)
        => body is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;

    /// <summary>
    /// When both ready flags are true yet the health check failed, the status, "ok" or service name
    /// was wrong, so the HTTP code is reported.
    /// </summary>
    private static string DescribeHealth(JsonElement? body, HttpStatusCode status)
    {
        if (!Bool(body, "game_ready"))
        {
            return "El juego todavía no está listo.";
        }

        return Bool(body, "scene_ready")
            ? $"Respuesta de salud no válida (HTTP {(int)status})."
            : "Abre una partida y espera a que el tablero esté listo.";
    }

    public void Dispose() => _http.Dispose();
}

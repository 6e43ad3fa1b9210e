/*
 * Validates a gift event body against a fixed JSON contract and maps it to an HTTP status and
 * response record. Parse checks the raw document's keys before deserialising, then ValidationError
 * checks each field and the action catalog. Handle only enqueues the action. HandleAsync applies
 * the execution gate, registers the attempt under its request ID and payload fingerprint, and
 * waits up to three seconds for ExecuteAttemptAsync. ToHandlerResult then shapes that outcome into
 * the response body.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PvZFusionConnector.Runtime;
using PvZFusionConnector.Configuration;

namespace PvZFusionConnector.Http;

public sealed record ErrorResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("executed")] bool Executed,
    [property: JsonPropertyName("delivery")] string Delivery = "delivery_not_attempted");
public sealed record AttemptResultResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("delivery")] string Delivery);
public sealed record HandlerResult(int StatusCode, object Body);

public static class EventHandler
{
    // Property whitelist: the exact set of allowed keys; unknown ones are
    // rejected before deserialisation.
    private static readonly HashSet<string> AllowedProperties = new(StringComparer.Ordinal)
    {
        "event", "user", "uniqueid", "gift", "item_key", "count", "coins", "source", "request_id",
    };

    /// <summary>
    /// Synchronous path: after parsing and the count range check it only enqueues, answering 429
    /// queue_full when TryEnqueue fails and 200 validated_only with dry_run delivery otherwise.
    /// </summary>
    public static HandlerResult Handle(ReadOnlySpan<byte> body, ActionQueue queue)
    {
        // TOLERANCE POLICY:
        //   Malformed JSON, wrong types, wrong values, invalid item keys,
        //   unexpected properties -> rejected with a clear reason code.
        //   No fallback, no best-effort repair.

        var (request, parseError) = Parse(body);
        if (request is null)
        {
            return Reject(parseError!);
        }

        if (request.Count is < 1 or > 100)
        {
            return Reject("invalid_contract");
        }

        return !queue.TryEnqueue(new ValidatedAction(request.ItemKey, request.Count))
            ? new HandlerResult(429, new ErrorResponse(false, false, "queue_full", false))
            : new HandlerResult(200, new EventResponse(true, true, "validated_only", false, "dry_run"));
    }

    public static async Task<HandlerResult> HandleAsync(
        ReadOnlyMemory<byte> body,
        ExecutionGate gate,
        ExecutionCoordinator coordinator,
        CancellationToken cancellationToken,
        AttemptRegistry? registry = null,
        bool directLive = false)
    {
        var (request, parseError) = Parse(body.Span);
        if (request is null)
        {
            return Reject(parseError!);
        }

        // Counts from 2 to 100 still pass here so Dry mode can answer validated_only for them, but
        // the later exact-one check rejects them for everything else; count 5 gives 200 in Dry
        // mode and 400 invalid_count in Live mode.
        if (request.Count is < 1 or > 100)
        {
            return Reject("invalid_contract");
        }
        if (!directLive)
        {
            if (gate.Mode == ExecutionMode.Dry)
            {
                return new HandlerResult(200, new EventResponse(true, true, "validated_only", false, "dry_run"));
            }
            // A validated-only key gets 409 action_not_available unless the gate is in ArmedTest
            // mode with that exact key armed; directLive skips this and the Dry check.
            if (ActionCatalog.IsValidatedOnly(request.ItemKey) &&
                (gate.Mode != ExecutionMode.ArmedTest || gate.ArmedAction != request.ItemKey))
            {
                return new HandlerResult(409, new ErrorResponse(false, false, "action_not_available", false));
            }
        }
        if (request.Count != 1)
        {
            return Reject("invalid_count");
        }
        // Without a passed registry a fresh one is made for this call alone, so nothing is shared
        // with other requests.
        registry ??= new AttemptRegistry();
        var requestId = Guid.ParseExact(request.RequestId, "D");
        // The execution is handed over as a delegate, so when it starts is up to Register; the
        // fingerprint ties the ID to the payload it arrived with.
        var registration = registry.Register(requestId, Fingerprint(request), () => ExecuteAttemptAsync(request, coordinator, directLive));
        if (registration.Kind == AttemptRegistrationKind.Conflict)
        {
            return new HandlerResult(409, new ErrorResponse(false, false, "request_id_conflict", false));
        }
        if (registration.Kind == AttemptRegistrationKind.CapacityExceeded)
        {
            return new HandlerResult(429, new ErrorResponse(false, false, "registry_full", false));
        }
        AttemptFinalResult final;
        try
        {
            // Only the wait is bounded; the submit calls in ExecuteAttemptAsync use
            // CancellationToken.None, so a timeout or a cancelled request answers 202 in_progress
            // with delivery_unknown while the action may still complete.
            final = await registration.Result.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new HandlerResult(
                202,
                new ErrorResponse(true, true, "in_progress", false, "delivery_unknown"));
        }
        catch (OperationCanceledException)
        {
            return new HandlerResult(
                202,
                new ErrorResponse(true, true, "in_progress", false, "delivery_unknown"));
        }

        return ToHandlerResult(final);
    }

    private static (EventRequest?, string?) Parse(ReadOnlySpan<byte> body)
    {
        EventRequest? request;
        string? keyError;
        try
        {
            // Trailing commas and comments are refused, and nesting deeper than four levels makes
            // Parse throw, which ends as invalid_json.
            using var document = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4,
            });
            // A root that is not an object yields no properties and then fails the item_key check,
            // so a body of [] or 42 gives invalid_contract.
            var properties = document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.EnumerateObject().ToArray()
                : Array.Empty<JsonProperty>();
            // Duplicate keys are caught on the raw document; a body repeating count has 8 distinct
            // names among 9 properties.
            if (properties.Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length)
            {
                return (null, "invalid_contract");
            }
            var itemKeyValues = properties.Where(property => property.NameEquals("item_key")).ToArray();
            if (itemKeyValues.Length != 1 || itemKeyValues[0].Value.ValueKind != JsonValueKind.String)
            {
                return (null, "invalid_contract");
            }
            // The key count must equal the whitelist size and every key must be on it, so a
            // missing key is rejected just like an unknown one.
            if (properties.Length != AllowedProperties.Count || properties.Any(property => !AllowedProperties.Contains(property.Name)))
            {
                return (null, "invalid_contract");
            }

            // Wrong value types, such as count sent as a string, make Deserialize throw
            // JsonException and come back as invalid_json.
            request = JsonSerializer.Deserialize<EventRequest>(document.RootElement);
        }
        catch (JsonException)
        {
            return (null, "invalid_json");
        }

        keyError = ValidationError(request);
        return keyError is not null ? (null, keyError) : (request, null);
    }

    private static string? ValidationError(EventRequest? request)
    {
        // User must be present though it may be empty, Coins must lie in 0 to 1,000,000, and Event
        // and Source must match their fixed strings exactly.
        if (request is null ||
            request.Event != "gift" ||
            !IsOptionalSafeText(request.User, 80) ||
            !IsOptionalAvatarUrl(request.UniqueId) ||
            !IsSafeText(request.Gift, 1, 128) ||
            request.Coins < 0 || request.Coins > 1_000_000 ||
            request.Source != "live_gifts_connector" ||
            !IsCanonicalRequestId(request.RequestId))
        {
            return "invalid_contract";
        }

        // Only a request that passed every contract check can get invalid_action.
        if (!ActionCatalog.Contains(request.ItemKey))
        {
            return "invalid_action";
        }
        // A validated-only key also needs count one and must resolve as a mower action or an
        // explicit plant or zombie entity.
        if (ActionCatalog.IsValidatedOnly(request.ItemKey))
        {
            if (request.Count != 1 || (!ActionCatalog.IsMowerAction(request.ItemKey) &&
                !EntityCatalog.TryResolveExplicitPlant(request.ItemKey, out _) &&
                !EntityCatalog.TryResolveExplicitZombie(request.ItemKey, out _)))
            {
                return "invalid_contract";
            }
        }

        return null;
    }

    private static bool IsSafeText(string? value, int minimumLength, int maximumLength) =>
        value is { Length: var length } && length >= minimumLength && length <= maximumLength &&
        value.All(character => !char.IsControl(character));

    private static bool IsOptionalSafeText(string? value, int maximumLength) =>
        value is { Length: var length } && length <= maximumLength && value.All(character => !char.IsControl(character));

    private static bool IsOptionalAvatarUrl(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return true;
        }
        return value.Length <= 2048 &&
            Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            string.IsNullOrEmpty(uri.UserInfo) &&
            !string.IsNullOrWhiteSpace(uri.Host) &&
            !uri.IsLoopback;
    }

    private static HandlerResult Reject(string status) =>
        new(400, new ErrorResponse(false, false, status, false));

    /// <summary>
    /// The round trip through ToString("D") demands lowercase hex with hyphens; an uppercase ID
    /// parses but differs from its formatted form and fails.
    /// </summary>
    public static bool IsCanonicalRequestId(string? value) =>
        value is { Length: 36 } && Guid.TryParseExact(value, "D", out var parsed) &&
        value == parsed.ToString("D");

    /// <summary>
    /// Fields are joined with newlines and hashed with SHA-256 into uppercase hex; request_id is
    /// not part of it and goes to Register separately. A null or an empty UniqueId joins as the
    /// same empty field, giving the same fingerprint.
    /// </summary>
    private static string Fingerprint(EventRequest request)
    {
        var canonical = string.Join("\n", request.Event, request.User, request.UniqueId, request.Gift,
            request.ItemKey, request.Count.ToString(), request.Coins.ToString(), request.Source);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// The first matching branch picks the submit call: directLive overrides the catalog, then
    /// mower, catalog plant, catalog zombie, and SubmitAsync for the rest, each waiting up to three
    /// seconds.
    /// </summary>
    private static async Task<AttemptFinalResult> ExecuteAttemptAsync(EventRequest request, ExecutionCoordinator coordinator, bool directLive)
    {
        var itemKey = request.ItemKey;
        var viewer = new ViewerAttribution(request.User, request.UniqueId);
        var (status, result) = directLive
            ? await coordinator.SubmitLiveAsync(itemKey, TimeSpan.FromSeconds(3), CancellationToken.None, viewer).ConfigureAwait(false)
            : ActionCatalog.IsMowerAction(itemKey)
                ? await coordinator.SubmitMowerAsync(itemKey, TimeSpan.FromSeconds(3), CancellationToken.None).ConfigureAwait(false)
                : ActionCatalog.IsExplicitCatalogPlant(itemKey)
                    ? await coordinator.SubmitCatalogPlantAsync(itemKey, TimeSpan.FromSeconds(3), CancellationToken.None, viewer).ConfigureAwait(false)
                : ActionCatalog.IsExplicitCatalogZombie(itemKey)
                    ? await coordinator.SubmitCatalogZombieAsync(itemKey, TimeSpan.FromSeconds(3), CancellationToken.None, viewer).ConfigureAwait(false)
                : await coordinator.SubmitAsync(itemKey, TimeSpan.FromSeconds(3), CancellationToken.None).ConfigureAwait(false);
        var expectedAmount = itemKey == "pvz_add_sun_25" ? 25 : 1;
        // Success needs both the executed status and a result flagged Executed; executed with a
        // null result falls through to 409 delivery_rejected.
        if (status == "executed" && result is { Executed: true })
        {
            return new AttemptFinalResult(200, "executed", "delivery_confirmed", true, itemKey, expectedAmount);
        }
        if (status == "action_unknown")
        {
            return new AttemptFinalResult(504, "action_unknown", "delivery_unknown", false, itemKey, expectedAmount);
        }
        // For these outcomes the response is ok true but accepted false.
        if (status is "board_full" or "no_valid_cell" or "no_safe_row" or "mowers_full" or "mowers_empty" or "mowers_unsupported")
        {
            // Valid for the request identifier and fingerprint; deterministic
            // until the relevant in-game state changes.
            return new AttemptFinalResult(200, status, "delivery_not_attempted", false, itemKey, expectedAmount);
        }
        // queue_full gives 429, shutting_down 503, and any other status, including one not listed
        // here, 409.
        var code = status switch { "queue_full" => 429, "shutting_down" => 503, _ => 409 };
        return new AttemptFinalResult(code, status, "delivery_rejected", false, itemKey, expectedAmount);
    }

    private static HandlerResult ToHandlerResult(AttemptFinalResult final)
    {
        if (final.Executed)
        {
            return new HandlerResult(
                final.HttpStatus,
                new ExecutedEventResponse(
                    true, true, final.Status, true, final.Action, final.Amount, final.Delivery));
        }
        // Only the state-limited 200 outcomes get an EventResponse; everything else, such as 504
        // action_unknown, becomes an ErrorResponse with ok false.
        return final.HttpStatus == 200 && (final.Status is "board_full" or "no_valid_cell" or "no_safe_row" or "mowers_full" or "mowers_empty" || final.Status == "mowers_unsupported")
            ? new HandlerResult(final.HttpStatus, new EventResponse(true, false, final.Status, false, final.Delivery))
            : new HandlerResult(final.HttpStatus, new ErrorResponse(false, false, final.Status, false, final.Delivery));
    }
}

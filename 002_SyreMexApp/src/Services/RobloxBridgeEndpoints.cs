/*
 * Maps the HTTP endpoints a Roblox game server calls: long polling for queued items,
 * acknowledgements, a state snapshot, race and battle updates and results, and health. Each
 * handler first calls Authorize, which resolves the bridge through the supplied delegate and
 * checks the token header. On failure it answers through Rejection. It then caps the declared body
 * size, parses JSON and passes the data to the bridge or its Hub, replying with a small JSON
 * object. The delegate runs on every request, so a bridge swapped out or deactivated at runtime
 * takes effect at once.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace SyreMex.App.Services;

public static class RobloxBridgeEndpoints
{
    /// <summary>
    /// Clients send the shared token in this header, and Hub.TokenMatches compares it.
    /// </summary>
    public const string TokenHeader = "X-DLG-Roblox-Token";
    private const int MaximumAckBody = 64 * 1024;
    /// <summary>
    /// Acknowledgements beyond this count in one request are dropped silently rather than rejected.
    /// </summary>
    private const int MaximumAcksPerBatch = 500;
    private const int MaximumRaceBody = 64 * 1024;
    /// <summary>
    /// Map uses this default when it is given no hold time, and the poll handler passes it to
    /// Hub.PollAsync as the wait time.
    /// </summary>
    public static readonly TimeSpan DefaultPollHold = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The bridge factory is called per request, not captured once, so each request sees the
    /// current bridge or null.
    /// </summary>
    public static void Map(
        Microsoft.AspNetCore.Routing.IEndpointRouteBuilder routes,
        Func<RobloxBridge?> bridge,
        TimeSpan? pollHold = null)
    {
        var hold = pollHold ?? DefaultPollHold;

        _ = routes.MapGet("/roblox/poll", async (
            Microsoft.AspNetCore.Http.HttpContext context,
            long? after,
            string session) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            // The 429 return comes before the try, so ExitPoll in the finally runs only when
            // TryEnterPoll succeeded, which keeps entries and exits balanced.
            if (!current.Hub.TryEnterPoll()) return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status429TooManyRequests);
            try
            {
                current.ExpireIdle();
                // A missing or negative cursor becomes 0: after=-5 and no after both poll from 0.
                var result = await current.Hub.PollAsync(session, Math.Max(0, after ?? 0), hold, context.RequestAborted);
                return Microsoft.AspNetCore.Http.Results.Json(result);
            }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
            {
                return Microsoft.AspNetCore.Http.Results.Empty;
            }
            finally
            {
                current.Hub.ExitPoll();
            }
        });

        _ = routes.MapPost("/roblox/ack", async (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            // A request with no Content-Length header has a null ContentLength, and the lifted
            // comparison is then false, so only declared lengths are checked here.
            if (context.Request.ContentLength > MaximumAckBody)
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            RobloxAckBatch? payload;
            try
            {
                // A body of the JSON literal null deserializes to a null payload, which yields
                // zero acknowledgements rather than an error.
                payload = await JsonSerializer.DeserializeAsync<RobloxAckBatch>(
                    context.Request.Body, cancellationToken: context.RequestAborted);
            }
            catch (JsonException)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            // Null entries are skipped rather than rejecting the whole batch.
            var acknowledgements = payload?.Acks?
                .Where(ack => ack is not null)
                .Take(MaximumAcksPerBatch).ToArray() ?? [];
            // Hub.Acknowledge may receive an empty array, and the reply reports how many entries
            // were forwarded after filtering and capping.
            current.Hub.Acknowledge(acknowledgements);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, acknowledged = acknowledgements.Length });
        });

        _ = routes.MapGet("/roblox/state", (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            NoStore(context);
            // Takes a snapshot of session, roster capacity and current members, and the music,
            // battle list and bowling payloads from the bridge.
            return Microsoft.AspNetCore.Http.Results.Json(new
            {
                session = current.Hub.SessionId,
                capacity = current.Roster.Capacity,
                players = current.Roster.Inside().Select(
                    member => new { userId = member.UserId, name = member.Name }).ToArray(),
                music = current.MusicPayload(),
                battleList = current.BattleRulesPayload(),
                bowling = current.BowlingRulesPayload()
            });
        });

        _ = routes.MapPost("/roblox/race", async (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            if (context.Request.ContentLength > MaximumRaceBody)
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            JsonElement race;
            try
            {
                race = await JsonSerializer.DeserializeAsync<JsonElement>(
                    context.Request.Body, cancellationToken: context.RequestAborted);
            }
            catch (JsonException)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            // Valid JSON that is not an object, such as an array or a number, is still rejected
            // with 400.
            if (race.ValueKind != JsonValueKind.Object) return Microsoft.AspNetCore.Http.Results.BadRequest();
            current.RecordRaceState(race);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true });
        });

        _ = routes.MapPost("/roblox/race/new", async (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            if (context.Request.ContentLength > MaximumRaceBody)
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            var keep = new HashSet<long>();
            // The body is buffered first because an empty body is allowed here, and deserializing
            // an empty stream would throw JsonException instead of meaning "keep no one".
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
            try
            {
                // An empty request body is the normal case and keeps no one.
                var body = buffer.Length == 0
                    ? default
                    : JsonSerializer.Deserialize<JsonElement>(buffer.ToArray());
                // For example {"keep":["123",456,true]} keeps 123 and 456 and skips true; a
                // missing or non-array keep leaves the set empty.
                if (body.ValueKind == JsonValueKind.Object
                    && body.TryGetProperty("keep", out var keeps)
                    && keeps.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in keeps.EnumerateArray())
                    {
                        if (TryReadUserId(item, out var id)) keep.Add(id);
                    }
                }
            }
            catch (JsonException)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            // The reply's left value is the roster's inside count read after StartNewRace has run.
            current.StartNewRace(keep);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, left = current.Roster.InsideCount });
        });

        _ = routes.MapPost("/roblox/result", async (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            if (context.Request.ContentLength > MaximumRaceBody)
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            RobloxRaceResult? result;
            try
            {
                result = await JsonSerializer.DeserializeAsync<RobloxRaceResult>(
                    context.Request.Body, cancellationToken: context.RequestAborted);
            }
            catch (JsonException)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            if (result is null) return Microsoft.AspNetCore.Http.Results.BadRequest();
            // Whatever RecordRaceResult returns as replacing is echoed back to the caller
            // unchanged.
            var replacing = current.RecordRaceResult(result);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, replacing });
        });

        _ = routes.MapPost("/roblox/battle", async (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            if (context.Request.ContentLength > MaximumRaceBody)
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            JsonElement battle;
            try
            {
                battle = await JsonSerializer.DeserializeAsync<JsonElement>(
                    context.Request.Body, cancellationToken: context.RequestAborted);
            }
            catch (JsonException)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            // As with race state, only a JSON object is accepted as battle state.
            if (battle.ValueKind != JsonValueKind.Object) return Microsoft.AspNetCore.Http.Results.BadRequest();
            current.RecordBattleState(battle);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true });
        });

        _ = routes.MapPost("/roblox/battle/result", async (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            if (context.Request.ContentLength > MaximumRaceBody)
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            RobloxBattleResult? result;
            try
            {
                result = await JsonSerializer.DeserializeAsync<RobloxBattleResult>(
                    context.Request.Body, cancellationToken: context.RequestAborted);
            }
            catch (JsonException)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest();
            }
            if (result is null) return Microsoft.AspNetCore.Http.Results.BadRequest();
            // The replacing value from RecordBattleResult is returned to the caller as is.
            var replacing = current.RecordBattleResult(result);
            return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, replacing });
        });

        _ = routes.MapGet("/roblox/health", (Microsoft.AspNetCore.Http.HttpContext context) =>
        {
            var current = Authorize(context, bridge);
            if (current is null) return Rejection(bridge);
            NoStore(context);
            // The reply combines the Hub's delivery counters with the roster's inside and waiting
            // counts.
            var health = current.Hub.Health();
            return Microsoft.AspNetCore.Http.Results.Json(new
            {
                ok = true,
                game = "selvalix-roblox",
                session = current.Hub.SessionId,
                sequence = health.Sequence,
                pending = health.Pending,
                acknowledged = health.Acknowledged,
                failed = health.Failed,
                mapPlayers = current.Roster.InsideCount,
                mapWaiting = current.Roster.WaitingCount
            });
        });
    }

    /// <summary>
    /// Cache-Control no-store is set before any check, so rejected responses are not cached either.
    /// The method returns null when the bridge is missing, inactive, or the token does not match. A
    /// missing header reaches TokenMatches as an empty string, and repeated headers are joined with
    /// commas by StringValues.ToString.
    /// </summary>
    private static RobloxBridge? Authorize(
        Microsoft.AspNetCore.Http.HttpContext context,
        Func<RobloxBridge?> bridge)
    {
        NoStore(context);
        var current = bridge();
        if (current is null || !current.IsActive) return null;
        return current.Hub.TokenMatches(context.Request.Headers[TokenHeader].ToString())
            ? current : null;
    }

    /// <summary>
    /// An inactive bridge must look absent, so it answers 404; an active
    /// bridge refuses a wrong token with 401.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult Rejection(Func<RobloxBridge?> bridge)
    {
        // The bridge delegate is called again here, so the status code reflects the bridge's state
        // at this moment.
        var current = bridge();
        return current is null || !current.IsActive
            ? Microsoft.AspNetCore.Http.Results.NotFound()
            : Microsoft.AspNetCore.Http.Results.Unauthorized();
    }

    private static void NoStore(Microsoft.AspNetCore.Http.HttpContext context)
    {
        context.Response.Headers.CacheControl = new StringValues("no-store");
    }

    /// <summary>
    /// Accepts the ID as a JSON string or number. NumberStyles.Integer allows a sign and
    /// surrounding whitespace, so " -7 " gives -7. A number with a fraction, such as 4.5, fails
    /// TryGetInt64, and every other kind returns false.
    /// </summary>
    private static bool TryReadUserId(JsonElement item, out long userId)
    {
        userId = 0;
        return item.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(item.GetString(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out userId),
            JsonValueKind.Number => item.TryGetInt64(out userId),
            _ => false
        };
    }
}

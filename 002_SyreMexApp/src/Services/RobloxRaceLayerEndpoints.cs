/*
 * Serves the race overlay pages and the live JSON they poll. Map registers two GET routes:
 * /layers/race/{kind} returns one shared HTML page with the layer key stamped into its script, and
 * /race/state returns a race snapshot. The /race/state snapshot is built from the bridge's latest
 * game state and its race board, and the serialized text is reused for up to 250 ms while the
 * bridge and board version stay the same. SnapshotAsync first collects every user id it will show
 * and resolves each distinct id to one portrait in parallel through PhotoAsync. It then shapes
 * pilots, feed, rankings and winners into one anonymous object. The embedded page polls
 * /race/state, records when each answer arrived and draws only the part its key selects.
 */
using System.Text;
using System.Text.Json;
using SyreMex.App.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SyreMex.App.Services;

/// <summary>Qué mostrar de la carrera, orden y alto aproximado de cada capa.</summary>

/// <summary>Páginas transparentes con la marcha o los rankings de la carrera, y el JSON que
/// consumen en vivo.
/// <para>Van por la misma puerta que el resto de las capas (<c>/layers/race/{kind}</c> y
/// <c>/race/state</c>): las sirve el mismo proceso que guarda el tablero de la carrera y se
/// refrescan con una consulta muy breve.</para></summary>
public static class RobloxRaceLayerEndpoints
{
    /// <summary>
    /// The key is matched ordinally against the {kind} route value. Each of the seven keys has its
    /// own branch in the page's render() and a k-{key} CSS rule, and a key without a render branch
    /// would draw nothing. The last two numbers sit 20 above the max-width and max-height the CSS
    /// gives that kind's root, for example header 760×120 against 740×110 and map 440×440 against
    /// 420×420.
    /// </summary>
    public static readonly IReadOnlyList<RobloxRaceLayer> Layers = new[]
    {
        new RobloxRaceLayer("header", "Vuelta y tiempo", "🏁",
            "El líder y el cronómetro de la carrera, la cuenta atrás de la salida, el semáforo y el tiempo del ganador.", 760, 120),
        new RobloxRaceLayer("feed", "Efectos y poderes", "⚡",
            "Cada regalo con la foto y el nombre de quien lo lanza y a quién, los pilotos que entran y la barra de cada turbo activo.", 640, 560),
        new RobloxRaceLayer("list", "Tabla de posiciones", "🏎",
            "Parrilla, posiciones en vivo con adelantamientos animados y resultados con los tiempos de llegada.", 420, 860),
        new RobloxRaceLayer("map", "Minimapa", "🗺",
            "El circuito con la foto de cada piloto en su puesto, en tiempo real.", 440, 440),
        new RobloxRaceLayer("winner", "Alerta del ganador", "🏆",
            "Aparece 10 s al terminar cada carrera con la foto, el nombre y el tiempo del ganador.", 720, 460),
        new RobloxRaceLayer("wins", "Top victorias", "🥇",
            "Quiénes ganaron más carreras en este LIVE.", 420, 480),
        new RobloxRaceLayer("speed", "Top velocidad", "⏱",
            "Los mejores tiempos de la vuelta; se guardan en la cuenta.", 420, 480)
    };

    // La marcha casi no cambia de un pedido al siguiente: se rearma como mucho
    // 4 veces por segundo, así varias capas abiertas no repiten el trabajo.
    static readonly TimeSpan SnapshotReuse = TimeSpan.FromMilliseconds(250);

    // Un estado del juego más viejo que esto ya no se muestra como carrera en vivo.
    static readonly TimeSpan StaleState = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Guards _cache. The lock is held only for the compare and for the store, never across the
    /// await that builds a snapshot.
    /// </summary>
    static readonly object CacheGate = new();
    /// <summary>
    /// Holds the last serialized snapshot together with what it was built from: the bridge
    /// instance, the board's Version and the TickCount64 reading taken when that request began. It
    /// is null until the first request with an active bridge.
    /// </summary>
    static (RobloxBridge Bridge, long Version, long TickMs, string Json)? _cache;

    /// <summary>
    /// bridge is called again on every /race/state request, so replacing or clearing it takes
    /// effect on the next poll. clock lets the caller supply the time used for ages and the 15 s
    /// staleness test, and it defaults to UTC now.
    /// </summary>
    public static void Map(IEndpointRouteBuilder routes, Func<RobloxBridge?> bridge, Func<DateTimeOffset>? clock = null)
    {
        var now = clock ?? (() => DateTimeOffset.UtcNow);
        // Any kind not in Layers gets a 404, so only a known key is ever substituted for __KIND__.
        // The page polls /race/state every 500 ms, or every second with ?preview, where it uses
        // generated demo data plus the real track fetched once. It stores performance.now() at
        // each arrival and calls the renderer for its key. The header and feed layers also redraw
        // every 100 ms between polls, so clocks and turbo bars keep moving.
        routes.MapGet("/layers/race/{kind}", (HttpContext context, string kind) =>
        {
            // no-store here and on /race/state, together with the page's fetch option
            // cache:'no-store', makes every poll reach the server instead of a cached copy.
            NoStore(context);
            // The list layer shows 12 rows, or 11 rows plus a "+N pilotos más" line once there are
            // more than 12 pilots; 14 pilots give 11 rows and "+3". The feed layer keeps the last
            // 3 entries younger than 6 s and up to 3 turbo bars. Each bar's remaining time is
            // turboLeft minus the age, and its width is that time measured against 3 s.
            return Layers.Any(layer => layer.Key == kind)
                ? Results.Content(RaceLayerHtml.Replace("__KIND__", kind, StringComparison.Ordinal), "text/html")
                : Results.NotFound();
        });
        // Without a bridge, or with an inactive one, the route answers {active:false}, and every
        // renderer on the page then clears itself. Otherwise it serves either cached or freshly
        // built snapshot text.
        routes.MapGet("/race/state", async (HttpContext context) =>
        {
            NoStore(context);
            var current = bridge();
            if (current is null || !current.IsActive)
                return Results.Json(new { active = false });
            // Version and tick are read once, before the lock, and the same values are used both
            // for the cache check and for the stored key.
            var version = current.Race.Version;
            // TickCount64 is a monotonic millisecond counter, so reuse is unaffected by wall-clock
            // changes. For example, a snapshot held at 10000 and a request at 10240 reuse it,
            // while a request at 10250 rebuilds it.
            var tick = Environment.TickCount64;
            // A hit needs the same bridge object, the same board Version and less than 250 ms
            // since the held tick; a new bridge or any board change rebuilds at once. Reused text
            // keeps the ageMs values from the moment it was built.
            lock (CacheGate)
                if (_cache is { } held && ReferenceEquals(held.Bridge, current)
                    && held.Version == version && tick - held.TickMs < SnapshotReuse.TotalMilliseconds)
                    return Results.Content(held.Json, "application/json");
            // The snapshot is built outside the lock, so two requests that miss together each
            // build and serialize their own. The Web options use camelCase, which leaves these
            // already camelCase names as the page expects them. A lookup cancelled with
            // TaskCanceledException falls back to the board photo instead of failing the build.
            var text = JsonSerializer.Serialize(await SnapshotAsync(current, now(), context.RequestAborted), JsonSerializerOptions.Web);
            // The entry is stored under the tick taken when this request began, so the 250 ms
            // window counts from the start of the build. When two builds finish, the last one
            // stored wins.
            lock (CacheGate) _cache = (current, version, tick, text);
            return Results.Content(text, "application/json");
        });
    }

    /// <summary>La marcha y los rankings con los rostros ya resueltos: por cada
    /// piloto, regalo, victoria o récord se busca un solo retrato en el servicio
    /// de Roblox y, si no estuviera disponible, se usa el guardado en el tablero.</summary>
    public static async Task<object> SnapshotAsync(RobloxBridge bridge, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // LatestRaceState pairs the last game-state JSON with the time it was received; race is
        // null until some state has arrived.
        var (race, received) = bridge.LatestRaceState;
        var board = bridge.Race;
        // live needs an object value received less than 15 s before now: state received 14.9 s ago
        // is live, 15 s ago is not. When it is not live, every race field below is null and there
        // are no pilots and no winner.
        var live = race is { ValueKind: JsonValueKind.Object } && now - received < StaleState;
        // The age is reported even for stale state and is clamped at 0, so a receive time slightly
        // after now never goes negative; with no state at all it is 0. The page adds its own time
        // since arrival, so ageMs 300 plus 200 ms since the fetch moves the countdown 0.5 s
        // further.
        var ageMs = race is not null ? Math.Max(0, (now - received).TotalMilliseconds) : 0;
        // Only object entries of a pilots array are kept; a missing or non-array pilots value
        // gives no pilots rather than an error.
        var pilots = live && race!.Value.TryGetProperty("pilots", out var pilotList) && pilotList.ValueKind == JsonValueKind.Array
            ? pilotList.EnumerateArray().Where(pilot => pilot.ValueKind == JsonValueKind.Object).ToArray()
            : Array.Empty<JsonElement>();
        // The top five win entries are taken here, while records and feed pass their counts, 5 and
        // 8, to the board.
        var wins = bridge.RaceWins().Take(5).ToArray();
        var records = board.Records(5);
        var feed = board.Feed(8);
        var lastWinner = board.LastWinner;
        // winner comes only from live game state. lastWinner comes from the board and is still
        // sent after the state goes stale, and it is what the winner alert layer reads.
        JsonElement? winner = live && race!.Value.TryGetProperty("winner", out var winnerItem)
            && winnerItem.ValueKind == JsonValueKind.Object ? winnerItem : null;
        // Every user id the response will show goes into one set, so each distinct person gets a
        // single portrait lookup. A pilot who also leads wins and records and just fired a missile
        // is fetched once.
        var ids = new HashSet<long>();
        foreach (var pilot in pilots) if (RobloxRaceBoard.UserId(pilot, "roblox_user_id") is { } pilotId) ids.Add(pilotId);
        foreach (var item in wins) ids.Add(item.UserId);
        foreach (var item in records) ids.Add(item.UserId);
        foreach (var item in feed)
        {
            if (item.Actor.UserId is { } actorId) ids.Add(actorId);
            // People targeted by a feed entry and people who blocked it with a shield join the
            // same id pool as pilots and ranking entries.
            foreach (var person in item.Targets.Concat(item.Blocked)) if (person.UserId is { } id) ids.Add(id);
        }
        // The live winner and the board's last winner are added too, so their portraits come from
        // the same single lookup per id.
        if (winner is { } finish && RobloxRaceBoard.UserId(finish, "roblox_user_id") is { } finishId) ids.Add(finishId);
        if (lastWinner?.UserId is { } lastWinnerId) ids.Add(lastWinnerId);
        // All lookups run concurrently and the snapshot waits for every one. An exception that
        // PhotoAsync does not catch fails the whole request. ToDictionary cannot meet a duplicate
        // key because the ids come from the set.
        var photos = (await Task.WhenAll(ids.Select(async id =>
            (Id: id, Url: await PhotoAsync(bridge, id, cancellationToken))))).ToDictionary(item => item.Id, item => item.Url);
        // Gives null for a null id or for an id whose lookup gave no photo. The page then draws a
        // coloured circle holding the name's first letter.
        string? Photo(long? id) => id is { } found && photos.TryGetValue(found, out var url) ? url : null;

        // This is the shape the page reads. active, live and a non-empty phase gate the race
        // layers. The phase values parrilla, semaforo, carrera and podio choose what the header
        // and list show. A feed entry's ageMs limits its banner to 6 s, and lastWinner.ageMs keeps
        // the winner alert up for 10 s.
        return new
        {
            active = true,
            hub = bridge.Hub.Health().Connected,
            live,
            // La vejez del estado: la página suma lo que pasó desde que llegó, así
            // la cuenta atrás y el semáforo corren al milisegundo aun si el módulo
            // de Studio solo informa cada parte de segundo.
            ageMs,
            race = live ? Number(race!.Value, "race") : (double?)null,
            phase = live ? Text(race!.Value, "phase") : null,
            countdown = live ? Number(race!.Value, "countdown") : (double?)null,
            elapsed = live ? Number(race!.Value, "elapsed") : (double?)null,
            waiting = live ? Number(race!.Value, "waiting") : (double?)null,
            lights = live ? Number(race!.Value, "lights") : (double?)null,
            winner = winner is { } who ? new
            {
                name = Text(who, "roblox_name") is { Length: > 0 } found ? found : "Invitado",
                photo = Photo(RobloxRaceBoard.UserId(who, "roblox_user_id")),
                time = Number(who, "time")
            } : null,
            pilots = pilots.Select(pilot => {
                // The id string is the key the list, feed and map use to keep one element per
                // pilot between polls. The list also compares each pilot's place with the previous
                // poll to show a ▲ or ▼ for 3 s.
                var userId = RobloxRaceBoard.UserId(pilot, "roblox_user_id");
                // Each field is copied by its JSON type, so a wrong-typed value becomes null,
                // false or an empty array rather than an error. The map uses progress as a 0–1
                // fraction of the track, scaled into a 1000-unit square with a 90-unit margin.
                // Each avatar moves toward that fraction by four times the frame time and jumps
                // straight there when it is more than a quarter lap away.
                return new
                {
                    id = userId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    name = Text(pilot, "roblox_name") is { Length: > 0 } found ? found : "Invitado",
                    photo = Photo(userId),
                    place = Number(pilot, "place"),
                    progress = Number(pilot, "progress"),
                    speed = Number(pilot, "speed"),
                    time = Number(pilot, "time"),
                    gap = Number(pilot, "gap"),
                    turbo = Flag(pilot, "turbo"),
                    turboLeft = Number(pilot, "turbo_left"),
                    effects = Strings(pilot, "effects"),
                    color = Text(pilot, "color"),
                    shield = Flag(pilot, "shield")
                };
            }),
            wins = wins.Select(item => new { name = item.Name, photo = Photo(item.UserId), wins = item.Wins }),
            records = records.Select(item => new { name = item.Name, photo = Photo(item.UserId), time = item.Time }),
            track = board.Track,
            feed = feed.Select(item => new
            {
                id = item.Id,
                kind = item.Kind,
                ageMs = Math.Max(0, (now - item.At).TotalMilliseconds),
                actor = new { name = item.Actor.Name, photo = Photo(item.Actor.UserId) },
                targets = item.Targets.Select(person => (object)new { name = person.Name, photo = Photo(person.UserId) }).ToArray(),
                blocked = item.Blocked.Select(person => (object)new { name = person.Name, photo = Photo(person.UserId) }).ToArray()
            }),
            lastWinner = lastWinner is { } last ? new
            {
                race = last.Race, name = last.Name, photo = Photo(last.UserId),
                time = last.Time, ageMs = Math.Max(0, (now - last.At).TotalMilliseconds)
            } : null
        };
    }

    /// <summary>
    /// Prefers the live headshot from the lookup service. An id of zero or below, a null or empty
    /// answer, and HttpRequestException or TaskCanceledException all fall back to the portrait
    /// stored on the race board, which may itself be null. Any other exception propagates.
    /// </summary>
    internal static async Task<string?> PhotoAsync(RobloxBridge bridge, long userId, CancellationToken cancellationToken)
    {
        if (userId > 0)
            try
            {
                if (await bridge.Lookup.HeadshotUrlAsync(userId, cancellationToken) is { Length: > 0 } photo)
                    return photo;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                // Sin red en ese momento, el retrato de la cuenta sirve igual.
            }
        return bridge.Race.Photo(userId);
    }

    /// <summary>
    /// Only JSON strings count; a number or boolean under the name gives null, not its text.
    /// </summary>
    static string? Text(JsonElement item, string property)
        => item.TryGetProperty(property, out var found) && found.ValueKind == JsonValueKind.String ? found.GetString() : null;

    /// <summary>
    /// Only JSON numbers that fit a double count; a string such as "3.5" gives null. The page shows
    /// a null clock value as zero and a null gap as blank.
    /// </summary>
    static double? Number(JsonElement item, string property)
        => item.TryGetProperty(property, out var found) && found.ValueKind == JsonValueKind.Number && found.TryGetDouble(out var value) ? value : null;

    /// <summary>
    /// Non-string entries are dropped, so ["turbo", 3, null] becomes ["turbo"]. The page draws
    /// icons only for effect names it knows and ignores the rest.
    /// </summary>
    static string[] Strings(JsonElement item, string property)
        => item.TryGetProperty(property, out var found) && found.ValueKind == JsonValueKind.Array
            ? found.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.String).Select(entry => entry.GetString()!).ToArray()
            : Array.Empty<string>();

    /// <summary>
    /// Only a literal JSON true gives true; false, a missing key, 1 or "true" all give false.
    /// </summary>
    static bool Flag(JsonElement item, string property)
        => item.TryGetProperty(property, out var found) && found.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Set at the start of both handlers, so the 404 and the {active:false} answers carry it too.
    /// </summary>
    static void NoStore(HttpContext context)
        => context.Response.Headers.CacheControl = "no-store";

    // Cada ventana lee /race/state y pinta el marco que le toca; la encabezada y
    // la de efectos se refrescan cada 100 ms.
    const string RaceLayerHtml = """
        <!doctype html><html><head><meta charset="utf-8">
        <style>
        :root{--gold:#ffd43b;--panel:rgba(12,12,18,.55);--line:rgba(255,255,255,.14);--font:'Segoe UI',Arial,sans-serif}
        html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;color:#fff;font-family:var(--font)}
        body{padding:12px 14px 10px 14px;box-sizing:border-box}
        #root{position:relative;width:100%;height:100%}
        .k-list #root,.k-wins #root,.k-speed #root{max-width:400px}.k-feed #root{max-width:620px}.k-header #root{max-width:740px;max-height:110px}.k-winner #root{max-width:700px;max-height:440px}.k-map #root{max-width:420px;max-height:420px}
        .it{font-weight:800}
        .slab{position:relative;isolation:isolate}
        .slab::before{content:'';position:absolute;inset:0;z-index:-1;background:var(--panel);border:1px solid var(--line);border-radius:12px;box-shadow:0 4px 14px rgba(0,0,0,.25)}
        .slab::after{content:'';position:absolute;z-index:-1;left:0;top:0;bottom:0;width:6px;border-radius:12px 0 0 12px;background:var(--accent,var(--gold))}
        .slab.hot::before{border:2px solid var(--gold);background:rgba(60,50,10,.6)}
        .title{display:flex;align-items:center;height:52px;padding:0 20px;margin-bottom:10px;font-size:26px;font-weight:900;letter-spacing:.04em;text-transform:uppercase;color:var(--gold);text-shadow:0 2px 4px #000;white-space:nowrap}
        .badge{position:absolute;right:16px;top:-12px;padding:2px 12px;border-radius:12px;background:rgba(18,20,24,.95);border:1px solid var(--gold);font-size:13px;font-weight:800;letter-spacing:.04em;color:#fff;text-shadow:none}
        .av{width:42px;height:42px;border-radius:50%;object-fit:cover;border:3px solid var(--accent,#2da9ed);background:#343941;box-sizing:border-box;flex:none}
        .fb{display:flex;align-items:center;justify-content:center;font-weight:800;font-size:18px;color:#fff;background:var(--accent,#2f81f7)}
        .av.sm{width:28px;height:28px;border-width:2px;font-size:13px}
        .board{position:relative;background:rgba(12,12,18,.38);font-family:'Bahnschrift SemiCondensed','Bahnschrift','Arial Narrow',Arial,sans-serif;text-shadow:0 1px 3px rgba(0,0,0,.9);border:1px solid var(--line);border-radius:12px;padding:4px 8px 8px;box-shadow:0 4px 14px rgba(0,0,0,.25)}
        .board .title{height:50px;margin:0;padding:0 8px;font-size:32px;letter-spacing:.02em}
        .board .badge{top:-12px}
        .rows{position:relative}
        .row{position:absolute;left:0;right:0;height:52px;display:flex;align-items:center;gap:10px;padding:0 10px 0 18px;border-radius:8px;transition:top .6s cubic-bezier(.3,1.25,.5,1),opacity .4s}
        .row.flow{position:relative}
        .row::before{content:'';position:absolute;left:5px;top:8px;bottom:8px;width:5px;border-radius:3px;background:var(--accent,var(--gold))}
        .row.hot{background:rgba(255,212,59,.2)}
        .row .av{width:40px;height:40px;border-width:2px;font-size:17px}
        .board .pl{width:34px;font-size:28px}.board .nm{font-size:27px;font-weight:700}.board .val{font-size:23px;font-weight:700}
        .board .more{font-size:18px}
        .pl{width:30px;text-align:center;font-size:21px;font-weight:900;flex:none}.p1{color:var(--gold)}.p2{color:#d7dde5}.p3{color:#e0915a}
        .nm{flex:1;min-width:0;font-size:18px;font-weight:750;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
        .val{font-size:16px;font-weight:800;color:#c9d1dc;white-space:nowrap}.val.gold{color:var(--gold)}
        .tag{display:inline-block;margin-right:6px;padding:1px 7px;border-radius:6px;font-size:12px;font-weight:900;background:#ff8a1f;color:#1a0d00;vertical-align:middle}
        .tag.sh{background:#40b9f4;color:#001018}
        .up{color:#4cd964}.dn{color:#ff315a}
        .fxi{display:inline-flex;align-items:center;justify-content:center;width:28px;height:28px;margin-right:5px;border-radius:50%;font-size:16px;vertical-align:middle;text-shadow:none}.fxi.f{background:rgba(76,217,100,.3);box-shadow:inset 0 0 0 2px #4cd964}.fxi.a{background:rgba(255,49,90,.3);box-shadow:inset 0 0 0 2px #ff315a}
        .more{margin-top:4px;padding-left:18px;font-size:15px;color:#b8c0cc;font-weight:700}
        .empty{padding:6px 20px;font-size:16px;color:#b8c0cc}
        #hud{display:flex;align-items:center;height:100%;gap:18px;padding:0 28px 0 22px;box-sizing:border-box}
        #hud .av{width:64px;height:64px;border-color:var(--gold);font-size:28px}
        #hud .flag{font-size:42px;flex:none}
        #hud .who{flex:1;min-width:0}
        #hud .lbl{font-size:15px;font-weight:800;letter-spacing:.05em;text-transform:uppercase;color:var(--gold)}
        #hud .big{font-size:28px;font-weight:800;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
        #hud .sep{width:2px;align-self:stretch;margin:16px 0;background:rgba(255,255,255,.2)}
        #hud .clk{font-size:50px;font-weight:900;color:var(--gold);text-shadow:0 2px 5px #000;line-height:1;white-space:nowrap}
        .lights{display:flex;gap:8px;padding-top:8px}.lights i{width:22px;height:22px;border-radius:50%;background:#3a1010;border:2px solid #000}.lights i.on{background:#ff2a2a;box-shadow:0 0 8px #ff2a2a}
        #fx{position:relative}
        .banner{display:flex;align-items:center;gap:16px;min-height:84px;margin:0 0 12px;padding:10px 20px 10px 22px;animation:pop .4s ease-out}
        .banner .icon{font-size:46px;line-height:1;flex:none}
        .banner .bh{font-size:30px;font-weight:900;letter-spacing:.03em;text-transform:uppercase;line-height:1.1;text-shadow:0 2px 4px #000}
        .banner .bl{margin-top:4px;font-size:18px;font-weight:700;display:flex;flex-wrap:wrap;align-items:center;gap:6px;color:var(--accent)}
        .banner .pp{display:inline-flex;align-items:center;gap:6px;font-weight:900;color:#fff}
        .banner.out{opacity:0;transform:translateX(-30px);transition:all .5s}
        #turbos{position:absolute;left:0;right:0;bottom:4px}
        .turbo{display:flex;align-items:center;gap:12px;height:62px;margin-top:10px;padding:0 20px 0 22px}
        .turbo .av{width:46px;height:46px}
        .tb{flex:1;min-width:0}.tt{display:flex;align-items:center;gap:8px}.tn{font-size:20px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.ts{margin-left:auto;font-size:20px;color:#ff8a1f}
        .bar{height:8px;margin-top:6px;border-radius:4px;background:rgba(255,255,255,.15);overflow:hidden}.bar i{display:block;height:100%;background:linear-gradient(90deg,#ff6a1f,#ffd43b);border-radius:4px;transition:width .1s linear}
        #winner{display:flex;flex-direction:column;align-items:center;justify-content:center;gap:10px;height:100%;padding:10px 30px;box-sizing:border-box;animation:pop .6s cubic-bezier(.2,1.5,.4,1)}
        #winner .crown{font-size:48px;line-height:1}
        #winner .label{font-size:38px;font-weight:900;letter-spacing:.05em;text-transform:uppercase;color:var(--gold);text-shadow:0 3px 6px #000}
        #winner .av{width:140px;height:140px;border:5px solid var(--gold);font-size:60px}
        #winner .who{max-width:100%;font-size:40px;font-weight:900;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;text-shadow:0 3px 6px #000}
        #winner .time{padding:4px 26px;font-size:30px;font-weight:900;color:var(--gold)}
        @keyframes pop{from{opacity:0;transform:scale(.6)}to{opacity:1;transform:none}}
        svg{display:block;width:100%;height:100%}
        .pv{position:absolute;left:0;top:-10px;z-index:5;padding:2px 10px;border-radius:12px;background:rgba(18,20,24,.92);border:1px solid rgba(255,255,255,.35);font-size:11px;font-weight:800;letter-spacing:.08em;text-transform:uppercase}
        .pv::before{content:'● ';color:var(--gold)}
        </style></head><body><div id="root"></div><script>
        const KIND='__KIND__';const QUERY=new URLSearchParams(location.search),PREVIEW=QUERY.has('preview');
        document.body.classList.add('k-'+KIND);
        // En la ventana «Overlays» de DLG: a escala de la tarjeta y sobre un fondo de cuadros, como un fondo transparente.
        if(PREVIEW){const z=+QUERY.get('zoom');if(z>0&&z<=1)document.documentElement.style.zoom=z;document.documentElement.style.background='#121418 repeating-conic-gradient(#1a1d23 0 25%,#121418 0 50%) 0 0/28px 28px'}
        const root=document.getElementById('root');
        let data=null,fetchedAt=0,lastKey='';
        const esc=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
        const COLORS=['#ffd43b','#7ed957','#4aa3ff','#ff5fa2','#28c7d9','#ff8a1f','#9b6bff','#3ddc97','#ff4d6d','#c6ff3d','#e3e8ef','#ffa94d'];
        const colorOf=(p,i)=>(p&&p.color)||COLORS[(i||0)%COLORS.length];
        const initial=n=>esc(String(n||'?').replace('@','').slice(0,1).toUpperCase());
        const avatar=(p,cls,accent)=>{const st=accent?` style="--accent:${esc(accent)}"`:'';return p&&p.photo?`<img class="av ${cls||''}"${st} src="${esc(p.photo)}" alt="">`:`<div class="av fb ${cls||''}"${st}>${initial(p&&p.name)}</div>`};
        const clock=(s,d)=>{if(s==null||s<0)s=0;const f=Math.pow(10,d);s=Math.round(s*f)/f;const m=Math.floor(s/60),r=s-m*60;return m+':'+(r<10?'0':'')+r.toFixed(d).replace('.',',')};
        const gapText=g=>g==null||g<0?'':'+'+g.toFixed(1).replace('.',',')+' s';
        const age=()=>((data&&data.ageMs)||0)+(performance.now()-fetchedAt);
        const prev={},moves={};
        const preview=()=>PREVIEW?'<div class="pv it">Vista previa</div>':'';
        // Datos de ejemplo para la vista previa de DLG («?preview»): nombres
        // inventados, adelantamientos cada 2,5 s y un aviso nuevo cada 3,5 s.
        const DEMO_NAMES=['Diego','Isa','Mateo','Thiago','Luna','Santi','Leo','Mia','Valeria','Sofía','Camila','Nico','Pau','Emma'];
        const DEMO_TRACK=Array.from({length:240},(_,k)=>{const a=k*2*Math.PI/240;return [Math.round(Math.cos(a)*900+Math.cos(3*a)*180),Math.round(Math.sin(a)*600+Math.sin(2*a)*200)]});
        let demoOrder=DEMO_NAMES.map((_,i)=>i),demoSwapAt=0;
        function demo(){const now=performance.now(),t=now/1000;
         if(now>demoSwapAt){const i=1+Math.floor(Math.random()*6);[demoOrder[i],demoOrder[i+1]]=[demoOrder[i+1],demoOrder[i]];demoSwapAt=now+2500}
         const pilots=demoOrder.map((k,place)=>({id:'d'+k,name:DEMO_NAMES[k],photo:null,color:COLORS[k%COLORS.length],place:place+1,
          progress:((t*.004)+.55-place*.014+1)%1,speed:100,time:null,gap:place?Math.round(place*8.5)/10:-1,
          turbo:place===2||place===5,turboLeft:place===2?3-(t%3):place===5?3-((t+1.4)%3):0,shield:place===7,effects:[['turbo'],[],[],['turbo','shield'],['ufo'],['turbo'],['explosion'],['shield'],['spin'],['portal'],['slow']][place]||[]}));
         const kinds=['race_ufo','race_missile','race_turbo','race_lightning','race_join','race_portal','race_meteor','race_shield'];const slot=Math.floor(t/3.5);
         const feed=[1,0].map(j=>{const s=slot-j,k=kinds[((s%kinds.length)+kinds.length)%kinds.length];
          return {id:s,kind:k,ageMs:(t-s*3.5)*1000,actor:{name:DEMO_NAMES[(s*3+1)%14],photo:null},
           targets:['race_missile','race_meteor','race_lightning'].includes(k)?[{name:DEMO_NAMES[(s*5+2)%14],photo:null}]:[],blocked:[]}});
         return {active:true,live:true,ageMs:0,race:7,phase:'carrera',elapsed:84+t%60,lights:0,pilots,winner:null,
          wins:[{name:'Diego',photo:null,wins:12},{name:'Isa',photo:null,wins:7},{name:'Mateo',photo:null,wins:7},{name:'Luna',photo:null,wins:4},{name:'Santi',photo:null,wins:3}],
          records:[{name:'Diego',photo:null,time:229.81},{name:'Valeria',photo:null,time:231.4},{name:'Leo',photo:null,time:233.05}],
          track:DEMO_TRACK,feed,lastWinner:{race:6,name:'Diego',photo:null,time:229.81,ageMs:0}}}
        let realTrack=null,realTrackAsked=false;
        async function poll(){
         if(PREVIEW&&!realTrackAsked){realTrackAsked=true;try{const r=await fetch('/race/state',{cache:'no-store'});if(r.ok){const d=await r.json();if(d.track&&d.track.length>2)realTrack=d.track}}catch{}}
         if(PREVIEW){data=demo();if(realTrack)data.track=realTrack;fetchedAt=performance.now();track(data);render();setTimeout(poll,1000);return}
         try{const r=await fetch('/race/state',{cache:'no-store'});if(r.ok){data=await r.json();fetchedAt=performance.now();track(data);render()}}catch{}
         setTimeout(poll,500)}
        function track(d){(d.pilots||[]).forEach(p=>{if(prev[p.id]!=null&&p.place!=null&&prev[p.id]!==p.place)moves[p.id]={dir:p.place<prev[p.id]?'up':'dn',until:performance.now()+3000};prev[p.id]=p.place})}
        function racing(){return data&&data.active&&data.live&&data.phase}
        function pilotsByPlace(){return [...(data.pilots||[])].sort((a,b)=>(a.place??99)-(b.place??99))}
        // Vuelta y tiempo.
        function hud(){const ps=pilotsByPlace(),n=ps.length;
         if(data.phase==='parrilla'){if(!n)return block(null,'Esperando','Pilotos','Salida','--:--');
          return block(null,'Parrilla',`${n} piloto${n===1?'':'s'}`,'Salida en',clock(Math.max(0,Math.ceil((data.countdown||0)-age()/1000)),0))}
         if(data.phase==='semaforo'){const l=Math.max(0,Math.min(5,data.lights||0));
          return block(null,'¡Preparados!',`${n} pilotos`,'Semáforo',null,`<div class="lights">${'<i class="on"></i>'.repeat(l)}${'<i></i>'.repeat(5-l)}</div>`)}
         if(data.winner)return block(data.winner,'Ganador',data.winner.name,'Tiempo',clock(data.winner.time,2));
         if(data.phase==='podio')return block(null,'Podio','','','');
         const f=ps[0];return block(f||null,'Líder · Vuelta 1/1',f?f.name:'—','Tiempo',clock((data.elapsed||0)+age()/1000,1))}
        function block(p,label,name,clockLabel,clk,extra){
         return `<div id="hud" class="slab hot">${preview()}${p?avatar(p,'',colorOf(p,0)):'<div class="flag">🏁</div>'}<div class="who"><div class="lbl it">${esc(label)}</div><div class="big it">${esc(name)}</div></div><div class="sep"></div><div><div class="lbl it">${esc(clockLabel)}</div>${extra||`<div class="clk it">${esc(clk)}</div>`}</div></div>`}
        function renderHeader(){if(!racing()){if(lastKey){root.innerHTML='';lastKey=''}return}const html=hud();if(html!==lastKey){root.innerHTML=html;lastKey=html}}
        // Tabla de posiciones: cada fila es la misma mientras el piloto siga y se
        // desliza a su puesto nuevo cuando adelanta o le adelantan.
        const FXI={turbo:['🔥','f'],shield:['🛡','f'],portal:['🌀','f'],ufo:['🛸','f'],explosion:['💥','a'],spin:['💫','a'],slow:['🐢','a']};
        function effectTags(p){const list=p.effects&&p.effects.length?p.effects:[...(p.turbo?['turbo']:[]),...(p.shield?['shield']:[])];
         return list.filter(k=>FXI[k]).map(k=>`<span class="fxi ${FXI[k][1]}">${FXI[k][0]}</span>`).join('')}
        const rowEls={};const ROW=52;
        function renderList(){
         if(!racing()){if(root.innerHTML){root.innerHTML='';for(const k in rowEls)delete rowEls[k]}return}
         if(!document.getElementById('rows'))root.innerHTML=`${preview()}<div class="board"><div class="title it"><span id="lt"></span></div><div class="rows" id="rows"></div><div class="more" id="more"></div></div>`;
         const list=pilotsByPlace(),results=data.phase==='podio'||!!data.winner;
         document.getElementById('lt').textContent=data.phase==='parrilla'||data.phase==='semaforo'?'Parrilla':results?'Resultados':'Posiciones';
         const shown=list.slice(0,list.length>12?11:12),rows=document.getElementById('rows'),now=performance.now(),seen=new Set();
         rows.style.height=(shown.length*ROW)+'px';
         shown.forEach((p,i)=>{seen.add(String(p.id));let el=rowEls[p.id];
          if(!el){el=document.createElement('div');el.className='row';el.style.top=(i*ROW)+'px';el.style.opacity='0';rows.appendChild(el);rowEls[p.id]=el;requestAnimationFrame(()=>el.style.opacity='1')}
          el.style.top=(i*ROW)+'px';el.style.setProperty('--accent',colorOf(p,i));el.classList.toggle('hot',p.place===1);
          let val='',gold=false;
          if(results){if(p.time!=null&&p.place===1){val=clock(p.time,2);gold=true}else val=p.time!=null?gapText(p.gap):'—'}
          else if(data.phase==='carrera'){val=p.place===1?'Líder':gapText(p.gap);gold=p.place===1}
          const tags=results?'':effectTags(p);
          const mv=moves[p.id]&&moves[p.id].until>now?moves[p.id].dir:'';
          const arrow=mv==='up'?'<span class="up">▲</span> ':mv==='dn'?'<span class="dn">▼</span> ':'';
          const html=`<div class="pl it p${p.place}">${p.place??''}</div>${avatar(p)}<div class="nm">${esc(p.name)}</div><div class="val it${gold?' gold':''}">${tags}${arrow}${esc(val)}</div>`;
          if(el.dataset.html!==html){el.innerHTML=html;el.dataset.html=html}});
         for(const id in rowEls)if(!seen.has(id)){rowEls[id].remove();delete rowEls[id]}
         document.getElementById('more').textContent=list.length>shown.length?`+${list.length-shown.length} pilotos más`:''}
        // Top victorias y top velocidad.
        function renderTop(title,badge,items,value,empty){
         if(!data||!data.active){if(lastKey){root.innerHTML='';lastKey=''}return}
         const rows=items.map((p,i)=>`<div class="row flow${i===0?' hot':''}" style="--accent:${COLORS[i%COLORS.length]}"><div class="pl it p${i+1}">${i+1}</div>${avatar(p)}<div class="nm">${esc(p.name)}</div><div class="val it${i===0?' gold':''}">${value(p)}</div></div>`).join('');
         const html=`${preview()}<div class="board"><div class="title it">${title}${badge?`<span class="badge it">${badge}</span>`:''}</div>${rows||`<div class="empty">${empty}</div>`}</div>`;
         if(html!==lastKey){root.innerHTML=html;lastKey=html}}
        // Efectos y poderes: un cartel por regalo y la barra de cada turbo activo.
        const person=p=>`<span class="pp">${avatar(p,'sm')}<span>${esc(p.name)}</span></span>`;
        const against=f=>(f.targets.length?' a '+f.targets.slice(0,3).map(person).join(' '):'')+(f.blocked.length?` · 🛡 ${f.blocked.slice(0,3).map(person).join(' ')}`:'');
        const FX={
         race_join:['🏁','¡Nuevo piloto!','#4cd964',f=>`${person(f.actor)} se une a la carrera`],
         race_missile:['🚀','¡Misil!','#ff315a',f=>`${person(f.actor)} lanza un misil${against(f)}`],
         race_meteor:['☄️','¡Meteoro!','#ff8a3d',f=>`${person(f.actor)} lanza un meteoro${against(f)}`],
         race_lightning:['🌩️','¡Rayo!','#7aa8ff',f=>`${person(f.actor)} lanza un rayo${against(f)}`],
         race_turbo:['🔥','¡Turbo!','#ff8a1f',f=>`${person(f.actor)} activa el turbo`],
         race_portal:['🌀','¡Portal!','#b47bff',f=>`${person(f.actor)} cruza un portal`],
         race_ufo:['🛸','¡Abducción!','#9dff3a',f=>`Un OVNI se lleva a ${person(f.actor)}`],
         race_shield:['🛡️','¡Escudo!','#40b9f4',f=>`${person(f.actor)} activa su escudo`]};
        const banners=new Map(),turboEls={};
        function renderFeed(){
         if(!data||!data.active){if(root.innerHTML){root.innerHTML='';banners.clear();for(const k in turboEls)delete turboEls[k]}return}
         if(!document.getElementById('fx'))root.innerHTML=`${preview()}<div id="fx"></div><div id="turbos"></div>`;
         const fx=document.getElementById('fx'),since=performance.now()-fetchedAt;
         const fresh=(data.feed||[]).filter(f=>f.ageMs+since<6000).slice(-3),keep=new Set(fresh.map(f=>f.id));
         for(const [id,el] of banners)if(!keep.has(id)){el.classList.add('out');setTimeout(()=>el.remove(),500);banners.delete(id)}
         for(const f of fresh){if(banners.has(f.id))continue;const look=FX[f.kind]||['✨','¡Acción!','#40b9f4',x=>person(x.actor)];
          const el=document.createElement('div');el.className='banner slab';el.style.setProperty('--accent',look[2]);
          el.innerHTML=`<div class="icon">${look[0]}</div><div><div class="bh it" style="color:${look[2]}">${look[1]}</div><div class="bl">${look[3](f)}</div></div>`;
          fx.prepend(el);banners.set(f.id,el)}
         const tz=racing()?pilotsByPlace().filter(p=>p.turbo).slice(0,3):[],box=document.getElementById('turbos'),seenT=new Set();
         tz.forEach((p,i)=>{seenT.add(String(p.id));let el=turboEls[p.id];
          if(!el){el=document.createElement('div');el.className='turbo slab';el.style.setProperty('--accent','#ff8a1f');
           el.innerHTML=`${avatar(p,'',colorOf(p,i))}<div class="tb"><div class="tt"><span class="it tn">${esc(p.name)}</span><span class="tag">🔥 Turbo</span><span class="it ts"></span></div><div class="bar"><i></i></div></div>`;
           box.appendChild(el);turboEls[p.id]=el}
          const left=Math.max(0,(p.turboLeft??0)-age()/1000);
          el.querySelector('.ts').textContent=left.toFixed(1).replace('.',',')+' s';el.querySelector('.bar i').style.width=Math.min(100,left/3*100).toFixed(0)+'%'});
         for(const id in turboEls)if(!seenT.has(id)){turboEls[id].remove();delete turboEls[id]}}
        // Alerta del ganador, 10 s al terminar cada carrera.
        let winnerShown=null;
        function renderWinner(){
         const w=data&&data.active?data.lastWinner:null,visible=w&&w.ageMs+(performance.now()-fetchedAt)<10000,key=visible?w.race+'|'+w.name:'';
         if(key===winnerShown)return;winnerShown=key;
         root.innerHTML=visible?`${preview()}<div id="winner"><div class="crown">🏆</div><div class="label it">¡Ganador!</div>${avatar(w,'',COLORS[0])}<div class="who">${esc(w.name)}</div><div class="time slab hot it">${clock(w.time,2)}</div></div>`:''}
        // Minimapa: el trazado con brillo dorado y la foto de cada piloto con su puesto.
        let svgReady=false,shape=null,builtTrack=null;const dots={},shown={};
        function setupMap(){
         const pts=data&&data.track;if(!pts||pts.length<3)return false;
         let minX=1e9,maxX=-1e9,minZ=1e9,maxZ=-1e9;pts.forEach(([x,z])=>{minX=Math.min(minX,x);maxX=Math.max(maxX,x);minZ=Math.min(minZ,z);maxZ=Math.max(maxZ,z)});
         const size=1000,pad=90,scale=(size-2*pad)/Math.max(maxX-minX,maxZ-minZ,1);
         const ox=pad+((size-2*pad)-(maxX-minX)*scale)/2,oz=pad+((size-2*pad)-(maxZ-minZ)*scale)/2;
         shape=pts.map(([x,z])=>[ox+(x-minX)*scale,oz+(z-minZ)*scale]);
         const d='M'+shape.map(p=>p[0].toFixed(1)+' '+p[1].toFixed(1)).join('L')+'Z',[fx,fy]=shape[0],[nx,ny]=shape[1];
         const angle=Math.atan2(ny-fy,nx-fx)*180/Math.PI+90;builtTrack=pts;
         root.innerHTML=`${preview()}<svg viewBox="0 0 ${size} ${size}"><defs><clipPath id="c" clipPathUnits="userSpaceOnUse"><circle r="34"/></clipPath>
        <pattern id="chk" width="12" height="12" patternUnits="userSpaceOnUse"><rect width="12" height="12" fill="#fff"/><rect width="6" height="6" fill="#111"/><rect x="6" y="6" width="6" height="6" fill="#111"/></pattern></defs>
        <path d="${d}" fill="none" stroke="#000" stroke-width="22" stroke-linejoin="round" opacity=".55"/><path d="${d}" fill="none" stroke="#fff" stroke-width="12" stroke-linejoin="round"/>
        <rect x="-40" y="-11" width="80" height="22" fill="url(#chk)" stroke="#000" stroke-width="3" transform="translate(${fx} ${fy}) rotate(${angle})"/><g id="cars"></g></svg>`;
         svgReady=true;return true}
        function pointAt(p){const n=shape.length,f=Math.max(0,Math.min(1,p))*n,i=Math.floor(f)%n,j=(i+1)%n,t=f-Math.floor(f);return [shape[i][0]+(shape[j][0]-shape[i][0])*t,shape[i][1]+(shape[j][1]-shape[i][1])*t]}
        function renderMap(){
         if(!racing()){if(svgReady){root.innerHTML='';svgReady=false;for(const k in dots)delete dots[k]}return}
         if(svgReady&&data.track!==builtTrack&&JSON.stringify(data.track)!==JSON.stringify(builtTrack)){svgReady=false;for(const k in dots)delete dots[k]}
         if(!svgReady&&!setupMap())return;
         const cars=document.getElementById('cars'),seen=new Set();
         pilotsByPlace().reverse().forEach(p=>{seen.add(String(p.id));let g=dots[p.id];const color=colorOf(p,p.place-1);
          if(!g){g=document.createElementNS('http://www.w3.org/2000/svg','g');
           g.innerHTML=(p.photo?`<image href="${esc(p.photo)}" x="-34" y="-34" width="68" height="68" clip-path="url(#c)"/>`:`<circle class="bg" r="34"/><text y="12" text-anchor="middle" font-size="36" font-weight="800" fill="#fff" font-family="Segoe UI">${initial(p.name)}</text>`)+
            '<circle class="ring" r="34" fill="none" stroke-width="7"/><g transform="translate(30 28)"><rect class="bx" x="-16" y="-14" width="32" height="27" rx="8" stroke="#fff" stroke-width="2.5"/><text class="pn" text-anchor="middle" y="8" font-size="20" font-weight="900" font-family="Segoe UI"></text></g>';
           dots[p.id]=g}
          cars.appendChild(g);const lead=p.place===1;
          g.querySelector('.ring').setAttribute('stroke',lead?'#ffd43b':color);const bg=g.querySelector('.bg');if(bg)bg.setAttribute('fill',color);
          g.querySelector('.bx').setAttribute('fill',lead?'#ffd43b':'#121418');const pn=g.querySelector('.pn');pn.textContent=p.place??'';pn.setAttribute('fill',lead?'#1a1200':'#fff');
          g.dataset.target=p.progress??0});
         for(const id in dots)if(!seen.has(id)){dots[id].remove();delete dots[id];delete shown[id]}}
        let lastFrame=performance.now();
        function animateMap(now){const dt=Math.min(.1,(now-lastFrame)/1000);lastFrame=now;
         if(svgReady)for(const id in dots){const target=+dots[id].dataset.target||0;let p=shown[id];
          p=p==null||Math.abs(target-p)>.25?target:p+(target-p)*Math.min(1,dt*4);shown[id]=p;const [x,y]=pointAt(p);dots[id].setAttribute('transform',`translate(${x.toFixed(1)} ${y.toFixed(1)})`)}
         requestAnimationFrame(animateMap)}
        function render(){
         if(KIND==='header')renderHeader();else if(KIND==='list')renderList();
         else if(KIND==='wins')renderTop('Top victorias','',(data.wins||[]),p=>p.wins+' 🏆','Gana una carrera para aparecer aquí.');
         else if(KIND==='speed')renderTop('Top velocidad','Circuito DLG · 1 vuelta',(data.records||[]),p=>clock(p.time,2),'Termina una vuelta para marcar un récord.');
         else if(KIND==='map')renderMap();else if(KIND==='feed')renderFeed();else if(KIND==='winner')renderWinner()}
        if(KIND==='header')setInterval(()=>{if(data)renderHeader()},100);
        if(KIND==='feed')setInterval(()=>{if(data)renderFeed()},100);
        if(KIND==='map')requestAnimationFrame(animateMap);
        poll();
        </script></body></html>
        """;
}

/*
 * Runs a local HTTP server on the loopback address that feeds browser-source overlay pages: it
 * serves self-contained HTML/JS layers plus the JSON endpoints those pages poll. The desktop side
 * pushes state in through the public Publish*, Update*, Set* and Skip* methods. Queued events
 * (alerts, presentation, TTS) go into bounded SlotEventBuffer queues with increasing ids, while
 * single-value state is replaced whole by immutable snapshot records stamped with a version. Pages
 * poll, remember the last cursor or version they saw and act only on newer data; some of them
 * report back by POST, which the server re-raises as .NET events. Local files never appear as
 * paths in URLs; they are exposed through tokens kept in a media map, and StartAsync must succeed
 * before any page can be served.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SyreMex.App.Services;

/// <summary>
/// Each instance owns one host: it is built by StartAsync and torn down by DisposeAsync, and all
/// buffers, snapshots and the instance id live in instance fields, so a new instance starts with
/// empty queues and ids from 1.
/// </summary>
public sealed class OverlayWebServer : IAsyncDisposable
{
    /// <summary>
    /// Maps media tokens of the form "{assignmentId:N}-{kind}" to local file paths, compared
    /// case-insensitively so the token's casing in a URL does not matter. Registering the same
    /// assignment and kind again overwrites the path, so a token always resolves to the most
    /// recently registered file for that slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _media = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loopback address and port used by UseUrls in StartAsync and by the Local*Url helpers; every
    /// overlay URL handed out is built on this value.
    /// </summary>
    public const string Url = "http://127.0.0.1:5015/";
    /// <summary>
    /// One event buffer per AlertChannel value, built once from Enum.GetValues, so the indexer in
    /// Publish and PollAlerts finds a queue for every channel. The dictionary is never changed
    /// after construction, so reads need no lock; each buffer locks internally.
    /// </summary>
    private readonly IReadOnlyDictionary<AlertChannel, SlotEventBuffer> _alertChannels =
        Enum.GetValues<AlertChannel>().ToDictionary(channel => channel, _ => new SlotEventBuffer());
    /// <summary>
    /// Single queue shared by the media and congratulations layers: /layers/media and
    /// /layers/congratulations both render PresentationHtml against it, and three poll routes read
    /// it, so every presentation page sees every presentation event.
    /// </summary>
    private readonly SlotEventBuffer _presentation = new();
    /// <summary>
    /// Queue of serialised TTS messages; each carries only a URL, while the audio bytes live in
    /// _ttsAudio.
    /// </summary>
    private readonly SlotEventBuffer _tts = new();
    /// <summary>
    /// Audio bytes and content type per TTS message id, kept until RemoveTtsAudio runs;
    /// /tts/audio/{id} answers 404 once the entry is gone.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TtsAudioPayload> _ttsAudio = new();
    /// <summary>
    /// Latest leaderboard snapshot under the key "donors" or "likes", replaced whole on each
    /// UpdateLeaderboard call.
    /// </summary>
    private readonly ConcurrentDictionary<string, LeaderboardWebSnapshot> _leaderboards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest activity snapshot per key produced by LastActivityKinds.Key; both the writer and the
    /// /latest/{kind} reader go through that function, so their keys agree.
    /// </summary>
    private readonly ConcurrentDictionary<string, LastActivityWebSnapshot> _lastActivities = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Supplies the published image path and the last saved design per group to the /overlay-design
    /// routes.
    /// </summary>
    private readonly OverlayDesignService _overlayDesigns = new();
    /// <summary>
    /// Gate with a single slot, so concurrent StartAsync calls cannot build two hosts on the same
    /// port.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Random id per instance, written into pages as __INSTANCE_ID__. Pages save their cursor in
    /// localStorage together with this id and ignore a saved cursor from another instance, because
    /// buffer ids restart at 1 in each new instance and an old cursor would skip the new events.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Initial victory/defeat state: zero counts, default names and icons, no images, display mode
    /// "bar" (so /layers/victories serves VictoryDefeatHtml) and version 0, served until
    /// UpdateVictoryDefeat runs.
    /// </summary>
    private VictoryDefeatWebSnapshot _victoryDefeat = new(0, 0, "Derrotas", "☠", null, "Victorias", "🏆", null, "bar",
        "DERROTAS", "VICTORIAS", "#FF1E14", "#25E532", 0);
    /// <summary>
    /// Initial win goal served before any UpdateWinGoal call: title "Win", 0 of 5, version 0.
    /// </summary>
    private WinGoalWebSnapshot _winGoal = new("Win", 0, 5, 0);
    /// <summary>
    /// Initial TTS control at version 0 with command "none". TtsHtml adopts the first version it
    /// reads as a baseline without running its command, so this value never triggers pause, resume
    /// or skip.
    /// </summary>
    private TtsControlSnapshot _ttsControl = new(0, "none", false, null);
    /// <summary>
    /// Initial overlay control; alert pages take the first version they read as a baseline, so
    /// "none" is never acted on.
    /// </summary>
    private OverlayControlSnapshot _overlayControl = new(0, "none");
    /// <summary>
    /// Set through ConfigureRoblox and read with Volatile.Read on every request, so the bridge can
    /// be replaced or cleared while the server runs.
    /// </summary>
    private RobloxBridge? _robloxBridge;
    /// <summary>
    /// One counter stamps the version of every snapshot and control command: leaderboards, last
    /// activity, win goal, victory/defeat, TTS control and overlay control. Pages only test a
    /// version for inequality with the one they last saw, so sharing the counter works: each
    /// Increment returns a value never handed out before, across all of them.
    /// </summary>
    private long _leaderboardVersion;
    /// <summary>
    /// Current challenge or null. PublishChallenge replaces it outright (there is no challenge
    /// queue); ClearChallenge nulls it through compare-exchange.
    /// </summary>
    private ChallengeWebMessage? _challenge;
    /// <summary>
    /// Incremented on every change of _challenge; /challenges/state returns it so ChallengeHtml
    /// reacts only when it changes.
    /// </summary>
    private long _challengeVersion;
    /// <summary>
    /// Null until StartAsync succeeds and again after DisposeAsync; its null test is how StartAsync
    /// tells whether the host is already running.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// Shared key for POST /kick/events; null or empty disables the endpoint, which then answers
    /// 404.
    /// </summary>
    private string? _kickRelaySecret;

    // Canal = categoría (Juego/General) + número dentro de ella.
    public static string LocalGameAlertUrl(int channel) => Url + $"alerts/game/{Math.Clamp(channel, 1, 2)}";

    /// <summary>
    /// Clamps to 1–3, the same range TryAlertChannel accepts for "general"; for example channel 7
    /// yields ".../alerts/general/3" and 0 yields ".../alerts/general/1".
    /// </summary>
    public static string LocalGeneralAlertUrl(int channel) => Url + $"alerts/general/{Math.Clamp(channel, 1, 3)}";

    /// <summary>
    /// URL of the page served at /alerts/challenge, which polls /challenges/state.
    /// </summary>
    public static string LocalChallengeUrl() => "http://127.0.0.1:5015/alerts/challenge";

    /// <summary>
    /// Human-readable status text; StartAsync reports both success and failure here instead of
    /// throwing.
    /// </summary>
    public event EventHandler<string>? DiagnosticReceived;
    /// <summary>
    /// Raised when the TTS page POSTs /tts/complete/{id} after audio ends, fails, fails to start or
    /// is skipped; the id is passed on without checking that it was ever published.
    /// </summary>
    public event EventHandler<Guid>? TtsPlaybackCompleted;
    /// <summary>
    /// Raised from POST /challenges/complete/{id}, which the challenge page sends after its timer
    /// or its sound ends. It does not clear _challenge; until ClearChallenge runs,
    /// /challenges/state keeps returning the finished challenge, and the page ignores it because
    /// its id matches the one it already ran.
    /// </summary>
    public event EventHandler<Guid>? ChallengeCompleted;

    /// <summary>
    /// Eventos reenviados a POST /kick/events. Cada evento se entrega crudo,
    /// tal cual llega en el cuerpo de la petición.
    /// </summary>
    public event EventHandler<string>? KickEventReceived;

    /// <summary>
    /// Acepta POST /kick/events, autenticado con la clave indicada. Endpoint,
    /// no servidor propio: comparte el puerto 5015.
    /// </summary>
    public void ConfigureKickRelay(string? secret)
    {
        // Volatile.Write pairs with the Volatile.Read in ReceiveKickEventAsync, so the next
        // request sees the new key without a lock; passing null or empty turns the endpoint off at
        // once.
        Volatile.Write(ref _kickRelaySecret, secret);
    }

    /// <summary>
    /// La app de escritorio inyecta el bridge de Roblox para que la página del
    /// lobby pueda mostrar la cola de espera y quién entró a la pista.
    /// </summary>
    public void ConfigureRoblox(RobloxBridge? bridge)
    {
        // The Roblox endpoint mappers in StartAsync get a lambda that reads this field per
        // request, so a later call here takes effect without remapping routes.
        Volatile.Write(ref _robloxBridge, bridge);
    }

    /// <summary>
    /// Predicate that receives a feature name from PlanFeatureRoutes; returning true blocks every
    /// path mapped to that feature. Null blocks nothing.
    /// </summary>
    private Func<string, bool>? _isFeatureBlocked;

    /// <summary>
    /// May be called before or after StartAsync: the blocking middleware reads the predicate on
    /// each request.
    /// </summary>
    public void ConfigureAccess(Func<string, bool>? isFeatureBlocked)
    {
        Volatile.Write(ref _isFeatureBlocked, isFeatureBlocked);
    }

    /// <summary>
    /// Double-checked start: a cheap unlocked test, then the gate and a second test, so repeated or
    /// concurrent calls end with one host. Every failure is caught and sent to DiagnosticReceived,
    /// so callers never see an exception and _app stays null, which lets a later call try again.
    /// </summary>
    public async Task StartAsync()
    {
        // Ya corre.
        if (_app is not null)
        {
            return;
        }

        await _startGate.WaitAsync();
        try
        {
            // Tested again under the gate because another caller may have finished starting while
            // this one waited.
            if (_app is not null)
            {
                return;
            }

            // The slim builder keeps the host minimal; clearing the logging providers on the next
            // line keeps the framework from writing its own log output.
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // Binds only the loopback address and port from Url; if the port is taken,
            // app.StartAsync below throws and the outer catch reports it.
            builder.WebHost.UseUrls(Url);
            var app = builder.Build();
            // First middleware, so the permissive CORS header is added to every response,
            // including blocked pages and 404s produced further down.
            app.Use(async (context, next) =>
            {
                context.Response.Headers.AccessControlAllowOrigin = "*";
                await next();
            });
            // Una capa bloqueada recibe un documento transparente en vez de un
            // 404: así la fuente del navegador sigue viva y vuelve a dibujar al
            // reactivarse. `DisableCaching` evita que se cachee el estado
            // bloqueado.
            app.Use(async (context, next) =>
            {
                // Path may be null for some requests, so it falls back to empty; PlanFeatureRoutes
                // maps the path to a feature name, or null for paths that belong to no feature.
                var path = context.Request.Path.Value ?? string.Empty;
                var feature = PlanFeatureRoutes.FeatureForPath(path);
                // A path is blocked only when it has a feature, a predicate is configured and the
                // predicate returns true; any null along the way means the request goes through.
                var blocked = feature is not null
                    && Volatile.Read(ref _isFeatureBlocked) is { } isBlocked
                    && isBlocked(feature);
                if (!blocked)
                {
                    await next();
                    return;
                }
                DisableCaching(context);
                // Layer and alert pages get the blank document; any other path of a blocked
                // feature (poll data, media, JSON state) gets a bodyless 404, and the pages'
                // polling code simply tries again later.
                if (path.StartsWith("/layers/", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("/alerts/", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    await context.Response.WriteAsync(BlankLayerHtml);
                }
                else
                {
                    // next is not called, so for a blocked path no endpoint runs at all.
                    context.Response.StatusCode = 404;
                }
            });

            // The root URL serves the same page as /alerts/general/1.
            app.MapGet("/", () => Results.Content(HtmlForChannel(AlertChannel.General1), "text/html"));
            // The int constraint rejects non-numeric segments before the handler; numbers outside
            // each category's range reach ServeAlert and get a 404 there.
            app.MapGet("/alerts/game/{channel:int}", (int channel) => ServeAlert("game", channel));
            app.MapGet("/alerts/general/{channel:int}", (int channel) => ServeAlert("general", channel));
            // Health probe: uncached, fixed JSON body, with the CORS header set again on top of
            // the one from the first middleware.
            app.MapGet("/health", (HttpContext context) =>
            {
                DisableCaching(context);
                context.Response.Headers.AccessControlAllowOrigin = "*";
                return Results.Json(new { ok = true, service = "selvalix-overlay" });
            });
            // Files are reached only by token; ServeMedia resolves it against _media, and the "v"
            // query added by RegisterMedia is not read here.
            app.MapGet("/media/{token}", ServeMedia);
            // Poll routes for the alert queues; after is optional and nullable, and a missing
            // value returns only the current cursor.
            app.MapGet("/alerts/game/{channel:int}/poll", (int channel, long? after) => PollAlerts("game", channel, after));
            app.MapGet("/alerts/general/{channel:int}/poll", (int channel, long? after) => PollAlerts("general", channel, after));
            // Returns whatever control snapshot the field holds at that moment; the record is
            // immutable and replaced whole, so a reader sees either the old command or the new
            // one.
            app.MapGet("/alerts/control", () => Results.Json(_overlayControl));
            app.MapGet("/alerts/challenge", () => Results.Content(ChallengeHtml, "text/html"));
            // Challenge state is read uncached on each poll; the version is read with
            // Interlocked.Read so the 64-bit value is read as one unit.
            app.MapGet("/challenges/state", (HttpContext context) =>
            {
                DisableCaching(context);
                return Results.Json(new ChallengeStateSnapshot(Interlocked.Read(ref _challengeVersion), _challenge));
            });
            // The guid constraint makes a malformed id a 404 before CompleteChallenge runs.
            app.MapPost("/challenges/complete/{id:guid}", CompleteChallenge);
            // The explicit delegate type selects the overload that executes the returned IResult,
            // so 401, 404 and 400 answers actually reach the caller.
            app.MapPost("/kick/events", (Func<HttpContext, Task<IResult>>)ReceiveKickEventAsync);
            // Literal routes such as /layers/victories, /layers/win, /layers/media and /layers/tts
            // take precedence over this parameter route in ASP.NET Core routing, so only the
            // remaining single segments reach ServeLeaderboard.
            app.MapGet("/layers/{kind}", ServeLeaderboard);
            app.MapGet("/assets/ranking-crown.png", ServeRankingCrown);
            // Static placeholder avatar, served from the constant TestAvatarSvg with an SVG
            // content type.
            app.MapGet("/assets/test-avatar.svg", () => Results.Content(TestAvatarSvg, "image/svg+xml"));
            // Activity layer page; the three-segment path does not clash with /layers/{kind}.
            app.MapGet("/layers/latest/{kind}", ServeLastActivity);
            // JSON for the activity page; unknown kinds 404 and known ones without data get a
            // default snapshot.
            app.MapGet("/latest/{kind}", ServeLastActivityData);
            // Overlay design page for a whole group; the guid constraint keeps non-guid ids out.
            app.MapGet("/layers/overlay/{groupId:guid}", (Guid groupId) => ServeOverlayDesign(groupId));
            // Per-part variant; ServeOverlayDesignPart accepts only parts 1–4.
            app.MapGet("/layers/overlay/{groupId:guid}/{part:int}", (Guid groupId, int part) => ServeOverlayDesignPart(groupId, part));
            app.MapGet("/overlay-design/{groupId:guid}/state", (Guid groupId) => ServeOverlayDesignState(groupId));
            app.MapGet("/overlay-design/{groupId:guid}/image", (Guid groupId) => ServeOverlayDesignImage(groupId));
            app.MapGet("/overlay-design/{groupId:guid}/{part:int}/state", (Guid groupId, int part) => ServeOverlayDesignPartState(groupId, part));
            app.MapGet("/overlay-design/{groupId:guid}/{part:int}/image", (Guid groupId, int part) => ServeOverlayDesignPartImage(groupId, part));
            // JSON polled every 500 ms by LeaderboardHtml for the kind it was rendered with.
            app.MapGet("/ranking/{kind}", ServeLeaderboardData);
            // The current display mode decides which page is sent. Both pages reload themselves
            // when the polled displayMode no longer matches their own mode, and the reload lands
            // here again, so switching modes never requires re-adding the layer.
            app.MapGet("/layers/victories", (HttpContext context) =>
            {
                DisableCaching(context);
                // Only "semicircle" selects the semicircle page; "bar" and any other value get the
                // bar page.
                var html = _victoryDefeat.DisplayMode == "semicircle" ? VictoryDefeatSemicircleHtml : VictoryDefeatHtml;
                return Results.Content(html, "text/html");
            });
            // Polled every 350 ms by both victory pages; they redraw only when Version changes.
            app.MapGet("/score/victories", (HttpContext context) =>
            {
                DisableCaching(context);
                return Results.Json(_victoryDefeat);
            });
            // Static page that polls /score/win for its numbers.
            app.MapGet("/layers/win", (HttpContext context) =>
            {
                DisableCaching(context);
                return Results.Content(WinGoalHtml, "text/html");
            });
            app.MapGet("/score/win", (HttpContext context) =>
            {
                DisableCaching(context);
                return Results.Json(_winGoal);
            });
            // Both presentation layers serve the same page over the same buffer, so a
            // congratulations event also appears on a page added as the media layer and the other
            // way round.
            app.MapGet("/layers/media", ServePresentation);
            app.MapGet("/layers/congratulations", ServePresentation);
            // Three poll paths return the same _presentation data.
            app.MapGet("/presentation/poll", PollPresentation);
            app.MapGet("/congratulations/poll", PollPresentation);
            app.MapGet("/free-media/poll", PollPresentation);
            // TTS page rendered with the TTS buffer's current cursor; it polls /tts/poll and
            // /tts/control.
            app.MapGet("/layers/tts", ServeTts);
            app.MapGet("/tts/poll", PollTts);
            app.MapGet("/tts/control", () => Results.Json(_ttsControl));
            // Audio for one queued TTS message, removed by RemoveTtsAudio.
            app.MapGet("/tts/audio/{id:guid}", ServeTtsAudio);
            // Page's completion report, raised as TtsPlaybackCompleted.
            app.MapPost("/tts/complete/{id:guid}", CompleteTtsPlayback);
            // The mapper receives a reader lambda rather than the bridge itself, so it sees
            // whatever ConfigureRoblox set last, including null.
            RobloxBridgeEndpoints.Map(app, () => Volatile.Read(ref _robloxBridge));
            // Static page that polls /park/roblox every second.
            app.MapGet("/layers/roblox", () => Results.Content(RobloxParkHtml, "text/html"));
            // A bare method group here would bind as a RequestDelegate and drop the returned result.
            app.MapGet("/park/roblox", (Func<HttpContext, Task<IResult>>)ServeRobloxParkAsync);
            RobloxRaceLayerEndpoints.Map(app, () => Volatile.Read(ref _robloxBridge));
            RobloxBattleLayerEndpoints.Map(app, () => Volatile.Read(ref _robloxBridge));
            // If binding or starting fails, the partly built app is disposed and the exception
            // rethrown to the outer catch, so no half-started host is kept.
            try
            {
                await app.StartAsync();
            }
            catch
            {
                await app.DisposeAsync();
                throw;
            }
            // Assigned only after a successful start, so the early-return tests never find a host
            // that failed to bind.
            _app = app;
            // Success is reported through the same event as failures.
            DiagnosticReceived?.Invoke(this, $"Overlay web local disponible: {Url}");
        }
        catch (Exception ex)
        {
            // Any failure, including a port already in use, ends here; the message goes only to
            // DiagnosticReceived and _app stays null.
            DiagnosticReceived?.Invoke(this, $"No se pudo iniciar el overlay web: {ex.Message}");
        }
        finally
        {
            // Released in finally so a failed start does not leave the gate held and a later call
            // can retry.
            _startGate.Release();
        }
    }

    /// <summary>
    /// Turns local paths into served URLs, serialises the message and enqueues it on the queue of
    /// its own channel; a page on that channel picks it up on its next 350 ms poll. Paths that are
    /// blank or point to missing files become null URLs, and the page then skips that sound or
    /// media.
    /// </summary>
    public void Publish(AlertLiveMessage message)
    {
        // The three paths register under the same AssignmentId with the kinds "sound", "event" and
        // "alert-media", giving three distinct tokens. A later alert with the same AssignmentId
        // rebinds those tokens to its own files.
        var transformed = message with
        {
            SoundUrl = RegisterMedia(message.SoundPath, message.AssignmentId, "sound"),
            EventImageUrl = RegisterMedia(message.EventImagePath, message.AssignmentId, "event"),
            AlertMediaUrl = RegisterMedia(message.AlertMediaPath, message.AssignmentId, "alert-media"),
            AlertMediaIsVideo = IsVideo(message.AlertMediaPath)
        };
        // CamelCase naming makes the JSON match the page script's property names, such as
        // soundUrl, alertMediaUrl and alertMediaIsVideo.
        var payload = System.Text.Json.JsonSerializer.Serialize(transformed,
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        // El canal del mensaje decide a qué cola de alertas va.
        _alertChannels[transformed.Channel].Add(payload);
    }

    /// <summary>
    /// Replaces the current challenge instead of queueing it. When the page sees a new version with
    /// a different id, it bumps its generation counter, and the older run stops at its next
    /// generation check.
    /// </summary>
    public void PublishChallenge(ChallengeWebMessage message)
    {
        // Media, sound and event image register under the challenge's AlertId with their own
        // kinds, so their tokens differ from those Publish creates for alerts.
        _challenge = message with
        {
            MediaUrl = RegisterMedia(message.MediaPath, message.AlertId, "challenge-media"),
            SoundUrl = RegisterMedia(message.SoundPath, message.AlertId, "challenge-sound"),
            EventImageUrl = RegisterMedia(message.EventImagePath, message.AlertId, "challenge-event"),
            MediaIsVideo = IsVideo(message.MediaPath)
        };
        // Incremented after the assignment; Interlocked.Increment is a full fence, so a poll that
        // sees the new version also sees the new challenge. The page compares ids as well, so it
        // starts a given challenge at most once.
        Interlocked.Increment(ref _challengeVersion);
    }

    /// <summary>
    /// Clears the challenge only when it is the one named by id, or when none is set; a stale id
    /// leaves a newer challenge in place.
    /// </summary>
    public void ClearChallenge(Guid id)
    {
        var current = _challenge;
        // With nothing set, the test passes and the compare-exchange below swaps null for null, so
        // the version is still bumped; the page then receives a null challenge and, having nothing
        // shown, does nothing.
        if (current is not null && current.Id != id)
        {
            return;
        }

        // Guards against a PublishChallenge that ran between the read above and this point: if
        // _challenge is no longer the checked instance, the newer challenge is kept and the
        // version left unchanged.
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _challenge, null, current), current))
        {
            return;
        }
        Interlocked.Increment(ref _challengeVersion);
    }

    /// <summary>
    /// Stores the audio before enqueuing the message, so by the time a page reads the message its
    /// audio URL already resolves. The stored audio stays until RemoveTtsAudio is called.
    /// </summary>
    public void PublishTts(TtsWebMessage message, byte[] audio, string contentType)
    {
        _ttsAudio[message.Id] = new TtsAudioPayload(audio, contentType);
        // "D" gives the hyphenated guid that the {id:guid} route accepts; the path is relative,
        // and the page appends its own "?t=" query when loading it.
        var transformed = message with { AudioUrl = $"/tts/audio/{message.Id:D}" };
        _tts.Add(System.Text.Json.JsonSerializer.Serialize(transformed,
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }));
    }

    /// <summary>
    /// After removal /tts/audio/{id} answers 404; if the page had not loaded the audio yet, its
    /// onerror handler finishes the message.
    /// </summary>
    public void RemoveTtsAudio(Guid id) => _ttsAudio.TryRemove(id, out _);

    /// <summary>
    /// Pause and resume share one snapshot shape; the page pauses or resumes the playing audio and
    /// keeps the paused flag for the next message, which it pauses as soon as playback starts.
    /// </summary>
    public void SetTtsPaused(bool paused) => _ttsControl = new TtsControlSnapshot(Interlocked.Increment(ref _leaderboardVersion), paused ? "pause" : "resume", paused, null);

    /// <summary>
    /// Skip keeps the current Paused flag, so skipping does not change pause state. The page acts
    /// only when TargetId equals the id it is playing (compared case-insensitively); otherwise the
    /// command is ignored but its version is still consumed. Only the latest snapshot is visible,
    /// so two commands issued between two 180 ms polls collapse into the last one.
    /// </summary>
    public void SkipTtsPlayback(Guid id) => _ttsControl = new TtsControlSnapshot(Interlocked.Increment(ref _leaderboardVersion), "skip", _ttsControl.Paused, id);

    /// <summary>
    /// Alert pages react by pausing and muting the alert video and stopping the current sound; the
    /// visual part of an alert still runs to the end of its timer.
    /// </summary>
    public void InterruptOverlayAudio() => _overlayControl = new OverlayControlSnapshot(Interlocked.Increment(ref _leaderboardVersion), "stop-audio");

    public void UpdateLeaderboard(LeaderboardKind kind,
        LeaderboardConfiguration configuration,
        IReadOnlyList<LeaderboardEntry> entries)
    {
        // Any kind other than Donors is stored under "likes".
        var key = kind == LeaderboardKind.Donors ? "donors" : "likes";
        // The entries list is held by reference and serialised on every /ranking request; the page
        // redraws only when Version differs from the last one it rendered.
        _leaderboards[key] = new LeaderboardWebSnapshot(configuration.Title, configuration.ShowAvatars,
            configuration.Alignment, entries, Interlocked.Increment(ref _leaderboardVersion));
    }

    /// <summary>
    /// Publica el evento más reciente de un grupo. Se repite el título del
    /// grupo aquí, además de en la capa, porque la página consume /latest/{kind}
    /// sola y no puede asumir en qué grupo se colocó la capa: el título viaja
    /// con el dato y siempre corresponde al grupo al que pertenece.
    /// </summary>
    public void UpdateLastActivity(LastActivityKind kind, string title, LastActivityEntry? entry)
    {
        // Same key function as ServeLastActivityData, so publishing and reading meet on the same
        // entry.
        var key = LastActivityKinds.Key(kind);
        // A null entry publishes a snapshot with no name or avatar, which the page shows as its
        // waiting state while still showing the title.
        _lastActivities[key] = new LastActivityWebSnapshot(title, entry?.DisplayName, entry?.AvatarUrl,
            Interlocked.Increment(ref _leaderboardVersion));
    }

    /// <summary>
    /// Values are stored as given, negative ones included; the page colours a negative current
    /// value red and hides the title when it is empty.
    /// </summary>
    public void UpdateWinGoal(string title, int current, int goal) => _winGoal = new WinGoalWebSnapshot(title, current, goal, Interlocked.Increment(ref _leaderboardVersion));

    /// <summary>
    /// Registers both entity images, clamps the counts and replaces the whole snapshot, so the
    /// pages see names, icons, colours and counts change in one version step.
    /// </summary>
    public void UpdateVictoryDefeat(int victories, int defeats, VictoryDefeatEntitySelection defeatEntity,
        VictoryDefeatEntitySelection victoryEntity, VictoryDefeatAppearance appearance)
    {
        // Each side registers under its own fixed assignment id, so each keeps one stable token;
        // the URL's "v" part carries the file name and last-write ticks, so choosing another image
        // changes the URL and the page loads it.
        var defeatEntityImage = RegisterMedia(defeatEntity.ImagePath, Guid.Parse("28baf0e8-6212-4cf1-a94e-3c364641b379"), "victory-defeat-left");
        var victoryEntityImage = RegisterMedia(victoryEntity.ImagePath, Guid.Parse("55916be5-11cc-4485-9520-cdb894cd912a"), "victory-defeat-right");
        // Negative counts are clamped to zero before they reach the page, so its ratio
        // defeats/(defeats+victories) stays between 0 and 1.
        _victoryDefeat = new VictoryDefeatWebSnapshot(Math.Max(0, victories), Math.Max(0, defeats),
            defeatEntity.EntityName, defeatEntity.EntityIcon, defeatEntityImage,
            victoryEntity.EntityName, victoryEntity.EntityIcon, victoryEntityImage, appearance.DisplayMode,
            appearance.DefeatDescription, appearance.VictoryDescription, appearance.DefeatColor, appearance.VictoryColor,
            Interlocked.Increment(ref _leaderboardVersion));
    }

    /// <summary>
    /// Builds a congratulations presentation for one ranking winner and enqueues it on the shared
    /// presentation queue.
    /// </summary>
    public void PublishCongratulations(LeaderboardKind kind, int option,
        LeaderboardEntry winner, CongratulationsConfiguration configuration)
    {
        var rankingKind = kind == LeaderboardKind.Donors ? "donors" : "likes";
        // Option 1 or lower selects the base slot, any other value the "-2" slot: Likes with
        // option 2 gives "likes-2".
        var selectedKind = option <= 1 ? rankingKind : rankingKind + "-2";
        // Each of the four slots has its own fixed assignment id so their media tokens never
        // collide; "likes-2" falls through to the default arm, which serves it.
        var assignmentId = selectedKind switch
        {
            "donors" => Guid.Parse("a63b5fe8-df28-4cb2-8840-ea25350d12d1"),
            "likes" => Guid.Parse("73e6455d-e902-4957-918d-84f3c3dd5571"),
            "donors-2" => Guid.Parse("215b77b0-bbd1-48bd-8464-c716f70e6154"),
            _ => Guid.Parse("c4e4f350-8a4c-4c82-b96f-cf98269792e3")
        };
        // Every field below comes from the normalised copy, not from the configuration passed in.
        var normalized = configuration.Normalize();
        // Kind "congratulations" makes the page narrow the media to 90vmin, loop a video, show the
        // winner's avatar and name, default the text to the top and outline the text.
        var payload = new PresentationWebMessage("congratulations", normalized.Title, normalized.TitleColor,
            normalized.TitleFontSize, normalized.TitleFontFamily, normalized.TitlePosition,
            winner.DisplayName, winner.AvatarUrl, normalized.DurationMs,
            RegisterMedia(normalized.MediaPath, assignmentId, "congratulations-" + selectedKind),
            IsVideo(normalized.MediaPath));
        // Queued behind any presentation still showing; the page plays them one at a time.
        PublishPresentation(payload);
    }

    /// <summary>
    /// Publica en la capa Presentación un recurso «Elementos flotantes en
    /// pantalla». No es Felicitaciones: no anuncia a un ganador, de modo que
    /// <see cref="FreeMediaLayerOptionSettings.Message"/>
    /// es el único texto que se dibuja.
    ///
    /// Cada opción de este recurso tiene su propio id fijo para registrar su
    /// medio.
    /// </summary>
    public void PublishFreeMedia(FreeMediaLayerOptionSettings settings, int option)
    {
        // All fields below come from the normalised settings.
        settings = settings.Normalize();
        // Out-of-range options are clamped, so 0 behaves like 1 and 9 like 4, both for the
        // assignment id and for the token kind built below.
        var assignmentId = Math.Clamp(option, 1, 4) switch
        {
            1 => Guid.Parse("b671a910-1459-4c57-8cf3-c1b8f6dfd80a"),
            2 => Guid.Parse("4c2b0d51-1f7a-4f0e-9a2d-6c0b3a5e77c1"),
            3 => Guid.Parse("9d51e2a7-58c4-4d3b-8f61-2a7c9e04b135"),
            _ => Guid.Parse("f0a7c934-6b25-4e18-93ad-5c81de2f4a60")
        };
        // Kind "media" with null name and avatar: the page hides the winner block, centres text by
        // default and plays a video once without looping.
        var payload = new PresentationWebMessage("media", settings.Message, settings.TextColor, settings.FontSize,
            settings.FontFamily, settings.TextPosition, null, null, settings.DurationMs,
            RegisterMedia(settings.MediaPath, assignmentId,
                $"free-media-{Math.Clamp(option, 1, 4)}"),
            IsVideo(settings.MediaPath));
        PublishPresentation(payload);
    }

    /// <summary>
    /// Shared serialisation for both presentation kinds; camelCase matches the page's m.kind,
    /// m.mediaUrl, m.durationMs and so on.
    /// </summary>
    private void PublishPresentation(PresentationWebMessage payload)
    {
        var serialized = System.Text.Json.JsonSerializer.Serialize(payload,
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        _presentation.Add(serialized);
    }

    /// <summary>
    /// Checks run in order: disabled, key, declared size, then body; a request that fails an
    /// earlier check never has its body read.
    /// </summary>
    private async Task<IResult> ReceiveKickEventAsync(HttpContext context)
    {
        // Read fresh per request, so ConfigureKickRelay changes apply to the next call.
        var secret = Volatile.Read(ref _kickRelaySecret);
        if (string.IsNullOrEmpty(secret))
        {
            // Desactivado: no existe ni como 401, para no revelar el puerto
            // como endpoint válido hasta que quien publica tenga la clave.
            return Results.NotFound();
        }

        // A missing x-dlg-relay header converts to an empty string, which never matches a
        // non-empty key.
        if (!SecretMatches(secret, context.Request.Headers["x-dlg-relay"].ToString()))
        {
            return Results.Unauthorized();
        }

        // Los eventos son pequeños. Un cuerpo anormalmente grande no se lee
        // entero: se rechaza.
        if (context.Request.ContentLength > 64 * 1024)
        {
            // A declared Content-Length over 64 KiB (65,536 bytes) is answered 400 without reading
            // the body.
            return Results.BadRequest();
        }

        // The body is decoded as UTF-8 whatever Content-Type the caller sends.
        using var reader = new StreamReader(context.Request.Body, System.Text.Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        // Empty or whitespace-only bodies still get 200 but raise no event.
        if (!string.IsNullOrWhiteSpace(body))
        {
            // The handler runs synchronously on the request thread, so the 200 is sent only after
            // it returns.
            KickEventReceived?.Invoke(this, body);
        }
        return Results.Ok();
    }

    /// <summary>
    /// Compares the UTF-8 bytes of both strings; FixedTimeEquals compares all bytes without
    /// stopping at the first difference, and the length test settles unequal lengths before it
    /// runs.
    /// </summary>
    private static bool SecretMatches(string expected, string provided)
    {
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expected);
        var providedBytes = System.Text.Encoding.UTF8.GetBytes(provided);
        return expectedBytes.Length == providedBytes.Length
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedBytes, providedBytes);
    }

    /// <summary>
    /// The current cursor is written into the page, so a freshly loaded page starts after the
    /// events already buffered instead of replaying them.
    /// </summary>
    private IResult ServePresentation() => Results.Content(WithCursorState(PresentationHtml, _presentation, "presentation"), "text/html");

    /// <summary>
    /// A null after returns only the cursor; otherwise the events with larger ids still held in the
    /// buffer.
    /// </summary>
    private IResult PollPresentation(long? after) => Results.Json(_presentation.Read(after));

    /// <summary>
    /// Same cursor injection as the presentation page, under the storage key "tts".
    /// </summary>
    private IResult ServeTts() => Results.Content(WithCursorState(TtsHtml, _tts, "tts"), "text/html");

    private IResult PollTts(long? after) => Results.Json(_tts.Read(after));

    /// <summary>
    /// Serves the stored bytes with the content type given to PublishTts; unknown or removed ids
    /// get 404.
    /// </summary>
    private IResult ServeTtsAudio(Guid id) => _ttsAudio.TryGetValue(id, out var payload)
        ? Results.Bytes(payload.Bytes, payload.ContentType)
        : Results.NotFound();

    /// <summary>
    /// Answers 200 for any guid after raising the event; the server keeps no record of which ids
    /// were completed.
    /// </summary>
    private IResult CompleteTtsPlayback(Guid id)
    {
        TtsPlaybackCompleted?.Invoke(this, id);
        return Results.Ok();
    }

    /// <summary>
    /// Only raises ChallengeCompleted; _challenge and its version are untouched.
    /// </summary>
    private IResult CompleteChallenge(Guid id)
    {
        ChallengeCompleted?.Invoke(this, id);
        return Results.Ok();
    }

    /// <summary>
    /// Only the two literal kinds pass, and the kind is written into the page both as a CSS class
    /// and into its poll URL /ranking/{kind}.
    /// </summary>
    private IResult ServeLeaderboard(string kind)
    {
        if (kind is not ("donors" or "likes"))
        {
            return Results.NotFound();
        }

        // Replace substitutes every occurrence of __KIND__ in the template.
        return Results.Content(LeaderboardHtml.Replace("__KIND__", kind), "text/html");
    }

    /// <summary>
    /// LastActivityKinds.TryParse decides which kinds exist; anything else gets 404.
    /// </summary>
    private IResult ServeLastActivity(string kind)
    {
        if (!LastActivityKinds.TryParse(kind, out _))
        {
            return Results.NotFound();
        }

        // The page receives the kind lowercased and uses it in its /latest/ poll URL.
        return Results.Content(LastActivityHtml.Replace("__KIND__", kind.ToLowerInvariant()), "text/html");
    }

    /// <summary>
    /// Known kinds with no published data get a default snapshot at version 0, which the page shows
    /// as waiting.
    /// </summary>
    private IResult ServeLastActivityData(string kind)
    {
        if (!LastActivityKinds.TryParse(kind, out var parsed))
        {
            return Results.NotFound();
        }

        // Normalises the parsed kind to the dictionary key, so any spelling TryParse accepts finds
        // the same entry.
        var key = LastActivityKinds.Key(parsed);
        return _lastActivities.TryGetValue(key, out var snapshot)
            ? Results.Json(snapshot)
            // El título figura también en el estado vacío: la página sola no
            // puede saber qué título corresponde a este grupo.
            : Results.Json(new LastActivityWebSnapshot(LastActivitySettings.Default.Title(parsed),
                null, null, 0));
    }

    /// <summary>
    /// Crown image read from the Assets folder beside the executable at request time; 404 when the
    /// file is absent.
    /// </summary>
    private static IResult ServeRankingCrown(HttpContext context)
    {
        DisableCaching(context);
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "ranking-crown.png");
        return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
    }

    /// <summary>
    /// Whole-group page: the page polls the group-level state URL.
    /// </summary>
    private IResult ServeOverlayDesign(Guid groupId) => ServeOverlayDesignPage(groupId, null);

    private IResult ServeOverlayDesignPart(Guid groupId, int part)
    {
        // Only parts 1 to 4 exist; other numbers get 404.
        if (part is < 1 or > 4)
        {
            return Results.NotFound();
        }
        return ServeOverlayDesignPage(groupId, part);
    }

    /// <summary>
    /// Writes the state URL into the page template; a null part gives the group-level URL, for
    /// example "/overlay-design/{id}/state", and part 2 gives "/overlay-design/{id}/2/state".
    /// </summary>
    private static IResult ServeOverlayDesignPage(Guid groupId, int? part)
    {
        var stateUrl = part is >= 1 and <= 4
            ? $"/overlay-design/{groupId:D}/{part}/state"
            : $"/overlay-design/{groupId:D}/state";
        var html = OverlayDesignHtml.Replace("__STATE_URL__", stateUrl);
        return Results.Content(html, "text/html");
    }

    /// <summary>
    /// Group-level state, resolved through the same overload as parts with a null part.
    /// </summary>
    private IResult ServeOverlayDesignState(Guid groupId) => ServeOverlayDesignState(groupId, null);

    private IResult ServeOverlayDesignPartState(Guid groupId, int part)
    {
        if (part is < 1 or > 4)
        {
            return Results.NotFound();
        }
        return ServeOverlayDesignState(groupId, part);
    }

    /// <summary>
    /// Builds the state JSON the design page polls. version is the image file's last-write ticks,
    /// so republishing changes it and the page reloads the image with "?v=" plus that number;
    /// available is false and version 0 while no image exists.
    /// </summary>
    private IResult ServeOverlayDesignState(Guid groupId, int? part)
    {
        var path = _overlayDesigns.PublishedImagePath(groupId, part);
        // Image URL in the same part/no-part form as the state URL, so the page fetches the image
        // matching its own state.
        var imageUrl = part is >= 1 and <= 4
            ? $"/overlay-design/{groupId:D}/{part}/image"
            : $"/overlay-design/{groupId:D}/image";
        // El parpadeo es del grupo: cada placa lee el mismo intervalo que las
        // demás, tomado del último diseño del grupo.
        var design = _overlayDesigns.LoadLast(groupId);
        // blinkSeconds falls back to 1 without a design and is clamped to 0.2–10: 0.05 becomes 0.2
        // and 30 becomes 10.
        return Results.Json(new
        {
            available = File.Exists(path),
            version = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0,
            imageUrl,
            blink = design?.BlinkEnabled ?? false,
            blinkSeconds = Math.Clamp(design?.BlinkSeconds ?? 1, 0.2, 10)
        });
    }

    /// <summary>
    /// Group-level image, served through the part-aware overload with a null part.
    /// </summary>
    private IResult ServeOverlayDesignImage(Guid groupId) => ServeOverlayDesignImage(groupId, null);

    private IResult ServeOverlayDesignPartImage(Guid groupId, int part)
    {
        if (part is < 1 or > 4)
        {
            return Results.NotFound();
        }
        return ServeOverlayDesignImage(groupId, part);
    }

    /// <summary>
    /// Serves the published PNG with range support; 404 until an image has been published for that
    /// group and part.
    /// </summary>
    private IResult ServeOverlayDesignImage(Guid groupId, int? part)
    {
        var path = _overlayDesigns.PublishedImagePath(groupId, part);
        return File.Exists(path) ? Results.File(path, "image/png", enableRangeProcessing: true) : Results.NotFound();
    }

    // Página propia del Parque de Roblox: autocontenida (va dentro del
    // ejecutable) y con el contrato de /park/roblox. Muestra quién entró a la
    // pista y, debajo, la fila en espera.
    private const string RobloxParkHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;color:#fff;font-family:Segoe UI,Arial,sans-serif}body{display:flex;align-items:flex-start;justify-content:flex-start;padding:5px;box-sizing:border-box}
#card{display:none;width:270px;box-sizing:border-box;flex-direction:column;gap:12px;padding:14px 16px 16px;border-radius:15px;background:rgba(18,20,24,.88);border:1px solid rgba(255,255,255,.18);box-shadow:0 6px 22px rgba(0,0,0,.38)}
#head{display:flex;align-items:baseline;justify-content:space-between;gap:8px}#title{font-size:22px;font-weight:800;color:#40b9f4;text-shadow:0 2px 4px #000}#count{font-size:20px;font-weight:800;white-space:nowrap}
.label{margin-bottom:6px;font-size:13px;font-weight:700;color:#aeb7c3;text-transform:uppercase;letter-spacing:.05em}
.person{display:grid;grid-template-columns:auto minmax(0,1fr);align-items:center;gap:10px;margin-top:6px;padding:7px 10px;border-radius:12px;background:rgba(38,41,47,.96);border:1px solid rgba(154,164,179,.35)}.person:first-child{margin-top:0}
.person.latest{border:2px solid #4cd964;background:rgba(30,52,38,.96)}
.avatar{width:44px;height:44px;border-radius:50%;object-fit:cover;background:#343941;border:2px solid #2da9ed;box-sizing:border-box}.latest .avatar{width:58px;height:58px;border-color:#4cd964}
.fallback{display:flex;align-items:center;justify-content:center;font-size:18px;font-weight:800}
.name{min-width:0;font-size:19px;font-weight:750;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.position{margin-right:6px;color:#ffd43b}
#more{margin-top:6px;font-size:15px;color:#b8c0cc}
</style></head><body><div id="card"><div id="head"><div id="title">Discoteca</div><div id="count"></div></div><div id="latestBox"><div class="label">Entró a la pista</div><div id="latest"></div></div><div id="queueBox"><div class="label">En cola</div><div id="queue"></div><div id="more"></div></div></div><script>
let last='';const $=id=>document.getElementById(id);
const escapeHtml=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
function avatar(p){return p.headshotUrl?`<img class="avatar" src="${escapeHtml(p.headshotUrl)}" alt="">`:`<div class="avatar fallback">${escapeHtml((p.name||'?').slice(0,1).toUpperCase())}</div>`}
function render(d){const key=JSON.stringify(d);if(key===last)return;last=key;$('card').style.display=d.active?'flex':'none';if(!d.active)return;
$('count').textContent=d.insideCount+' / '+d.capacity;
$('latestBox').style.display=d.latest?'block':'none';$('latest').innerHTML=d.latest?`<div class="person latest">${avatar(d.latest)}<div class="name">${escapeHtml(d.latest.name)}</div></div>`:'';
$('queueBox').style.display=d.waitingCount>0?'block':'none';
$('queue').innerHTML=d.waiting.map((p,i)=>`<div class="person">${avatar(p)}<div class="name"><span class="position">${i+1}.</span>${escapeHtml(p.name)}</div></div>`).join('');
$('more').textContent=d.waitingCount>d.waiting.length?`y ${d.waitingCount-d.waiting.length} más`:''}
async function poll(){try{const r=await fetch('/park/roblox',{cache:'no-store'});if(r.ok)render(await r.json())}catch{}setTimeout(poll,1000)}poll();
</script></body></html>
""";

    /// <summary>
    /// The page polls every second and redraws only when the JSON text changes. It hides the card
    /// when active is false, shows insideCount / capacity, the latest entrant, the numbered waiting
    /// list, and "y N más" when waitingCount exceeds the number of waiting entries returned.
    /// </summary>
    private async Task<IResult> ServeRobloxParkAsync(HttpContext context)
    {
        // Not cached, so each poll reaches the bridge.
        DisableCaching(context);
        // Sin bridge de Roblox activo, la página recibe un estado inactivo.
        var bridge = Volatile.Read(ref _robloxBridge);
        // No bridge, or a bridge that reports itself inactive, both produce { active: false },
        // which the page handles by hiding the card.
        if (bridge is null || !bridge.IsActive)
        {
            return Results.Json(new { active = false });
        }
        // The request's abort token is passed on, so the snapshot call is cancelled if the page
        // drops its request.
        return Results.Json(await bridge.ParkSnapshotAsync(5, context.RequestAborted));
    }

    /// <summary>
    /// Serves the JSON that LeaderboardHtml polls for its kind.
    /// </summary>
    private IResult ServeLeaderboardData(string kind)
    {
        if (kind is not ("donors" or "likes"))
        {
            return Results.NotFound();
        }

        // Before any update, each kind gets a default title, avatars on, left alignment, no
        // entries and version 0; the page then shows its "waiting for events" line.
        return _leaderboards.TryGetValue(kind, out var snapshot)
            ? Results.Json(snapshot)
            : Results.Json(new LeaderboardWebSnapshot(kind == "donors" ? "Principales donadores" : "Principales de Me gusta",
                true, "Left", Array.Empty<LeaderboardEntry>(), 0));
    }

    /// <summary>
    /// Serves the alert page for one channel. On that page sound and visual start together; the
    /// visual lasts alertDurationMs (at least 500, default 3500), with the exit animation starting
    /// 350 ms early, for example 3150 ms shown, 350 ms exit and a 250 ms gap. With the visual
    /// disabled, the page waits for the sound, capped at 15 s.
    /// </summary>
    private IResult ServeAlert(string category, int number)
    {
        if (!TryAlertChannel(category, number, out var channel))
        {
            return Results.NotFound();
        }

        return Results.Content(HtmlForChannel(channel), "text/html");
    }

    /// <summary>
    /// Alert pages call this every 350 ms with their cursor and queue what they receive; a separate
    /// 180 ms poll of /alerts/control watches for stop-audio.
    /// </summary>
    private IResult PollAlerts(string category, int number, long? after)
    {
        if (!TryAlertChannel(category, number, out var channel))
        {
            return Results.NotFound();
        }

        return Results.Json(_alertChannels[channel].Read(after));
    }

    /// <summary>
    /// Category is matched case-insensitively; game accepts 1–2 and general 1–3. For example
    /// ("GAME", 2) gives AlertChannels.Game(2), while ("general", 4) returns false with channel
    /// left at Game1.
    /// </summary>
    private static bool TryAlertChannel(string category, int number, out AlertChannel channel)
    {
        channel = AlertChannel.Game1;
        if (string.Equals(category, "game", StringComparison.OrdinalIgnoreCase)
            && number is >= 1 and <= 2)
        {
            channel = AlertChannels.Game(number);
            return true;
        }

        if (string.Equals(category, "general", StringComparison.OrdinalIgnoreCase)
            && number is >= 1 and <= 3)
        {
            channel = AlertChannels.General(number);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A token that was never registered, maps to a blank path or points to a file deleted since
    /// registration all get 404.
    /// </summary>
    private IResult ServeMedia(string token, HttpContext context)
    {
        if (!_media.TryGetValue(token, out var path) || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Results.NotFound();
        }

        DisableCaching(context);
        // Range processing lets audio and video elements seek and stream; the content type comes
        // from the file extension.
        return Results.File(path, ContentType(path), enableRangeProcessing: true);
    }

    /// <summary>
    /// Turns a media setting into a URL the pages can load: blank gives null, an http or https URL
    /// is returned unchanged, an existing local file gets a token URL, and a missing file gives
    /// null.
    /// </summary>
    private string? RegisterMedia(string? path, Guid assignmentId, string kind)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // A Windows path such as "C:\a.mp3" also parses as an absolute URI, but with the "file"
        // scheme, so it falls through to the file check below.
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            return path;
        }
        if (!File.Exists(path))
        {
            return null;
        }
        // For example assignment id in "N" form plus kind "sound" gives "{32 hex digits}-sound";
        // the same id and kind always yield the same token.
        var token = $"{assignmentId:N}-{kind}";
        _media[token] = path;
        var file = new FileInfo(path);
        // The file name is escaped so spaces and symbols stay inside the query value; the
        // last-write ticks change when the file is rewritten, so the URL changes and the browser
        // fetches the new content.
        var version = $"{Uri.EscapeDataString(file.Name)}-{file.LastWriteTimeUtc.Ticks}";
        // For example "ding.mp3" becomes "/media/{token}?v=ding.mp3-{ticks}"; the route only uses
        // the token.
        return $"/media/{token}?v={version}";
    }

    private static void DisableCaching(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate, max-age=0";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers.Expires = "0";
    }

    /// <summary>
    /// Content type by lowercased extension, so ".MP4" and ".mp4" match; unknown extensions are
    /// served as "application/octet-stream".
    /// </summary>
    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".ogg" or ".oga" => "audio/ogg",
        ".m4a" => "audio/mp4",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".webm" => "video/webm",
        ".mp4" or ".m4v" => "video/mp4",
        ".mov" => "video/quicktime",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// A null path gives an empty extension and therefore false; only the four extensions listed
    /// count as video.
    /// </summary>
    private static bool IsVideo(string? path)
    {
        var extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
        return extension is ".webm" or ".mp4" or ".m4v" or ".mov";
    }

    /// <summary>
    /// No-op when the host was never started or already disposed; otherwise it is stopped, then
    /// disposed, and the field cleared so StartAsync could build a new host.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_app is null)
        {
            return;
        }

        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    /// <summary>
    /// Id is the buffer's sequence number; Payload is already-serialised JSON, so the poll response
    /// nests it as a string and pages call JSON.parse on each payload.
    /// </summary>
    private sealed record BufferedEvent(long Id, string Payload);
    /// <summary>
    /// Serialised as { cursor, messages }; pages store cursor and queue each message.
    /// </summary>
    private sealed record PollResult(long Cursor, IReadOnlyList<BufferedEvent> Messages);
    /// <summary>
    /// Record property names are the JSON contract with the pages, camelCased by the default web
    /// serialiser: Title becomes d.title and Entries d.entries.
    /// </summary>
    private sealed record LeaderboardWebSnapshot(string Title, bool ShowAvatars,
        string Alignment, IReadOnlyList<LeaderboardEntry> Entries, long Version);
    /// <summary>
    /// Title is always present, even with no name or avatar, so the page can label an empty card.
    /// </summary>
    private sealed record LastActivityWebSnapshot(string Title, string? DisplayName,
        string? AvatarUrl, long Version);
    /// <summary>
    /// Current and Goal are plain ints; the page only shows them and colours a negative current
    /// value red.
    /// </summary>
    private sealed record WinGoalWebSnapshot(string Title, int Current, int Goal, long Version);
    /// <summary>
    /// DisplayMode chooses the page at /layers/victories, and each page reloads itself when the
    /// value stops matching its own mode; the colours are applied directly as CSS colours.
    /// </summary>
    private sealed record VictoryDefeatWebSnapshot(int Victories, int Defeats,
        string DefeatEntityName, string DefeatEntityIcon, string? DefeatEntityImageUrl,
        string VictoryEntityName, string VictoryEntityIcon, string? VictoryEntityImageUrl,
        string DisplayMode, string DefeatDescription, string VictoryDescription,
        string DefeatColor, string VictoryColor, long Version);
    // Las felicitaciones pasan por la misma capa de presentación que una
    // imagen, pero llevan título y ganador aparte. Kind distingue qué evento
    // lo lanzó: la página trata distinto la felicitación y la media libre, y
    // los datos del ganador viajan aquí aunque el evento sea media libre
    // (vienen en blanco).
    private sealed record PresentationWebMessage(string Kind, string Text, string TextColor, int FontSize, string FontFamily, string TextPosition,
        string? DisplayName, string? AvatarUrl, int DurationMs, string? MediaUrl, bool MediaIsVideo);
    /// <summary>
    /// TargetId is set only for "skip"; Paused carries the pause state along with every command.
    /// </summary>
    private sealed record TtsControlSnapshot(long Version, string Command, bool Paused, Guid? TargetId);
    /// <summary>
    /// Challenge is null when no challenge is active; the page hides anything it is showing when it
    /// sees null.
    /// </summary>
    private sealed record ChallengeStateSnapshot(long Version, ChallengeWebMessage? Challenge);
    /// <summary>
    /// Bytes are served as given by /tts/audio/{id}.
    /// </summary>
    private sealed record TtsAudioPayload(byte[] Bytes, string ContentType);
    /// <summary>
    /// Command "stop-audio" is the only one the alert page acts on.
    /// </summary>
    private sealed record OverlayControlSnapshot(long Version, string Command);

    /// <summary>
    /// Bounded event queue: ids start at 1 and rise by one per event, at most 100 events are kept,
    /// and one lock protects both the queue and the cursor.
    /// </summary>
    private sealed class SlotEventBuffer
    {
        private readonly object _gate = new();
        private readonly Queue<BufferedEvent> _events = new();
        /// <summary>
        /// Id of the last event added; 0 while nothing has been added.
        /// </summary>
        private long _cursor;

        /// <summary>
        /// Read under the lock so a page rendered at the same moment as an Add gets a whole,
        /// current value.
        /// </summary>
        public long Cursor
        {
            get
            {
                lock (_gate)
                {
                    return _cursor;
                }
            }
        }

        public void Add(string payload)
        {
            lock (_gate)
            {
                // Pre-increment makes the first id 1 and keeps the cursor equal to the newest id.
                _events.Enqueue(new BufferedEvent(++_cursor, payload));
                // Keeps the newest 100. After 150 adds, ids 51–150 remain, and a page with cursor
                // 20 receives 51–150; events 21–50 are lost to it.
                while (_events.Count > 100)
                {
                    _events.Dequeue();
                }
            }
        }

        public PollResult Read(long? after)
        {
            lock (_gate)
            {
                // Without after, only the cursor is returned, so a caller can catch up with the
                // current position without receiving the backlog.
                if (after is null)
                {
                    return new PollResult(_cursor, []);
                }
                // Returns the events newer than after in id order; an after at or beyond the
                // cursor gives an empty list with the current cursor.
                return new PollResult(_cursor, _events.Where(item => item.Id > after.Value).ToArray());
            }
        }
    }

    /// <summary>
    /// Fills the alert template for one channel. The page restores its cursor from localStorage
    /// only if the saved instance id matches, and takes the smaller of the saved and the injected
    /// cursor. For example, injected 42 and saved 37 make it poll after=37 and play 38–42, missed
    /// while the page was closed; a saved value above 42 is capped at 42.
    /// </summary>
    private string HtmlForChannel(AlertChannel channel) =>
        Html.Replace("__POLL_PATH__", AlertChannels.PollPath(channel))
            .Replace("__INITIAL_CURSOR__", _alertChannels[channel].Cursor.ToString())
            .Replace("__CURSOR_KEY__", "alert-" + channel.ToString().ToLowerInvariant())
            .Replace("__INSTANCE_ID__", _instanceId);

    /// <summary>
    /// Same cursor and instance placeholders for the presentation and TTS pages, which use the keys
    /// "presentation" and "tts".
    /// </summary>
    private string WithCursorState(string html, SlotEventBuffer buffer, string key) =>
        html.Replace("__INITIAL_CURSOR__", buffer.Cursor.ToString())
            .Replace("__CURSOR_KEY__", key)
            .Replace("__INSTANCE_ID__", _instanceId);

    /// <summary>
    /// Transparent page with no script; a blocked layer shows nothing until it is reloaded after
    /// being unblocked.
    /// </summary>
    private const string BlankLayerHtml = "<!doctype html><html><head><meta charset=\"utf-8\"><style>html,body{margin:0;background:transparent}</style></head><body></body></html>";

    /// <summary>
    /// Design page: polls its state URL every 500 ms, swaps the image only when version changes,
    /// adding "?v=" to bypass caches, and hides it when unavailable, resetting version to -1 so the
    /// next publish shows again. Blinking uses a step-end animation that is visible for the first
    /// half of each cycle and hidden for the second: blinkSeconds 2 gives 1 s on and 1 s off.
    /// </summary>
    private const string OverlayDesignHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent}
body{display:flex;align-items:flex-start;justify-content:flex-start}
#overlay{display:none;max-width:100%;max-height:100%;object-fit:contain}
@keyframes dlgBlink{0%{opacity:1}50%{opacity:0}100%{opacity:0}}
</style></head><body><img id="overlay" alt=""><script>
const stateUrl='__STATE_URL__';let version=-1,blink='';const image=document.querySelector('#overlay');
function applyBlink(state){const next=state.blink?`dlgBlink ${Number(state.blinkSeconds)||1}s step-end infinite`:'';if(next!==blink){blink=next;image.style.animation=next||'none'}}
async function poll(){try{const response=await fetch(stateUrl,{cache:'no-store'});if(response.ok){const state=await response.json();applyBlink(state);if(state.available&&state.version!==version){version=state.version;image.src=state.imageUrl+'?v='+version;image.style.display='block'}else if(!state.available){version=-1;image.style.display='none'}}}catch{}setTimeout(poll,500)}poll();
</script></body></html>
""";

    // Capa de alertas: cada alerta se dibuja dentro de un marco cuadrado
    // (pequeño, mediano o grande) colocado según su posición, con animación de
    // entrada y salida.
    private const string Html = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif}
#stage{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;padding:2vmin;box-sizing:border-box;pointer-events:none}#stage.top{align-items:flex-start}#stage.bottom{align-items:flex-end}#stage.left{justify-content:flex-start}#stage.right{justify-content:flex-end}
#alert{--extent:94vmin;display:none;width:var(--extent);height:var(--extent);flex-direction:column;align-items:center;justify-content:center;text-align:center;background:transparent;color:white}#alert.size-small{--extent:46vmin}#alert.size-medium{--extent:70vmin}#alert.size-large{--extent:94vmin}
#mediaWrap{position:relative;display:flex;align-items:center;justify-content:center;max-width:var(--extent);max-height:var(--extent);background:transparent}#mediaWrap.empty{width:82%;height:66%}
#mediaImage,#mediaVideo{display:none;max-width:var(--extent);max-height:var(--extent);object-fit:contain;background:transparent}
#info{position:absolute;left:50%;top:50%;transform:translate(-50%,-50%);display:none;align-items:center;justify-content:center;gap:13px;z-index:2;max-width:90%;padding:0;background:transparent;border:0;box-shadow:none}
#avatarWrap{position:relative;width:68px;height:68px;flex:0 0 68px;border-radius:50%;overflow:hidden;border:3px solid rgba(255,255,255,.96);box-shadow:0 3px 9px rgba(0,0,0,.65)}
#avatar{display:none;width:100%;height:100%;object-fit:cover;background:transparent}
#avatarFallback{display:flex;width:100%;height:100%;align-items:center;justify-content:center;background:#2f81f7;color:#fff;font-size:27px;font-weight:900}
#details{display:flex;min-width:0;max-width:72vmin;flex-direction:column;align-items:flex-start;gap:5px;text-align:left;color:#fff;text-shadow:0 2px 5px #000,0 0 3px #000}
#displayName{max-width:100%;font-size:27px;line-height:1.08;font-weight:900;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
#eventLine{display:flex;max-width:100%;align-items:center;gap:8px;font-size:21px;line-height:1.12;font-weight:800}
#event{display:none;width:39px;height:39px;flex:0 0 39px;object-fit:contain}
#eventGlyph{display:none;position:relative;width:34px;height:34px;flex:0 0 34px;color:#fff;font-size:32px;line-height:34px;text-align:center;font-weight:900}
#eventGlyph.like{display:block;color:#f52645;font-size:38px}#eventGlyph.follow{display:block;font-size:0}#eventGlyph.follow:before{content:'';position:absolute;left:3px;top:2px;width:11px;height:11px;border-radius:50%;background:#fff}#eventGlyph.follow:after{content:'+';position:absolute;left:14px;top:4px;width:18px;height:21px;color:#fff;font:900 22px/21px Segoe UI,Arial,sans-serif}#eventGlyph.follow{border-bottom:14px solid #fff;border-radius:0 0 15px 15px;width:19px;height:28px;margin-right:7px}
#eventGlyph.chat{display:block;width:31px;height:24px;margin-right:3px;border-radius:50%;background:#fff}#eventGlyph.chat:after{content:'';position:absolute;left:4px;bottom:-5px;border-width:7px 7px 0 0;border-style:solid;border-color:#fff transparent transparent transparent;transform:rotate(-12deg)}
#eventGlyph.share{display:block}#eventGlyph.join{display:block;font-size:35px}#eventGlyph.coins{display:block;color:#ffd43b}
#eventText{min-width:0;white-space:pre-wrap;overflow-wrap:anywhere}
@keyframes enterScale{from{opacity:0;transform:scale(.72)}to{opacity:1;transform:none}}@keyframes enterFade{from{opacity:0}to{opacity:1}}@keyframes enterSlide{from{opacity:0;transform:translateY(20vmin)}to{opacity:1;transform:none}}@keyframes exitFade{to{opacity:0}}@keyframes exitScale{to{opacity:0;transform:scale(.72)}}@keyframes exitSlide{to{opacity:0;transform:translateY(-20vmin)}}
#alert.enter-scale{animation:enterScale .35s ease-out}#alert.enter-fade{animation:enterFade .35s ease-out}#alert.enter-slide{animation:enterSlide .35s ease-out}#alert.exit-fade{animation:exitFade .35s ease-in forwards}#alert.exit-scale{animation:exitScale .35s ease-in forwards}#alert.exit-slide{animation:exitSlide .35s ease-in forwards}
</style></head><body><div id="stage"><div id="alert"><div id="mediaWrap"><img id="mediaImage"><video id="mediaVideo" playsinline loop preload="auto"></video><div id="info"><div id="avatarWrap"><img id="avatar"><div id="avatarFallback"></div></div><div id="details"><div id="displayName"></div><div id="eventLine"><img id="event"><span id="eventGlyph"></span><div id="eventText"></div></div></div></div></div></div></div><script>
const q=[];const cursorKey='selvalix:__CURSOR_KEY__';const serverInstance='__INSTANCE_ID__';let busy=false,cursor=restoreCursor(__INITIAL_CURSOR__),stopped=false,currentSound=null,controlVersion=-1;const box=document.querySelector('#alert');
function restoreCursor(fallback){try{const saved=JSON.parse(localStorage.getItem(cursorKey)||'null');if(saved&&saved.instance===serverInstance)return Math.min(fallback,Math.max(0,Number(saved.cursor)||0))}catch{}return fallback}
function saveCursor(){try{localStorage.setItem(cursorKey,JSON.stringify({instance:serverInstance,cursor}))}catch{}}
async function poll(){while(!stopped){try{const u='__POLL_PATH__?after='+cursor;const r=await fetch(u,{cache:'no-store'});if(r.ok){const d=await r.json();cursor=d.cursor;saveCursor();for(const e of d.messages){q.push(JSON.parse(e.payload))}run()}}catch{}await wait(350)}}poll();pollOverlayControl();
async function pollOverlayControl(){while(!stopped){try{const r=await fetch('/alerts/control',{cache:'no-store'});if(r.ok){const d=await r.json();if(controlVersion<0)controlVersion=d.version;else if(d.version!==controlVersion){controlVersion=d.version;if(d.command==='stop-audio')stopOverlayAudio()}}}catch{}await wait(180)}}
function stopOverlayAudio(){const video=document.querySelector('#mediaVideo');video.pause();video.muted=true;if(currentSound){currentSound.pause();currentSound.currentTime=0;currentSound=null}}
const setImg=(id,url)=>{const x=document.querySelector(id);x.style.display=url?'block':'none';if(url)x.src=url};
function setAvatar(url,name){const avatar=document.querySelector('#avatar'),fallback=document.querySelector('#avatarFallback');avatar.style.display=url?'block':'none';fallback.style.display=url?'none':'flex';if(url)avatar.src=url;fallback.textContent=Array.from(String(name||'E'))[0]?.toUpperCase()||'E'}
function eventContent(m){const type=String(m.eventType||'').toLowerCase(),event=document.querySelector('#event'),glyph=document.querySelector('#eventGlyph'),text=document.querySelector('#eventText');event.style.display='none';glyph.style.display='none';glyph.className='';glyph.textContent='';let detail=m.eventName||m.text||'';if(type==='gift'||type==='coins'||type==='monedas'){if(m.eventImageUrl){event.src=m.eventImageUrl;event.style.display='block'}else{glyph.className='gift';glyph.textContent='🎁';glyph.style.display='block'}}else if(type==='like'||type==='tapbatch'||type==='tap tap'){glyph.className='like';glyph.textContent='♥';detail=(m.eventQuantity||1).toLocaleString('es-PE')+' Me gusta'}else if(type==='follow'){glyph.className='follow';detail='Nuevo seguidor'}else if(type==='chat'){glyph.className='chat';detail=m.eventMessage||m.text||'Comentario'}else if(type==='share'){glyph.className='share';glyph.textContent='↗';detail='Compartió el LIVE'}else if(type==='viewerjoined'||type==='viewer joined'||type==='espectador se unió'){glyph.className='join';glyph.textContent='◉';detail='Se unió al LIVE'}else if(m.eventImageUrl){event.src=m.eventImageUrl;event.style.display='block'}text.textContent=detail;document.querySelector('#eventLine').style.display=(event.style.display==='block'||glyph.style.display==='block'||detail)?'flex':'none'}
async function setMedia(url,isVideo){const wrap=document.querySelector('#mediaWrap'),img=document.querySelector('#mediaImage'),vid=document.querySelector('#mediaVideo');img.style.display='none';vid.style.display='none';vid.pause();vid.removeAttribute('src');box.classList.toggle('has-media',!!url);wrap.classList.toggle('empty',!url);if(!url)return;if(isVideo){vid.defaultMuted=false;vid.muted=false;vid.volume=1;vid.loop=true;vid.currentTime=0;vid.src=url+'?t='+Date.now();vid.style.display='block';vid.load();await vid.play().catch(()=>{})}else{img.src=url;img.style.display='block'}}
function configureLayout(m){const stage=document.querySelector('#stage'),position=String(m.alertPosition||'center').toLowerCase(),size=String(m.alertSize||'large').toLowerCase(),enter=String(m.alertEnterAnimation||'scale').toLowerCase();stage.className=['top','bottom','left','right'].includes(position)?position:'';box.className='size-'+(['small','medium','large'].includes(size)?size:'large')+' enter-'+(['scale','fade','slide'].includes(enter)?enter:'scale');void box.offsetWidth}
async function run(){if(busy||!q.length)return;busy=true;const m=q.shift();
 const soundDone=m.soundEnabled&&m.soundUrl?playSound(m):Promise.resolve();
 if(m.alertEnabled){configureLayout(m);await setMedia(m.alertMediaUrl,m.alertMediaIsVideo);const name=m.displayName||'Espectador';setAvatar(m.avatarUrl,name);document.querySelector('#displayName').textContent=name;eventContent(m);document.querySelector('#info').style.display='flex';box.style.display='flex';const duration=Math.max(500,m.alertDurationMs||3500);await wait(Math.max(150,duration-350));const exit=String(m.alertExitAnimation||'fade').toLowerCase();box.classList.add('exit-'+(['fade','scale','slide'].includes(exit)?exit:'fade'));await wait(350);box.style.display='none';const video=document.querySelector('#mediaVideo');video.pause();video.currentTime=0;await wait(250)}
 else await soundDone;busy=false;run()}
async function playSound(m){await wait(m.soundDelayMs||0);const a=currentSound=new Audio(m.soundUrl+'?t='+Date.now());a.volume=Math.max(0,Math.min(1,m.soundVolume??.8));await a.play().catch(()=>{});await Promise.race([new Promise(r=>{a.onended=r;a.onerror=r}),wait(15000)]);if(currentSound===a)currentSound=null}
function wait(ms){return new Promise(r=>setTimeout(r,ms))}
</script></body></html>
""";

    // Capa del reto activo: muestra su medio, quién lo lanzó y una barra de
    // tiempo; al terminar lo notifica con POST /challenges/complete/{id}.
    private const string ChallengeHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif}
#stage{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;padding:2vmin;box-sizing:border-box;pointer-events:none}#stage.top{align-items:flex-start}#stage.bottom{align-items:flex-end}#stage.left{justify-content:flex-start}#stage.right{justify-content:flex-end}
#card{--extent:86vmin;display:none;width:var(--extent);flex-direction:column;align-items:center;text-align:center;color:#fff}#card.size-small{--extent:42vmin}#card.size-medium{--extent:64vmin}#card.size-large{--extent:86vmin}
#who{display:flex;max-width:100%;margin-bottom:1.4vmin;align-items:center;justify-content:center;gap:10px}
#avatarWrap{position:relative;width:52px;height:52px;flex:0 0 52px;border-radius:50%;overflow:hidden;border:3px solid rgba(255,255,255,.96);box-shadow:0 3px 9px rgba(0,0,0,.65)}
#avatar{display:none;width:100%;height:100%;object-fit:cover;background:transparent}
#avatarFallback{display:flex;width:100%;height:100%;align-items:center;justify-content:center;background:#2f81f7;color:#fff;font-size:22px;font-weight:900}
#displayName{max-width:46vmin;font-size:22px;font-weight:900;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;text-shadow:0 2px 5px #000,0 0 3px #000}
#gift{display:none;width:34px;height:34px;flex:0 0 34px;object-fit:contain}
#visual{display:flex;width:100%;height:calc(var(--extent)*.66);align-items:center;justify-content:center;background:transparent}
#thumb,#video{display:none;max-width:100%;max-height:100%;object-fit:contain;background:transparent}
#title{max-width:100%;margin-top:1.6vmin;font-size:calc(var(--extent)*.068);line-height:1.12;font-weight:900;white-space:pre-wrap;overflow-wrap:anywhere;text-shadow:0 3px 6px #000,0 0 4px #000}
#bar{width:62%;height:8px;margin-top:1.5vmin;border-radius:5px;background:rgba(255,255,255,.26);overflow:hidden;box-shadow:0 2px 5px rgba(0,0,0,.5)}#fill{width:100%;height:100%;border-radius:5px;background:#2f81f7}
@keyframes enterScale{from{opacity:0;transform:scale(.72)}to{opacity:1;transform:none}}@keyframes enterFade{from{opacity:0}to{opacity:1}}@keyframes enterSlide{from{opacity:0;transform:translateY(20vmin)}to{opacity:1;transform:none}}@keyframes exitFade{to{opacity:0}}@keyframes exitScale{to{opacity:0;transform:scale(.72)}}@keyframes exitSlide{to{opacity:0;transform:translateY(-20vmin)}}
#card.enter-scale{animation:enterScale .35s ease-out}#card.enter-fade{animation:enterFade .35s ease-out}#card.enter-slide{animation:enterSlide .35s ease-out}#card.exit-fade{animation:exitFade .35s ease-in forwards}#card.exit-scale{animation:exitScale .35s ease-in forwards}#card.exit-slide{animation:exitSlide .35s ease-in forwards}
</style></head><body><div id="stage"><div id="card"><div id="who"><div id="avatarWrap"><img id="avatar"><div id="avatarFallback"></div></div><div id="displayName"></div><img id="gift"></div><div id="visual"><img id="thumb"><video id="video" playsinline autoplay preload="auto"></video></div><div id="title"></div><div id="bar"><div id="fill"></div></div></div></div><script>
const stage=document.querySelector('#stage'),card=document.querySelector('#card'),thumb=document.querySelector('#thumb'),video=document.querySelector('#video'),fill=document.querySelector('#fill'),title=document.querySelector('#title'),gift=document.querySelector('#gift'),avatar=document.querySelector('#avatar'),avatarFallback=document.querySelector('#avatarFallback'),displayName=document.querySelector('#displayName');
let version=-1,currentId=null,generation=0,sound=null;
function wait(ms){return new Promise(r=>setTimeout(r,ms))}
function bust(url){return url+(url.includes('?')?'&':'?')+'t='+Date.now()}
async function poll(){while(true){try{const r=await fetch('/challenges/state',{cache:'no-store'});if(r.ok){const d=await r.json();if(d.version!==version){version=d.version;apply(d.challenge)}}}catch{}await wait(300)}}poll();
function apply(c){if(!c){if(currentId!==null){generation++;hide();currentId=null}return}if(c.id===currentId)return;currentId=c.id;run(c)}
function setWho(c){const name=c.displayName||'Espectador';displayName.textContent=name;const url=c.avatarUrl;avatar.style.display=url?'block':'none';avatarFallback.style.display=url?'none':'flex';if(url)avatar.src=url;avatarFallback.textContent=Array.from(String(name))[0]?.toUpperCase()||'E';gift.style.display=c.eventImageUrl?'block':'none';if(c.eventImageUrl)gift.src=c.eventImageUrl}
// Siempre se ve el recurso del reto: el video se reproduce en bucle y la
// imagen se muestra fija. Se arranca igual que en la capa de alertas, que es
// donde ya se sabe que estos videos corren: sin mutear y esperando a que
// empiece. Sólo después se silencia, si el reto trae su propio audio, para que
// las dos pistas no se pisen.
async function setVisual(c){thumb.style.display='none';video.style.display='none';video.pause();video.removeAttribute('src');
 if(!c.mediaUrl)return;
 if(!c.mediaIsVideo){thumb.src=c.mediaUrl;thumb.style.display='block';return}
 video.defaultMuted=false;video.muted=false;video.volume=1;video.loop=true;video.currentTime=0;
 video.src=bust(c.mediaUrl);video.style.display='block';video.load();
 await video.play().catch(()=>{});
 // Si el navegador negó la reproducción automática con sonido, se reintenta en
 // mudo: que el video se mueva importa más que su pista.
 if(video.paused){video.muted=true;await video.play().catch(()=>{})}
 else if(c.soundEnabled)video.muted=true}
async function configure(c){const position=String(c.position||'center').toLowerCase(),size=String(c.size||'large').toLowerCase(),enter=String(c.enterAnimation||'scale').toLowerCase();stage.className=['top','bottom','left','right'].includes(position)?position:'';card.className='size-'+(['small','medium','large'].includes(size)?size:'large')+' enter-'+(['scale','fade','slide'].includes(enter)?enter:'scale');void card.offsetWidth;title.textContent=c.title||'';title.style.color=c.titleColor||'#fff';setWho(c);await setVisual(c)}
function startBar(ms){fill.style.transition='none';fill.style.width='100%';void fill.offsetWidth;fill.style.transition='width '+ms+'ms linear';fill.style.width='0%'}
function hide(){card.style.display='none';card.className='';video.pause();video.removeAttribute('src');if(sound){sound.pause();sound.currentTime=0;sound=null}}
async function playSound(c,mine){if(!c.soundEnabled||!c.soundUrl)return new Promise(()=>{});await wait(c.soundDelayMs||0);if(mine!==generation)return;const a=sound=new Audio(bust(c.soundUrl));a.volume=Math.max(0,Math.min(1,c.soundVolume??.8));await a.play().catch(()=>{});await new Promise(r=>{a.onended=r;a.onerror=r});if(sound===a)sound=null}
async function run(c){const mine=++generation;await configure(c);if(mine!==generation)return;const duration=Math.max(1000,c.durationMs||10000);const audio=playSound(c,mine);
 // Un reto sin video ni imagen no dibuja nada: la fuente queda vacía y sólo
 // suena su audio, si lo tiene.
 const visible=!!c.mediaUrl;if(visible){card.style.display='flex';startBar(duration)}
 await Promise.race([wait(duration),audio]);if(mine!==generation)return;
 if(visible){const exit=String(c.exitAnimation||'fade').toLowerCase();card.classList.add('exit-'+(['fade','scale','slide'].includes(exit)?exit:'fade'));await wait(350);if(mine!==generation)return}
 hide();
 try{await fetch('/challenges/complete/'+c.id,{method:'POST',cache:'no-store'})}catch{}}
</script></body></html>
""";

    /// <summary>
    /// TTS page: plays one message at a time in arrival order. Volume is m.volume/100, defaulting
    /// to 90 (0.9). A message finishes on end, error, a matching skip, or a play() rejection
    /// followed by a 300 ms wait; finishing posts /tts/complete/{id}, hides the subtitle and starts
    /// the next message. Subtitles show only when showSubtitles is set and the text is not empty.
    /// </summary>
    private const string TtsHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif}
#stage{position:absolute;inset:0;display:flex;align-items:flex-end;justify-content:center;padding:5vmin;box-sizing:border-box;pointer-events:none}
#subtitle{display:none;max-width:82vmin;padding:12px 18px;border-radius:14px;background:rgba(18,20,24,.84);border:1px solid rgba(255,255,255,.2);color:#fff;font-size:25px;line-height:1.18;font-weight:750;text-align:center;white-space:normal;overflow-wrap:anywhere;text-shadow:0 2px 4px #000;box-shadow:0 6px 22px rgba(0,0,0,.4)}
</style></head><body><div id="stage"><div id="subtitle"></div></div><script>
const q=[];const cursorKey='selvalix:__CURSOR_KEY__';const serverInstance='__INSTANCE_ID__';let cursor=restoreCursor(__INITIAL_CURSOR__),busy=false,currentAudio=null,currentId=null,paused=false,controlVersion=-1;const subtitle=document.querySelector('#subtitle');
function restoreCursor(fallback){try{const saved=JSON.parse(localStorage.getItem(cursorKey)||'null');if(saved&&saved.instance===serverInstance)return Math.min(fallback,Math.max(0,Number(saved.cursor)||0))}catch{}return fallback}
function saveCursor(){try{localStorage.setItem(cursorKey,JSON.stringify({instance:serverInstance,cursor}))}catch{}}
async function poll(){while(true){try{const u='/tts/poll?after='+cursor,r=await fetch(u,{cache:'no-store'});if(r.ok){const d=await r.json();cursor=d.cursor;saveCursor();for(const e of d.messages)q.push(JSON.parse(e.payload));run()}}catch{}await wait(250)}}
async function pollControl(){while(true){try{const r=await fetch('/tts/control',{cache:'no-store'});if(r.ok){const d=await r.json();if(controlVersion<0){controlVersion=d.version;paused=!!d.paused;if(paused&&currentAudio)currentAudio.pause()}else if(d.version!==controlVersion){controlVersion=d.version;paused=!!d.paused;if(d.command==='pause'&&currentAudio)currentAudio.pause();if(d.command==='resume'&&currentAudio)await currentAudio.play().catch(()=>{});if(d.command==='skip'&&currentAudio&&String(d.targetId||'').toLowerCase()===String(currentId||'').toLowerCase()){currentAudio.pause();currentAudio.currentTime=0;finish(currentId)}}}}catch{}await wait(180)}}
async function run(){if(busy||!q.length)return;busy=true;const m=q.shift();currentId=m.id;subtitle.textContent=m.text||'';subtitle.style.display=m.showSubtitles&&m.text?'block':'none';currentAudio=new Audio(m.audioUrl+'?t='+Date.now());currentAudio.volume=Math.max(0,Math.min(1,(m.volume??90)/100));currentAudio.preload='auto';currentAudio.onended=()=>finish(m.id);currentAudio.onerror=()=>finish(m.id);try{await currentAudio.play();if(paused)currentAudio.pause()}catch{await wait(300);finish(m.id)}}
async function finish(id){if(!busy||String(id)!==String(currentId))return;const finished=id;busy=false;subtitle.style.display='none';if(currentAudio){currentAudio.onended=null;currentAudio.onerror=null;currentAudio.pause();currentAudio=null}currentId=null;try{await fetch('/tts/complete/'+finished,{method:'POST',cache:'no-store'})}catch{}run()}
function wait(ms){return new Promise(r=>setTimeout(r,ms))}poll();pollControl();
</script></body></html>
""";

    /// <summary>
    /// Leaderboard page: redraws only on a new version, trims names to 12 grapheme clusters with
    /// Intl.Segmenter when available (plain code points otherwise), escapes every inserted value,
    /// crowns position 1, formats values with the es-PE locale and shows a waiting line when there
    /// are no entries.
    /// </summary>
    private const string LeaderboardHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;color:#fff;font-family:Segoe UI,Arial,sans-serif}body{display:flex;align-items:flex-start;justify-content:flex-start;padding:5px;box-sizing:border-box}body.right{justify-content:flex-end}
#board{display:inline-flex;width:max-content;max-width:94vw;box-sizing:border-box;flex-direction:column;gap:8px;padding:14px 16px 16px;border-radius:15px;background:transparent;border:0;box-shadow:none;text-shadow:0 2px 4px #000,0 0 3px #000}
#title{font-size:26px;font-weight:800;text-align:center;color:#40b9f4;text-shadow:0 2px 4px #000;margin-bottom:3px}
#rows{display:flex;flex-direction:column;gap:8px}.row{position:relative;display:grid;grid-template-columns:56px minmax(0,1fr);align-items:center;gap:9px;min-height:64px;padding:8px 11px;border-radius:12px;background:transparent;border:1px solid transparent;box-sizing:border-box;overflow:visible}.row.first{min-height:83px;padding-top:22px;padding-bottom:9px;background:transparent;border:2px solid #ffd43b;box-shadow:0 0 14px rgba(255,216,61,.28)}.no-avatars .row{grid-template-columns:minmax(0,1fr);min-height:48px}.no-avatars .row.first{min-height:48px;padding-top:8px;padding-bottom:8px}
.avatar-wrap{position:relative;width:52px;height:52px;display:flex;align-items:center;justify-content:center}.avatar{width:48px;height:48px;border-radius:50%;object-fit:cover;border:2px solid #2da9ed;background:#343941;box-sizing:border-box}.avatar.fallback{display:flex;align-items:center;justify-content:center;font-size:20px;font-weight:800;color:#fff}.first .avatar{width:52px;height:52px;border:3px solid #ffd43b;box-shadow:0 0 10px rgba(255,216,61,.38)}.crown{position:absolute;left:50%;top:-32px;width:58px;height:auto;z-index:2;transform:translateX(-50%);filter:drop-shadow(0 0 6px rgba(255,216,61,.8));pointer-events:none}.person{min-width:0}.name{max-width:12ch;font-size:21px;font-weight:750;white-space:nowrap;overflow:hidden;text-overflow:clip}.value{display:flex;align-items:center;gap:6px;margin-top:2px;font-size:19px;font-weight:800;color:#fff;white-space:nowrap}.likes .value{color:#fff}.metric-heart{color:#ff315a;font-size:17px;line-height:1}.metric-dot{display:inline-block;width:13px;height:13px;flex:0 0 13px;border-radius:50%;background:#ffd21c}
#empty{padding:18px;text-align:center;color:#b8c0cc;font-size:18px}
</style></head><body><div id="board" class="__KIND__"><div id="title"></div><div id="rows"></div></div><script>
const kind='__KIND__';let version=-1;const board=document.querySelector('#board'),rows=document.querySelector('#rows'),title=document.querySelector('#title');
const escapeHtml=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
const nameSegmenter=typeof Intl.Segmenter==='function'?new Intl.Segmenter('es',{granularity:'grapheme'}):null;
function visibleName(value){const text=String(value??''),characters=nameSegmenter?Array.from(nameSegmenter.segment(text),item=>item.segment):Array.from(text);return characters.slice(0,12).join('')}
function avatarHtml(e){if(e.avatarUrl)return `<img class="avatar" src="${escapeHtml(e.avatarUrl)}" alt="">`;return `<div class="avatar fallback">${escapeHtml((e.displayName||'?').slice(0,1).toUpperCase())}</div>`}
function render(d){if(d.version===version)return;version=d.version;title.textContent=d.title||'';title.style.display=d.title?'block':'none';document.body.classList.toggle('right',String(d.alignment).toLowerCase()==='right');board.classList.toggle('no-avatars',!d.showAvatars);if(!d.entries.length){rows.innerHTML='<div id="empty">Esperando eventos del LIVE…</div>';return}const metric=kind==='likes'?'<span class="metric-heart">♥</span>':'<span class="metric-dot"></span>';rows.innerHTML=d.entries.map(e=>`<div class="row ${e.position===1?'first':''}">${d.showAvatars?`<div class="avatar-wrap">${e.position===1?'<img class="crown" src="/assets/ranking-crown.png" alt="">':''}${avatarHtml(e)}</div>`:''}<div class="person"><div class="name" title="${escapeHtml(e.displayName)}">${escapeHtml(visibleName(e.displayName))}</div><div class="value">${metric}<span>${Number(e.value).toLocaleString('es-PE')}</span></div></div></div>`).join('')}
async function poll(){try{const r=await fetch('/ranking/__KIND__',{cache:'no-store'});if(r.ok)render(await r.json())}catch{}setTimeout(poll,500)}poll();
</script></body></html>
""";

    // Capa propia de Actividad reciente, una por grupo: un recuadro con
    // título, foto y nombre del último evento, que se actualiza en vivo sin
    // recargar.
    private const string LastActivityHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;color:#fff;font-family:Segoe UI,Arial,sans-serif}body{display:flex;align-items:flex-start;justify-content:flex-start;padding:5px;box-sizing:border-box}
#card{display:flex;width:230px;min-height:190px;box-sizing:border-box;flex-direction:column;align-items:center;padding:13px 16px 16px;border-radius:14px;background:rgba(18,20,24,.9);border:1px solid rgba(255,255,255,.2);box-shadow:0 6px 22px rgba(0,0,0,.42);text-align:center}
#label{width:100%;min-height:25px;color:#40b9f4;font-size:19px;font-weight:800;line-height:1.15;overflow-wrap:anywhere;text-shadow:0 2px 4px #000}
#avatarWrap{display:flex;width:88px;height:88px;margin-top:12px;align-items:center;justify-content:center}.avatar{width:82px;height:82px;border-radius:50%;object-fit:cover;border:3px solid #2da9ed;background:#343941;box-sizing:border-box;box-shadow:0 4px 12px rgba(0,0,0,.48)}#fallback{display:flex;align-items:center;justify-content:center;color:#fff;font-size:31px;font-weight:800}
#name{width:100%;margin-top:10px;color:#fff;font-size:21px;font-weight:800;line-height:1.12;white-space:normal;overflow-wrap:anywhere;text-shadow:0 2px 4px #000}#name.waiting{color:#aeb7c3;font-size:16px;font-weight:600}
</style></head><body><div id="card"><div id="label"></div><div id="avatarWrap"><img class="avatar" id="avatar" alt=""><div class="avatar" id="fallback">?</div></div><div id="name" class="waiting">Esperando evento…</div></div><script>
const kind='__KIND__';let version=-1;const label=document.querySelector('#label'),avatar=document.querySelector('#avatar'),fallback=document.querySelector('#fallback'),name=document.querySelector('#name');
function render(d){if(d.version===version)return;version=d.version;label.textContent=d.title||'';const visible=!!d.displayName;name.textContent=visible?d.displayName:'Esperando evento…';name.classList.toggle('waiting',!visible);avatar.style.display=visible&&d.avatarUrl?'block':'none';fallback.style.display=visible&&!d.avatarUrl?'flex':visible?'none':'flex';fallback.textContent=visible?(d.displayName||'?').slice(0,1).toUpperCase():'?';if(visible&&d.avatarUrl)avatar.src=d.avatarUrl}
async function poll(){try{const r=await fetch('/latest/'+kind,{cache:'no-store'});if(r.ok)render(await r.json())}catch{}setTimeout(poll,500)}poll();
</script></body></html>
""";

    private const string LegacyVictoryDefeatHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif}body{display:flex;align-items:flex-start;justify-content:center;padding:8px;box-sizing:border-box}
#bar{position:relative;width:min(900px,96vw);height:58px;overflow:visible;border-radius:15px;background:linear-gradient(90deg,#05ba91,#00d4a4);border:2px solid rgba(255,255,255,.22);box-sizing:border-box;color:#fff;font-size:34px;font-weight:900;text-shadow:0 2px 4px rgba(0,0,0,.6);filter:drop-shadow(0 5px 8px rgba(0,0,0,.42))}
#defeatFill{position:absolute;left:0;top:0;bottom:0;width:50%;border-radius:13px 0 0 13px;background:linear-gradient(90deg,#d90052,#ff0062);clip-path:polygon(0 0,calc(100% - 12px) 0,100% 100%,0 100%);transition:width .35s ease}
.score{position:absolute;top:50%;transform:translateY(-50%);z-index:3}.defeatScore{left:28px}.victoryScore{right:28px}
#vs{position:absolute;left:50%;top:50%;transform:translate(-50%,-50%) rotate(-5deg);display:flex;align-items:center;justify-content:center;width:74px;height:58px;color:#fff;font-size:31px;font-style:italic;-webkit-text-stroke:2px #7b5b2c;text-shadow:3px 3px 0 #f59f00,-3px -3px 0 #ffd43b;z-index:4;transition:left .35s ease,opacity .2s ease}#vs.hidden{opacity:0}
</style></head><body><div id="bar"><div id="defeatFill"></div><div class="score defeatScore">− <span id="defeatValue">0</span></div><div class="score victoryScore">+ <span id="victoryValue">0</span></div><div id="vs">VS</div></div><script>
let version=-1;const fill=document.querySelector('#defeatFill'),vs=document.querySelector('#vs');function render(d){const total=d.defeats+d.victories,pct=total===0?50:(d.defeats/total)*100;fill.style.width=pct+'%';fill.style.clipPath=(pct<=0||pct>=100)?'none':'polygon(0 0,calc(100% - 12px) 0,100% 100%,0 100%)';fill.style.borderRadius=pct>=100?'13px':'13px 0 0 13px';vs.style.left=pct+'%';vs.classList.toggle('hidden',total>0&&(d.defeats===0||d.victories===0));document.querySelector('#defeatValue').textContent=d.defeats;document.querySelector('#victoryValue').textContent=d.victories}async function poll(){try{const r=await fetch('/score/victories',{cache:'no-store'});if(r.ok){const d=await r.json();if(d.version!==version){version=d.version;render(d)}}}catch{}setTimeout(poll,350)}poll();
</script></body></html>
""";

    private const string PreviousVictoryDefeatHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}body{display:flex;align-items:flex-start;justify-content:center;padding:12px;box-sizing:border-box}
#board{width:min(1120px,96vw);filter:drop-shadow(0 7px 11px rgba(0,0,0,.58))}
#bar{position:relative;height:92px;overflow:visible;border-radius:18px;background:linear-gradient(180deg,#42ff3a,#0ee126 55%,#0bb51d);border:3px solid rgba(255,255,255,.7);box-shadow:0 0 18px rgba(45,255,47,.65),inset 0 0 18px rgba(0,0,0,.34);box-sizing:border-box}
#defeatFill{position:absolute;inset:0 auto 0 0;width:50%;border-radius:15px 0 0 15px;background:linear-gradient(180deg,#ff4438,#ff160c 55%,#c90700);box-shadow:0 0 20px rgba(255,29,18,.78),inset 0 0 18px rgba(0,0,0,.3);transition:width .35s ease}
#split{position:absolute;top:4px;bottom:4px;left:50%;width:3px;background:#fff;box-shadow:0 0 12px #fff;transition:left .35s ease;z-index:2}
.side{position:absolute;top:50%;transform:translateY(-50%);z-index:3;display:flex;align-items:center;gap:12px;max-width:38%;min-width:0}.left{left:18px}.right{right:18px;flex-direction:row-reverse;text-align:right}
.entity{width:58px;height:58px;object-fit:contain;filter:drop-shadow(0 3px 5px rgba(0,0,0,.75))}.fallback{display:flex;align-items:center;justify-content:center;width:58px;height:58px;font-size:43px}.copy{min-width:0}.label{font-size:17px;font-weight:900;letter-spacing:.8px;text-shadow:0 2px 4px #000}.name{font-size:14px;font-weight:700;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;text-shadow:0 2px 3px #000}.percent{font-size:25px;font-weight:950;text-shadow:0 2px 4px #000}
#vs{position:absolute;left:50%;top:50%;transform:translate(-50%,-50%) rotate(-5deg);display:flex;align-items:center;justify-content:center;width:94px;height:94px;border-radius:50%;background:radial-gradient(circle at 42% 35%,#34322b 0,#0c0d0f 58%,#020202 100%);border:5px solid #d5a62a;box-shadow:0 0 0 4px #29261e,0 0 18px #ffcf48,inset 0 0 12px #000;color:#f7cc4a;font:italic 950 39px/1 Impact,Segoe UI,sans-serif;-webkit-text-stroke:1px #7f5410;text-shadow:0 3px 2px #000,0 0 7px #ffd65b;z-index:5;transition:left .35s ease}
#numbers{display:flex;justify-content:space-between;padding:12px 26px 0}.number{min-width:190px;text-align:center;font-size:36px;font-weight:950;line-height:1;text-shadow:0 3px 5px #000}.number small{display:block;margin-bottom:4px;font-size:15px;letter-spacing:1px}.defeatNumber{color:#ff3c32}.victoryNumber{color:#35f13c}
</style></head><body><div id="board"><div id="bar"><div id="defeatFill"></div><div id="split"></div><div class="side left"><img class="entity" id="defeatImage"><div class="fallback" id="defeatFallback"></div><div class="copy"><div class="label">DERROTAS</div><div class="name" id="defeatName"></div><div class="percent" id="defeatPercent">50%</div></div></div><div class="side right"><img class="entity" id="victoryImage"><div class="fallback" id="victoryFallback"></div><div class="copy"><div class="label">VICTORIAS</div><div class="name" id="victoryName"></div><div class="percent" id="victoryPercent">50%</div></div></div><div id="vs">VS</div></div><div id="numbers"><div class="number defeatNumber"><small>DERROTAS</small><span id="defeatValue">0</span></div><div class="number victoryNumber"><small>VICTORIAS</small><span id="victoryValue">0</span></div></div></div><script>
let version=-1;const fill=document.querySelector('#defeatFill'),split=document.querySelector('#split'),vs=document.querySelector('#vs');
function setEntity(prefix,url,glyph,name){const img=document.querySelector('#'+prefix+'Image'),fallback=document.querySelector('#'+prefix+'Fallback');img.style.display=url?'block':'none';fallback.style.display=url?'none':'flex';if(url)img.src=url;fallback.textContent=glyph||'';document.querySelector('#'+prefix+'Name').textContent=name||''}
function render(d){const total=d.defeats+d.victories,pct=total===0?50:(d.defeats/total)*100,winPct=100-pct,marker=Math.max(6,Math.min(94,pct));fill.style.width=pct+'%';fill.style.borderRadius=pct>=99.99?'15px':'15px 0 0 15px';split.style.left=pct+'%';vs.style.left=marker+'%';document.querySelector('#defeatPercent').textContent=Math.round(pct)+'%';document.querySelector('#victoryPercent').textContent=Math.round(winPct)+'%';document.querySelector('#defeatValue').textContent=d.defeats;document.querySelector('#victoryValue').textContent=d.victories;setEntity('defeat',d.defeatEntityImageUrl,d.defeatEntityIcon,d.defeatEntityName);setEntity('victory',d.victoryEntityImageUrl,d.victoryEntityIcon,d.victoryEntityName)}
async function poll(){try{const r=await fetch('/score/victories',{cache:'no-store'});if(r.ok){const d=await r.json();if(d.version!==version){version=d.version;render(d)}}}catch{}setTimeout(poll,350)}poll();
</script></body></html>
""";

    /// <summary>
    /// Bar page for victories and defeats. The defeat fill width is defeats/total, 50% when both
    /// are zero; 3 victories and 1 defeat give 25%. The VS marker follows that share clamped to
    /// 10–90%, and each icon sits at a fixed pixel offset on either side of the marker.
    /// </summary>
    private const string VictoryDefeatHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}body{display:flex;align-items:flex-start;justify-content:center;padding:12px;box-sizing:border-box}
#board{width:min(1160px,96vw);filter:drop-shadow(0 7px 11px rgba(0,0,0,.58))}#bar{position:relative;height:94px;overflow:visible;border-radius:18px;border:3px solid rgba(255,255,255,.75);box-sizing:border-box;box-shadow:inset 0 0 18px rgba(0,0,0,.32)}#defeatFill{position:absolute;inset:0 auto 0 0;width:50%;border-radius:15px 0 0 15px;transition:width .35s ease}
#split{position:absolute;top:4px;bottom:4px;left:50%;width:3px;background:#fff;box-shadow:0 0 12px #fff;transition:left .35s ease;z-index:2}
.iconWrap{position:absolute;top:50%;transform:translateY(-50%);z-index:4;width:58px;height:58px;display:flex;align-items:center;justify-content:center;transition:left .35s ease}.entity{width:58px;height:58px;object-fit:contain;filter:drop-shadow(0 3px 5px rgba(0,0,0,.8))}.fallback{font-size:43px;filter:drop-shadow(0 3px 5px #000)}
#vs{position:absolute;left:50%;top:50%;transform:translate(-50%,-50%) rotate(-5deg);display:flex;align-items:center;justify-content:center;width:94px;height:94px;border-radius:50%;background:radial-gradient(circle at 42% 35%,#34322b 0,#0c0d0f 58%,#020202 100%);border:5px solid #d5a62a;box-shadow:0 0 0 4px #29261e,0 0 18px #ffcf48,inset 0 0 12px #000;color:#f7cc4a;font:italic 950 39px/1 Impact,Segoe UI,sans-serif;-webkit-text-stroke:1px #7f5410;text-shadow:0 3px 2px #000,0 0 7px #ffd65b;z-index:5;transition:left .35s ease}
#scores{display:flex;align-items:flex-start;justify-content:space-between;padding:2px 3px 0}.scoreLine{max-width:46%;color:#fff;font-size:27px;line-height:1.1;font-weight:950;letter-spacing:.4px;white-space:nowrap;text-shadow:0 3px 5px #000}.scoreLine.right{text-align:right}
</style></head><body><div id="board"><div id="bar"><div id="defeatFill"></div><div id="split"></div><div class="iconWrap" id="defeatIconWrap"><img class="entity" id="defeatImage"><div class="fallback" id="defeatFallback"></div></div><div class="iconWrap" id="victoryIconWrap"><img class="entity" id="victoryImage"><div class="fallback" id="victoryFallback"></div></div><div id="vs">VS</div></div><div id="scores"><div class="scoreLine" id="defeatScore"></div><div class="scoreLine right" id="victoryScore"></div></div></div><script>
const pageMode='bar';let version=-1;const bar=document.querySelector('#bar'),fill=document.querySelector('#defeatFill'),split=document.querySelector('#split'),vs=document.querySelector('#vs'),defeatIcon=document.querySelector('#defeatIconWrap'),victoryIcon=document.querySelector('#victoryIconWrap');
function setEntity(prefix,url,glyph){const img=document.querySelector('#'+prefix+'Image'),fallback=document.querySelector('#'+prefix+'Fallback');img.style.display=url?'block':'none';fallback.style.display=url?'none':'block';if(url)img.src=url;fallback.textContent=glyph||''}
function scoreText(description,value){const label=String(description||'').trim();return (label?label+': ':'')+Number(value||0).toLocaleString('es-PE')}
function render(d){if(d.displayMode!==pageMode){location.reload();return}const total=d.defeats+d.victories,pct=total===0?50:(d.defeats/total)*100,marker=Math.max(10,Math.min(90,pct));bar.style.background=d.victoryColor;bar.style.boxShadow=`0 0 18px ${d.victoryColor},inset 0 0 18px rgba(0,0,0,.32)`;fill.style.background=d.defeatColor;fill.style.boxShadow=`0 0 18px ${d.defeatColor},inset 0 0 18px rgba(0,0,0,.3)`;fill.style.width=pct+'%';fill.style.borderRadius=pct>=99.99?'15px':'15px 0 0 15px';split.style.left=pct+'%';vs.style.left=marker+'%';defeatIcon.style.left=`calc(${marker}% - 111px)`;victoryIcon.style.left=`calc(${marker}% + 53px)`;document.querySelector('#defeatScore').textContent=scoreText(d.defeatDescription,d.defeats);document.querySelector('#victoryScore').textContent=scoreText(d.victoryDescription,d.victories);setEntity('defeat',d.defeatEntityImageUrl,d.defeatEntityIcon);setEntity('victory',d.victoryEntityImageUrl,d.victoryEntityIcon)}
async function poll(){try{const r=await fetch('/score/victories',{cache:'no-store'});if(r.ok){const d=await r.json();if(d.version!==version){version=d.version;render(d)}}}catch{}setTimeout(poll,350)}poll();
</script></body></html>
""";

    private const string PreviousVictoryDefeatSemicircleHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}body{display:flex;align-items:flex-start;justify-content:center;padding:8px;box-sizing:border-box}
#board{position:relative;width:min(780px,96vw);aspect-ratio:780/515;filter:drop-shadow(0 8px 13px rgba(0,0,0,.6))}svg{position:absolute;left:0;top:0;width:100%;height:auto;overflow:visible}.sector{transition:d .35s ease}.outline{fill:none;stroke:#fff;stroke-width:4;opacity:.78}.inner{fill:none;stroke:#11151a;stroke-width:9;opacity:.9}
#needle{position:absolute;left:calc(50% - 6px);top:9%;width:12px;height:61%;border-radius:8px 8px 4px 4px;background:linear-gradient(90deg,#8a6410,#ffe36a 48%,#b47d08);box-shadow:0 0 7px #ffe96e,0 2px 5px #000;transform-origin:50% 100%;transform:rotate(0deg);transition:transform .35s ease;z-index:4}
.metric{position:absolute;top:29%;z-index:3;display:flex;flex-direction:column;align-items:center;width:31%;text-align:center}.metric.left{left:8%}.metric.right{right:8%}.entity{width:82px;height:82px;object-fit:contain;filter:drop-shadow(0 5px 7px #000)}.fallback{display:flex;align-items:center;justify-content:center;width:82px;height:82px;font-size:58px}.percent{margin-top:3px;font-size:31px;font-weight:950;text-shadow:0 3px 5px #000}.name{max-width:100%;font-size:15px;font-weight:800;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;text-shadow:0 2px 4px #000}
#vs{position:absolute;left:50%;top:67%;transform:translate(-50%,-50%) rotate(-4deg);z-index:6;display:flex;align-items:center;justify-content:center;width:118px;height:118px;border-radius:50%;background:radial-gradient(circle at 40% 32%,#39362d,#101113 58%,#020202);border:6px solid #d7a72c;box-shadow:0 0 0 5px #27241c,0 0 20px #ffd34f,inset 0 0 15px #000;color:#f7cc4a;font:italic 950 49px/1 Impact,Segoe UI,sans-serif;-webkit-text-stroke:1px #79500b;text-shadow:0 4px 3px #000,0 0 8px #ffda62}
.scoreCard{position:absolute;top:76%;width:32%;padding:10px 12px 12px;box-sizing:border-box;border-radius:13px;background:rgba(8,10,13,.9);text-align:center;border:2px solid;box-shadow:0 5px 11px rgba(0,0,0,.55)}.scoreCard.left{left:5%;border-color:#ff3329}.scoreCard.right{right:5%;border-color:#38ef3f}.label{font-size:18px;font-weight:950;letter-spacing:1px}.left .label,.defeatValue{color:#ff4137}.right .label,.victoryValue{color:#42f149}.value{margin-top:3px;font-size:38px;font-weight:950;line-height:1;text-shadow:0 3px 5px #000}
</style></head><body><div id="board"><svg viewBox="0 0 780 430" aria-hidden="true"><defs><radialGradient id="red" cx="62%" cy="83%"><stop offset="0" stop-color="#7e0905"/><stop offset=".68" stop-color="#ef170e"/><stop offset="1" stop-color="#ff4c41"/></radialGradient><radialGradient id="green" cx="38%" cy="83%"><stop offset="0" stop-color="#095d13"/><stop offset=".68" stop-color="#14d529"/><stop offset="1" stop-color="#5aff54"/></radialGradient><filter id="redGlow"><feDropShadow dx="0" dy="0" stdDeviation="8" flood-color="#ff2419"/></filter><filter id="greenGlow"><feDropShadow dx="0" dy="0" stdDeviation="8" flood-color="#37ff42"/></filter></defs><path id="defeatSector" class="sector" fill="url(#red)" filter="url(#redGlow)"/><path id="victorySector" class="sector" fill="url(#green)" filter="url(#greenGlow)"/><path class="outline" d="M70 370 A320 320 0 0 1 710 370"/><path class="inner" d="M87 370 A303 303 0 0 1 693 370"/></svg><div id="needle"></div><div class="metric left"><img class="entity" id="defeatImage"><div class="fallback" id="defeatFallback"></div><div class="percent" id="defeatPercent">50%</div><div class="name" id="defeatName"></div></div><div class="metric right"><img class="entity" id="victoryImage"><div class="fallback" id="victoryFallback"></div><div class="percent" id="victoryPercent">50%</div><div class="name" id="victoryName"></div></div><div id="vs">VS</div><div class="scoreCard left"><div class="label">DERROTAS</div><div class="value defeatValue" id="defeatValue">0</div></div><div class="scoreCard right"><div class="label">VICTORIAS</div><div class="value victoryValue" id="victoryValue">0</div></div></div><script>
let version=-1;const cx=390,cy=370,radius=320,needle=document.querySelector('#needle');
function setEntity(prefix,url,glyph,name){const img=document.querySelector('#'+prefix+'Image'),fallback=document.querySelector('#'+prefix+'Fallback');img.style.display=url?'block':'none';fallback.style.display=url?'none':'flex';if(url)img.src=url;fallback.textContent=glyph||'';document.querySelector('#'+prefix+'Name').textContent=name||''}
function render(d){const total=d.defeats+d.victories,pct=total===0?50:(d.defeats/total)*100,winPct=100-pct,a=Math.PI-(pct/100)*Math.PI,x=cx+radius*Math.cos(a),y=cy-radius*Math.sin(a);document.querySelector('#defeatSector').setAttribute('d',`M ${cx} ${cy} L 70 ${cy} A ${radius} ${radius} 0 0 1 ${x} ${y} Z`);document.querySelector('#victorySector').setAttribute('d',`M ${cx} ${cy} L ${x} ${y} A ${radius} ${radius} 0 0 1 710 ${cy} Z`);needle.style.transform=`rotate(${-90+pct*1.8}deg)`;document.querySelector('#defeatPercent').textContent=Math.round(pct)+'%';document.querySelector('#victoryPercent').textContent=Math.round(winPct)+'%';document.querySelector('#defeatValue').textContent=d.defeats;document.querySelector('#victoryValue').textContent=d.victories;setEntity('defeat',d.defeatEntityImageUrl,d.defeatEntityIcon,d.defeatEntityName);setEntity('victory',d.victoryEntityImageUrl,d.victoryEntityIcon,d.victoryEntityName)}
async function poll(){try{const response=await fetch('/score/victories',{cache:'no-store'});if(response.ok){const data=await response.json();if(data.version!==version){version=data.version;render(data)}}}catch{}setTimeout(poll,350)}poll();
</script></body></html>
""";

    /// <summary>
    /// Semicircle page: the split angle is π − share·π, so 25% defeats gives 135°, and the split
    /// point lies at about (163.7, 143.7) on the radius-320 arc around (390, 370). Icons sit on a
    /// radius-190 arc, π/14 on either side of a marker share clamped to 8–92%.
    /// </summary>
    private const string VictoryDefeatSemicircleHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}body{display:flex;align-items:flex-start;justify-content:center;padding:8px;box-sizing:border-box}#board{position:relative;width:min(780px,96vw);aspect-ratio:780/515;filter:drop-shadow(0 8px 13px rgba(0,0,0,.6))}svg{position:absolute;left:0;top:0;width:100%;height:auto;overflow:visible}.sector{transition:d .35s ease}.outline{fill:none;stroke:#fff;stroke-width:4;opacity:.8}.inner{fill:none;stroke:#11151a;stroke-width:9;opacity:.9}
.metric{position:absolute;z-index:3;transform:translate(-50%,-50%);display:flex;align-items:center;justify-content:center;width:78px;height:78px;transition:left .35s ease,top .35s ease}.entity{width:78px;height:78px;object-fit:contain;filter:drop-shadow(0 5px 7px #000)}.fallback{display:flex;align-items:center;justify-content:center;width:78px;height:78px;font-size:56px;filter:drop-shadow(0 4px 6px #000)}
#vs{position:absolute;left:50%;top:67%;transform:translate(-50%,-50%) rotate(-4deg);z-index:6;display:flex;align-items:center;justify-content:center;width:118px;height:118px;border-radius:50%;background:radial-gradient(circle at 40% 32%,#39362d,#101113 58%,#020202);border:6px solid #d7a72c;box-shadow:0 0 0 5px #27241c,0 0 20px #ffd34f,inset 0 0 15px #000;color:#f7cc4a;font:italic 950 49px/1 Impact,Segoe UI,sans-serif;-webkit-text-stroke:1px #79500b;text-shadow:0 4px 3px #000,0 0 8px #ffda62}.scoreLine{position:absolute;top:73.5%;width:38%;color:#fff;font-size:27px;line-height:1.1;font-weight:950;letter-spacing:.4px;white-space:nowrap;text-shadow:0 3px 5px #000}.scoreLine.left{left:0;text-align:left}.scoreLine.right{right:0;text-align:right}
</style></head><body><div id="board"><svg viewBox="0 0 780 430" aria-hidden="true"><path id="defeatSector" class="sector"/><path id="victorySector" class="sector"/><path class="outline" d="M70 370 A320 320 0 0 1 710 370"/><path class="inner" d="M87 370 A303 303 0 0 1 693 370"/></svg><div class="metric" id="defeatMetric"><img class="entity" id="defeatImage"><div class="fallback" id="defeatFallback"></div></div><div class="metric" id="victoryMetric"><img class="entity" id="victoryImage"><div class="fallback" id="victoryFallback"></div></div><div id="vs">VS</div><div class="scoreLine left" id="defeatScore"></div><div class="scoreLine right" id="victoryScore"></div></div><script>
const pageMode='semicircle';let version=-1;const cx=390,cy=370,radius=320,defeatMetric=document.querySelector('#defeatMetric'),victoryMetric=document.querySelector('#victoryMetric');
function setEntity(prefix,url,glyph){const img=document.querySelector('#'+prefix+'Image'),fallback=document.querySelector('#'+prefix+'Fallback');img.style.display=url?'block':'none';fallback.style.display=url?'none':'flex';if(url)img.src=url;fallback.textContent=glyph||''}
function placeMetric(element,angle){const r=190,x=cx+r*Math.cos(angle),y=cy-r*Math.sin(angle);element.style.left=(x/780*100)+'%';element.style.top=(y/515*100)+'%'}
function scoreText(description,value){const label=String(description||'').trim();return (label?label+': ':'')+Number(value||0).toLocaleString('es-PE')}
function render(d){if(d.displayMode!==pageMode){location.reload();return}const total=d.defeats+d.victories,pct=total===0?50:(d.defeats/total)*100,a=Math.PI-(pct/100)*Math.PI,x=cx+radius*Math.cos(a),y=cy-radius*Math.sin(a),markerPct=Math.max(8,Math.min(92,pct)),markerAngle=Math.PI-(markerPct/100)*Math.PI,defeatSector=document.querySelector('#defeatSector'),victorySector=document.querySelector('#victorySector');defeatSector.setAttribute('d',`M ${cx} ${cy} L 70 ${cy} A ${radius} ${radius} 0 0 1 ${x} ${y} Z`);victorySector.setAttribute('d',`M ${cx} ${cy} L ${x} ${y} A ${radius} ${radius} 0 0 1 710 ${cy} Z`);defeatSector.style.fill=d.defeatColor;defeatSector.style.stroke=d.defeatColor;defeatSector.style.filter=`drop-shadow(0 0 8px ${d.defeatColor})`;victorySector.style.fill=d.victoryColor;victorySector.style.stroke=d.victoryColor;victorySector.style.filter=`drop-shadow(0 0 8px ${d.victoryColor})`;placeMetric(defeatMetric,Math.min(Math.PI,markerAngle+Math.PI/14));placeMetric(victoryMetric,Math.max(0,markerAngle-Math.PI/14));document.querySelector('#defeatScore').textContent=scoreText(d.defeatDescription,d.defeats);document.querySelector('#victoryScore').textContent=scoreText(d.victoryDescription,d.victories);setEntity('defeat',d.defeatEntityImageUrl,d.defeatEntityIcon);setEntity('victory',d.victoryEntityImageUrl,d.victoryEntityIcon)}
async function poll(){try{const response=await fetch('/score/victories',{cache:'no-store'});if(response.ok){const data=await response.json();if(data.version!==version){version=data.version;render(data)}}}catch{}setTimeout(poll,350)}poll();
</script></body></html>
""";

    /// <summary>
    /// Win goal page: polls /score/win every 350 ms, redraws on a new version, hides the title when
    /// it is empty and marks a negative current value red.
    /// </summary>
    private const string WinGoalHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}body{display:flex;align-items:flex-start;justify-content:flex-start;padding:8px;box-sizing:border-box}
#board{display:inline-flex;align-items:center;gap:14px;white-space:nowrap;font-size:64px;font-weight:700;line-height:1;text-shadow:0 3px 6px rgba(0,0,0,.75)}
#trophy{width:1.05em;height:1.05em;flex:0 0 auto;filter:drop-shadow(0 3px 5px rgba(0,0,0,.7)) drop-shadow(0 0 8px rgba(255,200,40,.35))}.pill{display:inline-flex;align-items:center;justify-content:center;min-width:1.05em;padding:.1em .28em .14em;border-radius:.18em;background:rgba(48,50,56,.92);font-weight:800;text-shadow:none}
#current.negative{color:#ff2d55}#slash{font-weight:600}
</style></head><body><div id="board"><svg id="trophy" viewBox="0 0 64 64" aria-hidden="true"><defs><linearGradient id="gold" x1="0" y1="0" x2="0" y2="1"><stop offset="0" stop-color="#FFF4A8"/><stop offset=".35" stop-color="#FFD23F"/><stop offset=".7" stop-color="#E9A200"/><stop offset="1" stop-color="#A66A00"/></linearGradient><linearGradient id="goldSide" x1="0" y1="0" x2="1" y2="0"><stop offset="0" stop-color="#B87A00"/><stop offset=".45" stop-color="#FFE27A"/><stop offset="1" stop-color="#B87A00"/></linearGradient></defs><path d="M17 12H10.5C8.5 12 7.5 13.3 7.8 15.3C8.8 22 12.5 26.5 19 28M47 12H53.5C55.5 12 56.5 13.3 56.2 15.3C55.2 22 51.5 26.5 45 28" fill="none" stroke="#9A6200" stroke-width="5" stroke-linecap="round"/><path d="M17 12H10.5C8.5 12 7.5 13.3 7.8 15.3C8.8 22 12.5 26.5 19 28M47 12H53.5C55.5 12 56.5 13.3 56.2 15.3C55.2 22 51.5 26.5 45 28" fill="none" stroke="#FFD54A" stroke-width="2.6" stroke-linecap="round"/><path d="M16 7H48V22C48 33 41 40 32 40C23 40 16 33 16 22Z" fill="url(#gold)" stroke="#8A5600" stroke-width="1.6"/><rect x="14" y="5" width="36" height="5" rx="2.5" fill="url(#goldSide)" stroke="#8A5600" stroke-width="1.4"/><path d="M20.5 12C20.5 24 22.5 31 27 35" fill="none" stroke="#FFFBE0" stroke-width="2.4" stroke-linecap="round" opacity=".75"/><path d="M32 14.5L33.59 18.82L38.18 18.99L34.57 21.83L35.82 26.26L32 23.7L28.18 26.26L29.43 21.83L25.82 18.99L30.41 18.82Z" fill="#FFF7CF" stroke="#B07A00" stroke-width=".9" stroke-linejoin="round"/><rect x="28" y="39" width="8" height="9" fill="url(#goldSide)" stroke="#8A5600" stroke-width="1.4"/><rect x="21" y="47" width="22" height="5" rx="1.5" fill="url(#goldSide)" stroke="#8A5600" stroke-width="1.4"/><rect x="17" y="52" width="30" height="7" rx="2" fill="url(#gold)" stroke="#8A5600" stroke-width="1.4"/></svg><span id="title">Win</span><span id="current" class="pill">0</span><span id="slash">/</span><span id="goal" class="pill">5</span></div><script>
let version=-1;const title=document.querySelector('#title'),current=document.querySelector('#current'),goal=document.querySelector('#goal');
function render(d){title.textContent=d.title||'';title.style.display=d.title?'inline':'none';current.textContent=d.current;current.classList.toggle('negative',d.current<0);goal.textContent=d.goal}
async function poll(){try{const r=await fetch('/score/win',{cache:'no-store'});if(r.ok){const d=await r.json();if(d.version!==version){version=d.version;render(d)}}}catch{}setTimeout(poll,350)}poll();
</script></body></html>
""";

    /// <summary>
    /// Presentation page: shows one item at a time for durationMs (at least 500, default 9000),
    /// then waits 220 ms before the next. Font size is clamped to 12–120 px (default 40), font
    /// family comes from a fixed list with a fallback, text position defaults to Top for
    /// congratulations and Center otherwise, and a video loops only for congratulations.
    /// </summary>
    private const string PresentationHtml = """
<!doctype html><html><head><meta charset="utf-8"><style>
html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;font-family:Segoe UI,Arial,sans-serif}
#stage{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;pointer-events:none}
#card{position:relative;display:none;width:100%;height:100%;align-items:center;justify-content:center;color:#fff;animation:show .34s ease-out}
#image,#video{display:none;max-width:96vw;max-height:96vh;object-fit:contain;background:transparent}
#card.congrats #image,#card.congrats #video{max-width:90vmin;max-height:90vmin}
#text{position:absolute;left:50%;transform:translateX(-50%);display:none;z-index:4;width:90%;max-width:1200px;box-sizing:border-box;padding:1.5vh 2vw;line-height:1.14;font-weight:900;text-align:center;white-space:pre-wrap;overflow-wrap:anywhere;word-break:normal;text-shadow:0 3px 5px #000,0 0 4px #000}
#text.top{top:4%}#text.center{top:50%;transform:translate(-50%,-50%)}#text.bottom{bottom:4%}
#winner{position:absolute;left:50%;top:50%;transform:translate(-50%,-50%);display:none;align-items:center;gap:14px;z-index:3;max-width:86%;padding:0;background:transparent;border:0;box-shadow:none}
#avatarWrap{width:78px;height:78px;flex:0 0 78px;overflow:hidden;border-radius:50%;border:3px solid rgba(255,255,255,.96);box-shadow:0 3px 9px rgba(0,0,0,.65)}#avatar{display:none;width:100%;height:100%;object-fit:cover;background:transparent}#avatarFallback{display:flex;width:100%;height:100%;align-items:center;justify-content:center;background:#2f81f7;color:#fff;font-size:30px;font-weight:900}.name{min-width:0;max-width:65vmin;font-size:29px;line-height:1.15;font-weight:900;text-align:left;white-space:normal;overflow-wrap:anywhere;word-break:normal;text-shadow:0 2px 5px #000,0 0 3px #000}
@keyframes show{from{opacity:0;transform:scale(.94)}to{opacity:1;transform:none}}
</style></head><body><div id="stage"><div id="card"><img id="image"><video id="video" playsinline preload="auto"></video><div id="text"></div><div id="winner"><div id="avatarWrap"><img id="avatar"><div id="avatarFallback"></div></div><div class="name" id="name"></div></div></div></div><script>
const q=[];const cursorKey='selvalix:__CURSOR_KEY__';const serverInstance='__INSTANCE_ID__';let cursor=restoreCursor(__INITIAL_CURSOR__),busy=false;const card=document.querySelector('#card'),img=document.querySelector('#image'),vid=document.querySelector('#video'),text=document.querySelector('#text'),winner=document.querySelector('#winner'),avatar=document.querySelector('#avatar'),avatarFallback=document.querySelector('#avatarFallback');
function restoreCursor(fallback){try{const saved=JSON.parse(localStorage.getItem(cursorKey)||'null');if(saved&&saved.instance===serverInstance)return Math.min(fallback,Math.max(0,Number(saved.cursor)||0))}catch{}return fallback}
function saveCursor(){try{localStorage.setItem(cursorKey,JSON.stringify({instance:serverInstance,cursor}))}catch{}}
async function poll(){while(true){try{const u='/presentation/poll?after='+cursor,r=await fetch(u,{cache:'no-store'});if(r.ok){const d=await r.json();cursor=d.cursor;saveCursor();for(const e of d.messages)q.push(JSON.parse(e.payload));run()}}catch{}await wait(350)}}
async function run(){if(busy||!q.length)return;busy=true;const m=q.shift(),congrats=m.kind==='congratulations';card.className=congrats?'congrats':'';img.style.display='none';vid.style.display='none';vid.pause();vid.removeAttribute('src');if(m.mediaUrl){if(m.mediaIsVideo){vid.defaultMuted=false;vid.muted=false;vid.volume=1;vid.loop=congrats;vid.currentTime=0;vid.src=m.mediaUrl+'?t='+Date.now();vid.style.display='block';vid.load();await vid.play().catch(()=>{})}else{img.src=m.mediaUrl;img.style.display='block'}}const body=String(m.text||'').trim(),color=m.textColor||'#fff';text.textContent=body;text.style.display=body?'block':'none';text.style.color=color;text.style.fontSize=Math.max(12,Math.min(120,m.fontSize||40))+'px';text.style.fontFamily=font(m.fontFamily);text.className=position(m.textPosition,congrats);text.style.webkitTextStroke=congrats?'1.5px #080808':'';text.style.textShadow=congrats?('0 3px 3px #000,0 0 7px '+color):'0 3px 5px #000,0 0 4px #000';if(congrats){winner.style.display='flex';avatar.style.display=m.avatarUrl?'block':'none';avatarFallback.style.display=m.avatarUrl?'none':'flex';if(m.avatarUrl)avatar.src=m.avatarUrl;avatarFallback.textContent=Array.from(String(m.displayName||'E'))[0]?.toUpperCase()||'E';document.querySelector('#name').textContent=m.displayName||'Espectador'}else{winner.style.display='none'}card.style.display='flex';await wait(Math.max(500,m.durationMs||9000));card.style.display='none';vid.pause();vid.currentTime=0;await wait(220);busy=false;run()}
function font(value){const allowed={'Segoe UI':'Segoe UI,Arial,sans-serif','Arial':'Arial,sans-serif','Impact':'Impact,Arial,sans-serif','Georgia':'Georgia,serif','Comic Sans MS':'Comic Sans MS,cursive'};return allowed[value]||allowed['Segoe UI']}
function position(value,congrats){value=String(value||(congrats?'Top':'Center')).toLowerCase();return value==='top'?'top':value==='bottom'?'bottom':'center'}
function wait(ms){return new Promise(r=>setTimeout(r,ms))}poll();
</script></body></html>
""";

    // SVG embebido del avatar de prueba, servido en /assets/test-avatar.svg.
    private const string TestAvatarSvg = """
<svg xmlns="http://www.w3.org/2000/svg" width="160" height="160" viewBox="0 0 160 160">
 <defs><linearGradient id="g" x1="0" y1="0" x2="1" y2="1"><stop stop-color="#7657ff"/><stop offset="1" stop-color="#20b8d8"/></linearGradient></defs>
 <rect width="160" height="160" rx="80" fill="url(#g)"/><circle cx="80" cy="59" r="29" fill="#fff" fill-opacity=".94"/><path d="M28 145c4-35 24-55 52-55s48 20 52 55" fill="#fff" fill-opacity=".94"/>
</svg>
""";
}

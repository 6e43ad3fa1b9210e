/*
 * Connects live-stream chat and gift events to a Roblox game server: chat messages register a
 * Roblox username, which is resolved through the lookup service, linked to the viewer and joined
 * into the roster. Gifts become action messages queued on the session hub. Every roster change
 * goes through Publish, which queues spawn and despawn messages and remembers each spawn request
 * id, so a failed acknowledgement can remove that viewer again. The active game key chooses
 * capacity, queueing and how each command is routed. Mutable fields are guarded by _gate, and Load
 * must run with an account folder before a token exists and the bridge becomes active.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>Puente tercero↔Roblox completo: WebSocket, cola con acuse y maquina de espacios.</summary>
public sealed class RobloxBridge : IDisposable
{
    /// <summary>
    /// Name of the settings file inside the account folder; it is read by LoadSettings and written
    /// through SaveJson's temp-file-then-move step.
    /// </summary>
    public const string SettingsFileName = "bridge.json";
    public const string PriorityActionKey = "queue_priority";
    public const string JoinActionKey = "avatar_join";

    /// <summary>Entrada en la carrera.</summary>
    public const string RaceJoinActionKey = "race_join";

    /// <summary>Entrada en la batalla, que comparte el mismo espacio.</summary>
    public const string BattleJoinActionKey = "battle_join";

    /// <summary>Entrada en la bolera.</summary>
    public const string BowlingJoinActionKey = "bowl_join";
    /// <summary>
    /// When DeliverAction sends this key it attaches Settings.PairsSeconds; StartPairs sends it
    /// with its own clamped duration.
    /// </summary>
    public const string PairsActionKey = "park_pairs";
    /// <summary>
    /// PreviewTrack sends this key, with the track's AudioId, for background tracks; event tracks
    /// use their own action key instead.
    /// </summary>
    public const string BackgroundPreviewKey = "music_background_preview";
    public const string TestViewerPrefix = "prueba-dlg-";
    /// <summary>
    /// Upper bound for the Count sent with one action; DeliverAction called with count 25000 sends
    /// 10000.
    /// </summary>
    public const int MaximumComboCount = 10000;
    /// <summary>
    /// Maximum number of spawn request ids kept for mapping failed acknowledgements back to
    /// viewers; the oldest is dropped first.
    /// </summary>
    private const int TrackedSpawnLimit = 500;
    /// <summary>
    /// Caps the stored race result history; ParkSnapshotAsync also uses it as the most waiting
    /// entries it enriches.
    /// </summary>
    private const int KeptRaceResults = 20;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Lock for the mutable fields below; Roster, Viewers, Race, Battle and Hub are called outside
    /// it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _clock;
    private readonly bool _ownsLookup;
    /// <summary>
    /// Together with _spawnOrder this forms a bounded first-in-first-out map from spawn request id
    /// to viewer key; both must be changed together under _gate.
    /// </summary>
    private readonly Dictionary<string, string> _spawnRequests = new(StringComparer.Ordinal);
    private readonly Queue<string> _spawnOrder = new();
    private RobloxMusicSnapshot _music = RobloxMusicSnapshot.Defaults;
    private RobloxParkMember? _lastEntered;
    private string? _folder;
    private string? _activeGameKey;
    private JsonElement? _raceState;
    private DateTimeOffset _raceStateAt;

    private readonly List<RobloxRaceResult> _raceResults = [];
    private readonly Dictionary<long, RobloxRaceWins> _raceWins = new();
    private readonly Dictionary<long, RobloxRaceWins> _battleWins = new();
    private JsonElement? _battleState;
    private DateTimeOffset _battleStateAt;
    private int _lastBattleResult;
    /// <summary>
    /// Actions that may run without a prior chat registration: DeliverAction links a generic
    /// identity for them, and in the bowling game they drop a zombie for the sender. Matching is
    /// ordinal, so case must match exactly.
    /// </summary>
    public static readonly IReadOnlySet<string> AvatarActionKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        JoinActionKey, PriorityActionKey, "avatar_jump", "avatar_wave", "avatar_giant",
        "avatar_supergiant", "avatar_slam",
        RaceJoinActionKey, "race_turbo", "race_portal", "race_ufo", "race_shield", "race_missile",
        "race_meteor", "race_lightning",
        BattleJoinActionKey, "battle_sword", "battle_double_sword", "battle_spear", "battle_hammer",
        "battle_ki", "battle_giant",
        BowlingJoinActionKey,
        "bowl_zombie_cone", "bowl_zombie_bucket", "bowl_zombie_door", "bowl_zombie_football",
        "bowl_zombie_chicken", "bowl_zombie_horse", "bowl_zombie_elephant",
        "bowl_zombie_car1", "bowl_zombie_car2", "bowl_zombie_car3", "bowl_zombie_giant",
    };

    /// <summary>
    /// Without a clock the bridge uses UTC now. A lookup service created here is owned and disposed
    /// in Dispose. The ack handler subscribed below is removed there too.
    /// </summary>
    public RobloxBridge(RobloxUserLookupService? lookup = null, Func<DateTimeOffset>? clock = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _ownsLookup = lookup is null;
        Lookup = lookup ?? new RobloxUserLookupService();
        Hub = new RobloxSessionHub(_clock);
        Hub.AckReceived += Hub_AckReceived;
    }

    public RobloxBridgeSettings Settings { get; private set; } = RobloxBridgeSettings.Inactive;
    public RobloxSessionHub Hub { get; }
    public RobloxViewerRegistry Viewers { get; } = new();

    public RobloxUserLookupService Lookup { get; }

    public RobloxParkRoster Roster { get; } = new();
    public RobloxRaceBoard Race { get; } = new();
    public RobloxBattleBoard Battle { get; } = new();
    /// <summary>
    /// True once the hub holds a token, which Load or RegenerateToken sets; every delivery path
    /// checks this first.
    /// </summary>
    public bool IsActive => Hub.HasToken;
    public event EventHandler<RobloxRaceResult>? RaceFinished;
    public event EventHandler<string>? Diagnostic;

    /// <summary>Carpeta de la cuenta activa, o <c>null</c> si no hay sesión.</summary>
    public static string? ActiveAccountFolder() =>
        AccountProfileStorage.ActiveAccountCode is null
            ? null
            : AccountProfileStorage.LocalPath("roblox");

    /// <summary>Lee <c>bridge.json</c>, reconstruye el espacio y descarga a los viejos.</summary>
    public void Load(string folder)
    {
        // Everyone inside is despawned and the last-entered member forgotten before the folder and
        // settings change, so nothing from the previous account carries over. A null folder gives
        // the inactive defaults.
        Publish(Roster.Clear());
        lock (_gate) _lastEntered = null;
        _folder = folder;
        Settings = folder is null ? RobloxBridgeSettings.Inactive : LoadSettings(folder);
        // Capacity and idle timeout are applied only after Settings is replaced, because both read
        // the new values.
        ApplyCapacity();
        Roster.IdleTimeout = TimeSpan.FromMinutes(Settings.IdleMinutes);
        Viewers.Load(folder);
        Race.Load(folder);
        // The token is handed to the hub last; from here IsActive reflects the loaded settings.
        Hub.SetToken(Settings.Token);
    }

    /// <summary>Vacía el espacio y los marcadores para que la nueva sesión no herede la anterior.</summary>
    public void ResetSession()
    {
        // Clears roster, viewer state, scoreboards and stored game states but keeps settings,
        // token and folder, so pairing survives a new session.
        Publish(Roster.Clear());
        Viewers.Reset();
        lock (_gate)
        {
            _lastEntered = null;
            _raceWins.Clear();
            _raceResults.Clear();
            _raceState = null;
            _battleWins.Clear();
            _battleState = null;
            _lastBattleResult = 0;
        }

        Race.ResetSession();
        Battle.ResetSession();
    }

    /// <summary>Juego Roblox activo; decide a qué experiencia va cada comando y qué capacidad aplica.</summary>
    public string ActiveGameKey
    {
        // Before any assignment this returns null, so every Is...Active property is false and the
        // disco rules apply.
        get { lock (_gate) return _activeGameKey!; }
        set
        {
            // The key is stored under the lock, then capacity and queueing are recomputed and idle
            // members expired, since the new game may have different limits.
            lock (_gate) _activeGameKey = value;
            ApplyCapacity();
            ExpireIdle();
        }
    }

    public bool IsRaceActive => ActiveGameKey == "roblox_carrera";
    public bool IsBattleActive => ActiveGameKey == "roblox_batalla";
    public bool IsBowlingActive => ActiveGameKey == "roblox_bolera";
    public bool IsRoundGameActive => IsRaceActive || IsBattleActive || IsBowlingActive;

    /// <summary>
    /// Any key that is not one of the three round games is shown as the disco.
    /// </summary>
    public string ActivePlaceName =>
        IsRaceActive ? "la carrera" : IsBattleActive ? "la batalla" : IsBowlingActive ? "la bolera" : "la discoteca";

    private void ApplyCapacity()
    {
        // Race uses RaceCapacity, battle uses BattleCapacity, bowling a fixed 100000 and
        // everything else Capacity. Round games also switch the waiting queue off.
        Roster.Capacity = IsRaceActive
            ? Settings.RaceCapacity
            : IsBattleActive ? Settings.BattleCapacity : IsBowlingActive ? 100000 : Settings.Capacity;

        // En mitad de la ronda la cola no existe: los comandos se regalan.
        Roster.QueueEnabled = !IsRoundGameActive;
    }

    /// <summary>Empieza la siguiente salida: despawnea a quien estuviera dentro salvo a los que se conservan.</summary>
    public void StartNewRace(IReadOnlySet<long>? keep = null)
    {
        // Members listed in keep stay inside; the despawned count and remaining inside count feed
        // the diagnostic text, which depends on the active game.
        var change = Roster.Clear(keep);
        Publish(change);
        Diagnostic?.Invoke(this, IsBattleActive
            ? $"Roblox ⚔ Batalla terminada: salen {change.Despawned.Count} luchadores y {Roster.InsideCount} esperan la siguiente."
            : IsBowlingActive
                ? $"Roblox 🎳 Ronda de la Bolera terminada: salen {change.Despawned.Count} zombis y {Roster.InsideCount} esperan la siguiente."
                : $"Roblox 🏁 Carrera terminada: salen {change.Despawned.Count} pilotos; la siguiente empieza de cero.");
    }

    /// <summary>Experiencia de Roblox configurada para cada juego.</summary>
    public long? PlaceIdFor(string gameKey) => gameKey switch
    {
        "roblox_carrera" => Settings.RacePlaceId,
        "roblox_batalla" => Settings.BattlePlaceId,
        "roblox_bolera" => Settings.BowlingPlaceId,
        _ => Settings.PlaceId,
    };

    /// <summary>Foto del espacio para el panel: ocupación, último en entrar y los primeros de la cola.</summary>
    public async Task<RobloxParkSnapshot> ParkSnapshotAsync(int waitingShown = 5, CancellationToken cancellationToken = default)
    {
        var inside = Roster.Inside();
        var waiting = Roster.Waiting();
        RobloxParkMember? latest;
        lock (_gate) latest = _lastEntered;

        async Task<RobloxParkPerson> Enrich(RobloxParkMember member)
        {
            var headshot = await Lookup.HeadshotUrlAsync(member.UserId, cancellationToken);
            return new RobloxParkPerson(member.Name, headshot);
        }

        // Up to 20 waiting members (at least 0) are enriched with headshots concurrently;
        // Task.WhenAll keeps the queue order in the result.
        var shown = await Task.WhenAll(waiting.Take(Math.Clamp(waitingShown, 0, KeptRaceResults)).Select(Enrich));
        var newest = latest is null ? null : await Enrich(latest);
        // The inside count comes from the list read at the start, while the waiting total counts
        // everyone even though only the first few are shown.
        return new RobloxParkSnapshot(IsActive, Hub.Health().Connected, inside.Count, Roster.Capacity,
            newest, shown, waiting.Count);
    }

    public void ExpireIdle() => Publish(Roster.Expire(_clock()));
    public ConnectorHealth GetConnectorHealth()
    {
        // Checks run in order: no token gives roblox_inactive, no connected server gives
        // roblox_not_connected, otherwise connected with live inside and queue counts.
        if (!IsActive)
            return new ConnectorHealth(false, null, "roblox_inactive",
                null, "Inicia sesión en SelvaLix para activar el puente con Roblox.");

        var health = Hub.Health();
        if (!health.Connected)
            return new ConnectorHealth(
                false,
                null,
                "roblox_not_connected",
                null,
                "Ningún servidor de Roblox está conectado a DLG. Abre la experiencia y empareja el servidor.",
                false);

        return new ConnectorHealth(
            true, null, "connected",
            null,
            $"Servidor de Roblox conectado · {Roster.InsideCount} en la pista · {Roster.WaitingCount} en cola.");
    }
    /// <summary>
    /// Needs a folder from Load; the new token is saved, handed to the hub and returned, and
    /// PairingCode uses it from then on.
    /// </summary>
    public string RegenerateToken()
    {
        if (_folder is null)
            throw new InvalidOperationException("Inicia sesión en SelvaLix para emparejar Roblox.");

        Settings = Settings with { Token = RobloxSessionHub.NewToken() };
        SaveSettings(_folder, Settings);
        Hub.SetToken(Settings.Token);
        return Settings.Token;
    }

    /// <summary>Código único «host#token» que se pega en la experiencia.</summary>
    public string PairingCode(string publicHost) => publicHost.Trim() + "#" + Settings.Token;

    /// <summary>
    /// The stored token replaces whatever the request carries, and the result is normalized before
    /// saving. Old background order, battle rules and bowling payload are captured first, so a
    /// config message is only queued when one of them actually changed.
    /// </summary>
    public void UpdateSettings(RobloxBridgeSettings requested)
    {
        if (_folder is null)
            throw new InvalidOperationException("Inicia sesión en SelvaLix para configurar Roblox.");

        // El token no se teclea: se conserva y solo se regenera a propósito.
        var backdropsBefore = Settings.BackgroundOrder;
        var rulesBefore = Settings.BattleRules;
        var bowlingBefore = BowlingRulesPayload();
        Settings = (requested with { Token = Settings.Token }).Normalized();
        SaveSettings(_folder, Settings);
        ApplyCapacity();
        Roster.IdleTimeout = TimeSpan.FromMinutes(Settings.IdleMinutes);
        // Idle members are expired right away, so a shorter IdleMinutes takes effect without
        // waiting for the next expiry call.
        ExpireIdle();

        if (!string.Equals(backdropsBefore, Settings.BackgroundOrder, StringComparison.Ordinal)
            || rulesBefore != Settings.BattleRules
            || !bowlingBefore.Equals(BowlingRulesPayload()))
        {
            NotifyConfigChanged();
        }
    }

    /// <summary>Reglas para el módulo de Batallas.</summary>
    public object BattleRulesPayload() => (Settings.BattleRules ?? RobloxBattleRules.Default).Payload();

    /// <summary>Reglas para el módulo de Bolera.</summary>
    public RobloxBowlingPayload BowlingRulesPayload() =>
        (Settings.BowlingRules ?? RobloxBowlingRules.Default).Payload();

    /// <summary>
    /// Read under the lock so callers always see one whole snapshot reference.
    /// </summary>
    public RobloxMusicSnapshot Music { get { lock (_gate) return _music; } }

    /// <summary>Sube la banda sonora y avisa al servidor solo si algo cambió de verdad.</summary>
    public void UpdateMusic(RobloxMusicSnapshot music)
    {
        // Change is judged only by Signature, compared ordinally; the new snapshot is stored even
        // when the signature is the same, but no config message is sent then.
        bool changed;
        lock (_gate)
        {
            changed = !string.Equals(_music.Signature, music.Signature, StringComparison.Ordinal);
            _music = music;
        }

        if (changed)
            NotifyConfigChanged();
    }

    /// <summary>Paquete de reproducción: el orden del fondo y el catálogo con los ids ya resueltos,
    /// para que el servidor nunca tenga que consultar al panel.</summary>
    public object MusicPayload()
    {
        // Music is read once so background and event lists come from the same snapshot.
        var music = Music;
        return new
        {
            backdrops = Settings.BackgroundOrder,
            background = music.Background.Select(track => new { name = track.DisplayName, asset = track.AudioId })
                .ToArray(),
            events = music.Events.Select(track => new
            {
                key = track.ActionKey,
                name = track.DisplayName,
                asset = track.AudioId,
                emote = track.EmoteId,
                duration = track.DurationSeconds,
            }).ToArray(),
        };
    }

    /// <summary>Pon a prueba una pista desde el panel: suena un instante en la Discoteca conectada.</summary>
    public GameDeliveryResult PreviewTrack(RobloxTrack track)
    {
        // Fails without queuing when inactive or disconnected. An event track sends its own action
        // key; a background track sends BackgroundPreviewKey with the audio id. Both target
        // "random" with no user.
        if (!IsActive)
            return new GameDeliveryResult(false, false, null, "roblox_inactive",
                "Inicia sesión en SelvaLix para activar el puente con Roblox.");
        if (!Hub.Health().Connected)
            return new GameDeliveryResult(false, false, null, "roblox_not_connected",
                "Abre la Discoteca en Roblox con «Abrir Roblox» para probar la música allí.");

        RobloxBridgeMessage message = track.IsEvent
            ? new RobloxBridgeMessage("action", NewRequestId(), null, null, track.ActionKey, "random")
            : new RobloxBridgeMessage("action", NewRequestId(), null, null, BackgroundPreviewKey, "random",
                AudioId: track.AudioId);
        Hub.Enqueue(message);
        return new GameDeliveryResult(true, false, null, "queued", track.IsEvent
            ? $"«{track.DisplayName}» suena en la Discoteca durante {track.DurationSeconds} s."
            : $"«{track.DisplayName}» suena ahora de fondo en la Discoteca.");
    }

    /// <summary>
    /// Queued only while active; the message carries a request id and no user, action or target.
    /// </summary>
    private void NotifyConfigChanged()
    {
        if (!IsActive)
            return;

        Hub.Enqueue(new RobloxBridgeMessage("config", NewRequestId(), null, null, null, null));
    }

    /// <summary>Boton "Quitar" del panel y de la vista previa: libera el puesto de verdad y su enlace.</summary>
    public void RemoveViewer(string viewer)
    {
        // The roster removal is published first, so a despawn is queued for the avatar, and then
        // the viewer's link is dropped.
        Publish(Roster.Remove(viewer, _clock()));
        Viewers.Unlink(viewer);
    }
    public Task<RobloxChatOutcome> RegisterTestViewerAsync(string robloxName, CancellationToken cancellationToken = default)
    {
        // " @Ana " gives user "Ana" and viewer "prueba-dlg-ana"; the fake final chat event carries
        // "@Ana" as its message and goes through the normal chat path.
        var user = robloxName.Trim().TrimStart('@');
        var viewer = TestViewerPrefix + user.ToLowerInvariant();
        var liveEvent = new NormalizedLiveEvent(
            Guid.NewGuid(), LiveEventType.Chat, "chat", 1, 0, true, viewer, viewer, null, "@" + user,
            _clock(), false, viewer);
        return HandleChatAsync(liveEvent, cancellationToken);
    }

    /// <summary>Convierte un chat en registro o entrada en el espacio. Silencio si no aplica.</summary>
    public async Task<RobloxChatOutcome> HandleChatAsync(NormalizedLiveEvent liveEvent, CancellationToken cancellationToken = default)
    {
        // Only final chat events count, and only while a token is set; anything else, or a viewer
        // with no key, is ignored silently.
        if (!IsActive || liveEvent.Type != LiveEventType.Chat || !liveEvent.IsFinal)
            return RobloxChatOutcome.Ignored;

        var viewer = RobloxViewerRegistry.ViewerKey(liveEvent);
        if (viewer.Length == 0)
            return RobloxChatOutcome.Ignored;

        // An existing link refreshes its stored photo on every chat, whether or not the message is
        // a registration.
        var current = Viewers.Find(viewer);
        if (current is not null)
            Race.RememberPhoto(current.UserId, liveEvent.AvatarUri);

        var parsed = RobloxUsername.Parse(liveEvent.Message);
        switch (parsed.Kind)
        {
            case RobloxChatRegistrationKind.None:
                // Plain chat only refreshes the idle timer in the disco; during round games it
                // does nothing.
                if (current is not null && !IsRoundGameActive)
                    Roster.Touch(viewer, _clock()); // mantiene el puesto ganado y solo disculpa el ratito idle
                return RobloxChatOutcome.Ignored;
            case RobloxChatRegistrationKind.InvalidUsername:
                return new RobloxChatOutcome(RobloxChatStatus.InvalidName, parsed.Username, 0);
        }

        var username = parsed.Username;
        // Quien repite su propio nombre entra con el enlace que ya tiene.
        if (current is not null && string.Equals(current.Name, username, StringComparison.OrdinalIgnoreCase))
            return Enter(viewer, current);

        // The change cooldown applies only to real, non-generic links: a viewer linked to a real
        // name shortly before gets Cooldown without any lookup, while a generic gift identity can
        // switch to a real name at once.
        if (current is not null && !current.IsGeneric && _clock() - current.LinkedAt < RobloxViewerRegistry.ChangeCooldown)
            return new RobloxChatOutcome(RobloxChatStatus.Cooldown, username, 0);

        // Unavailable means the lookup itself failed; a null user means the name does not exist,
        // and these give different statuses.
        var lookup = await Lookup.ResolveAsync(username, cancellationToken);
        if (lookup.Status == RobloxLookupStatus.Unavailable)
            return new RobloxChatOutcome(RobloxChatStatus.Unavailable, username, 0);
        if (lookup.User is null)
            return new RobloxChatOutcome(RobloxChatStatus.NotFound, username, 0);

        // Link may refuse with Taken or Cooldown, but a released test viewer is still removed from
        // the roster either way.
        var outcome = Viewers.Link(viewer, lookup.User, _clock());
        var link = outcome.Current;
        if (link is not null)
            Race.RememberPhoto(link.UserId, liveEvent.AvatarUri);

        // El visitante de prueba que tenía esa cuenta sale del espacio.
        var testViewer = outcome.ReleasedTestViewer;
        if (testViewer is not null)
            Publish(Roster.Remove(testViewer, _clock()));

        // Only a successful link continues into Enter; Taken and Cooldown report the resolved name
        // instead of the typed one.
        return outcome.Status switch
        {
            RobloxLinkStatus.Taken => new RobloxChatOutcome(RobloxChatStatus.Taken, lookup.User.Name, 0),
            RobloxLinkStatus.Cooldown => new RobloxChatOutcome(RobloxChatStatus.Cooldown, lookup.User.Name, 0),
            _ => Enter(viewer, outcome.Current!),
        };
    }

    /// <summary>Entrada en el espacio. WAIT o Full es exito real: aviso al panel, nunca error rojo.</summary>
    private RobloxChatOutcome Enter(string viewer, RobloxViewerLink link)
    {
        // The roster records the join even in the bowling game, but there the change is not
        // published, so no spawn or despawn is queued.
        var join = Roster.Join(viewer, link.UserId, link.Name, _clock());

        // En la bolera registrarse no publica nada: el avatar aparece al soltar un zombi.
        if (IsBowlingActive)
            return new RobloxChatOutcome(RobloxChatStatus.Registered, link.Name, 0);

        Publish(join.Change);
        // Statuses not listed here map to Waiting, and the join position is passed back with every
        // status.
        var status = join.Status switch
        {
            RobloxJoinStatus.Entered => RobloxChatStatus.Entered,
            RobloxJoinStatus.AlreadyInside => RobloxChatStatus.AlreadyInside,
            RobloxJoinStatus.Full => RobloxChatStatus.Full,
            RobloxJoinStatus.KnockedOut => RobloxChatStatus.KnockedOut,
            _ => RobloxChatStatus.Waiting,
        };
        return new RobloxChatOutcome(status, link.Name, join.Position);
    }

    /// <summary>Un regalo canjeado. El acuse vuelve al panel por ack_received: DLG no inventa el estado.</summary>
    public GameDeliveryResult DeliverAction(AssignmentCommandItem command, NormalizedLiveEvent? liveEvent, int count = 1)
    {
        // Branches run in order: inactive, disconnected, viewer identification, bowling avatar
        // action, join command, priority, then any other action.
        if (!IsActive)
            return new GameDeliveryResult(false, false, null, "roblox_inactive",
                "Inicia sesión en SelvaLix para activar el puente con Roblox.");
        if (!Hub.Health().Connected)
            return new GameDeliveryResult(false, false, null, "roblox_not_connected",
                "Ningún servidor de Roblox está conectado a DLG.");

        // Without a live event the viewer key is empty, so no link is found or created and the
        // action can only target a random avatar.
        var viewer = liveEvent is null ? string.Empty : RobloxViewerRegistry.ViewerKey(liveEvent);
        var current = viewer.Length == 0 ? null : Viewers.Find(viewer);
        var viewerDisplayName = liveEvent is null ? null : ViewerDisplayName(liveEvent);
        var now = _clock();
        var isAvatarAction = AvatarActionKeys.Contains(command.Key);

        // Acciones de avatar sin registro previo: se enlaza una identidad genérica para que el avatar
        // pueda moverse en el espacio.
        if (current is null && isAvatarAction && viewer.Length > 0)
        {
            // The generic identity uses the viewer's display name, falling back to "Invitado".
            current = Viewers.LinkGeneric(viewer, viewerDisplayName ?? "Invitado", now);
        }

        if (current is not null)
            Race.RememberPhoto(current.UserId, liveEvent?.AvatarUri);

        // Regalo a la Bolera: el acuse de soltar un zombie lleva en su nombre al usuario.
        if (IsBowlingActive && isAvatarAction)
        {
            if (current is null)
                return new GameDeliveryResult(false, false, null, "viewer_unknown", "No se sabe quién envió el evento.");

            // Bowling joins the roster but publishes only despawns; the zombie drop below is what
            // makes the avatar appear.
            var dropJoin = Roster.Join(viewer, current.UserId, current.Name, now);
            PublishDespawns(dropJoin.Change);

            var dropEntry = Hub.Enqueue(new RobloxBridgeMessage("action", NewRequestId(),
                current.UserId, current.Name, command.Key, "own", viewerDisplayName));
            return new GameDeliveryResult(true, false, null, "queued",
                $"Zombi de {current.Name} enviado a Roblox (#{dropEntry.Sequence}).");
        }

        // Comandos de entrada al espacio.
        if (IsJoinAction(command.Key))
        {
            if (current is null)
                return new GameDeliveryResult(false, false, null, "viewer_unknown", "No se sabe quién envió el evento.");

            // Join commands queue no action of their own; any spawn comes from Publish, which is
            // why the result is "executed" and not "queued".
            var joined = Roster.Join(viewer, current.UserId, current.Name, now);
            Publish(joined.Change);
            var joinMessage = joined.Status switch
            {
                RobloxJoinStatus.Waiting or RobloxJoinStatus.AlreadyWaiting
                    => $"{current.Name} espera en la cola, puesto {joined.Position}.",
                RobloxJoinStatus.Full => IsBattleActive
                    ? $"{current.Name} no entra: la batalla está completa ({Roster.Capacity} luchadores)."
                    : $"{current.Name} no entra: la carrera está completa ({Roster.Capacity} coches).",
                RobloxJoinStatus.KnockedOut => current.Name + " ya cayó en esta batalla: entra en la siguiente.",
                _ => current.Name + " está en la pista.",
            };
            return new GameDeliveryResult(true, false, null, "executed", joinMessage);
        }

        // El Aura adelanta en la cola; a quien ya está dentro se le envía al avatar.
        if (string.Equals(command.Key, PriorityActionKey, StringComparison.Ordinal))
        {
            if (current is null)
                return new GameDeliveryResult(false, false, null, "viewer_unknown", "No se sabe quién envió el Aura.");

            // A waiting viewer is moved to the front of the queue and nothing is sent; in any
            // other case the Aura is sent as an action to the viewer's own avatar.
            var priority = Roster.Prioritize(viewer, current.UserId, current.Name, now);
            Publish(priority.Change);
            if (priority.Status == RobloxJoinStatus.Waiting)
                return new GameDeliveryResult(true, false, null, "executed", current.Name + " pasa al primer puesto de la cola.");

            Hub.Enqueue(new RobloxBridgeMessage("action", NewRequestId(), current.UserId, current.Name, command.Key, "own", viewerDisplayName));
            return new GameDeliveryResult(true, false, null, "queued", current.Name + " recibe el Aura.");
        }

        // Fuera de la bolera el remitente entra al espacio; en ella solo se renueva quien ya está dentro.
        if (current is not null && (!IsBowlingActive || isAvatarAction))
            Publish(Roster.Join(viewer, current.UserId, current.Name, now).Change);
        else if (current is not null && Roster.IsInside(viewer))
            Roster.Touch(viewer, now);
        // Outside bowling a linked sender joins the roster first; in bowling, non-avatar actions
        // only refresh someone already inside. The action targets the sender's own avatar only if
        // they are inside or knocked out; a waiting or refused sender's gift goes to a random
        // avatar with no user id.
        var actor = current is not null && (Roster.IsInside(viewer) || Roster.IsKnockedOut(viewer)) ? current : null;

        // Seconds is set only for the pairs action; Count is omitted for 1 or less and capped at
        // MaximumComboCount.
        var message = Hub.Enqueue(new RobloxBridgeMessage("action", NewRequestId(),
            actor?.UserId, actor?.Name, command.Key, actor is null ? "random" : "own", viewerDisplayName,
            Seconds: string.Equals(command.Key, PairsActionKey, StringComparison.Ordinal)
                ? Settings.PairsSeconds : null,
            Count: count <= 1 ? null : Math.Min(count, MaximumComboCount)));

        return new GameDeliveryResult(true, false, null, "queued",
            count > 1 ? $"Enviado a Roblox ×{count} (#{message.Sequence})." : $"Enviado a Roblox (#{message.Sequence}).");
    }

    /// <summary>
    /// Un combo de batalla reparte `total` unidades entre las armas canjeadas: cada unidad cae en un
    /// arma al azar.
    /// </summary>
    public static IReadOnlyList<(AssignmentCommandItem Command, int Count)> CollapseBattleCombo(
        IReadOnlyList<AssignmentCommandItem> commands, int total)
    {
        // Counting is by reference, so two equal-looking command objects are tallied separately;
        // results keep first-pick order. With total 3 over [A, B] and picks A, B, A the result is
        // [(A, 2), (B, 1)]. An empty list or a total of zero or less gives an empty result.
        var counts = new Dictionary<AssignmentCommandItem, int>(ReferenceEqualityComparer.Instance);
        var order = new List<AssignmentCommandItem>();
        for (var i = 0; i < total && commands.Count > 0; i++)
        {
            var picked = commands[Random.Shared.Next(commands.Count)];
            if (counts.TryAdd(picked, 1))
                order.Add(picked);
            else
                counts[picked]++;
        }

        return order.Select(command => (command, counts[command])).ToArray();
    }

    /// <summary>
    /// Ordinal comparison against the four join keys, one per game.
    /// </summary>
    public static bool IsJoinAction(string key) =>
        string.Equals(key, JoinActionKey, StringComparison.Ordinal) ||
        string.Equals(key, RaceJoinActionKey, StringComparison.Ordinal) ||
        string.Equals(key, BattleJoinActionKey, StringComparison.Ordinal) ||
        string.Equals(key, BowlingJoinActionKey, StringComparison.Ordinal);
    public static string ViewerDisplayName(NormalizedLiveEvent liveEvent)
    {
        var displayName = (liveEvent.DisplayName ?? string.Empty).Trim();
        if (displayName.Length > 0) return displayName;

        var handle = (liveEvent.UserHandle ?? string.Empty).Trim().TrimStart('@');
        return handle.Length > 0 ? "@" + handle : "Invitado";
    }

    /// <summary>Forma parejas en la Discoteca durante los segundos indicados.</summary>
    public GameDeliveryResult StartPairs(int seconds)
    {
        if (!IsActive)
            return new GameDeliveryResult(false, false, null, "roblox_inactive",
                "Inicia sesión en SelvaLix para activar el puente con Roblox.");
        if (!Hub.Health().Connected)
            return new GameDeliveryResult(false, false, null, "roblox_not_connected",
                "Abre la Discoteca en Roblox con «Abrir Roblox» para formar las parejas.");

        // The duration is clamped to 5–300 seconds, so 2 becomes 5 and 600 becomes 300.
        seconds = Math.Clamp(seconds, 5, 300);
        Hub.Enqueue(new RobloxBridgeMessage("action", NewRequestId(), null, null, PairsActionKey, "random",
            Seconds: seconds));
        return new GameDeliveryResult(true, false, null, "queued", $"Parejas en la Discoteca durante {seconds} s.");
    }

    /// <summary>
    /// Successful acks are ignored. Only spawn request ids are stored, so a failed spawn removes
    /// that viewer from the roster; any other failure is only reported as a diagnostic. Stored ids
    /// are not removed on success, only evicted by the limit in Publish.
    /// </summary>
    private void Hub_AckReceived(object? sender, RobloxAck ack)
    {
        if (ack.Succeeded)
            return;

        string? viewer;
        lock (_gate) _spawnRequests.TryGetValue(ack.RequestId, out viewer);
        if (viewer is not null)
            Publish(Roster.Remove(viewer, _clock())); // el aviso que no llegó no deja a nadie encerrado

        Diagnostic?.Invoke(this, $"Roblox ! {ack.RequestId} · {ack.Status} · {ack.Message}");
    }

    /// <summary>Solo las bajas: el avatar de la bolera aparece con la propia acción.</summary>
    private void PublishDespawns(RobloxRosterChange change)
    {
        // Queues a despawn for each removed member and ignores Spawned entirely.
        foreach (var despawned in change.Despawned)
            Hub.Enqueue(new RobloxBridgeMessage("despawn", NewRequestId(), despawned.UserId, despawned.Name, null, null));
    }

    /// <summary>Altas y bajas que salieron en vivo al espacio.</summary>
    private void Publish(RobloxRosterChange change)
    {
        // Despawns are queued before spawns. Each spawn is also added to the race or battle board
        // when that game is active, becomes the last entered member and has its request id
        // recorded for ack handling.
        foreach (var despawned in change.Despawned)
            Hub.Enqueue(new RobloxBridgeMessage("despawn", NewRequestId(), despawned.UserId, despawned.Name, null, null));

        var raceAdds = change.Spawned.Count > 0 && IsRaceActive;
        var battleAdds = change.Spawned.Count > 0 && IsBattleActive;
        foreach (var member in change.Spawned)
        {
            var message = Hub.Enqueue(new RobloxBridgeMessage("spawn", NewRequestId(), member.UserId, member.Name, null, null));
            if (raceAdds)
                Race.AddJoin(member.UserId, member.Name, _clock());
            if (battleAdds)
                Battle.AddJoin(member.UserId, member.Name, _clock());

            lock (_gate)
            {
                _lastEntered = member;
                _spawnRequests[message.RequestId] = member.Viewer;
                _spawnOrder.Enqueue(message.RequestId);
                // With the limit at 500, recording the 501st spawn id removes the oldest one from
                // both structures.
                while (_spawnOrder.Count > TrackedSpawnLimit)
                    _spawnRequests.Remove(_spawnOrder.Dequeue());
            }
        }
    }

    private static string NewRequestId() => Guid.NewGuid().ToString("D");

    /// <summary>Último estado recibido de la Carrera y cuándo llegó.</summary>
    public (JsonElement? State, DateTimeOffset ReceivedAt) LatestRaceState
    {
        get { lock (_gate) return (_raceState, _raceStateAt); }
    }

    public (JsonElement? State, DateTimeOffset ReceivedAt) LatestBattleState
    {
        get { lock (_gate) return (_battleState, _battleStateAt); }
    }

    /// <summary>Durante la pelea, libera el puesto de los caídos y devuelve el de los que reviven.</summary>
    private void ReleaseKnockedOut(JsonElement state)
    {
        // Acts only during the battle phase "pelea" with a fighters array. Each fighter needs a
        // boolean alive and a string roblox_user_id that parses as a long, otherwise it is
        // skipped. Alive fighters are revived and dead ones knocked out; a diagnostic appears only
        // when the roster returns a member.
        if (!IsBattleActive || state.ValueKind != JsonValueKind.Object ||
            !state.TryGetProperty("phase", out var phase) || phase.GetString() != "pelea" ||
            !state.TryGetProperty("fighters", out var fighters) || fighters.ValueKind != JsonValueKind.Array)
            return;

        foreach (var fighter in fighters.EnumerateArray())
        {
            if (fighter.ValueKind != JsonValueKind.Object || !fighter.TryGetProperty("alive", out var alive) ||
                alive.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                continue;
            if (!fighter.TryGetProperty("roblox_user_id", out var idElement) ||
                idElement.ValueKind != JsonValueKind.String || !long.TryParse(idElement.GetString(),
                    System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out var id))
                continue;

            if (alive.ValueKind == JsonValueKind.True)
            {
                var revived = Roster.Revive(id);
                if (revived is not null)
                    Diagnostic?.Invoke(this, $"Roblox ⚔ {revived.Name} revive ({Roster.InsideCount} de {Roster.Capacity}).");
            }
            else
            {
                var dead = Roster.KnockOut(id);
                if (dead is not null)
                    Diagnostic?.Invoke(this, $"Roblox ⚔ {dead.Name} eliminado: su puesto queda libre ({Roster.InsideCount} de {Roster.Capacity}).");
            }
        }
    }

    // ---------------- Pódium y marcador ----------------

    public void RecordRaceState(JsonElement state)
    {
        var now = _clock();
        lock (_gate)
        {
            // The element is cloned so it stays usable after the caller's JSON document is
            // disposed.
            _raceState = state.Clone();
            _raceStateAt = now;
        }

        // The board ingests the state outside the lock, using the same timestamp stored above.
        Race.Ingest(state, now);
    }

    /// <summary>Guarda el resultado de una carrera y suma la victoria al ganador.</summary>
    public bool RecordRaceResult(RobloxRaceResult result)
    {
        // Null entries and places of zero or less are dropped and the rest sorted by place; if
        // nothing is left the result is rejected without being stored.
        var results = (result.Results ?? [])
            .Where(entry => entry is not null && entry.Place > 0)
            .OrderBy(entry => entry.Place)
            .ToArray();
        if (results.Length == 0)
            return false;

        result = result with { Results = results };
        lock (_gate)
        {
            // Only a repeat of the most recently stored race number is rejected, and only when it
            // is positive: races 4, 4 store one result, while race 0 is always stored.
            if (_raceResults.Count > 0 && _raceResults[^1].Race == result.Race && result.Race > 0)
                return false;

            _raceResults.Add(result);
            // History is kept to 20 entries by removing the oldest.
            if (_raceResults.Count > KeptRaceResults)
                _raceResults.RemoveAt(0);

            // El marcador solo cobra a quien ganó con tiempo y con identidad de Roblox.
            var first = results[0];
            // A win counts only when the first place has both a time and a user id; the stored
            // name is refreshed each time, with "Invitado" for a blank name.
            if (first.Time is not null && first.UserId is { } id)
            {
                var name = string.IsNullOrWhiteSpace(first.Name) ? "Invitado" : first.Name;
                _raceWins[id] = _raceWins.TryGetValue(id, out var wins)
                    ? wins with { Name = name, Wins = wins.Wins + 1 }
                    : new RobloxRaceWins(id, name, 1);
            }
        }

        // The board update and the RaceFinished event run outside the lock.
        Race.RecordResult(result, _clock());
        RaceFinished?.Invoke(this, result);
        return true;
    }

    /// <summary>
    /// Returns a copy taken under the lock, oldest result first.
    /// </summary>
    public IReadOnlyList<RobloxRaceResult> RaceResults { get { lock (_gate) return _raceResults.ToArray(); } }

    /// <summary>Marcador de victorias en carrera de esta sesión.</summary>
    public IReadOnlyList<RobloxRaceWins> RaceWins()
    {
        // Sorted by wins, highest first, then by name without regard to case.
        lock (_gate)
            return _raceWins.Values
                .OrderByDescending(wins => wins.Wins)
                .ThenBy(wins => wins.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
    }

    /// <summary>
    /// The state is cloned and timestamped, then ingested by the battle board, and only then used
    /// to free or restore seats of knocked-out or revived fighters.
    /// </summary>
    public void RecordBattleState(JsonElement state)
{
    var now = _clock();
    lock (_gate)
    {
        _battleState = state.Clone();
        _battleStateAt = now;
    }

    Battle.Ingest(state, now);
    ReleaseKnockedOut(state);
}

    /// <summary>Guarda el resultado de una batalla y suma la victoria al ganador.</summary>
    public bool RecordBattleResult(RobloxBattleResult result)
    {
        // Same filtering as race results: nulls and places of zero or less removed, ascending
        // order, and an empty list is rejected.
        var results = (result.Results ?? [])
            .Where(entry => entry is not null && entry.Place > 0)
            .OrderBy(entry => entry.Place)
            .ToArray();
        if (results.Length == 0)
            return false;

        result = result with { Results = results };
        RobloxBattleResultEntry winner;
        lock (_gate)
        {
            // El mismo número de batalla repetido no vuelve a contar.
            if (result.Battle > 0 && result.Battle == _lastBattleResult)
                return false;
            // The last battle number is stored even when it is 0. Only an immediately repeated
            // positive number is rejected: 7, 7 rejects the second, while 7, 8, 7 counts all
            // three.
            _lastBattleResult = result.Battle;

            winner = results[0];
            // Unlike races, a battle win needs only a user id, no time.
            if (winner.UserId is { } id)
            {
                var name = string.IsNullOrWhiteSpace(winner.Name) ? "Invitado" : winner.Name;
                _battleWins[id] = _battleWins.TryGetValue(id, out var wins)
                    ? wins with { Name = name, Wins = wins.Wins + 1 }
                    : new RobloxRaceWins(id, name, 1);
            }
        }

        Battle.RecordResult(result, _clock());
        return true;
    }

    public IReadOnlyList<RobloxRaceWins> BattleWins()
    {
        lock (_gate)
            return _battleWins.Values
                .OrderByDescending(wins => wins.Wins)
                .ThenBy(wins => wins.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
    }

    /// <summary>
    /// A missing or unreadable file counts as absent. If normalizing changes the stored settings,
    /// or the token is empty, the file is rewritten; an empty token is replaced with a new one
    /// first. Settings that are already valid are returned without writing.
    /// </summary>
    private static RobloxBridgeSettings LoadSettings(string folder)
    {
        var path = Path.Combine(folder, SettingsFileName);
        RobloxBridgeSettings? stored = null;
        try
        {
            if (File.Exists(path))
                stored = JsonSerializer.Deserialize<RobloxBridgeSettings>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Un archivo ilegible vale como si no existiera.
        }

        var settings = (stored ?? RobloxBridgeSettings.Inactive).Normalized();
        if (settings.Token.Length > 0 && stored is not null && settings == stored)
            return settings;

        if (settings.Token.Length == 0)
            settings = settings with { Token = RobloxSessionHub.NewToken() };
        SaveSettings(folder, settings);
        return settings;
    }

    private static void SaveSettings(string folder, RobloxBridgeSettings settings) =>
        SaveJson(folder, SettingsFileName, settings);

    /// <summary>Writes one of the bridge's files (settings, race records, viewer links) in the account folder.</summary>
    internal static void SaveJson<T>(string folder, string fileName, T value)
    {
        try
        {
            // The folder is created if needed, so saving works on a fresh account folder.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            // Writing to a .tmp file and then moving it over the target means a failed write never
            // leaves a half-written file.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, JsonOptions));
            // The move overwrites the existing file.
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin disco escribible los datos siguen valiendo en memoria.
        }
    }

    /// <summary>
    /// Unsubscribes from the hub and disposes the lookup service only when this bridge created it;
    /// the hub is left alone.
    /// </summary>
    public void Dispose()
    {
        Hub.AckReceived -= Hub_AckReceived;
        if (_ownsLookup)
            Lookup.Dispose();
    }
}

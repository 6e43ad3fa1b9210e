/*
 * Loads gift and game-action catalogs from JSON files under the app's Catalogs folder and turns
 * each entry into a display item with an optional icon path. Gifts come through
 * LoadGiftsForActivePlatform, which uses a Kick source or the TikTok JSON file. Game catalogs are
 * chosen by a game key and built by per-game loaders. Both kinds of result are cached in static
 * fields guarded by locks, so every instance shares them, and ClearGameCache makes one game reload
 * on its next request. Icon lookups probe fixed folders and return a path only when the PNG
 * exists, otherwise null.
 */
using System.IO;
using System.Linq;
using SyreMex.App.ViewModels;
using System.Text.Json;
using SyreMex.Core.Games;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public sealed class CatalogService
{
    /// <summary>
    /// Case-insensitive matching lets lower-case JSON field names bind to the PascalCase properties
    /// of ActionCatalogRecord.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly object GiftCacheSync = new();
    /// <summary>
    /// Null until the first LoadGifts call, then kept for the life of the process; no member in
    /// this class resets it.
    /// </summary>
    private static IReadOnlyList<GiftCatalogItem>? GiftCache;
    private static readonly object GameCacheSync = new();
    /// <summary>
    /// Keys ignore case, so "BBR2" and "bbr2" share one cached list.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<GameCatalogItem>> GameCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These plant keys are skipped when the PvZ catalog is built, and only an exact,
    /// case-sensitive match counts.
    /// </summary>
    private static readonly HashSet<string> PvZInternalPlantTypes = new(StringComparer.Ordinal)
    {
        "plant_type_247", "plant_type_257", "plant_type_258", "plant_type_259", "plant_type_260"
    };

    /// <summary>
    /// On any platform other than Kick, gifts are read from the TikTok JSON file through the shared
    /// gift cache.
    /// </summary>
    public static IReadOnlyList<GiftCatalogItem> LoadGiftsForActivePlatform() =>
        ActiveLivePlatform.Current == LivePlatform.Kick
            ? new KickGiftCatalogService().AsCatalogItems()
            : new CatalogService().LoadGifts();

    public IReadOnlyList<GiftCatalogItem> LoadGifts()
    {
        // The file read and parse happen inside the lock, so callers racing on the first load
        // parse the file once and all receive the same array.
        lock (GiftCacheSync)
        {
            if (GiftCache is not null)
            {
                return GiftCache;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(CatalogPath("tiktok_gifts.json")));
            // Each top-level property name is the gift id. "gift_name" must be present, and a null
            // value falls back to the id. A missing "diamond_count" gives 0 coins. Items sort by
            // coins ascending and then by name, so gifts of 5, 1 and 1 coins come out as the two
            // 1-coin gifts in alphabetical order, then the 5-coin gift.
            GiftCache = document.RootElement.EnumerateObject()
                .Select(property => new GiftCatalogItem(
                    property.Name,
                    property.Value.GetProperty("gift_name").GetString() ?? property.Name,
                    property.Value.TryGetProperty("diamond_count", out var coins) ? coins.GetInt32() : 0,
                    GiftImagePath(property.Name)))
                .OrderBy(item => item.Coins)
                .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            return GiftCache;
        }
    }

    public IReadOnlyList<GameCatalogItem> LoadGameCatalog(string gameKey)
    {
        lock (GameCacheSync)
        {
            if (GameCache.TryGetValue(gameKey, out var cached))
            {
                return cached;
            }

            // An unknown key throws NotSupportedException before anything is stored, so a failed
            // lookup leaves the cache unchanged.
            var loaded = gameKey.ToLowerInvariant() switch
            {
                "pvz_fusion" => LoadPvZCatalog(),
                "mario_kart" => LoadActionCatalog("mario_kart_actions.json", MarioKartIconPath),
                "bbr2" => LoadActionCatalog("bbr2_actions.json", BBR2IconPath),
                "crash_bandicoot" => LoadActionCatalog("crash_actions.json", CrashIconPath),
                "mario_strikers" => LoadActionCatalog("mario_strikers_actions.json", StrikersIconPath),
                "roblox_parque" => LoadRobloxParkCatalog(),
                "roblox_carrera" => LoadActionCatalog("roblox_carrera_actions.json", RobloxRaceIconPath),
                "roblox_batalla" => LoadActionCatalog("roblox_batalla_actions.json", RobloxBattleIconPath),
                "roblox_bolera" => LoadActionCatalog("roblox_bolera_actions.json", RobloxBowlingIconPath),
                "camionlive" => LoadActionCatalog("camionlive_actions.json", CamionLiveIconPath),
                "asediolive" => LoadActionCatalog("asediolive_actions.json", AsedioLiveIconPath),
                _ => throw new NotSupportedException($"El juego '{gameKey}' no tiene un catálogo compatible.")
            };
            // The list is stored under the caller's spelling of the key, which the
            // case-insensitive dictionary also matches in other casings.
            GameCache[gameKey] = loaded;
            return loaded;
        }
    }

    /// <summary>
    /// Every record is expected to carry a Category, because it is read without a null check.
    /// Categories starting with "Objeto" get the diamond glyph and all others get the lightning
    /// glyph. A record without Availability becomes "available".
    /// </summary>
    private static IReadOnlyList<GameCatalogItem> LoadActionCatalog(
        string fileName,
        Func<string, string?> iconPath) =>
        JsonSerializer.Deserialize<List<ActionCatalogRecord>>(
                File.ReadAllText(CatalogPath(fileName)),
                JsonOptions)!
            .Select(item => new GameCatalogItem(
                item.Key, item.Name, item.Category, item.InternalId,
                item.Category.StartsWith("Objeto", StringComparison.Ordinal) ? "◆" : "⚡",
                iconPath(item.Key),
                item.Availability ?? "available"))
            .ToArray();

    /// <summary>
    /// Optional supplier of the current song list. When it is unset or returns null, the park
    /// catalog uses RobloxMusicSnapshot.Defaults.Events.
    /// </summary>
    public static Func<IReadOnlyList<RobloxTrack>>? RobloxEventSongs { get; set; }

    private static IReadOnlyList<GameCatalogItem> LoadRobloxParkCatalog()
    {
        var actions = LoadActionCatalog("roblox_parque_actions.json", RobloxParkIconPath).ToList();
        // Songs without an ActionKey are dropped. Each remaining song becomes a "Música" item with
        // no internal id.
        var songs = (RobloxEventSongs?.Invoke() ?? RobloxMusicSnapshot.Defaults.Events)
            .Where(song => !string.IsNullOrWhiteSpace(song.ActionKey))
            .Select(song => new GameCatalogItem(song.ActionKey!,
                song.CatalogName, "Música", null, "♫", RobloxParkIconPath(song.ActionKey!), "available"));
        // Songs go in just before the first "Discoteca" action, or at the end if there is none.
        // For example, actions [A, B, Disco1] become [A, B, songs…, Disco1].
        var firstAction = actions.FindIndex(action => action.Category == "Discoteca");
        actions.InsertRange(firstAction < 0 ? actions.Count : firstAction, songs);
        return actions;
    }

    /// <summary>
    /// Looks only in the bundled folder, not at the rendered song icons that RobloxParkIconPath
    /// also accepts.
    /// </summary>
    public static bool HasBundledRobloxParkIcon(string key) =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "Catalogs", "roblox_parque_icons", $"{key}.png"));

    /// <summary>
    /// The next LoadGameCatalog call for this key reads the files again. For the park catalog, that
    /// call also asks RobloxEventSongs for the songs again.
    /// </summary>
    public static void ClearGameCache(string gameKey)
    {
        lock (GameCacheSync)
        {
            GameCache.Remove(gameKey);
        }
    }

    /// <summary>
    /// Returns the first hit in a fixed folder order, so a key that exists in two folders resolves
    /// to the earlier one. Gift icons are not searched here.
    /// </summary>
    public static string? ResolveGameIconPath(string key) =>
        PvZIconPath(key) ??
        MarioKartIconPath(key) ??
        BBR2IconPath(key) ??
        CrashIconPath(key) ??
        StrikersIconPath(key) ??
        RobloxRaceIconPath(key) ??
        RobloxBattleIconPath(key) ??
        RobloxBowlingIconPath(key) ??
        RobloxParkIconPath(key) ??
        CamionLiveIconPath(key) ??
        AsedioLiveIconPath(key);

    public static string? ResolveGiftIconPath(string giftId) => GiftImagePath(giftId);

    /// <summary>
    /// Builds the list as plants, then zombies, then three fixed commands. A missing "key",
    /// "internal_name" or "internal_id" makes GetProperty throw.
    /// </summary>
    static IReadOnlyList<GameCatalogItem> LoadPvZCatalog()
    {
        using var plants = JsonDocument.Parse(File.ReadAllText(CatalogPath("pvz_plants.json")));
        using var zombies = JsonDocument.Parse(File.ReadAllText(CatalogPath("pvz_zombies.json")));

        var items = new List<GameCatalogItem>();
        foreach (var plant in plants.RootElement.GetProperty("plants").EnumerateArray())
        {
            var id = plant.GetProperty("key").GetString()!;
            // Leaves out the internal plant types listed in PvZInternalPlantTypes.
            if (PvZInternalPlantTypes.Contains(id))
            {
                continue;
            }
            items.Add(new(id,
                plant.GetProperty("internal_name").GetString()!,
                "Planta",
                plant.GetProperty("internal_id").GetInt32(), "♣",
                PvZIconPath(id), "available"));
        }

        foreach (var zombie in zombies.RootElement.GetProperty("zombies").EnumerateArray())
        {
            items.Add(new(zombie.GetProperty("key").GetString()!,
                zombie.GetProperty("internal_name").GetString()!,
                "Zombi",
                zombie.GetProperty("internal_id").GetInt32(), "♟",
                PvZIconPath(zombie.GetProperty("key").GetString()!), "available"));
        }

        // The commands are built in code, not read from the JSON files. The sun command has no
        // image, while the two mower commands use the PvZ icon lookup.
        items.Add(new("pvz_add_sun_25", "Añadir 25 soles", "Comando",
            null, "☀", null, "available"));
        items.Add(new("pvz_restore_mowers", "Restaurar podadoras", "Comando",
            null, "♜", PvZIconPath("pvz_restore_mowers"), "available"));
        items.Add(new("pvz_remove_mowers", "Quitar podadoras", "Comando",
            null, "✕", PvZIconPath("pvz_remove_mowers"), "available"));

        return items;
    }

    /// <summary>
    /// Every catalog path is relative to the application's base directory, not the current working
    /// directory.
    /// </summary>
    static string CatalogPath(string name) => Path.Combine(AppContext.BaseDirectory, "Catalogs", name);
    static string? GiftImagePath(string giftId)
    {
        // The gift id is used directly as the file name, and null is returned when no bundled PNG
        // exists.
        var path = Path.Combine(AppContext.BaseDirectory, "Catalogs", "gift_icons", $"{giftId}.png");
        return File.Exists(path) ? path : null;
    }
    /// <summary>Prioridad: actualización explícita → imagen empaquetada → ninguna.</summary>
    static string? PvZIconPath(string key)
    {
        var overridePath = Path.Combine(PvZAlmanacIconService.OverrideDirectory, $"{key}.png");
        if (File.Exists(overridePath))
        {
            return overridePath;
        }
        var bundled = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "pvz_entity_icons", $"{key}.png");
        return File.Exists(bundled) ? bundled : null;
    }
    static string? MarioKartIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "mario_kart_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }
    static string? BBR2IconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "bbr2_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }
    static string? CrashIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "crash_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }
    static string? StrikersIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "mario_strikers_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }
    static string? RobloxParkIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "roblox_parque_icons", $"{key}.png");
        if (File.Exists(path))
        {
            return path;
        }
        // Falls back to the icon rendered for a song, which covers the song items inserted into
        // the park catalog.
        var generatedTrackPath = RobloxSongIconRenderer.PathFor(key);
        return File.Exists(generatedTrackPath) ? generatedTrackPath : null;
    }
    static string? RobloxRaceIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "roblox_carrera_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }
    static string? RobloxBattleIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Catalogs", "roblox_batalla_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }
    static string? RobloxBowlingIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Catalogs", "roblox_bolera_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }
    static string? CamionLiveIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "camionlive_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }

    static string? AsedioLiveIconPath(string key)
    {
        var path = Path.Combine(AppContext.BaseDirectory,
            "Catalogs", "asediolive_icons", $"{key}.png");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// JSON shape of one entry in the *_actions.json files. InternalId and Availability may be
    /// absent.
    /// </summary>
    private sealed record ActionCatalogRecord(
        string Key,
        string Name,
        string Category,
        int? InternalId,
        string? Availability = null);
}

public sealed record GameCatalogItem(
    string Key,
    string Name,
    string Category,
    int? InternalId,
    string Icon,
    string? ImagePath,
    string Availability = "available")
{
    /// <summary>
    /// Any Availability other than "available" (ignoring case) makes the item non-selectable.
    /// </summary>
    public bool IsSelectable => string.Equals(Availability, "available", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With Category "Planta" and InternalId 7 this gives "Planta · ID 007". Without an id it is
    /// just the category. A non-selectable item always shows the fixed unavailable text.
    /// </summary>
    public string Summary => IsSelectable
        ? InternalId is { } id ? $"{Category} · ID {id:D3}" : Category
        : "En investigación · no disponible";
}

/// <summary>
/// Pairs a list of challenge assignments with the color string used for their title.
/// </summary>
public sealed record ChallengeAlertSet(
    IReadOnlyList<AssignmentListItem> Challenges,
    string TitleColor);

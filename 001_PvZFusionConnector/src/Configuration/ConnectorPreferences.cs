/*
 * Defines the action keys the connector recognises and how they are grouped, along with the server
 * settings loaded at startup. Catalog membership combines four fixed plant keys with whatever
 * EntityCatalog accepts. The armed-allowed checks repeat the explicit catalog checks but take a
 * nullable key. Only the port is read from the environment; queue capacity, request rate and body
 * cap are fixed.
 */
namespace PvZFusionConnector.Configuration;

public static class ActionCatalog {
    public const string CatalogPlantPrefix = "pvz_spawn_catalog_";
    public const string CatalogZombiePrefix = "pvz_spawn_catalog_";
    public const string AddSun25 = "pvz_add_sun_25";
    public const string RestoreMowers = "pvz_restore_mowers";
    public const string RemoveMowers = "pvz_remove_mowers";
    public const string SpawnBasicPlant = "pvz_spawn_basic_plant";
    public const string SpawnBasicZombie = "pvz_spawn_basic_zombie";
    public const string SpawnSunflower = "pvz_spawn_sunflower";
    public const string SpawnCherryBomb = "pvz_spawn_cherry_bomb";
    public const string SpawnWallNut = "pvz_spawn_wall_nut";
    public const string SpawnPotatoMine = "pvz_spawn_potato_mine";

    /// <summary>
    /// True for the sun key, either mower key, the basic plant and zombie keys, and any explicit
    /// catalog plant or zombie key.
    /// </summary>
    public static bool Contains(string itemKey) => string.Equals(itemKey, AddSun25, StringComparison.Ordinal)
        || IsMowerAction(itemKey)
        || string.Equals(itemKey, SpawnBasicPlant, StringComparison.Ordinal)
        || string.Equals(itemKey, SpawnBasicZombie, StringComparison.Ordinal)
        || IsExplicitCatalogPlant(itemKey)
        || IsExplicitCatalogZombie(itemKey);

    public static bool IsExplicitCatalogPlant(string itemKey) => string.Equals(itemKey, SpawnSunflower, StringComparison.Ordinal)
        || string.Equals(itemKey, SpawnCherryBomb, StringComparison.Ordinal)
        || string.Equals(itemKey, SpawnWallNut, StringComparison.Ordinal)
        || string.Equals(itemKey, SpawnPotatoMine, StringComparison.Ordinal)
        || EntityCatalog.IsCatalogPlantAction(itemKey);

    /// <summary>
    /// The validated-only groups are the catalog plants, the catalog zombies and the mower actions,
    /// which are the groups the arm endpoint can arm; the sun and basic spawn keys are not among
    /// them.
    /// </summary>
    public static bool IsValidatedOnly(string itemKey) => IsExplicitCatalogPlant(itemKey) || IsExplicitCatalogZombie(itemKey) || IsMowerAction(itemKey);
    public static bool IsMowerAction(string itemKey) => string.Equals(itemKey, RestoreMowers, StringComparison.Ordinal) || string.Equals(itemKey, RemoveMowers, StringComparison.Ordinal);
    public static bool IsExplicitCatalogZombie(string itemKey) => EntityCatalog.IsCatalogZombieAction(itemKey);
    /// <summary>
    /// The arm handler uses these nullable forms because the action it deserialises may be missing;
    /// string.Equals with a null key returns false.
    /// </summary>
    public static bool IsArmedCatalogPlantAllowed(string? itemKey) => string.Equals(itemKey, SpawnSunflower, StringComparison.Ordinal)
        || string.Equals(itemKey, SpawnCherryBomb, StringComparison.Ordinal)
        || string.Equals(itemKey, SpawnWallNut, StringComparison.Ordinal)
        || string.Equals(itemKey, SpawnPotatoMine, StringComparison.Ordinal)
        || EntityCatalog.IsCatalogPlantAction(itemKey);
    public static bool IsArmedCatalogZombieAllowed(string? itemKey) => EntityCatalog.IsCatalogZombieAction(itemKey);
}

/// <summary>
/// Port varies by environment, while QueueCapacity 32, RequestsPerSecond 10 and MaxBodyBytes 4096
/// are fixed in Load.
/// </summary>
public sealed record ConnectorPreferences(
    int Port,
    int QueueCapacity,
    int RequestsPerSecond,
    int MaxBodyBytes) {
    public const int DefaultPort = 5010;

    public static ConnectorPreferences Load() {
        // For example, PVZ_FUSION_CONNECTOR_PORT=8080 gives 8080, while 80, 70000 or non-numeric
        // text all fall back to 5010.
        int port = ReadBoundedInt("PVZ_FUSION_CONNECTOR_PORT", DefaultPort, 1024, 65535);
        return new ConnectorPreferences(
            Port: port,
            QueueCapacity: 32,
            RequestsPerSecond: 10,
            MaxBodyBytes: 4096);
    }

    private static int ReadBoundedInt(string name, int fallback, int minimum, int maximum) {
        // An unset variable gives null, which TryParse rejects, so the fallback is used; both
        // bounds are inclusive.
        string? raw = Environment.GetEnvironmentVariable(name);
        return
            int.TryParse(raw, out int value) &&
            value >= minimum &&
            value <= maximum
                ? value
                : fallback;
    }
}

/*
 * Maps spawn action keys to the game's plant and zombie type ids. The four named plant keys have
 * fixed ids; catalog keys carry the id themselves, as the app sends them:
 * pvz_spawn_catalog_plant_type_{id} and pvz_spawn_catalog_zombie_type_{id}.
 */
namespace PvZFusionConnector.Configuration;

public static class EntityCatalog {
    private const string PlantKeyPrefix = ActionCatalog.CatalogPlantPrefix + "plant_type_";
    private const string ZombieKeyPrefix = ActionCatalog.CatalogZombiePrefix + "zombie_type_";

    private static readonly Dictionary<string, int> NamedPlants = new(StringComparer.Ordinal) {
        [ActionCatalog.SpawnSunflower] = 1,
        [ActionCatalog.SpawnCherryBomb] = 2,
        [ActionCatalog.SpawnWallNut] = 3,
        [ActionCatalog.SpawnPotatoMine] = 4
    };

    public static bool IsCatalogPlantAction(string? itemKey) => TryParseId(itemKey, PlantKeyPrefix, out _);
    public static bool IsCatalogZombieAction(string? itemKey) => TryParseId(itemKey, ZombieKeyPrefix, out _);

    public static bool TryResolveExplicitPlant(string? itemKey, out int plantType) =>
        itemKey is not null && NamedPlants.TryGetValue(itemKey, out plantType) || TryParseId(itemKey, PlantKeyPrefix, out plantType);

    public static bool TryResolveExplicitZombie(string? itemKey, out int zombieType) => TryParseId(itemKey, ZombieKeyPrefix, out zombieType);

    private static bool TryParseId(string? itemKey, string prefix, out int id) {
        id = -1;
        return itemKey is not null &&
            itemKey.StartsWith(prefix, StringComparison.Ordinal) &&
            int.TryParse(itemKey.AsSpan(prefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out id);
    }
}

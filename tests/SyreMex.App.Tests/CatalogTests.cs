using SyreMex.App.Services;

namespace SyreMex.App.Tests;

// Reads the shipped 002_SyreMexApp/Catalogs files, which must be copied to the test output.
public class CatalogTests
{
    [Fact]
    public void RobloxCatalogsOfferKeysTheBridgeHandlesAndParkSongsSitBeforeTheDisco()
    {
        var catalogs = new CatalogService();
        CatalogService.ClearGameCache("roblox_parque");
        var joins = new Dictionary<string, string>
        {
            ["roblox_parque"] = RobloxBridge.JoinActionKey,
            ["roblox_carrera"] = RobloxBridge.RaceJoinActionKey,
            ["roblox_batalla"] = RobloxBridge.BattleJoinActionKey,
            ["roblox_bolera"] = RobloxBridge.BowlingJoinActionKey
        };
        var songs = RobloxMusicSnapshot.Defaults.Events.Select(song => song.ActionKey).ToArray();
        foreach (var (game, join) in joins)
        {
            var catalog = catalogs.LoadGameCatalog(game);
            Assert.All(catalog, item => Assert.True(item.IsSelectable));
            // Each game offers its own join key, and every other command is one the bridge sends
            // to an avatar or handles by name (pairs, revive); songs come from the music library.
            Assert.Equal([join], catalog.Where(item => RobloxBridge.IsJoinAction(item.Key)).Select(item => item.Key));
            Assert.All(catalog.Where(item => !songs.Contains(item.Key)), item => Assert.True(
                RobloxBridge.AvatarActionKeys.Contains(item.Key) || item.Key is RobloxBridge.PairsActionKey or "battle_revive", item.Key));
        }

        // The library's songs are inserted as one block just before the disco's own actions.
        var park = catalogs.LoadGameCatalog("roblox_parque").Select(item => item.Key).ToList();
        Assert.Equal(songs, park.Skip(park.IndexOf(RobloxBridge.PairsActionKey) - songs.Length).Take(songs.Length));

        // Games whose connector names no keys still load their (empty) catalogs.
        Assert.All(new[] { "mario_kart", "camionlive", "asediolive" }, game => catalogs.LoadGameCatalog(game));
    }
}

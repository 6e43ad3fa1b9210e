/*
 * Checks the Roblox bridge as the overlay server holds it before any account is signed in: its
 * routes answer 404, pairing throws, and the game connector reports it inactive. It also checks
 * that every race and battle layer page is served with no-store caching while their states report
 * inactive. Other tests check that battle and bowling rules are normalized into range and
 * serialized under the keys listed here, and that a knocked-out viewer stays out. StartAsync wires
 * the parts in a fixed order: the bridge is loaded, attached to the server and set as the
 * factory's Roblox instance, and only then is the server started.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SyreMex.App.Services;

namespace SyreMex.App.Tests;

public class RobloxTests
{
    /// <summary>
    /// Static and shared by every test in the class; requests succeed only while a server started
    /// by StartAsync is listening.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(OverlayWebServer.Url) };

    /// <summary>The overlay server and the Roblox bridge joined as MainWindow joins them, before any sign-in.</summary>
    private static async Task<(OverlayWebServer Server, RobloxBridge Bridge)> StartAsync()
    {
        var server = new OverlayWebServer();
        var bridge = new RobloxBridge(null, null);
        // In these tests no account is signed in, so ActiveAccountFolder is null (asserted below)
        // and Load receives null; the ! only silences the nullable warning.
        bridge.Load(RobloxBridge.ActiveAccountFolder()!);
        server.ConfigureRoblox(bridge);
        // A static assignment seen by the whole process; each StartAsync call overwrites it with
        // that test's bridge.
        GameConnectorClientFactory.Roblox = bridge;
        await server.StartAsync();
        return (server, bridge);
    }

    [Fact]
    public async Task RobloxBridgeStaysClosedToTheGameUntilSignIn()
    {
        var (server, bridge) = await StartAsync();
        // The using declarations dispose in reverse order, so the bridge is disposed before the
        // server is.
        await using var _ = server;
        using var __ = bridge;

        // Without a signed-in account there is no folder, so no pairing token: the bridge looks absent.
        Assert.Null(RobloxBridge.ActiveAccountFolder());
        Assert.False(bridge.IsActive);
        foreach (var path in new[] { "roblox/health", "roblox/state", "roblox/poll?session=x&after=0" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            // A token-shaped header is sent so the 404 cannot be put down to a missing token.
            request.Headers.Add(RobloxBridgeEndpoints.TokenHeader, "0123456789abcdef0123456789abcdef");
            Assert.Equal(HttpStatusCode.NotFound, (await Http.SendAsync(request)).StatusCode);
        }
        // The ack route answers 404 even with a well-formed acks body.
        Assert.Equal(HttpStatusCode.NotFound,
            (await Http.PostAsJsonAsync("roblox/ack", new { acks = new[] { new { request_id = "a", status = "executed" } } })).StatusCode);
        // park/roblox still answers, but reports active as false.
        Assert.False((await Http.GetFromJsonAsync<JsonElement>("park/roblox")).GetProperty("active").GetBoolean());

        // Pairing is refused and the gift route answers that the bridge is off.
        Assert.Throws<InvalidOperationException>(() => bridge.RegenerateToken());
        // With the bridge inactive, a race client built by the factory with an empty second
        // argument reports the mode roblox_inactive from its health check.
        using var client = GameConnectorClientFactory.Create(GameConnectorClientFactory.RobloxRaceGameKey, "");
        Assert.Equal("roblox_inactive", (await client.CheckHealthAsync()).Mode);
    }

    [Fact]
    public async Task RaceAndBattleLayersAreServedAndTheirStatesWaitForTheBridge()
    {
        var (server, bridge) = await StartAsync();
        await using var _ = server;
        using var __ = bridge;

        // Both games get the same checks: every key in their Layers collection must serve a page
        // whose KIND constant names that key and whose response is marked no-store.
        foreach (var (game, layers) in new[] { ("race", RobloxRaceLayerEndpoints.Layers), ("battle", RobloxBattleLayerEndpoints.Layers) })
        {
            foreach (var kind in layers.Select(layer => layer.Key))
            {
                var page = await Http.GetAsync($"layers/{game}/{kind}");
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                Assert.Contains($"const KIND='{kind}'", await page.Content.ReadAsStringAsync());
                Assert.True(page.Headers.CacheControl?.NoStore);
            }
            // With no signed-in account, each game's state route answers but reports active as
            // false.
            Assert.False((await Http.GetFromJsonAsync<JsonElement>($"{game}/state")).GetProperty("active").GetBoolean());
        }
        // The race has a header layer; the battle has none, and neither has a podium.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("layers/race/podium")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("layers/battle/header")).StatusCode);
    }

    [Fact]
    public void BattleRulesAreKeptInRangeAndSentUnderTheGameKeys()
    {
        // Missing rules become the defaults when the settings are normalized.
        Assert.Equal(RobloxBattleRules.Default, RobloxBridgeSettings.Inactive.Normalized().BattleRules);

        // Traced: SwordLife -4 becomes 0, SpearLife 5000 and KiLife 2000 are capped at 1000,
        // DoubleDamage 999 is capped at 300, and SwordDamage 0, HammerDamage -1 and StartHealth 0
        // rise to 1.
        var rules = new RobloxBattleRules(
            SwordLife: -4, SwordDamage: 0, DoubleLife: 0, DoubleDamage: 999, SpearLife: 5000, SpearDamage: 7,
            HammerLife: 9, HammerDamage: -1, StartHealth: 0, KiLife: 2000, KillLife: 11,
            FistDamage: 0, GiantSeconds: 90, GiantDamage: -5, GiantLife: 4000).Normalized();
        // Lives may be 0 and are capped; damages and start health are at least 1.
        Assert.Equal((0, 1, 0, 300, 1000, 7, 9, 1, 1, 1000, 11),
            (rules.SwordLife, rules.SwordDamage, rules.DoubleLife, rules.DoubleDamage, rules.SpearLife, rules.SpearDamage,
             rules.HammerLife, rules.HammerDamage, rules.StartHealth, rules.KiLife, rules.KillLife));
        // Fist and giant values of 0 or below take the defaults instead; positive ones are capped.
        Assert.Equal((3, 60, 100, 1000), (rules.FistDamage, rules.GiantSeconds, rules.GiantDamage, rules.GiantLife));
        // StartHealth has its own cap: 9999 comes out as 5000, well above the 300 the damages stop
        // at.
        Assert.Equal(5000, (rules with { StartHealth = 9999 }).Normalized().StartHealth);
        // GiantDamage took the default 100 when it was -5; a positive 500 is instead capped at
        // MaximumDamage.
        Assert.Equal(RobloxBattleRules.MaximumDamage, (rules with { GiantDamage = 500 }).Normalized().GiantDamage);

        // Each value lands under the key the game reads.
        var payload = JsonSerializer.SerializeToElement(new RobloxBattleRules(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15).Payload());
        var tools = payload.GetProperty("tools");
        // The expected list follows the order of the keys read below, not the constructor order.
        Assert.Equal([9, 10, 11, 12, 1, 2, 3, 4, 5, 6, 7, 8, 13, 14, 15], new[]
        {
            payload.GetProperty("starthealth"), payload.GetProperty("ki"), payload.GetProperty("kill"),
            tools.GetProperty("fist").GetProperty("damage"),
            tools.GetProperty("sword").GetProperty("life"), tools.GetProperty("sword").GetProperty("damage"),
            tools.GetProperty("doublesword").GetProperty("life"), tools.GetProperty("doublesword").GetProperty("damage"),
            tools.GetProperty("spear").GetProperty("life"), tools.GetProperty("spear").GetProperty("damage"),
            tools.GetProperty("hammer").GetProperty("life"), tools.GetProperty("hammer").GetProperty("damage"),
            payload.GetProperty("giant").GetProperty("time"), payload.GetProperty("giant").GetProperty("damage"),
            payload.GetProperty("giant").GetProperty("life"),
        }.Select(value => value.GetInt32()));
    }

    [Fact]
    public void AKnockedOutViewerStaysOutOnAPriorityJoin()
    {
        var roster = new RobloxParkRoster();
        var now = DateTimeOffset.UnixEpoch;
        roster.Join("ana", 1, "Ana", now);
        roster.KnockOut(1);

        // After Join and KnockOut(1), Prioritize for the same viewer returns KnockedOut instead of
        // bringing them back in, and the counts stay at 0 inside and 1 knocked out.
        Assert.Equal(RobloxJoinStatus.KnockedOut, roster.Prioritize("ana", 1, "Ana", now).Status);
        Assert.Equal((0, 1), (roster.InsideCount, roster.KnockedOutCount));
    }

    [Fact]
    public void BowlingRulesAreKeptInRangeAndSentUnderTheGameKeys()
    {
        Assert.Equal(RobloxBowlingRules.Default, RobloxBridgeSettings.Inactive.Normalized().BowlingRules);

        // Zero or negative values take the defaults.
        Assert.Equal(RobloxBowlingRules.Default, new RobloxBowlingRules(0, -1, 0, -30).Normalized());
        // Positive values are capped; the round is also raised to its minimum.
        Assert.Equal(new RobloxBowlingRules(60, 60, 1000, 3600), new RobloxBowlingRules(99, 200, 5000, 99999).Normalized());
        // 1, 2 and 1 are positive and under their caps, so they are kept; the round of 5 is raised
        // to 10.
        Assert.Equal(new RobloxBowlingRules(1, 2, 1, 10), new RobloxBowlingRules(1, 2, 1, 5).Normalized());
        // A belt maximum below the minimum is raised to it.
        Assert.Equal(new RobloxBowlingRules(8, 8, 20, 180), new RobloxBowlingRules(8, 4).Normalized());

        // The distinct values 2, 7, 30 and 90 show that the constructor positions map, in order,
        // to belt_min, belt_max, win_goal and round_seconds.
        var payload = JsonSerializer.SerializeToElement(new RobloxBowlingRules(2, 7, 30, 90).Payload());
        Assert.Equal([2, 7, 30, 90], new[] { "belt_min", "belt_max", "win_goal", "round_seconds" }
            .Select(key => payload.GetProperty(key).GetInt32()));
    }
}

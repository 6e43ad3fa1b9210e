/*
 * Drives the PvZ Fusion connector end to end over HTTP, with one fixture starting the game host
 * once and giving every test its base URL and a shared HttpClient. Tests post gift-shaped JSON
 * built by Event to /live-event or /event, then check the reply and the static Board.Instance.
 * Spawns and sun from earlier tests stay on the board, so checks compare against values read at
 * the start of a test. Actions outside the live set need an arm, given either by PUT /arm/plant
 * with a confirmation phrase or by a keyboard shortcut, and one event spends it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Il2Cpp;
using Il2CppTMPro;
using MelonLoader.Utils;
using SelvaLix.ConnectorTests;
using UnityEngine;
using Xunit;

namespace SelvaLix.PvZFusionConnector.Tests;

/// <summary>One host example for the whole class, since the game's board is one static instance.</summary>
public sealed class PvZHostFixture
{
    /// <summary>
    /// One client reused by every request of every test in the class.
    /// </summary>
    public HttpClient Http { get; } = new();
    public string BaseUrl { get; }

    public PvZHostFixture()
    {
        // Blocks the constructor on the async start, because the fixture is built synchronously;
        // BaseUrl is only set once the host's /health reports scene_ready as true.
        BaseUrl = ConnectorTestHost.StartPvZHostAsync().GetAwaiter().GetResult();
    }
}

/// <summary>
/// As an IClassFixture, one PvZHostFixture is built for the class and passed to each test instance
/// through the primary constructor.
/// </summary>
public sealed class PvZConnectorTests(PvZHostFixture host) : IClassFixture<PvZHostFixture>
{
    /// <summary>
    /// request_id defaults to a fresh GUID so each call is a new request; a test passes its own id
    /// only to check how a repeated id is handled.
    /// </summary>
    private static string Event(string itemKey, string user = "ana", string? requestId = null) => JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["event"] = "gift", ["user"] = user, ["uniqueid"] = "", ["gift"] = "rose", ["item_key"] = itemKey,
        ["count"] = 1, ["coins"] = 1, ["source"] = "live_gifts_connector", ["request_id"] = requestId ?? Guid.NewGuid().ToString("D")
    });

    /// <summary>
    /// A null json sends no body, as DELETE /arm/plant needs, and the reply is read as JSON
    /// whatever its status, so tests can read status fields from refusals too.
    /// </summary>
    private async Task<(HttpStatusCode Code, JsonElement Body)> SendAsync(HttpMethod method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(method, host.BaseUrl + path);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await host.Http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task HealthReportsTheConnectorAndAReadyBoard()
    {
        var (code, body) = await SendAsync(HttpMethod.Get, "/health");
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Equal("pvz-fusion-connector", body.GetProperty("service").GetString());
        Assert.True(body.GetProperty("game_ready").GetBoolean() && body.GetProperty("scene_ready").GetBoolean());
        Assert.Equal("validated_only", body.GetProperty("mode").GetString());
    }

    [Fact]
    public async Task LiveEventsChangeTheBoard()
    {
        var board = Board.Instance;
        // Taken before sending because the board is shared, so the asserts below are relative to
        // what earlier tests left.
        int sun = board.theSun, zombies = board.zombieArray.Count;
        foreach (var key in new[] { "pvz_add_sun_25", "pvz_spawn_basic_plant", "pvz_spawn_basic_zombie", "pvz_spawn_catalog_plant_type_3", "pvz_spawn_catalog_zombie_type_2", "pvz_remove_mowers" })
        {
            var (code, body) = await SendAsync(HttpMethod.Post, "/live-event", Event(key));
            // The key and body go in the message so a failure names the action that was not
            // confirmed.
            Assert.True(code == HttpStatusCode.OK && body.GetProperty("delivery").GetString() == "delivery_confirmed", key + ": " + body);
        }
        Assert.Equal(sun + 25, board.theSun);
        // The basic zombie spawn and the catalog zombie spawn each add one, so the count rises by
        // 2.
        Assert.Equal(zombies + 2, board.zombieArray.Count);
        Assert.Contains(board.zombieArray, zombie => zombie.theZombieType == ZombieType.ConeZombie);
        Assert.Empty(board.mowerArray);

        // Removing mowers again when none are left is not an error: the reply carries status
        // mowers_empty.
        var (_, again) = await SendAsync(HttpMethod.Post, "/live-event", Event("pvz_remove_mowers"));
        Assert.Equal("mowers_empty", again.GetProperty("status").GetString());
        var (_, restored) = await SendAsync(HttpMethod.Post, "/live-event", Event("pvz_restore_mowers"));
        Assert.Equal("executed", restored.GetProperty("status").GetString());
        // Restoring puts back one mower for each row of the board.
        Assert.Equal(board.rowNum, board.mowerArray.Count);
    }

    [Fact]
    public async Task ValidatedOnlyActionsNeedTheArmAndItIsUsedOnce()
    {
        await Task.Delay(1100); // a fresh rate-limit window for its requests
        // Without an arm, /event refuses this action with 409 Conflict.
        var (refused, _) = await SendAsync(HttpMethod.Post, "/event", Event("pvz_spawn_wall_nut"));
        Assert.Equal(HttpStatusCode.Conflict, refused);
        // A confirmation phrase that is not the catalog-plant one does not arm; the reply asks for
        // confirmation instead.
        var (_, wrongPhrase) = await SendAsync(HttpMethod.Put, "/arm/plant", """{"action":"pvz_spawn_wall_nut","confirmation":"ARMAR PODADORAS UNA VEZ"}""");
        Assert.Equal("confirmation_required", wrongPhrase.GetProperty("status").GetString());

        var (_, armed) = await SendAsync(HttpMethod.Put, "/arm/plant", """{"action":"pvz_spawn_wall_nut","confirmation":"ARMAR PLANTA DE CATALOGO UNA VEZ"}""");
        Assert.Equal("armed_catalog_plant_test", armed.GetProperty("mode").GetString());
        var (code, body) = await SendAsync(HttpMethod.Post, "/event", Event("pvz_spawn_wall_nut"));
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Equal("executed", body.GetProperty("status").GetString());
        // The arm was spent by the previous event, so the same action is refused again.
        var (again, _) = await SendAsync(HttpMethod.Post, "/event", Event("pvz_spawn_wall_nut"));
        Assert.Equal(HttpStatusCode.Conflict, again);

        // Deleting the arm puts the mode back to validated_only, leaving the host as later tests
        // expect it.
        var (_, disarmed) = await SendAsync(HttpMethod.Delete, "/arm/plant");
        Assert.Equal("validated_only", disarmed.GetProperty("mode").GetString());
    }

    [Fact]
    public async Task KeyboardArmLetsOneBasicPlantThrough()
    {
        await Task.Delay(1100); // a fresh rate-limit window for its requests
        var (before, _) = await SendAsync(HttpMethod.Post, "/event", Event("pvz_spawn_basic_plant"));
        Assert.Equal(HttpStatusCode.Conflict, before);
        // Ctrl+Shift+F9 arms one basic plant; the delay after it gives the host time to handle the
        // key press before /health is read.
        Input.Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.F9);
        await Task.Delay(300);
        var (_, health) = await SendAsync(HttpMethod.Get, "/health");
        Assert.Equal("armed_plant_test", health.GetProperty("mode").GetString());

        var (code, body) = await SendAsync(HttpMethod.Post, "/event", Event("pvz_spawn_basic_plant"));
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Equal("executed", body.GetProperty("status").GetString());
        var (_, consumed) = await SendAsync(HttpMethod.Get, "/health");
        // After one use the mode reads test_consumed rather than going back to validated_only, so
        // the next line disarms explicitly.
        Assert.Equal("test_consumed", consumed.GetProperty("mode").GetString());
        await SendAsync(HttpMethod.Delete, "/arm/plant");
    }

    [Fact]
    public async Task BadRequestsAreRefused()
    {
        var (_, unknown) = await SendAsync(HttpMethod.Post, "/live-event", Event("pvz_no_such_action"));
        Assert.Equal("invalid_action", unknown.GetProperty("status").GetString());
        // A 5000-character user name makes the body large enough to be refused with 413 before any
        // action runs.
        var (tooLarge, _) = await SendAsync(HttpMethod.Post, "/live-event", Event("pvz_add_sun_25", new string('a', 5000)));
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, tooLarge);

        var id = Guid.NewGuid().ToString("D");
        await SendAsync(HttpMethod.Post, "/live-event", Event("pvz_add_sun_25", requestId: id));
        // Reusing a request_id with a different action is refused with 409 Conflict.
        var (conflict, _) = await SendAsync(HttpMethod.Post, "/live-event", Event("pvz_spawn_basic_plant", requestId: id));
        Assert.Equal(HttpStatusCode.Conflict, conflict);

        // Waits past the one-second window first, so that only this burst of 15 concurrent /health
        // calls counts toward the limit and at least one gets 429; the sleep after it gives the
        // next test a fresh window.
        Thread.Sleep(1100);
        var codes = await Task.WhenAll(Enumerable.Range(0, 15).Select(_ => SendAsync(HttpMethod.Get, "/health")));
        Assert.Contains(codes, reply => reply.Code == HttpStatusCode.TooManyRequests);
        Thread.Sleep(1100);
    }

    [Fact]
    public async Task ASpawnWithAViewerGetsTheViewersName()
    {
        // The viewer's name from the event's user field is expected as a label next to the spawned
        // plant.
        var (_, body) = await SendAsync(HttpMethod.Post, "/live-event", Event("pvz_spawn_sunflower", "Viewer Uno"));
        Assert.Equal("executed", body.GetProperty("status").GetString());
        await Task.Delay(200);
        // FindObjectsOfTypeAll also returns inactive objects, so the label is found whether or not
        // it is shown yet.
        Assert.Contains(Resources.FindObjectsOfTypeAll<TextMeshPro>(), label => label.text == "Viewer Uno");
    }

    [Fact]
    public async Task OpenAlmanacCardsAreExportedAsPngWithAManifest()
    {
        var folder = Path.Combine(MelonEnvironment.UserDataDirectory, "SelvaLix", "PvZAlmanacIcons");
        // Polls for up to 5 s (50 × 100 ms) for zombie_type_0.png, then reads the plant file
        // without waiting for it separately.
        for (var wait = 0; wait < 50 && !File.Exists(Path.Combine(folder, "zombie_type_0.png")); wait++) await Task.Delay(100);
        var png = File.ReadAllBytes(Path.Combine(folder, "plant_type_0.png"));
        // Checks the first four bytes of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        var manifest = File.ReadAllLines(Path.Combine(folder, "manifest.jsonl"));
        // The manifest holds one JSON object per line, and each exported card has a line with its
        // Key.
        Assert.Contains(manifest, line => line.Contains("\"Key\":\"zombie_type_0\""));
    }
}

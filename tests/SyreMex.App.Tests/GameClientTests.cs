/*
 * Tests the game connector clients that GameConnectorClientFactory builds for each game key, both
 * against running connectors and against a scripted transport. The live tests start a connector
 * through ConnectorTestHost, wait with ReadyAsync until CheckHealthAsync reports Ready, then send
 * AssignmentCommandItem values with DeliverAsync and check Success, Unknown, Status and HttpStatus
 * on the outcome. The scripted tests replace the network with ScriptedHandler, so polling and
 * error mapping can be traced request by request. One test checks that the shipped catalogs offer
 * only keys that the connector action catalogs accept.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using PvZFusionConnector.Configuration;
using SelvaLix.BBR2Connector.Profiles;
using SelvaLix.ConnectorTests;
using SelvaLix.CrashConnector.Actions;
using SelvaLix.StrikersConnector.Actions;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Tests;

public class GameClientTests
{
    /// <summary>
    /// Gift event shared by most deliveries; the catalog test requires its TriggerKey to appear
    /// among the shipped gifts, so the two must stay in step.
    /// </summary>
    private static readonly NormalizedLiveEvent Rose = new(Guid.NewGuid(), LiveEventType.Gift, "rose", 1, 1, true, "ana", "Ana",
        new Uri("https://example.com/ana.png"), null, DateTimeOffset.Now);

    /// <summary>
    /// Checks health up to 51 times (attempts 0 to 50) with 200 ms between checks, about 10 s in
    /// all. It returns the last health whether or not it became Ready, so each caller asserts Ready
    /// itself.
    /// </summary>
    private static async Task<ConnectorHealth> ReadyAsync(IGameConnectorClient client)
    {
        for (var attempt = 0; ; attempt++)
        {
            var health = await client.CheckHealthAsync();
            if (health.Ready || attempt == 50) return health;
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task PvZCommandsReachTheModInItsHostAndComeBackConfirmed()
    {
        // The factory picks the client type from the game key and points it at the URL of the host
        // started just before; the using disposes the client at the end of the test.
        using var client = GameConnectorClientFactory.Create(GameConnectorClientFactory.PvZFusionGameKey, await ConnectorTestHost.StartPvZHostAsync());

        Assert.True((await ReadyAsync(client)).Ready);
        // A resource action sent together with a live event is expected to be confirmed as a
        // success.
        var sun = await client.DeliverAsync(new AssignmentCommandItem("pvz_add_sun_25", "Sol", "Recurso", null, "☀", null), Rose);
        Assert.True(sun.Success, sun.Message);
        // Without a live event a catalog plant is armed for one execution, sent to /event and disarmed.
        var sunflower = await client.DeliverAsync(new AssignmentCommandItem("plant_type_1", "Girasol", "Planta", 1, "🌻", null));
        Assert.True(sunflower.Success, sunflower.Message);
        // An action key the mod does not know is a settled rejection: Unknown stays false and the
        // status is invalid_action.
        var unknown = await client.DeliverAsync(new AssignmentCommandItem("pvz_no_such_action", "?", "Recurso", null, "?", null), Rose);
        Assert.Equal((false, false, "invalid_action"), (unknown.Success, unknown.Unknown, unknown.Status));
    }

    [Fact]
    public async Task CrashCommandsReachTheConnectorInFrontOfTheEmulatorStandIn()
    {
        // The emulator process is started first because its address is handed to the Crash
        // connector host.
        var emulator = await ConnectorTestHost.StartPcsxReduxAsync();
        using var client = GameConnectorClientFactory.Create(GameConnectorClientFactory.CrashBandicootGameKey,
            await ConnectorTestHost.StartCrashConnectorAsync(emulator));

        Assert.True((await ReadyAsync(client)).Ready);
        var life = await client.DeliverAsync(new AssignmentCommandItem("crash_life_grant", "Vida", "Acción", null, "❤", null), Rose);
        Assert.True(life.Success, life.Message);
        var mask = await client.DeliverAsync(new AssignmentCommandItem("crash_mask_shield", "Máscara", "Acción", null, "🛡", null), Rose);
        // In this setup the mask shield is expected to be refused with HTTP 409, not confirmed.
        Assert.Equal((false, 409), (mask.Success, mask.HttpStatus));
    }

    [Fact]
    public async Task StrikersAndBBR2CommandsReachTheirConnectorsInFrontOfTheProcessStandIns()
    {
        using var http = new HttpClient();
        // Both executables are started from the test output folder with stdout redirected, so that
        // the test can read what they print.
        using var dolphin = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Dolphin")) { RedirectStandardOutput = true })!;
        using var game = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Game_x64")) { RedirectStandardOutput = true })!;
        try
        {
            // Blocks until each process has printed one line, so the connectors are started only
            // after both processes have written output.
            dolphin.StandardOutput.ReadLine();
            game.StandardOutput.ReadLine();
            // The BBR2 profile is written from a template by replacing the SHA256 placeholder with
            // the uppercase hex hash of the Game_x64 file, so the profile carries the hash of that
            // exact file.
            var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Game_x64"))));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "profiles", "bbr2-standin.json"),
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "bbr2-standin.json")).Replace("SHA256", sha256));
            // Each connector assembly is loaded by name and hosted in-process on its own URL.
            using var strikers = GameConnectorClientFactory.Create(GameConnectorClientFactory.MarioStrikersGameKey,
                await ConnectorTestHost.StartConnectorAsync(Assembly.Load("StrikersConnector")));
            using var bbr2 = GameConnectorClientFactory.Create(GameConnectorClientFactory.BBR2GameKey,
                await ConnectorTestHost.StartConnectorAsync(Assembly.Load("BBR2Connector")));

            Assert.True((await ReadyAsync(strikers)).Ready);
            var goal = await strikers.DeliverAsync(new AssignmentCommandItem("strikers_goal_for", "Gol", "Marcador", null, "⚽", null), Rose);
            Assert.True(goal.Success, goal.Message);
            var hammer = await strikers.DeliverAsync(new AssignmentCommandItem("strikers_item_hammer", "Martillo", "Ítem", null, "🔨", null), Rose);
            // The hammer item is expected to be refused with HTTP 422.
            Assert.Equal((false, 422), (hammer.Success, hammer.HttpStatus));

            Assert.True((await ReadyAsync(bbr2)).Ready);
            var rocket = await bbr2.DeliverAsync(new AssignmentCommandItem("give_rocket_p1", "Cohete", "Poder", null, "🚀", null), Rose);
            Assert.True(rocket.Success, rocket.Message);
            // A second rocket for the same player, sent right after the first, is expected to be
            // refused with the status slot_occupied.
            var occupied = await bbr2.DeliverAsync(new AssignmentCommandItem("give_rocket_p1", "Cohete", "Poder", null, "🚀", null), Rose);
            Assert.Equal((false, "slot_occupied"), (occupied.Success, occupied.Status));
        }
        finally
        {
            // Runs even when an assertion fails, so neither process outlives the test.
            dolphin.Kill();
            game.Kill();
        }
    }

    [Fact]
    public async Task CrashProcessServiceStartsTheConnectorThisRepoBuildsAndStopsIt()
    {
        // The service looks for CrashConnector.exe in 003's build output; on Linux the built apphost has no extension.
        var output = Path.GetDirectoryName(Directory.GetFiles(Path.Combine(AccountProfileStorage.FindProjectRoot(),
            "003_SelvaLixCrashConnector", "bin"), "CrashConnector.dll", SearchOption.AllDirectories).First())!;
        // Copies the extensionless apphost onto CrashConnector.exe, overwriting any copy left by
        // an earlier run.
        File.Copy(Path.Combine(output, "CrashConnector"), Path.Combine(output, "CrashConnector.exe"), overwrite: true);
        // Picks a free port so that no connector is already answering there and the service has to
        // start its own.
        var url = $"http://127.0.0.1:{ConnectorTestHost.FreePort()}";
        using var service = new CrashConnectorProcessService();

        var health = await service.EnsureStartedAsync(url);
        // OwnsRunningProcess shows that the service launched the process itself; health.Message is
        // shown if it did not.
        Assert.True(service.OwnsRunningProcess, health.Message);
        Assert.Equal(CrashConnectorProcessService.RequiredConnectorVersion, health.Version);
        Assert.NotNull(health.Mode);

        service.StopOwnedProcess();
        Assert.False(service.OwnsRunningProcess);
        using var client = new CrashGameClient(url);
        // Once the process is stopped, health read from the same URL has no Mode, the same result
        // a closed port gives in the last test.
        Assert.Null((await client.CheckHealthAsync()).Mode);
    }

    [Fact]
    public void TheShippedCatalogsOfferOnlyKeysTheConnectorsAcceptAndHoldTheGiftTheStandInSends()
    {
        var catalogs = new CatalogService();
        var pvz = catalogs.LoadGameCatalog(GameConnectorClientFactory.PvZFusionGameKey);
        var crash = catalogs.LoadGameCatalog(GameConnectorClientFactory.CrashBandicootGameKey);
        var strikers = catalogs.LoadGameCatalog(GameConnectorClientFactory.MarioStrikersGameKey);
        var bbr2 = catalogs.LoadGameCatalog(GameConnectorClientFactory.BBR2GameKey);
        foreach (var catalog in new[] { pvz, crash, strikers, bbr2 })
        {
            Assert.NotEmpty(catalog);
            // Every shipped item must be selectable; the item key is the failure message.
            Assert.All(catalog, item => Assert.True(item.IsSelectable, item.Key));
        }

        // Plants and zombies go out as the mod's catalog spawn keys, and the mod reads the entity id from the key.
        foreach (var item in pvz)
        {
            // Example: the plant key plant_type_1 is checked as pvz_spawn_catalog_plant_type_1,
            // while resource keys are checked unchanged.
            var itemKey = item.Category is "Planta" or "Zombi" ? "pvz_spawn_catalog_" + item.Key : item.Key;
            // Stays -1 for categories that resolve no entity.
            var id = -1;
            Assert.True(ActionCatalog.Contains(itemKey) && item.Category switch
            {
                "Planta" => EntityCatalog.TryResolveExplicitPlant(itemKey, out id),
                "Zombi" => EntityCatalog.TryResolveExplicitZombie(itemKey, out id),
                _ => true
            }, itemKey);
            // For plants and zombies the id resolved from the key must equal the catalog
            // InternalId; for the other categories id stays -1, so their InternalId must be null
            // or -1.
            Assert.Equal(item.InternalId ?? -1, id);
        }
        // xUnit Subset requires the Crash catalog keys to be a subset of the connector keys minus
        // those listed as Pending.
        Assert.Subset(CrashActionCatalog.Keys.Except(CrashActionCatalog.Pending).ToHashSet(), crash.Select(item => item.Key).ToHashSet());
        Assert.All(strikers, item => Assert.True(StrikersActionCatalog.Contains(item.Key), item.Key));
        // For Strikers items that carry an InternalId, it must equal the numeric value of the
        // power-up that the connector maps to the key.
        Assert.All(strikers.Where(item => item.InternalId is not null), item => Assert.Equal((int)StrikersActionCatalog.PowerUps[item.Key].PowerUp, item.InternalId));
        var profiles = new BBR2MemoryProfileLoader().LoadAll();
        Assert.NotEmpty(profiles);
        // Every loaded BBR2 profile must mark every BBR2 catalog key as supported.
        Assert.All(profiles, profile => Assert.All(bbr2, item => Assert.Equal("supported", profile.Actions[item.Key].Status)));

        Assert.Contains(catalogs.LoadGifts(), gift => gift.Id == Rose.TriggerKey);
    }

    /// <summary>
    /// Fake transport: each request is logged as method and path before answer is called, so the
    /// count passed to answer is 1 on the first request. Every reply carries the chosen status code
    /// and a UTF-8 JSON body.
    /// </summary>
    private sealed class ScriptedHandler(Func<HttpRequestMessage, int, (int Code, string Body)> answer) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
            var (code, body) = answer(request, Requests.Count);
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task PvZPollsAnUnsettledDeliveryUnderItsRequestIdAndPassesRejectionsOn()
    {
        var sun = new AssignmentCommandItem("pvz_add_sun_25", "Sol", "Recurso", null, "☀", null);
        // Accepted but not yet settled; the scripted handlers reuse this body.
        const string InProgress = """{"ok":true,"status":"in_progress","delivery":"delivery_unknown"}""";
        var id = Guid.NewGuid().ToString("D");

        // 202 from /live-event, then the result is not recorded yet (404), then confirmed.
        var settles = new ScriptedHandler((_, n) => n switch
        {
            1 => (202, InProgress),
            2 => (404, """{"ok":false,"status":"not_found","delivery":"delivery_not_attempted"}"""),
            _ => (200, """{"ok":true,"status":"executed","delivery":"delivery_confirmed"}""")
        });
        using (var client = new PvZGameClient("http://127.0.0.1:5010", settles))
        {
            // The result is polled under the same id that was passed in. The 404 on the first poll
            // does not end delivery; the next poll gets the confirmation.
            var result = await client.DeliverQueuedAsync(sun, id, Rose);
            Assert.Equal((true, false, "executed"), (result.Success, result.Unknown, result.Status));
            Assert.Equal(["POST /live-event", $"GET /result/{id}", $"GET /result/{id}"], settles.Requests);
        }

        // Still in progress after the bounded polls: the delivery stays unknown, so the queue keeps it.
        var never = new ScriptedHandler((_, _) => (202, InProgress));
        using (var client = new PvZGameClient("http://127.0.0.1:5010", never))
        {
            var result = await client.DeliverQueuedAsync(sun, id, Rose);
            Assert.Equal((false, true, "in_progress"), (result.Success, result.Unknown, result.Status));
            // One POST plus three result polls: after the third unsettled poll the client stops
            // and reports in_progress with Unknown set.
            Assert.Equal(4, never.Requests.Count);
        }

        // A rejection is settled at once and keeps the mod's status name.
        var full = new ScriptedHandler((_, _) => (429, """{"ok":false,"accepted":false,"status":"queue_full","executed":false,"delivery":"delivery_rejected"}"""));
        using (var client = new PvZGameClient("http://127.0.0.1:5010", full))
        {
            var result = await client.DeliverQueuedAsync(sun, id, Rose);
            Assert.Equal((false, false, 429, "queue_full"), (result.Success, result.Unknown, result.HttpStatus, result.Status));
            // A 429 rejection settles at once, so no result poll follows it.
            Assert.Single(full.Requests);
        }
    }

    [Fact]
    public async Task ConnectorClientsConfirmOnlyExecutedAndTellOtherServicesAndLostConnectorsApart()
    {
        var command = new AssignmentCommandItem("give_rocket_p1", "Cohete", "Poder", null, "🚀", null);
        // A free port with nothing listening on it, used to produce connection failures.
        var closed = $"http://127.0.0.1:{ConnectorTestHost.FreePort()}";
        // The same three checks run for each client, each pairing a game key with a constructor
        // that accepts a scripted handler.
        foreach (var (key, make) in new (string, Func<HttpMessageHandler, IGameConnectorClient>)[]
        {
            (GameConnectorClientFactory.CrashBandicootGameKey, h => new CrashGameClient("http://127.0.0.1:5030", h)),
            (GameConnectorClientFactory.MarioStrikersGameKey, h => new StrikersGameClient("http://127.0.0.1:5050", h)),
            (GameConnectorClientFactory.BBR2GameKey, h => new BBR2GameClient("http://127.0.0.1:5020", h))
        })
        {
            // Another local service on the port has no Mode, so the process services start their own connector.
            using (var other = make(new ScriptedHandler((_, _) => (200, """{"ok":true,"service":"pvz-fusion-connector","game_ready":true}"""))))
            {
                var health = await other.CheckHealthAsync();
                // A 200 from a service whose body has no Mode is not Ready, and HttpStatus still
                // records the 200.
                Assert.Equal((false, (string?)null, (int?)200), (health.Ready, health.Mode, health.HttpStatus));
            }

            // A 200 with ok but a status other than executed is not a confirmation; a body that is no JSON is invalid_response.
            using (var notExecuted = make(new ScriptedHandler((_, n) => n == 1 ? (200, """{"ok":true,"status":"queued","message":"m"}""") : (500, "boom"))))
            {
                var queued = await notExecuted.DeliverAsync(command, Rose);
                Assert.Equal((false, false, "queued"), (queued.Success, queued.Unknown, queued.Status));
                var broken = await notExecuted.DeliverAsync(command, Rose);
                // A body that is not JSON settles as invalid_response with Unknown false, and the
                // HTTP status is kept.
                Assert.Equal((false, false, 500, "invalid_response"), (broken.Success, broken.Unknown, broken.HttpStatus, broken.Status));
            }

            // A connector that is gone leaves the outcome unknown as connection_error (the BBR2 queue keeps it).
            using var lost = GameConnectorClientFactory.Create(key, closed);
            var gone = await lost.DeliverAsync(command, Rose);
            Assert.Equal((false, true, "connection_error"), (gone.Success, gone.Unknown, gone.Status));
            // The same closed port gives health without a Mode.
            Assert.Null((await lost.CheckHealthAsync()).Mode);
        }
    }
}

using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using SelvaLix.ConnectorTests;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Tests;

public class GameClientTests
{
    private static readonly NormalizedLiveEvent Rose = new(Guid.NewGuid(), LiveEventType.Gift, "rose", 1, 1, true, "ana", "Ana",
        new Uri("https://example.com/ana.png"), null, DateTimeOffset.Now);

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
        var port = ConnectorTestHost.FreePort();
        Environment.SetEnvironmentVariable("PVZ_FUSION_CONNECTOR_PORT", port.ToString());
        ConnectorTestHost.Run(Assembly.Load("PvZHost"));
        using var client = GameConnectorClientFactory.Create(GameConnectorClientFactory.PvZFusionGameKey, $"http://127.0.0.1:{port}");

        Assert.True((await ReadyAsync(client)).Ready);
        var sun = await client.DeliverAsync(new AssignmentCommandItem("pvz_add_sun_25", "Sol", "Recurso", null, "☀", null), Rose);
        Assert.True(sun.Success, sun.Message);
        // Without a live event a catalog plant is armed for one execution, sent to /event and disarmed.
        var sunflower = await client.DeliverAsync(new AssignmentCommandItem("plant_type_1", "Girasol", "Planta", 1, "🌻", null));
        Assert.True(sunflower.Success, sunflower.Message);
        var unknown = await client.DeliverAsync(new AssignmentCommandItem("pvz_no_such_action", "?", "Recurso", null, "?", null), Rose);
        Assert.Equal((false, false, "invalid_action"), (unknown.Success, unknown.Unknown, unknown.Status));
    }

    [Fact]
    public async Task CrashCommandsReachTheConnectorInFrontOfTheEmulatorStandIn()
    {
        var emulatorPort = ConnectorTestHost.FreePort();
        ConnectorTestHost.Run(Assembly.Load("PcsxReduxStandIn"), "--port", emulatorPort.ToString());
        var port = ConnectorTestHost.FreePort();
        ConnectorTestHost.Run(Assembly.Load("CrashConnector"), "--port", port.ToString(), "--emulator", $"http://127.0.0.1:{emulatorPort}");
        using var client = GameConnectorClientFactory.Create(GameConnectorClientFactory.CrashBandicootGameKey, $"http://127.0.0.1:{port}");

        Assert.True((await ReadyAsync(client)).Ready);
        var life = await client.DeliverAsync(new AssignmentCommandItem("crash_life_grant", "Vida", "Acción", null, "❤", null), Rose);
        Assert.True(life.Success, life.Message);
        var mask = await client.DeliverAsync(new AssignmentCommandItem("crash_mask_shield", "Máscara", "Acción", null, "🛡", null), Rose);
        Assert.Equal((false, 409), (mask.Success, mask.HttpStatus));
    }

    [Fact]
    public async Task StrikersAndBBR2CommandsReachTheirConnectorsInFrontOfTheProcessStandIns()
    {
        using var http = new HttpClient();
        using var dolphin = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Dolphin")) { RedirectStandardOutput = true })!;
        using var game = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Game_x64")) { RedirectStandardOutput = true })!;
        try
        {
            dolphin.StandardOutput.ReadLine();
            game.StandardOutput.ReadLine();
            var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Game_x64"))));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "profiles", "bbr2-standin.json"),
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "bbr2-standin.json")).Replace("SHA256", sha256));
            using var strikers = GameConnectorClientFactory.Create(GameConnectorClientFactory.MarioStrikersGameKey,
                await ConnectorTestHost.StartConnectorAsync(Assembly.Load("StrikersConnector"), http));
            using var bbr2 = GameConnectorClientFactory.Create(GameConnectorClientFactory.BBR2GameKey,
                await ConnectorTestHost.StartConnectorAsync(Assembly.Load("BBR2Connector"), http));

            Assert.True((await ReadyAsync(strikers)).Ready);
            var goal = await strikers.DeliverAsync(new AssignmentCommandItem("strikers_goal_for", "Gol", "Marcador", null, "⚽", null), Rose);
            Assert.True(goal.Success, goal.Message);
            var hammer = await strikers.DeliverAsync(new AssignmentCommandItem("strikers_item_hammer", "Martillo", "Ítem", null, "🔨", null), Rose);
            Assert.Equal((false, 422), (hammer.Success, hammer.HttpStatus));

            Assert.True((await ReadyAsync(bbr2)).Ready);
            var rocket = await bbr2.DeliverAsync(new AssignmentCommandItem("give_rocket_p1", "Cohete", "Poder", null, "🚀", null), Rose);
            Assert.True(rocket.Success, rocket.Message);
            var occupied = await bbr2.DeliverAsync(new AssignmentCommandItem("give_rocket_p1", "Cohete", "Poder", null, "🚀", null), Rose);
            Assert.Equal((false, "slot_occupied"), (occupied.Success, occupied.Status));
        }
        finally
        {
            dolphin.Kill();
            game.Kill();
        }
    }
}

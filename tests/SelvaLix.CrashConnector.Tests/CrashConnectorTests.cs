using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using SelvaLix.CrashConnector.Contracts;
using SelvaLix.ConnectorTests;
using Xunit;

namespace SelvaLix.CrashConnector.Tests;

/// <summary>
/// Runs the connector's own Program and the PCSX-Redux stand-in on loopback ports.
/// </summary>
public sealed class CrashConnectorTests
{
    /// <summary>
    /// Shared by all tests. A request slower than 20 seconds fails with a timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Starts a stand-in emulator (unless emulatorPort is given) and a connector in front of it.</summary>
    private static async Task<string> StartAsync(int? emulatorPort = null, params string[] standInArgs)
    {
        var emulator = emulatorPort is null ? await ConnectorTestHost.StartPcsxReduxAsync(standInArgs) : $"http://127.0.0.1:{emulatorPort}";
        return await ConnectorTestHost.StartCrashConnectorAsync(emulator,
            async baseUrl => (await HealthAsync(baseUrl)).GetProperty("emulator_reachable").GetBoolean() || emulatorPort is not null || standInArgs.Length > 0);
    }

    private static async Task<JsonElement> HealthAsync(string baseUrl) =>
        await Http.GetFromJsonAsync<JsonElement>(baseUrl + "/health");

    /// <summary>
    /// Both ids are nullable so that missing fields can be sent and refused.
    /// </summary>
    private static async Task<(HttpStatusCode Code, JsonElement Body)> EventAsync(string baseUrl, string? requestId, string? actionKey)
    {
        using var response = await Http.PostAsJsonAsync(baseUrl + "/event", new CrashEventRequest(requestId, actionKey));
        // The body is parsed whatever the status code, so refusals show their status text.
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task Health_reports_the_game_ready_with_its_counters()
    {
        var baseUrl = await StartAsync();
        var health = await HealthAsync(baseUrl);
        Assert.Equal("game_ready", health.GetProperty("status").GetString());
        Assert.Equal(4, health.GetProperty("lives").GetInt32());
        Assert.Contains("crash_life_grant", health.GetProperty("supported_actions").EnumerateArray().Select(key => key.GetString()));
    }

    [Fact]
    public async Task Event_changes_the_counter_and_a_repeated_id_replays_without_running_again()
    {
        var baseUrl = await StartAsync();
        var first = await EventAsync(baseUrl, "grant-1", "crash_life_grant");
        Assert.Equal(HttpStatusCode.OK, first.Code);
        Assert.Equal(4, first.Body.GetProperty("value_before").GetInt32());
        Assert.Equal(5, first.Body.GetProperty("value_after").GetInt32());

        var replay = await EventAsync(baseUrl, "grant-1", "crash_life_grant");
        // The replay returns the stored body unchanged, and the lives check that follows shows
        // nothing ran again.
        Assert.Equal(first.Body.ToString(), replay.Body.ToString());
        Assert.Equal(5, (await HealthAsync(baseUrl)).GetProperty("lives").GetInt32());

        // A request and its resend that both arrive while a pad press still runs also run once.
        var pad = EventAsync(baseUrl, "pad-1", "crash_pad_left");
        // The delay lets the pad press start before the two grant-2 requests arrive.
        await Task.Delay(300);
        await Task.WhenAll(pad, EventAsync(baseUrl, "grant-2", "crash_life_grant"), EventAsync(baseUrl, "grant-2", "crash_life_grant"));
        // 5 lives plus a single grant-2 gives 6. A second run would give 7.
        Assert.Equal(6, (await HealthAsync(baseUrl)).GetProperty("lives").GetInt32());
    }

    [Fact]
    public async Task Transient_outcome_is_not_stored_so_the_same_id_runs_again_once_in_a_level()
    {
        var baseUrl = await StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await EventAsync(baseUrl, "reset-1", "crash_console_reset")).Code);
        Assert.Equal("not_in_level", (await HealthAsync(baseUrl)).GetProperty("status").GetString());

        var refused = await EventAsync(baseUrl, "wumpa-1", "crash_wumpa_grant");
        Assert.Equal(HttpStatusCode.Conflict, refused.Code);
        Assert.Equal("not_in_level", refused.Body.GetProperty("status").GetString());
        Assert.Equal("no_checkpoint", (await EventAsync(baseUrl, "restart-1", "crash_map_restart")).Body.GetProperty("status").GetString());

        // A pad press at the title screen starts the level again.
        Assert.Equal(HttpStatusCode.OK, (await EventAsync(baseUrl, "pad-1", "crash_pad_left")).Code);
        // Same id as the refused request. Its 409 was not stored, so the grant now runs in the
        // level that the pad press started.
        var retried = await EventAsync(baseUrl, "wumpa-1", "crash_wumpa_grant");
        Assert.Equal("executed", retried.Body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Each_refusal_gives_its_http_code()
    {
        var baseUrl = await StartAsync();
        // A null request id is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await EventAsync(baseUrl, null, "crash_life_grant")).Code);
        // A blank action key counts as missing.
        Assert.Equal(HttpStatusCode.BadRequest, (await EventAsync(baseUrl, "blank-key", " ")).Code);
        Assert.Equal(HttpStatusCode.Conflict, (await EventAsync(baseUrl, "mask-1", "crash_mask_shield")).Code);
        // An action the connector does not know is answered with 422.
        Assert.Equal((HttpStatusCode)422, (await EventAsync(baseUrl, "unknown-1", "crash_fly")).Code);

        var reset = await EventAsync(baseUrl, "reset-lives", "crash_lives_reset");
        Assert.Equal("executed", reset.Body.GetProperty("status").GetString());
        var none = await EventAsync(baseUrl, "steal-at-zero", "crash_life_steal");
        // A steal straight after the lives reset changes nothing and is answered with 422
        // no_effect.
        Assert.Equal((HttpStatusCode)422, none.Code);
        Assert.Equal("no_effect", none.Body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Unreachable_emulator_and_missing_script_are_reported()
    {
        // Nothing listens on a free port, so the emulator cannot be reached and events are refused
        // with 409.
        var unreachable = await StartAsync(ConnectorTestHost.FreePort());
        var health = await HealthAsync(unreachable);
        Assert.False(health.GetProperty("emulator_reachable").GetBoolean());
        Assert.Equal("emulator_unreachable", health.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Conflict, (await EventAsync(unreachable, "grant-2", "crash_life_grant")).Code);

        var noScript = await HealthAsync(await StartAsync(null, "--no-script"));
        Assert.True(noScript.GetProperty("emulator_reachable").GetBoolean());
        Assert.Equal("bootstrap_missing", noScript.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Map_watcher_queries_the_state_every_second()
    {
        var emulatorPort = ConnectorTestHost.FreePort();
        // A bare listener plays the emulator here, so every request the connector makes can be
        // counted.
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{emulatorPort}/");
        listener.Start();
        // Ready on any answer from the connector itself, so that no health probe adds to the watcher's queries.
        _ = ConnectorTestHost.StartCrashConnectorAsync($"http://127.0.0.1:{emulatorPort}", ConnectorTestHost.Answers("/"));
        var stopAt = DateTime.UtcNow.AddSeconds(4);
        var stateQueries = 0;
        while (DateTime.UtcNow < stopAt)
        {
            // Waits at most 3 seconds for each query; a TimeoutException fails the test if the
            // watcher stops asking.
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(3));
            if (context.Request.Url!.PathAndQuery == "/api/v1/lua/crash?op=state") stateQueries++;
            // Closing sends an empty answer with the default 200 status.
            context.Response.Close();
        }
        listener.Stop();
        // About one state query a second over 4 seconds, with slack for timing at either end.
        Assert.InRange(stateQueries, 2, 5);
    }
}

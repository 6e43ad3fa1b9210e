using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using SelvaLix.BBR2Connector.Contracts;
using SelvaLix.ConnectorTests;
using Xunit;

namespace SelvaLix.BBR2Connector.Tests;

/// <summary>
/// Runs the connector's own Program on a loopback port against the game stand-in process, with a
/// memory profile for the stand-in's build. Tests of this class run one at a time, so only one
/// stand-in is alive at once.
/// </summary>
public sealed class BBR2ConnectorTests : IDisposable
{
    private const string FuelSignature = "03 14 25 36 47 58 69 7A";
    /// <summary>
    /// Static, so every test of the class shares one client. Any request slower than 20 seconds
    /// fails the test with a timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Stays null in tests that never call StartGame, such as the game-not-running case.
    /// </summary>
    private Process? _game;
    private Dictionary<string, long> _addresses = [];

    public void Dispose()
    {
        if (_game is null) return;
        // Waiting for exit after the kill makes sure the process is gone before the next test
        // starts another one.
        _game.Kill();
        _game.WaitForExit();
        _game.Dispose();
    }

    /// <summary>Starts the stand-in and keeps the addresses from its ready line.</summary>
    private void StartGame()
    {
        // Only stdout is redirected, because only the ready line is read from it.
        _game = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Game_x64")) { RedirectStandardOutput = true })!;
        _addresses = _game.StandardOutput.ReadLine()!.Split(' ').Skip(1).Select(pair => pair.Split('='))
            .ToDictionary(pair => pair[0], pair => Convert.ToInt64(pair[1], 16));
    }

    /// <summary>Fills the stand-in build's sha256 into the profile template, where the connector loads its profiles.</summary>
    private static void WriteStandInProfile()
    {
        // Convert.ToHexString gives uppercase hex of the exact bytes of the binary, so the profile
        // matches only this build.
        var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Game_x64"))));
        // Every occurrence of the placeholder text SHA256 in the template is replaced.
        var profile = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "bbr2-standin.json")).Replace("SHA256", sha256);
        // File.WriteAllText throws if the profiles folder does not exist in the output directory.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "profiles", "bbr2-standin.json"), profile);
    }

    private static Task<string> StartConnectorAsync()
    {
        // The profile has to be on disk before the connector starts, or it finds no profile for
        // this build.
        WriteStandInProfile();
        // Returns the connector's base URL, which every other helper takes as its first argument.
        return ConnectorTestHost.StartConnectorAsync(typeof(BBR2EventRequest).Assembly);
    }

    private static async Task<(HttpStatusCode Code, JsonElement Body)> SendAsync(string baseUrl, string path, object? body = null)
    {
        // A null body sends a GET; any other body is posted as JSON. The response is disposed once
        // its body has been read.
        using var response = body is null ? await Http.GetAsync(baseUrl + path) : await Http.PostAsJsonAsync(baseUrl + path, body);
        // The body is parsed as JSON whatever the status code, so refusals can be checked too. A
        // non-JSON body throws.
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    private static async Task<(HttpStatusCode Code, string Status)> EventAsync(string baseUrl, string requestId, string actionKey, double? value = null)
    {
        // The third argument is always 1 here. The malformed-event test sends 9 there and expects
        // invalid_parameter.
        var (code, body) = await SendAsync(baseUrl, "/event", new BBR2EventRequest(requestId, actionKey, 1, value));
        return (code, body.GetProperty("status").GetString()!);
    }

    private async Task<double> ReadAsync(string baseUrl, string name, string valueType)
    {
        // The address is sent as uppercase hex with a 0x prefix, and the connector reads it as the
        // named type ("int64" or "float").
        var (_, body) = await SendAsync(baseUrl, "/diagnostics/read", new { address = $"0x{_addresses[name]:X}", value_type = valueType });
        return body.GetProperty("value").GetDouble();
    }

    [Fact]
    public async Task Health_reports_the_stand_in_game_with_its_memory_profile()
    {
        StartGame();
        var (code, health) = await SendAsync(await StartConnectorAsync(), "/health");

        Assert.Equal(HttpStatusCode.OK, code);
        Assert.True(health.GetProperty("game_process_found").GetBoolean());
        Assert.Equal(_game!.Id, health.GetProperty("game_pid").GetInt32());
        // The fields that the app's BBR2GameClient reads to call the connector ready.
        Assert.Equal("bbr2-connector", health.GetProperty("service").GetString());
        Assert.True(health.GetProperty("memory_profile_loaded").GetBoolean());
        Assert.True(health.GetProperty("memory_ready").GetBoolean());
    }

    [Fact]
    public async Task Natural_power_up_fills_the_player_slot_and_clear_empties_it_with_replay_by_request_id()
    {
        StartGame();
        var baseUrl = await StartConnectorAsync();

        Assert.Equal((HttpStatusCode.OK, "executed"), await EventAsync(baseUrl, "give-1", "give_rocket_p1"));
        // A nonzero slot value means a power-up was written into the player slot.
        Assert.NotEqual(0, await ReadAsync(baseUrl, "player_slot", "int64"));
        // An occupied slot is transient: it is refused and not stored.
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "slot_occupied"), await EventAsync(baseUrl, "give-2", "give_rocket_p1"));
        Assert.Equal((HttpStatusCode.OK, "executed"), await EventAsync(baseUrl, "clear-1", "remove_powerup_p1"));
        Assert.Equal(0, await ReadAsync(baseUrl, "player_slot", "int64"));

        // The same id give-2 runs this time because its earlier slot_occupied refusal was not
        // stored.
        Assert.Equal((HttpStatusCode.OK, "executed"), await EventAsync(baseUrl, "give-2", "give_rocket_p1"));
        // The stored outcome of clear-1 is replayed without clearing the slot again.
        Assert.Equal((HttpStatusCode.OK, "executed"), await EventAsync(baseUrl, "clear-1", "remove_powerup_p1"));
        Assert.NotEqual(0, await ReadAsync(baseUrl, "player_slot", "int64"));
    }

    [Fact]
    public async Task Rival_effect_loads_the_power_up_into_the_rivals_but_not_the_player()
    {
        StartGame();
        var baseUrl = await StartConnectorAsync();

        Assert.Equal((HttpStatusCode.OK, "executed"), await EventAsync(baseUrl, "rivals-1", "shield_rivals"));
        Assert.NotEqual(0, await ReadAsync(baseUrl, "rival_slot", "int64"));
        Assert.Equal(0, await ReadAsync(baseUrl, "player_slot", "int64"));
    }

    [Fact]
    public async Task Direct_write_sets_the_value_through_the_pattern_and_pointer_chain_within_its_range()
    {
        StartGame();
        var baseUrl = await StartConnectorAsync();

        // 80 is inside the range allowed for fuel, so it is written through the resolved address.
        Assert.Equal((HttpStatusCode.OK, "executed"), await EventAsync(baseUrl, "fuel-1", "set_fuel_p1", 80));
        Assert.Equal(80, await ReadAsync(baseUrl, "fuel", "float"));
        // 150 is out of range and is refused before any write, which the unchanged 80 below
        // confirms.
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_parameter"), await EventAsync(baseUrl, "fuel-2", "set_fuel_p1", 150));
        Assert.Equal(80, await ReadAsync(baseUrl, "fuel", "float"));
        // Refused with 422 because the address for this action cannot be resolved.
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "address_not_resolved"), await EventAsync(baseUrl, "missing-1", "set_missing_p1", 10));
    }

    [Fact]
    public async Task Unvalidated_unknown_and_malformed_events_are_refused_as_the_connector_maps_them()
    {
        StartGame();
        var baseUrl = await StartConnectorAsync();

        // Refused with 409 because the action still awaits memory research.
        Assert.Equal((HttpStatusCode.Conflict, "pending_memory_research"), await EventAsync(baseUrl, "pulse-1", "boost_pulse_p1"));
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "action_not_supported"), await EventAsync(baseUrl, "unknown-1", "no_such_action"));
        // An empty request id is refused before the action is looked at.
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_parameter"), await EventAsync(baseUrl, "", "give_rocket_p1"));
        var (code, body) = await SendAsync(baseUrl, "/event", new BBR2EventRequest("player-9", "give_rocket_p1", 9));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_parameter"), (code, body.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task Without_the_game_process_events_answer_game_not_running()
    {
        // No StartGame here, so no process is found and Dispose has nothing to kill.
        var baseUrl = await StartConnectorAsync();

        Assert.False((await SendAsync(baseUrl, "/health")).Body.GetProperty("game_process_found").GetBoolean());
        Assert.Equal((HttpStatusCode.Conflict, "game_not_running"), await EventAsync(baseUrl, "none-1", "give_rocket_p1"));
    }

    [Fact]
    public async Task Warmup_starts_once_and_track_mode_refuses_a_build_it_was_not_validated_for()
    {
        StartGame();
        var baseUrl = await StartConnectorAsync();

        Assert.Equal("started", (await SendAsync(baseUrl, "/race/warmup", new { })).Body.GetProperty("status").GetString());
        // A second warmup while the first is still running is not started again.
        Assert.Equal("already_running", (await SendAsync(baseUrl, "/race/warmup", new { })).Body.GetProperty("status").GetString());
        var (getCode, getBody) = await SendAsync(baseUrl, "/settings/track-powerups");
        var (setCode, _) = await SendAsync(baseUrl, "/settings/track-powerups", new BBR2TrackPowerUpModeRequest(false));
        Assert.Equal((HttpStatusCode.Conflict, "unsupported_game_version"), (getCode, getBody.GetProperty("status").GetString()));
        Assert.Equal(HttpStatusCode.Conflict, setCode);
    }

    [Fact]
    public async Task Diagnostics_scan_the_module_and_follow_pointer_chains_or_report_them_broken()
    {
        StartGame();
        var baseUrl = await StartConnectorAsync();

        var (_, scan) = await SendAsync(baseUrl, "/diagnostics/aob", new { pattern = FuelSignature });
        // The pattern must match exactly once in the scanned module.
        Assert.Equal(1, scan.GetProperty("count").GetInt32());
        var signature = Convert.ToInt64(scan.GetProperty("matches")[0].GetString(), 16);
        Assert.Equal(_addresses["base"] + 0x400000, signature);

        var pointerBase = $"0x{signature + 8:X}";
        var (_, chain) = await SendAsync(baseUrl, "/diagnostics/pointer", new { base_address = pointerBase, offsets = new[] { 0, 16 } });
        Assert.Equal($"0x{_addresses["fuel"]:X}", chain.GetProperty("address").GetString());
        Assert.Equal(25, await ReadAsync(baseUrl, "fuel", "float"));

        // The extra zero offsets lead the chain into memory it cannot follow, so it reports
        // pointer_not_resolved and no address.
        var (_, broken) = await SendAsync(baseUrl, "/diagnostics/pointer", new { base_address = pointerBase, offsets = new[] { 0, 0, 0, 16 } });
        Assert.Equal("pointer_not_resolved", broken.GetProperty("status").GetString());
        // "ZZ" is not a hex byte, so the pattern is rejected rather than scanned.
        var (_, badPattern) = await SendAsync(baseUrl, "/diagnostics/aob", new { pattern = "ZZ" });
        Assert.Equal("invalid_pattern", badPattern.GetProperty("status").GetString());
    }
}

/*
 * Tests the Strikers connector by running its own entry point through ConnectorTestHost on a new
 * loopback port in each test, next to a separately launched Dolphin executable whose arguments set
 * the game id and match state. Events go to /event as a StrikersEventRequest carrying a request id
 * and an action key. The tests read the effects back from /state and /health, which report values
 * the connector reads from the emulated RAM. _dolphin holds at most one process: StartDolphin
 * stops any previous one, and Dispose, which runs after each test, kills it. One test works
 * without Dolphin to show that a refused event is not stored.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SelvaLix.StrikersConnector.Contracts;
using SelvaLix.ConnectorTests;
using SelvaLix.StrikersConnector.Memory;
using Xunit;

namespace SelvaLix.StrikersConnector.Tests;

/// <summary>
/// Runs the connector's own Program on a loopback port against the Dolphin stand-in process.
/// Tests of this class run one at a time, so only one stand-in is alive at once.
/// </summary>
public sealed class StrikersConnectorTests : IDisposable
{
    /// <summary>
    /// Static, so every test shares one client; the 20 s timeout covers calls that wait on the
    /// emulator.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Null whenever no Dolphin process is running for this test.
    /// </summary>
    private Process? _dolphin;

    public void Dispose() => StopDolphin();

    private void StartDolphin(params string[] args)
    {
        // Stops a process left by an earlier call, so at most one is alive.
        StopDolphin();
        // The executable is taken from the test output folder, and its standard output is
        // redirected so its first line can be read.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Dolphin")) { RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _dolphin = Process.Start(start)!;
        // Blocks until the process writes its first line, so the connector started next finds it
        // running.
        _dolphin.StandardOutput.ReadLine();
    }

    private void StopDolphin()
    {
        if (_dolphin is null) return;
        _dolphin.Kill();
        // Waiting for exit before disposing makes sure the process is gone before another one
        // starts.
        _dolphin.WaitForExit();
        _dolphin.Dispose();
        // Cleared so a second StopDolphin, for example from Dispose, does nothing.
        _dolphin = null;
    }

    private static Task<string> StartConnectorAsync() =>
        ConnectorTestHost.StartConnectorAsync(typeof(StrikersEventRequest).Assembly);

    private static async Task<JsonElement> GetAsync(string baseUrl, string path) =>
        await Http.GetFromJsonAsync<JsonElement>(baseUrl + path);

    private static async Task<(HttpStatusCode Code, JsonElement Body)> PostAsync(string baseUrl, string path, object body)
    {
        using var response = await Http.PostAsJsonAsync(baseUrl + path, body);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    /// <summary>
    /// A null requestId is sent as is, to check the refusal of an event with no id.
    /// </summary>
    private static Task<(HttpStatusCode Code, JsonElement Body)> EventAsync(string baseUrl, string? requestId, string actionKey) =>
        PostAsync(baseUrl, "/event", new StrikersEventRequest(requestId, actionKey));

    /// <summary>
    /// In these tests, teams[0] is the side the goal actions score for and teams[1] is the rival
    /// the item actions change.
    /// </summary>
    private static JsonElement Team(JsonElement state, int index) => state.GetProperty("teams")[index];

    [Fact]
    public async Task Health_and_state_report_the_match_read_from_the_emulated_ram()
    {
        StartDolphin();
        var baseUrl = await StartConnectorAsync();
        var health = await GetAsync(baseUrl, "/health");
        Assert.Equal("match_in_progress", health.GetProperty("status").GetString());
        Assert.True(health.GetProperty("dolphin_attached").GetBoolean());
        // 300 is the total match time the default Dolphin process reports.
        Assert.Equal(300, health.GetProperty("time_total").GetDouble());
        var state = await GetAsync(baseUrl, "/state");
        Assert.Equal("0x80400100", state.GetProperty("clock_pointer").GetString());
        Assert.Equal("0x80400300", Team(state, 1).GetProperty("pointer").GetString());
    }

    [Fact]
    public async Task Goal_changes_the_score_and_a_repeated_id_replays_without_running_again()
    {
        StartDolphin();
        var baseUrl = await StartConnectorAsync();
        var first = await EventAsync(baseUrl, "goal-1", "strikers_goal_for");
        Assert.Equal(HttpStatusCode.OK, first.Code);
        Assert.Equal(1, first.Body.GetProperty("value_after").GetInt32());
        var again = await EventAsync(baseUrl, "goal-1", "strikers_goal_for");
        // The repeated id returns the same raw body without running again, so the score read next
        // is still 1, not 2.
        Assert.Equal(first.Body.GetRawText(), again.Body.GetRawText());
        Assert.Equal(1, Team(await GetAsync(baseUrl, "/state"), 0).GetProperty("score").GetInt32());
        var steal = await EventAsync(baseUrl, "goal-2", "strikers_goal_steal");
        // Trace: goal-1 made the score 1, and the steal takes it back, so value_after is 0.
        Assert.Equal(0, steal.Body.GetProperty("value_after").GetInt32());
    }

    [Fact]
    public async Task Item_grant_fills_the_rival_slot_and_clear_empties_it()
    {
        StartDolphin();
        var baseUrl = await StartConnectorAsync();
        Assert.Equal(HttpStatusCode.OK, (await EventAsync(baseUrl, "item-1", "strikers_rival_banana")).Code);
        // StartsWith, since the slot text may carry more after the item name.
        Assert.StartsWith("plátano", Team(await GetAsync(baseUrl, "/state"), 1).GetProperty("slots")[0].GetString());
        Assert.Equal(HttpStatusCode.OK, (await EventAsync(baseUrl, "item-2", "strikers_rival_item_clear")).Code);
        Assert.Equal("ninguno", Team(await GetAsync(baseUrl, "/state"), 1).GetProperty("slots")[0].GetString());
    }

    [Fact]
    public async Task Time_actions_move_the_timer_and_period_end_leaves_nothing_to_play()
    {
        StartDolphin();
        var baseUrl = await StartConnectorAsync();
        var subtract = await EventAsync(baseUrl, "time-1", "strikers_time_subtract");
        // The action takes 15 off the timer: value_before minus value_after is 15.
        Assert.Equal(15, subtract.Body.GetProperty("value_before").GetInt32() - subtract.Body.GetProperty("value_after").GetInt32());
        var end = await EventAsync(baseUrl, "time-2", "strikers_period_end");
        Assert.Equal(0, end.Body.GetProperty("value_after").GetInt32());
        // value_after 0 reports no time left in the period, while the clock_timer read from /state
        // afterwards is 300.
        Assert.Equal(300, (await GetAsync(baseUrl, "/state")).GetProperty("clock_timer").GetDouble());
    }

    [Fact]
    public async Task Freeze_stops_the_clock_for_ten_seconds_then_restores_its_speed()
    {
        StartDolphin();
        var baseUrl = await StartConnectorAsync();
        var freeze = await EventAsync(baseUrl, "freeze-1", "strikers_time_freeze");
        Assert.Equal(HttpStatusCode.OK, freeze.Code);
        var renewed = await EventAsync(baseUrl, "freeze-2", "strikers_time_freeze");
        // A second freeze while frozen does not fail; it renews the freeze and says so in its
        // message.
        Assert.Contains("sigue congelado", renewed.Body.GetProperty("message").GetString());
        var frozen = await GetAsync(baseUrl, "/state");
        Assert.Equal(0, frozen.GetProperty("clock_time_scale").GetDouble());
        await Task.Delay(1000);
        // With the time scale at 0 the timer does not move during a one-second wait.
        Assert.Equal(frozen.GetProperty("clock_timer").GetDouble(), (await GetAsync(baseUrl, "/state")).GetProperty("clock_timer").GetDouble());
        // 10.5 s after the renewal exceeds the ten-second freeze, so the speed is back to 1.
        await Task.Delay(10500);
        Assert.Equal(1, (await GetAsync(baseUrl, "/state")).GetProperty("clock_time_scale").GetDouble());
    }

    [Fact]
    public async Task Item_mode_switches_the_game_handouts_off_and_back_on()
    {
        StartDolphin();
        var baseUrl = await StartConnectorAsync();
        var off = await PostAsync(baseUrl, "/item-mode", new StrikersItemModeRequest(false));
        Assert.Equal("applied", off.Body.GetProperty("status").GetString());
        // /health reflects the mode just set.
        Assert.False((await GetAsync(baseUrl, "/health")).GetProperty("automatic_items").GetBoolean());
        var on = await PostAsync(baseUrl, "/item-mode", new StrikersItemModeRequest(true));
        Assert.Equal("applied", on.Body.GetProperty("status").GetString());
        Assert.True(on.Body.GetProperty("automatic_items").GetBoolean());
    }

    [Fact]
    public async Task Unknown_action_missing_request_id_and_bad_json_are_refused()
    {
        StartDolphin();
        var baseUrl = await StartConnectorAsync();
        // An action key the connector does not know gives 422, a missing request id gives 400, and
        // a truncated JSON body also gives 400.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await EventAsync(baseUrl, "bad-1", "strikers_item_hammer")).Code);
        Assert.Equal(HttpStatusCode.BadRequest, (await EventAsync(baseUrl, null, "strikers_goal_for")).Code);
        using var broken = await Http.PostAsync(baseUrl + "/event", new StringContent("{", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);
    }

    [Fact]
    public async Task Without_dolphin_the_event_is_refused_and_not_stored_so_a_retry_runs()
    {
        // No Dolphin is started here, so the connector has nothing to attach to.
        var baseUrl = await StartConnectorAsync();
        Assert.False((await GetAsync(baseUrl, "/health")).GetProperty("dolphin_attached").GetBoolean());
        var refused = await EventAsync(baseUrl, "retry-1", "strikers_goal_for");
        Assert.Equal(HttpStatusCode.Conflict, refused.Code);
        Assert.Equal("dolphin_not_running", refused.Body.GetProperty("status").GetString());
        StartDolphin();
        // The same id runs once Dolphin is up, because the earlier refusal was not stored for
        // replay.
        Assert.Equal(HttpStatusCode.OK, (await EventAsync(baseUrl, "retry-1", "strikers_goal_for")).Code);
    }

    [Theory]
    [InlineData("G4QE01", "4", "wrong_region")]
    [InlineData("GALE01", "4", "wrong_game")]
    [InlineData("G4QP01", "0", "not_in_match")]
    public async Task Another_game_or_no_match_refuses_events(string gameId, string state, string status)
    {
        // Each row starts Dolphin with another game id or match state and expects the status that
        // names the refusal.
        StartDolphin("--game-id", gameId, "--state", state);
        var baseUrl = await StartConnectorAsync();
        var refused = await EventAsync(baseUrl, "refused-1", "strikers_goal_for");
        Assert.Equal(HttpStatusCode.Conflict, refused.Code);
        Assert.Equal(status, refused.Body.GetProperty("status").GetString());
    }

    [Fact]
    public void Only_addresses_inside_the_emulated_ram_translate()
    {
        // The last four bytes end at 0x817FFFFF and are accepted; asking for a fifth byte crosses
        // the end of RAM.
        Assert.True(DolphinMemory.IsRamRange(0x817F_FFFC, 4));
        Assert.False(DolphinMemory.IsRamRange(0x817F_FFFC, 5));
        Assert.False(DolphinMemory.IsRamRange(0x7FFF_FFFC, 4));
        // 0xFFFFFFFE plus 4 runs past the 32-bit address space, and this is refused rather than
        // wrapping around.
        Assert.False(DolphinMemory.IsRamRange(0xFFFF_FFFE, 4));
    }
}

/*
 * Defines the JSON body that reports a match snapshot. A top-level record holds the ok flag,
 * status and message, the match identity and state, sudden death, clock values and game duration.
 * A list of team records gives each team's score, current slot and slot strings. Nullable members
 * let a response carry its status while the match details stay empty.
 */
using System.Text.Json.Serialization;

namespace SelvaLix.StrikersConnector.Contracts;

/// <summary>
/// Properties serialize under the snake_case names in their attributes. HudPointer is the only
/// parameter with a default, so positional construction can leave it off and it becomes null.
/// </summary>
public sealed record StrikersStateResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("game_id")] string? GameId,
    [property: JsonPropertyName("game_pointer")] string? GamePointer,
    [property: JsonPropertyName("game_state")] string? GameState,
    [property: JsonPropertyName("game_state_value")] int? GameStateValue,
    [property: JsonPropertyName("sudden_death")] bool? SuddenDeath,
    [property: JsonPropertyName("clock_pointer")] string? ClockPointer,
    [property: JsonPropertyName("clock_timer")] double? ClockTimer,
    [property: JsonPropertyName("clock_end_time")] double? ClockEndTime,
    [property: JsonPropertyName("clock_time_scale")] double? ClockTimeScale,
    [property: JsonPropertyName("clock_state")] int? ClockState,
    [property: JsonPropertyName("game_duration")] double? GameDuration,
    [property: JsonPropertyName("teams")] IReadOnlyList<StrikersTeamStateResponse> Teams,
    [property: JsonPropertyName("hud_pointer")] string? HudPointer = null);

/// <summary>
/// Every team entry must supply its index, pointer, score and current slot, because none of these
/// is nullable.
/// </summary>
public sealed record StrikersTeamStateResponse(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("pointer")] string Pointer,
    [property: JsonPropertyName("score")] int Score,
    [property: JsonPropertyName("current_slot")] int CurrentSlot,
    [property: JsonPropertyName("slots")] IReadOnlyList<string> Slots);

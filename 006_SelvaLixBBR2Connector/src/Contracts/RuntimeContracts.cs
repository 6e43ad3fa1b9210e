/*
 * JSON request and response shapes for event commands and the track power-up bubble mode, with
 * snake_case names set by JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace SelvaLix.BBR2Connector.Contracts;

/// <summary>
/// If player, value or duration_ms are absent, System.Text.Json uses the constructor defaults:
/// player 1 and the others null.
/// </summary>
public sealed record BBR2EventRequest(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("action_key")] string ActionKey,
    [property: JsonPropertyName("player")] int Player = 1,
    [property: JsonPropertyName("value")] double? Value = null,
    [property: JsonPropertyName("duration_ms")] int? DurationMs = null);

public sealed record BBR2EventResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("request_id")] string RequestId);

public sealed record BBR2TrackPowerUpModeRequest(
    [property: JsonPropertyName("track_bubbles_enabled")] bool TrackBubblesEnabled);

/// <summary>
/// Unlike the request, track_bubbles_enabled is nullable here, so a response may carry no mode.
/// </summary>
public sealed record BBR2TrackPowerUpModeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("track_bubbles_enabled")] bool? TrackBubblesEnabled,
    [property: JsonPropertyName("applies_on_next_race_load")] bool AppliesOnNextRaceLoad,
    [property: JsonPropertyName("message")] string Message);

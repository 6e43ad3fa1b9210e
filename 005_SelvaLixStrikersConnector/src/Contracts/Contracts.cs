namespace SelvaLix.StrikersConnector.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Response from a Strikers event action.
/// </summary>
public sealed record StrikersEventResponse(
    [property: JsonPropertyName("ok")]
    bool Ok,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("message")]
    string Message,
    [property: JsonPropertyName("request_id")]
    string RequestId,
    [property: JsonPropertyName("value_before")]
    int? ValueBefore = null,
    [property: JsonPropertyName("value_after")]
    int? ValueAfter = null
);

/// <summary>
/// Request to enable or disable automatic items.
/// </summary>
public sealed record StrikersItemModeRequest(
    [property: JsonPropertyName("automatic_items")]
    bool AutomaticItems
);

/// <summary>
/// Response from automatic item mode operations.
/// </summary>
public sealed record StrikersItemModeResponse(
    [property: JsonPropertyName("ok")]
    bool Ok,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("message")]
    string Message,
    [property: JsonPropertyName("automatic_items")]
    bool? AutomaticItems = null
);

/// <summary>
/// Health and status response from the connector.
/// </summary>
public sealed record StrikersHealthResponse(
    [property: JsonPropertyName("service")]
    string Service,
    [property: JsonPropertyName("connector_running")]
    bool ConnectorRunning,
    [property: JsonPropertyName("connector_version")]
    string ConnectorVersion,
    [property: JsonPropertyName("dolphin_attached")]
    bool DolphinAttached,
    [property: JsonPropertyName("game_loaded")]
    bool GameLoaded,
    [property: JsonPropertyName("game_id")]
    string GameId,
    [property: JsonPropertyName("streamer_team")]
    int StreamerTeam,
    [property: JsonPropertyName("match_in_progress")]
    bool MatchInProgress,
    [property: JsonPropertyName("game_state")]
    string GameState,
    [property: JsonPropertyName("score_for")]
    int? ScoreFor,
    [property: JsonPropertyName("score_against")]
    int? ScoreAgainst,
    [property: JsonPropertyName("item_for")]
    string ItemFor,
    [property: JsonPropertyName("item_against")]
    string ItemAgainst,
    [property: JsonPropertyName("time_elapsed")]
    double? TimeElapsed,
    [property: JsonPropertyName("time_total")]
    double? TimeTotal,
    [property: JsonPropertyName("supported_actions")]
    IReadOnlyList<string> SupportedActions,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("message")]
    string Message,
    [property: JsonPropertyName("automatic_items")]
    bool? AutomaticItems = null
);

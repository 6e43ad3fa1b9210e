/*
 * Declares the JSON replies of the bridge: a result for each event and a health snapshot. Both are
 * immutable records whose properties carry explicit snake_case wire names through
 * JsonPropertyName, so renaming a C# property does not change the JSON.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelvaLix.CrashConnector.Contracts;

/// <summary>
/// ValueBefore and ValueAfter default to null, so callers that report an action with no counter can
/// leave them out. A real count of 0 stays distinct from no reading.
/// </summary>
public sealed record CrashEventResponse(
    [property: JsonPropertyName("ok")]
    bool Accepted,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("message")]
    string Message,
    [property: JsonPropertyName("request_id")]
    string RequestId,
    [property: JsonPropertyName("value_before")]
    int? Before = null,
    [property: JsonPropertyName("value_after")]
    int? After = null);

/// <summary>
/// Lives, Masks and Wumpa are nullable, so a missing reading goes out as null rather than a
/// misleading 0.
/// </summary>
public sealed record CrashHealthResponse(
    [property: JsonPropertyName("service")]
    string Service,
    [property: JsonPropertyName("connector_running")]
    bool ConnectorRunning,
    [property: JsonPropertyName("connector_version")]
    string ConnectorVersion,
    [property: JsonPropertyName("emulator_base_url")]
    string EmulatorBaseUrl,
    [property: JsonPropertyName("emulator_reachable")]
    bool EmulatorReachable,
    [property: JsonPropertyName("bootstrap_loaded")]
    bool BootstrapLoaded,
    [property: JsonPropertyName("game_loaded")]
    bool GameLoaded,
    [property: JsonPropertyName("game_region")]
    string GameRegion,
    [property: JsonPropertyName("lives")]
    int? Lives,
    [property: JsonPropertyName("masks")]
    int? Masks,
    [property: JsonPropertyName("wumpa")]
    int? Wumpa,
    [property: JsonPropertyName("supported_actions")]
    IReadOnlyList<string> SupportedActions,
    [property: JsonPropertyName("pending_actions")]
    IReadOnlyList<string> PendingActions,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("message")]
    string Message);

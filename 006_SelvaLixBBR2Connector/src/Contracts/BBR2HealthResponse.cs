/*
 * Describes the connector's health report as an immutable record for JSON serialization. It
 * reports whether the connector, the game process, the memory profile and memory access are ready.
 * It also carries the supported and pending action lists, with an overall status and message.
 */
using System.Text.Json.Serialization;

namespace SelvaLix.BBR2Connector.Contracts;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so System.Text.Json
/// emits the snake_case names.
/// </summary>
public sealed record BBR2HealthResponse(
    [property: JsonPropertyName("service")] string Service,
    [property: JsonPropertyName("connector_running")] bool ConnectorRunning,
    [property: JsonPropertyName("connector_version")] string ConnectorVersion,
    [property: JsonPropertyName("game_process_found")] bool GameProcessFound,
    [property: JsonPropertyName("game_pid")] int? GamePid,
    [property: JsonPropertyName("game_architecture")] string GameArchitecture,
    [property: JsonPropertyName("game_version")] string GameVersion,
    [property: JsonPropertyName("game_sha256")] string GameSha256,
    [property: JsonPropertyName("memory_profile_loaded")] bool MemoryProfileLoaded,
    [property: JsonPropertyName("memory_profile_version")] string MemoryProfileVersion,
    [property: JsonPropertyName("memory_ready")] bool MemoryReady,
    [property: JsonPropertyName("supported_actions")] IReadOnlyList<string> SupportedActions,
    [property: JsonPropertyName("pending_actions")] IReadOnlyList<string> PendingActions,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("message")] string Message);

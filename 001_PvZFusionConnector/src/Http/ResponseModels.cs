/*
 * Response and request bodies of the connector's endpoints, with the snake_case JSON names that
 * the desktop app reads (ok, status, mode, game_ready, scene_ready, delivery, ...).
 */
using System.Text.Json.Serialization;

namespace PvZFusionConnector.Http;

/// <summary>
/// Serialized with exactly these five keys. Ok, Accepted and Executed are separate flags, so a
/// reply can report an event as accepted but not executed, with Status and Delivery given as plain
/// strings.
/// </summary>
public sealed record EventResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("executed")] bool Executed,
    [property: JsonPropertyName("delivery")] string Delivery);

/// <summary>
/// Carries the same keys as EventResponse plus action and amount. The two records share no base
/// type, so a field common to both must be added to each one.
/// </summary>
public sealed record ExecutedEventResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("executed")] bool Executed,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("amount")] int Amount,
    [property: JsonPropertyName("delivery")] string Delivery);

/// <summary>
/// Reports game and scene readiness separately, along with the mode, the level type and the attempt
/// registry's current count against its capacity.
/// </summary>
public sealed record HealthResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("service")] string Service,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("game_ready")] bool GameReady,
    [property: JsonPropertyName("scene_ready")] bool SceneReady,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("level_type")] string LevelType,
    [property: JsonPropertyName("attempt_registry_count")] int AttemptRegistryCount,
    [property: JsonPropertyName("attempt_registry_capacity")] int AttemptRegistryCapacity);

/// <summary>
/// Has only ok, mode and status.
/// </summary>
public sealed record ArmResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// Both properties are nullable, so a body that lacks either key still deserializes, leaving that
/// value null.
/// </summary>
public sealed record SunflowerArmRequest(
    [property: JsonPropertyName("action")] string? Action,
    [property: JsonPropertyName("confirmation")] string? Confirmation);

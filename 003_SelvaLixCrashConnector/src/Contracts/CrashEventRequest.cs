/*
 * Defines the event request body, whose snake_case JSON fields may both be null.
 */
using System.Text.Json.Serialization;

namespace SelvaLix.CrashConnector.Contracts;

public sealed record CrashEventRequest(
    [property: JsonPropertyName("request_id")] string? RequestId,
    [property: JsonPropertyName("action_key")] string? ActionKey);

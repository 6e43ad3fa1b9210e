/*
 * Incoming event payload bound by System.Text.Json to lowercase and snake_case field names. Count
 * and Coins are non-nullable ints, so a field missing from the JSON becomes 0.
 */
using System.Text.Json.Serialization;

namespace PvZFusionConnector.Http;

public sealed record EventRequest(
    [property: JsonPropertyName("event")] string? Event,
    [property: JsonPropertyName("user")] string? User,
    [property: JsonPropertyName("uniqueid")] string? UniqueId,
    [property: JsonPropertyName("gift")] string? Gift,
    [property: JsonPropertyName("item_key")] string? ItemKey,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("coins")] int Coins,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("request_id")] string? RequestId);

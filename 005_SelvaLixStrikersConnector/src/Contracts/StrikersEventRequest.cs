using System.Text.Json.Serialization;

namespace SelvaLix.StrikersConnector.Contracts;

/// <summary>
/// Lo que se envía para disparar una acción.
/// </summary>
public sealed record StrikersEventRequest(
    [property: JsonPropertyName("request_id")] string? RequestId,
    [property: JsonPropertyName("action_key")] string ActionKey);

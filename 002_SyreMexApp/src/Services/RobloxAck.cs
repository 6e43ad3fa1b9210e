using System.Text.Json.Serialization;

namespace SyreMex.App.Services;

/// <summary>Acknowledgement of a dispatched request, as sent to the hub.</summary>
// [RC:20260723141556-d269]
public sealed record RobloxAck(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("message")] string? Message = null)
{
    /// <summary>The status reported for a command that ran.</summary>
    public const string Executed = "executed";

    /// <summary>Whether the command ran (status compared case-insensitively).</summary>
    [JsonIgnore]
    public bool Succeeded => string.Equals(Status, Executed, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Several acknowledgements in one body.</summary>
// [RC:20260723141600-274a]
public sealed record RobloxAckBatch([property: JsonPropertyName("acks")] IReadOnlyList<RobloxAck> Acks);

/// <summary>The hub's state as the console reads it.</summary>
public sealed record RobloxHubHealth(
    bool Connected,
    DateTimeOffset? LastPollAt,
    long Sequence,
    int Pending,
    int Acknowledged,
    int Failed);

/*
 * One JSON object per line, shared by the TikTok helper process's stdout and the Kick relay:
 * {"kind":"status","state":"Connected","roomId":"7301"} carries a connection state (and, from the
 * TikTok helper, the LIVE room it connected to, which tells one LIVE from the next) and
 * {"kind":"event","event":{...}} carries one NormalizedLiveEvent with camelCase field names and enum
 * values written as their names. Readers take the kind first, then the state or the event.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyreMex.Core.Live;

public static class LiveEventJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>"status", "event", or an empty string when the line names no kind.</summary>
    public static string Kind(JsonElement line) =>
        line.ValueKind == JsonValueKind.Object && line.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
            ? kind.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>A missing or unknown state reads as Faulted.</summary>
    public static LiveConnectionState Status(JsonElement line) =>
        line.ValueKind == JsonValueKind.Object && line.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String
            && Enum.TryParse<LiveConnectionState>(state.GetString(), true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : LiveConnectionState.Faulted;

    /// <summary>The LIVE room a status line names, or null.</summary>
    public static string? RoomId(JsonElement line) =>
        line.ValueKind == JsonValueKind.Object && line.TryGetProperty("roomId", out var room) && room.ValueKind == JsonValueKind.String
            ? room.GetString()
            : null;

    /// <summary>
    /// Null when the line has no "event" object; a field of the wrong type throws JsonException.
    /// </summary>
    public static NormalizedLiveEvent? Event(JsonElement line) =>
        line.ValueKind == JsonValueKind.Object && line.TryGetProperty("event", out var value) && value.ValueKind == JsonValueKind.Object
            ? value.Deserialize<NormalizedLiveEvent>(Options)
            : null;

    public static string StatusLine(LiveConnectionState state, string? roomId = null) =>
        JsonSerializer.Serialize(new { kind = "status", state, roomId }, Options);

    public static string EventLine(NormalizedLiveEvent liveEvent) =>
        JsonSerializer.Serialize(new { kind = "event", @event = liveEvent }, Options);
}

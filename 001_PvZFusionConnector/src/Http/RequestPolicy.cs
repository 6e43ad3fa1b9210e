/*
 * Returns true when the media type before any parameters is application/json, in any letter case.
 */
namespace PvZFusionConnector.Http;

public static class RequestPolicy {
    public static bool IsJsonContentType(string? value) {
        if (value is null) {
            return false;
        }

        string mediaType = value.Split(';', 2)[0].Trim();
        return mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase);
    }
}

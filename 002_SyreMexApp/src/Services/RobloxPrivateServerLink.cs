namespace SyreMex.App.Services;

public sealed record RobloxPrivateServerLink(
    RobloxPrivateServerLinkKind Kind,
    string Code,
    long? PlaceId)
{
    private const int MaximumCodeLength = 100;

    public static bool TryParse(string? text, out RobloxPrivateServerLink? link, out string error)
    {
        link = null;
        error = "Pega el enlace del servidor privado tal como lo da Roblox: empieza por https://www.roblox.com/.";
        // Because && binds tighter than ||, the two host comparisons form a single alternative;
        // other subdomains and http fail here.
        if (!Uri.TryCreate((text ?? string.Empty).Trim(), UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("roblox.com", StringComparison.OrdinalIgnoreCase)
                && !uri.Host.Equals("www.roblox.com", StringComparison.OrdinalIgnoreCase))
            return false;
        // Query keys match case-insensitively, and a repeated key keeps its last value.
        Dictionary<string, string> query = ParseQuery(uri.Query);
        string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length >= 2
            && segments[0].Equals("games", StringComparison.OrdinalIgnoreCase)
            && query.TryGetValue("privateServerLinkCode", out string? code))
        {
            // NumberStyles.None rejects signs, spaces and separators, so "-5" or "1,000" fail, and
            // zero is refused separately. Path segments after the place id are ignored.
            if (!IsValidCode(code)
                || !long.TryParse(
                    segments[1],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out long placeId)
                || placeId <= 0)
            {
                error = "El enlace del servidor privado está incompleto. Cópialo otra vez desde Roblox.";
                return false;
            }

            link = new RobloxPrivateServerLink(RobloxPrivateServerLinkKind.LinkCode, code, placeId);
            return true;
        }

        // The share form needs exactly one path segment, and its type must be Server in any letter
        // case.
        if (segments.Length == 1
            && segments[0].Equals("share", StringComparison.OrdinalIgnoreCase)
            && query.TryGetValue("code", out string? shareCode)
            && query.TryGetValue("type", out string? type)
            && type.Equals("Server", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsValidCode(shareCode))
            {
                error = "El enlace del servidor privado está incompleto. Cópialo otra vez desde Roblox.";
                return false;
            }

            link = new RobloxPrivateServerLink(RobloxPrivateServerLinkKind.Share, shareCode, null);
            return true;
        }

        error = "Ese enlace no es de un servidor privado de Roblox. En la página de la experiencia: Servidores → tu servidor privado → Copiar enlace.";
        return false;
    }

    /// <summary>
    /// The placeId argument is used rather than the stored PlaceId. The pairing code is appended as
    /// launchData only for LinkCode links, and Share links ignore both arguments.
    /// </summary>
    public string DeepLink(long placeId, string pairingCode)
        => Kind == RobloxPrivateServerLinkKind.LinkCode
            ? $"roblox://experiences/start?placeId={placeId}&linkCode={Uri.EscapeDataString(Code)}"
              + (string.IsNullOrWhiteSpace(pairingCode) ? string.Empty : "&launchData=" + Uri.EscapeDataString(pairingCode))
            : "roblox://navigation/share_links?code=" + Uri.EscapeDataString(Code) + "&type=Server";

    private static bool IsValidCode(string code)
        => code.Length is > 0 and <= MaximumCodeLength
            && code.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    private static Dictionary<string, string> ParseQuery(string query)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = part.IndexOf('=');
            // Skips parts with no '=' or an empty key, such as "=x".
            if (separator <= 0) continue;
            // UnescapeDataString decodes percent escapes but leaves '+' as a literal plus.
            values[Uri.UnescapeDataString(part[..separator])] = Uri.UnescapeDataString(part[(separator + 1)..]);
        }

        return values;
    }
}

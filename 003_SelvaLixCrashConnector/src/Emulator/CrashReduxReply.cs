/*
 * Parses a semicolon-separated key=value body into a reply whose Ok comes from the ok field, and
 * offers integer and flag lookups over the fields.
 */
namespace SelvaLix.CrashConnector.Emulator;

/// <summary>
/// Respuesta formateada por crash_dlg.lua.
/// </summary>
public sealed record CrashReduxReply(
    bool Ok,
    string? Error,
    IReadOnlyDictionary<string, string> Fields)
{
    public int? Number(string name) =>
        Fields.TryGetValue(name, out var value) && int.TryParse(value, out var number) ? number : null;

    /// <summary>
    /// True only when the field parses to the integer 1.
    /// </summary>
    public bool Flag(string name) => Number(name) == 1;
    public bool Has(string name) => Fields.ContainsKey(name);

    public static CrashReduxReply Failure(string error) =>
        new(false, error, new Dictionary<string, string>(StringComparer.Ordinal));

    public static CrashReduxReply Parse(string body)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in body.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = item.IndexOf('=');
            // Items without '=' or with an empty key are dropped, and a repeated key keeps its
            // last value. A value may itself contain '='.
            if (separator > 0) fields[item[..separator]] = item[(separator + 1)..];
        }

        // For example, ok=1;lives=4 gives Ok with lives 4, ok=0 without an error field gives
        // rejected, and no ok field gives invalid_reply.
        if (!fields.TryGetValue("ok", out var ok))
            return new CrashReduxReply(false, "invalid_reply", fields);
        return ok == "1"
            ? new CrashReduxReply(true, null, fields)
            : new CrashReduxReply(false, fields.TryGetValue("error", out var error) ? error : "rejected", fields);
    }
}

/*
 * Maps game keys to local connector clients: the Is... predicates classify a key, DefaultBaseUrl
 * gives its default loopback address, Create builds the matching IGameConnectorClient, and
 * TryValidateLoopbackUrl checks a user-entered address. All four Roblox keys share one client type
 * built on the static Roblox bridge, so that property must be assigned before Create is called for
 * any of them.
 */
namespace SyreMex.App.Services;

public static class GameConnectorClientFactory
{
    public const string PvZFusionGameKey = "pvz_fusion";
    public const string MarioKartGameKey = "mario_kart";
    public const string BBR2GameKey = "bbr2";
    public const string CrashBandicootGameKey = "crash_bandicoot";
    public const string MarioStrikersGameKey = "mario_strikers";
    public const string RobloxParkGameKey = "roblox_parque";
    public const string RobloxRaceGameKey = "roblox_carrera";
    public const string RobloxBattleGameKey = "roblox_batalla";
    public const string RobloxBowlingGameKey = "roblox_bolera";
    public const string CamionLiveGameKey = "camionlive";
    public const string AsedioLiveGameKey = "asediolive";
    public static bool IsOwnUnityGame(string gameKey) => gameKey == CamionLiveGameKey || gameKey == AsedioLiveGameKey;
    /// <summary>
    /// Shared by all four Roblox keys; while it is null, Create throws InvalidOperationException
    /// for those keys instead of building a client.
    /// </summary>
    public static RobloxBridge? Roblox { get; set; }
    public static bool IsRobloxGame(string gameKey) => gameKey is RobloxParkGameKey or RobloxRaceGameKey or RobloxBattleGameKey or RobloxBowlingGameKey;

    public static bool IsSupported(string gameKey) => gameKey is PvZFusionGameKey or MarioKartGameKey or CamionLiveGameKey or AsedioLiveGameKey or BBR2GameKey or CrashBandicootGameKey or MarioStrikersGameKey or RobloxRaceGameKey or RobloxBattleGameKey or RobloxParkGameKey or RobloxBowlingGameKey;

    /// <summary>
    /// The fallback arm covers pvz_fusion, which has no arm of its own, and also any unknown key,
    /// so an unsupported key still gets an address even though Create would throw for it.
    /// </summary>
    public static string DefaultBaseUrl(string gameKey) => gameKey switch
    {
        MarioKartGameKey => "http://127.0.0.1:5000",
        BBR2GameKey => "http://127.0.0.1:5020",
        CrashBandicootGameKey => "http://127.0.0.1:5030",
        MarioStrikersGameKey => "http://127.0.0.1:5050",
        RobloxRaceGameKey or RobloxBattleGameKey or RobloxParkGameKey or RobloxBowlingGameKey => "http://127.0.0.1:5015",
        CamionLiveGameKey => "http://127.0.0.1:5060",
        AsedioLiveGameKey => "http://127.0.0.1:5070",
        _ => "http://127.0.0.1:5010"
    };

    public static IGameConnectorClient Create(string gameKey, string baseUrl) => gameKey switch
    {
        PvZFusionGameKey => new PvZGameClient(baseUrl),
        MarioKartGameKey => new MarioKartGameClient(baseUrl),
        BBR2GameKey => new BBR2GameClient(baseUrl),
        CrashBandicootGameKey => new CrashGameClient(baseUrl),
        MarioStrikersGameKey => new StrikersGameClient(baseUrl),
        CamionLiveGameKey => new CamionLiveGameClient(baseUrl),
        AsedioLiveGameKey => new AsedioLiveGameClient(baseUrl),
        RobloxRaceGameKey or RobloxBattleGameKey or RobloxParkGameKey or RobloxBowlingGameKey => new RobloxGameClient(
            Roblox ?? throw new InvalidOperationException("El puente con Roblox todavía no está iniciado.")),
        _ => throw new NotSupportedException($"El juego '{gameKey}' todavía no tiene un conector compatible.")
    };

    public static bool TryValidateLoopbackUrl(string value, out Uri? uri, out string error)
    {
        uri = null;
        if (!Uri.TryCreate(value.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttp)
        {
            error = "Usa una dirección HTTP válida, por ejemplo http://127.0.0.1:5000.";
            return false;
        }
        // The host must be a literal IP address on loopback, so a name such as localhost fails
        // TryParse and is rejected.
        if (!System.Net.IPAddress.TryParse(parsed.Host, out var address) || !System.Net.IPAddress.IsLoopback(address))
        {
            error = "Por seguridad, el conector debe usar una dirección local 127.x.x.x.";
            return false;
        }
        if (parsed.Port is < 1 or > 65535) { error = "El puerto debe estar entre 1 y 65535."; return false; }
        uri = parsed;
        error = string.Empty;
        return true;
    }
}

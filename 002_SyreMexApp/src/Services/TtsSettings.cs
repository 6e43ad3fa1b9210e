/*
 * Holds the text-to-speech options as an immutable record whose property initializers act as the
 * defaults. It covers voice and volume, per-event announcement rules, numeric limits and
 * text-filter toggles. Normalize returns a corrected copy: each number is clamped into a fixed
 * range, and null strings become trimmed or empty. Each null event rule is replaced by its
 * default, and every rule is normalized against its default. An undefined AudioCoordination value
 * falls back to Mix.
 */
namespace SyreMex.App.Services;

public sealed record TtsSettings
{
    public bool Enabled { get; init; }

    public string VoiceId { get; init; } = string.Empty;

    public int Rate { get; init; }

    public int Volume { get; init; } = 90;

    public bool ShowSubtitles { get; init; } = true;

    public bool FollowersOnly { get; init; }

    /// <summary>
    /// Each rule pairs an enabled flag with a Spanish template; only Likes and ViewerJoined start
    /// disabled.
    /// </summary>
    public TtsEventRule Gift { get; init; } = new(
        true,
        "{usuario} envió {cantidad} {regalo}, por {monedas} monedas");

    public TtsEventRule Chat { get; init; } = new(
        true,
        "{usuario} dice: {mensaje}");

    public TtsEventRule Follow { get; init; } = new(
        true,
        "{usuario} comenzó a seguirnos");

    public TtsEventRule Share { get; init; } = new(
        true,
        "{usuario} compartió el LIVE");

    public TtsEventRule Likes { get; init; } = new(
        false,
        "{usuario} envió {cantidad} Me gusta");

    public TtsEventRule ViewerJoined { get; init; } = new(
        false,
        "Bienvenido {usuario}");

    public TtsEventRule Subscription { get; init; } = new(
        true,
        "{usuario} se suscribió al canal");

    public int LikeThreshold { get; init; } = 100;

    public int MinimumGiftCoins { get; init; }

    public int MaximumCharacters { get; init; } = 180;

    public int UserCooldownSeconds { get; init; } = 10;

    public int MaximumQueueItems { get; init; } = 20;

    public int MaximumQueueAgeSeconds { get; init; } = 90;

    public bool IgnoreUrls { get; init; } = true;

    public bool IgnoreCommands { get; init; } = true;

    public bool FilterBlockedWords { get; init; } = true;

    public bool NormalizeRepeatedCharacters { get; init; } = true;

    public bool RemoveEmojis { get; init; } = true;

    public bool ReadUserName { get; init; } = true;

    public string BlockedWords { get; init; } = string.Empty;

    public TtsAudioCoordination AudioCoordination { get; init; } =
        TtsAudioCoordination.Mix;

    /// <summary>
    /// Returns a new instance on every access, carrying the initializer values above.
    /// </summary>
    public static TtsSettings Default => new();

    public TtsSettings Normalize()
    {
        // Taken once so that each event rule can fall back to, and be normalized against, its
        // matching default.
        var defaults = Default;
        // The `with` copy changes only the listed properties, so the boolean toggles pass through
        // untouched; for example Rate 15 becomes 10, Volume -5 becomes 0 and MaximumCharacters 5
        // becomes 20.
        return this with
        {
            VoiceId = VoiceId?.Trim() ?? string.Empty,
            Rate = Math.Clamp(Rate, -10, 10),
            Volume = Math.Clamp(Volume, 0, 100),
            Gift = (Gift ?? defaults.Gift).Normalize(defaults.Gift),
            Chat = (Chat ?? defaults.Chat).Normalize(defaults.Chat),
            Follow = (Follow ?? defaults.Follow).Normalize(defaults.Follow),
            Share = (Share ?? defaults.Share).Normalize(defaults.Share),
            Likes = (Likes ?? defaults.Likes).Normalize(defaults.Likes),
            ViewerJoined = (ViewerJoined ?? defaults.ViewerJoined)
                .Normalize(defaults.ViewerJoined),
            Subscription = (Subscription ?? defaults.Subscription)
                .Normalize(defaults.Subscription),
            LikeThreshold = Math.Clamp(LikeThreshold, 1, 1_000_000),
            MinimumGiftCoins = Math.Clamp(MinimumGiftCoins, 0, 1_000_000),
            MaximumCharacters = Math.Clamp(MaximumCharacters, 20, 500),
            UserCooldownSeconds = Math.Clamp(UserCooldownSeconds, 0, 300),
            MaximumQueueItems = Math.Clamp(MaximumQueueItems, 1, 100),
            MaximumQueueAgeSeconds = Math.Clamp(
                MaximumQueueAgeSeconds,
                10,
                600),
            BlockedWords = BlockedWords?.Trim() ?? string.Empty,
            AudioCoordination = Enum.IsDefined(
                typeof(TtsAudioCoordination),
                AudioCoordination)
                    ? AudioCoordination
                    : TtsAudioCoordination.Mix
        };
    }
}

/*
 * Holds race results read from JSON with snake_case property names, per-user win counts, and a set
 * of battle settings with default values. The battle settings record can return a copy with every
 * value forced into range, and can build a nested anonymous object whose lowercase member names
 * group the values by tool and by the giant state. Payload reads the values as they stand, so they
 * are in range only on an instance returned by Normalized.
 */
using System.Text.Json.Serialization;

namespace SyreMex.App.Services;

public sealed record RobloxRaceResult(
    [property:JsonPropertyName("race")] int Race,
    [property:JsonPropertyName("track_length")] double? TrackLength,
    [property:JsonPropertyName("results")] IReadOnlyList<RobloxRaceResultEntry> Results);

public sealed record RobloxRaceResultEntry(
    [property:JsonPropertyName("place")] int Place,
    [property:JsonPropertyName("roblox_user_id")] [property:JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] long? UserId,
    [property:JsonPropertyName("roblox_name")] string? Name,
    [property:JsonPropertyName("time")] double? Time,
    [property:JsonPropertyName("gap")] double? Gap);

public sealed record RobloxRaceWins(long UserId, string Name, int Wins);

public sealed record RobloxBattleRules(
    int SwordLife = 1,
    int SwordDamage = 12,
    int DoubleLife = 5,
    int DoubleDamage = 10,
    int SpearLife = 20,
    int SpearDamage = 14,
    int HammerLife = 30,
    int HammerDamage = 22,
    int StartHealth = 300,
    int KiLife = 5,
    int KillLife = 10,
    int FistDamage = 3,
    int GiantSeconds = 6,
    int GiantDamage = 100,
    int GiantLife = 200)
{
    /// <summary>
    /// These upper limits are used only by Normalized.
    /// </summary>
    public const int MaximumLife = 1000;
    public const int MaximumDamage = 300;
    public const int MaximumStartHealth = 5000;
    public const int MaximumGiantSeconds = 60;

    /// <summary>
    /// Normalized uses these defaults as fallbacks for the fist and giant values.
    /// </summary>
    public static RobloxBattleRules Default { get; } = new();

    /// <summary>
    /// Life values may be zero, and damage values never drop below 1, so SwordDamage -4 becomes 1.
    /// The fist and giant values are different: zero or less resets them to Default, so FistDamage
    /// -4 becomes 3 and GiantSeconds 90 becomes 60.
    /// </summary>
    public RobloxBattleRules Normalized() => this with
    {
        SwordLife = int.Clamp(SwordLife, 0, MaximumLife),
        SwordDamage = Math.Clamp(SwordDamage, 1, MaximumDamage),
        DoubleLife = int.Clamp(DoubleLife, 0, MaximumLife),
        DoubleDamage = Math.Clamp(DoubleDamage, 1, MaximumDamage),
        SpearLife = int.Clamp(SpearLife, 0, MaximumLife),
        SpearDamage = Math.Clamp(SpearDamage, 1, MaximumDamage),
        HammerLife = int.Clamp(HammerLife, 0, MaximumLife),
        HammerDamage = Math.Clamp(HammerDamage, 1, MaximumDamage),
        StartHealth = Math.Clamp(StartHealth, 1, MaximumStartHealth),
        KiLife = int.Clamp(KiLife, 0, MaximumLife),
        KillLife = int.Clamp(KillLife, 0, MaximumLife),
        FistDamage = FistDamage <= 0 ? Default.FistDamage : Math.Min(FistDamage, MaximumDamage),
        GiantSeconds = GiantSeconds <= 0 ? Default.GiantSeconds : Math.Min(GiantSeconds, MaximumGiantSeconds),
        GiantDamage = GiantDamage <= 0 ? Default.GiantDamage : Math.Min(GiantDamage, MaximumDamage),
        GiantLife = GiantLife <= 0 ? Default.GiantLife : Math.Min(GiantLife, MaximumLife)
    };

    public object Payload() => new
    {
        starthealth = StartHealth,
        ki = KiLife,
        kill = KillLife,
        tools = new
        {
            fist = new { damage = FistDamage },
            sword = new { life = SwordLife, damage = SwordDamage },
            doublesword = new { life = DoubleLife, damage = DoubleDamage },
            spear = new { life = SpearLife, damage = SpearDamage },
            hammer = new { life = HammerLife, damage = HammerDamage }
        },
        giant = new { time = GiantSeconds, damage = GiantDamage, life = GiantLife }
    };
}

using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed class LeaderboardSettingsService
{
    private string PathValue => AccountProfileStorage.LocalPath("leaderboards.json");

    public LeaderboardSettings Load()
    {
        try
        {
            if (!File.Exists(PathValue))
                return Defaults();
            var loaded = JsonSerializer.Deserialize<LeaderboardSettings>(File.ReadAllText(PathValue));
            // A missing board in the file gets its default configuration.
            return new LeaderboardSettings(
                loaded?.Donors ?? LeaderboardConfiguration.DonorsDefault,
                loaded?.Likes ?? LeaderboardConfiguration.LikesDefault);
        }
        catch
        {
            return Defaults();
        }
    }

    public void Save(LeaderboardSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
        // Written to a temporary file first so a half-written file never replaces saved settings.
        var temp = PathValue + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, PathValue, true);
    }

    private static LeaderboardSettings Defaults() =>
        new(LeaderboardConfiguration.DonorsDefault, LeaderboardConfiguration.LikesDefault);
}

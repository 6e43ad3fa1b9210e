using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed class LastActivitySettingsService
{
    private string PathValue => AccountProfileStorage.LocalPath("last-activity.json");

    public LastActivitySettings Load()
    {
        try
        {
            if (!File.Exists(PathValue))
                return LastActivitySettings.Default;
            // A JSON literal null falls back to the defaults like a missing file.
            var loaded = JsonSerializer.Deserialize<LastActivitySettings>(File.ReadAllText(PathValue));
            return loaded is null ? LastActivitySettings.Default : loaded.Normalize();
        }
        catch
        {
            return LastActivitySettings.Default;
        }
    }

    public void Save(LastActivitySettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
        // Written to a temporary file first so a half-written file never replaces saved titles.
        var temp = PathValue + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings.Normalize(), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, PathValue, true);
    }
}

/*
 * Reads and writes congratulations settings as JSON in the account profile's local storage.
 * Loading never throws and falls back to defaults, while saving writes through a temporary file.
 */
using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed class CongratulationsSettingsService
{
    private string PathValue => AccountProfileStorage.LocalPath("congratulations.json");

    public CongratulationsSettings Load()
    {
        try
        {
            if (!File.Exists(PathValue))
            {
                // A missing file, null JSON or any read or parse error all yield the defaults.
                return CongratulationsSettings.Default;
            }

            var loaded = JsonSerializer.Deserialize<CongratulationsSettings>(File.ReadAllText(PathValue));
            return loaded is null ? CongratulationsSettings.Default : loaded.WithDefaults();
        }
        catch
        {
            return CongratulationsSettings.Default;
        }
    }

    /// <summary>
    /// Settings are written as given and are not passed through WithDefaults; that happens only on
    /// Load.
    /// </summary>
    public void Save(CongratulationsSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
        var temporaryPath = PathValue + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        // The existing file is replaced only after the full text is written, so an interrupted
        // write leaves it intact.
        File.Move(temporaryPath, PathValue, overwrite: true);
    }
}

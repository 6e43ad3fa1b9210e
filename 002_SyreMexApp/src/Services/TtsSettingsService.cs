/*
 * Loads and saves TtsSettings as indented JSON, with enums written as names, in a file at the path
 * given by AccountProfileStorage.LocalPath; settings are normalized both when read and before they
 * are written.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyreMex.App.Services;

public sealed class TtsSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private string PathValue => AccountProfileStorage.LocalPath("tts-settings.json");

    public TtsSettings Load()
    {
        try
        {
            // A missing file, a null result from deserializing, or any exception while reading or
            // parsing all return TtsSettings.Default.
            return !File.Exists(PathValue)
                ? TtsSettings.Default
                : (JsonSerializer.Deserialize<TtsSettings>(File.ReadAllText(PathValue), JsonOptions) ?? TtsSettings.Default).Normalize();
        }
        catch
        {
            return TtsSettings.Default;
        }
    }

    public void Save(TtsSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
        // The settings are written to a ".tmp" file first, then moved over the target with
        // overwrite, so a failed write leaves the earlier file in place.
        var temp = PathValue + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings.Normalize(), JsonOptions));
        File.Move(temp, PathValue, true);
    }
}

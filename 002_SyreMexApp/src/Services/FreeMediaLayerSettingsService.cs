/*
 * Persists the free media layer settings as indented JSON in a per-account local file. Load
 * accepts two layouts: the current one with Option1 to Option4, and an older flat single-option
 * one that becomes Option1 with default options 2 to 4. Both Load and Save pass the settings
 * through Normalize.
 */
using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed class FreeMediaLayerSettingsService
{
    private string PathValue => AccountProfileStorage.LocalPath("free-media-layer.json");

    /// <summary>
    /// Any failure, such as an I/O error or malformed JSON, returns the defaults, so callers never
    /// see a load exception.
    /// </summary>
    public FreeMediaLayerSettings Load()
    {
        try
        {
            if (!File.Exists(PathValue))
                return FreeMediaLayerSettings.Default;
            var json = File.ReadAllText(PathValue);
            using var document = JsonDocument.Parse(json);
            // The presence of an "Option1" key is what separates the current layout from the
            // legacy flat one.
            if (document.RootElement.TryGetProperty("Option1", out _))
                return (JsonSerializer.Deserialize<FreeMediaLayerSettings>(json) ?? FreeMediaLayerSettings.Default).Normalize();
            // A legacy file that deserializes to a null literal also falls back to the defaults.
            var legacy = JsonSerializer.Deserialize<LegacyFreeMediaLayerSettings>(json);
            return legacy is null
                ? FreeMediaLayerSettings.Default
                : new FreeMediaLayerSettings(
                    new FreeMediaLayerOptionSettings(legacy.MediaPath, legacy.MediaReference, legacy.Message, legacy.TextColor, legacy.FontSize, legacy.FontFamily, legacy.TextPosition, legacy.DurationMs),
                    FreeMediaLayerOptionSettings.Default,
                    FreeMediaLayerOptionSettings.Default,
                    FreeMediaLayerOptionSettings.Default).Normalize();
        }
        catch { return FreeMediaLayerSettings.Default; }
    }

    public void Save(FreeMediaLayerSettings settings)
    {
        // Unlike Load, Save lets exceptions reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
        var temp = PathValue + ".tmp";
        // Writing to a ".tmp" sibling and then moving it over the target with overwrite means an
        // interrupted write never leaves a partial file under the real name.
        File.WriteAllText(temp, JsonSerializer.Serialize(settings.Normalize(), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, PathValue, true);
    }

    /// <summary>
    /// Mirrors the flat single-option layout so old files can still be read.
    /// </summary>
    private sealed record LegacyFreeMediaLayerSettings(string MediaPath, CloudMediaReference? MediaReference, string Message, string TextColor, int FontSize, string FontFamily, string TextPosition, int DurationMs);
}

/// <summary>
/// Option3 and Option4 may be absent from stored JSON. Option1 and Option2 can also arrive null
/// from deserialization, which Normalize handles.
/// </summary>
public sealed record FreeMediaLayerSettings(FreeMediaLayerOptionSettings Option1, FreeMediaLayerOptionSettings Option2, FreeMediaLayerOptionSettings? Option3 = null, FreeMediaLayerOptionSettings? Option4 = null)
{
    public static FreeMediaLayerSettings Default => new(FreeMediaLayerOptionSettings.Default, FreeMediaLayerOptionSettings.Default, FreeMediaLayerOptionSettings.Default, FreeMediaLayerOptionSettings.Default);

    /// <summary>
    /// Each null option is replaced with the default before it is normalized, so the result always
    /// holds four non-null options.
    /// </summary>
    public FreeMediaLayerSettings Normalize() => new(
        (Option1 ?? FreeMediaLayerOptionSettings.Default).Normalize(),
        (Option2 ?? FreeMediaLayerOptionSettings.Default).Normalize(),
        (Option3 ?? FreeMediaLayerOptionSettings.Default).Normalize(),
        (Option4 ?? FreeMediaLayerOptionSettings.Default).Normalize());
}

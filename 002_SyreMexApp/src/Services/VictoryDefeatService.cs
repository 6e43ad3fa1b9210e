/*
 * Keeps a victory and defeat tally, the entity shown for each side and the display appearance, all
 * stored as one indented JSON document at a path from AccountProfileStorage.LocalPath. The
 * constructor calls Reload, which resets everything to defaults and then applies whatever the file
 * holds, ignoring any read or parse error. Each public setter normalizes its input, updates the
 * property and then calls Save, which rewrites the whole state. Entity selections pass through
 * ResolveEntity, which refreshes the display name, icon and image from the game catalog when the
 * saved key is still listed there.
 */
using SyreMex.App.Services;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed class VictoryDefeatService
{
    /// <summary>
    /// This is an expression-bodied property, so each Reload and Save asks AccountProfileStorage
    /// for the path again instead of caching it.
    /// </summary>
    private string PathValue => AccountProfileStorage.LocalPath("victory-defeat.json");
    public int Victories { get; private set; }
    public int Defeats { get; private set; }
    public VictoryDefeatEntitySelection DefeatEntity { get; private set; } = VictoryDefeatEntitySelection.DefaultDefeat;
    public VictoryDefeatEntitySelection VictoryEntity { get; private set; } = VictoryDefeatEntitySelection.DefaultVictory;
    public VictoryDefeatAppearance Appearance { get; private set; } = VictoryDefeatAppearance.Default;

    public VictoryDefeatService() => Reload();

    public void Reload()
    {
        // Defaults are assigned before the try block, so a missing file, a null result or a parse
        // failure leaves a clean default state rather than leftovers from an earlier load.
        Victories = 0; Defeats = 0;
        DefeatEntity = VictoryDefeatEntitySelection.DefaultDefeat;
        VictoryEntity = VictoryDefeatEntitySelection.DefaultVictory;
        Appearance = VictoryDefeatAppearance.Default;
        try
        {
            if (!File.Exists(PathValue)) return;
            var state = JsonSerializer.Deserialize<VictoryDefeatState>(File.ReadAllText(PathValue));
            if (state is null) return;
            // Negative counts in the file are raised to zero, but unlike the adjust methods there
            // is no upper clamp here.
            Victories = Math.Max(0, state.Victories);
            Defeats = Math.Max(0, state.Defeats);
            DefeatEntity = ResolveEntity(state.DefeatEntity, VictoryDefeatEntitySelection.DefaultDefeat);
            VictoryEntity = ResolveEntity(state.VictoryEntity, VictoryDefeatEntitySelection.DefaultVictory);
            Appearance = VictoryDefeatAppearance.Normalize(state.Appearance);
        }
        catch { }
    }

    /// <summary>
    /// The clamp keeps the count in 0..999999: 3 with delta -5 gives 0, and 999998 with delta +5
    /// gives 999999. Save exceptions are not caught, so a failed write propagates after the
    /// in-memory value has already changed.
    /// </summary>
    public void AdjustVictories(int delta) { Victories = Math.Clamp(Victories + delta, 0, 999999); Save(); }
    public void AdjustDefeats(int delta) { Defeats = Math.Clamp(Defeats + delta, 0, 999999); Save(); }
    /// <summary>
    /// Only the two counters are cleared; the entities and appearance are saved unchanged.
    /// </summary>
    public void Reset() { Victories = 0; Defeats = 0; Save(); }
    public void SetDefeatEntity(VictoryDefeatEntitySelection selection) { DefeatEntity = ResolveEntity(selection, VictoryDefeatEntitySelection.DefaultDefeat); Save(); }
    public void SetVictoryEntity(VictoryDefeatEntitySelection selection) { VictoryEntity = ResolveEntity(selection, VictoryDefeatEntitySelection.DefaultVictory); Save(); }
    public void SetAppearance(VictoryDefeatAppearance appearance) { Appearance = VictoryDefeatAppearance.Normalize(appearance); Save(); }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
        // The JSON goes to a sibling .tmp file that is then moved over the target with overwrite,
        // so the target is replaced in one move instead of being rewritten in place.
        var temporary = PathValue + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new VictoryDefeatState(Victories, Defeats, DefeatEntity, VictoryEntity, Appearance), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, PathValue, true);
    }

    private static VictoryDefeatEntitySelection ResolveEntity(VictoryDefeatEntitySelection? saved, VictoryDefeatEntitySelection fallback)
    {
        // A null selection or a blank EntityKey falls back to the side's default.
        if (saved is null || string.IsNullOrWhiteSpace(saved.EntityKey)) return fallback;
        try
        {
            // A new CatalogService loads the saved game's catalog on each call, and the key match
            // ignores case.
            var current = new CatalogService().LoadGameCatalog(saved.GameKey).FirstOrDefault(item => string.Equals(item.Key, saved.EntityKey, StringComparison.OrdinalIgnoreCase));
            // When no catalog item matches, the saved record is kept as it is; a match replaces
            // only the three display fields and keeps the game and entity keys. Any exception from
            // the catalog also keeps the saved record.
            return current is null ? saved : saved with { EntityName = current.Name, EntityIcon = current.Icon, ImagePath = current.ImagePath };
        }
        catch { return saved; }
    }

    /// <summary>
    /// The optional members default to null, so files without them still deserialize; Reload then
    /// maps those nulls to defaults.
    /// </summary>
    private sealed record VictoryDefeatState(int Victories, int Defeats, VictoryDefeatEntitySelection? DefeatEntity = null, VictoryDefeatEntitySelection? VictoryEntity = null, VictoryDefeatAppearance? Appearance = null);
}

public sealed record VictoryDefeatAppearance(
    string DisplayMode, string DefeatDescription, string VictoryDescription, string DefeatColor, string VictoryColor)
{
    public static VictoryDefeatAppearance Default { get; } = new("bar", "DERROTAS", "VICTORIAS", "#FF1E14", "#25E532");
    public static VictoryDefeatAppearance Normalize(VictoryDefeatAppearance? value)
    {
        value ??= Default;
        // Only "semicircle" in any letter case is kept; every other value, null included, becomes
        // "bar".
        var mode = string.Equals(value.DisplayMode, "semicircle", StringComparison.OrdinalIgnoreCase) ? "semicircle" : "bar";
        var defeat = CleanDescription(value.DefeatDescription, Default.DefeatDescription);
        var victory = CleanDescription(value.VictoryDescription, Default.VictoryDescription);
        return new VictoryDefeatAppearance(mode, defeat, victory,
            NormalizeColor(value.DefeatColor, Default.DefeatColor),
            NormalizeColor(value.VictoryColor, Default.VictoryColor));
    }
    private static string CleanDescription(string? value, string fallback)
    {
        var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        // Blank text takes the default; longer text is trimmed and then cut to its first 28
        // characters.
        return text.Length <= 28 ? text : text[..28];
    }
    private static string NormalizeColor(string? value, string fallback)
    {
        var text = value?.Trim().ToUpperInvariant();
        // Only the "#RRGGBB" form passes: " #ff1e14 " becomes "#FF1E14", while "#FFF" or "FF1E14"
        // falls back to the default.
        return text?.Length == 7 && text[0] == '#' && text[1..].All(Uri.IsHexDigit) ? text : fallback;
    }
}

public sealed record VictoryDefeatEntitySelection(
    string GameKey, string GameDisplayName, string EntityKey, string EntityName, string EntityIcon, string? ImagePath)
{
    /// <summary>
    /// Both defaults have an empty GameKey but a non-blank EntityKey, so ResolveEntity still looks
    /// them up in the catalog and keeps them unchanged when nothing matches.
    /// </summary>
    public static VictoryDefeatEntitySelection DefaultDefeat { get; } = new(
        "", "Sin juego", "default-defeat", "Derrotas", "☠", null);
    public static VictoryDefeatEntitySelection DefaultVictory { get; } = new(
        "", "Sin juego", "default-victory", "Victorias", "🏆", null);
}

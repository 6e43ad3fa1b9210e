/*
 * Keeps one win counter, goal and title in win-goal.json, reloading it on construction and saving
 * after every change. Current stays within ±999999 and Goal within 1..999999, both when loading
 * and after each adjustment. Titles are trimmed, default to "Win" when blank, and are cut to 20
 * characters. Each save writes a temporary file and then moves it over the real one.
 */
using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// Persists one win counter with its goal and title. All values are kept within fixed bounds.
/// </summary>
public sealed class WinGoalService
{
    public const string DefaultTitle = "Win";
    private const int Limit = 999999;

    /// <summary>
    /// The path is re-evaluated on every access rather than cached.
    /// </summary>
    private string PathValue => AccountProfileStorage.LocalPath("win-goal.json");
    public string Title { get; private set; } = DefaultTitle;
    public int Current { get; private set; }
    public int Goal { get; private set; } = 5;

    public WinGoalService() => Reload();

    public void Reload()
    {
        // The defaults are restored first, so a missing, null or unreadable file leaves defaults
        // instead of the previous values.
        Title = DefaultTitle;
        Current = 0;
        Goal = 5;
        try
        {
            if (!File.Exists(PathValue)) return;
            var state = JsonSerializer.Deserialize<WinGoalState>(File.ReadAllText(PathValue));
            if (state == null) return;
            Title = CleanTitle(state.Title);
            // The counter may go negative, unlike Goal, which is at least 1.
            Current = Math.Clamp(state.Current, -Limit, Limit);
            Goal = Math.Clamp(state.Goal, 1, Limit);
        }
        catch { /* An unreadable state file keeps the defaults. */ }
    }

    public void AdjustCurrent(int delta)
    {
        // For example, Current 999998 with delta 5 becomes 999999.
        Current = Math.Clamp(Current + delta, -Limit, Limit);
        Save();
    }

    public void AdjustGoal(int delta)
    {
        Goal = Math.Clamp(Goal + delta, 1, Limit);
        Save();
    }

    public void SetTitle(string title)
    {
        Title = CleanTitle(title);
        Save();
    }

    public void Reset()
    {
        Current = 0;
        Save();
    }

    private static string CleanTitle(string? value)
    {
        var text = string.IsNullOrWhiteSpace(value) ? DefaultTitle : value.Trim();
        // For example, a 25-character title keeps its first 20 characters.
        return text.Length <= 20 ? text : text[..20];
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
        var temporaryPath = PathValue + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new WinGoalState(Title, Current, Goal), new JsonSerializerOptions { WriteIndented = true }));
        // Replacing the file with a move means a write that fails partway leaves the temporary
        // file behind and the previous state file untouched.
        File.Move(temporaryPath, PathValue, overwrite: true);
    }

    private sealed record WinGoalState(string Title, int Current, int Goal);
}

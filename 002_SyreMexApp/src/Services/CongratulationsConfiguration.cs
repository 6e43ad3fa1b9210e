/*
 * Holds the settings for a congratulations display: media, duration, avatar flag and title
 * styling. Normalize turns a possibly partial or hand-edited instance into one whose values all
 * fall in the ranges and choices the record accepts.
 */
using System.Text.RegularExpressions;

namespace SyreMex.App.Services;

public sealed record CongratulationsConfiguration(
    string MediaPath,
    int DurationMs,
    bool ShowAvatar,
    string Title = "Felicitaciones",
    string TitleColor = CongratulationsConfiguration.DefaultTitleColor,
    int TitleFontSize = CongratulationsConfiguration.DefaultTitleFontSize,
    string TitleFontFamily = "Segoe UI",
    string TitlePosition = "Top")
{
    public const string DefaultTitleColor = "#FFD83D";
    public const int DefaultTitleFontSize = 34;
    /// <summary>
    /// Accepts only a hash followed by exactly six hex digits, so short forms and alpha values fall
    /// back to the default.
    /// </summary>
    private static readonly Regex ColorPattern = new("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns a copy and leaves this instance unchanged; a null Title becomes empty rather than
    /// the default title.
    /// </summary>
    public CongratulationsConfiguration Normalize() => this with
    {
        MediaPath = MediaPath?.Trim() ?? string.Empty,
        Title = Title?.Trim() ?? string.Empty,
        DurationMs = Math.Clamp(DurationMs == 0 ? 9000 : DurationMs, 1000, 60000),
        TitleColor = ColorPattern.IsMatch(TitleColor ?? string.Empty) ? TitleColor.ToUpperInvariant() : DefaultTitleColor,
        TitleFontSize = TitleFontSize == 0 ? DefaultTitleFontSize : Math.Clamp(TitleFontSize, 12, 120),
        TitleFontFamily = FreeMediaLayerOptionSettings.FontFamilies.Contains(TitleFontFamily, StringComparer.OrdinalIgnoreCase)
            ? FreeMediaLayerOptionSettings.FontFamilies.First(item => item.Equals(TitleFontFamily, StringComparison.OrdinalIgnoreCase))
            : "Segoe UI",
        TitlePosition = TitlePosition is "Center" or "Bottom" ? TitlePosition : "Top"
    };
}

/*
 * Holds the options for a media layer that shows a text message over a media file, with a style
 * for that text. Normalize returns a copy with its text trimmed and each value forced into an
 * accepted range or set, falling back to the Default values for color, font and position.
 */
using System.Text.RegularExpressions;

namespace SyreMex.App.Services;

public sealed record FreeMediaLayerOptionSettings(
    string MediaPath,
    CloudMediaReference? MediaReference,
    string Message,
    string TextColor,
    int FontSize,
    string FontFamily,
    string TextPosition,
    int DurationMs)
{
    /// <summary>
    /// Accepts only a hash followed by exactly six hex digits, so three-digit forms or an added
    /// alpha pair fall back to white.
    /// </summary>
    private static readonly Regex ColorPattern = new("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);
    public static readonly IReadOnlyList<string> FontFamilies =
    [
        "Segoe UI",
        "Arial",
        "Impact",
        "Georgia",
        "Comic Sans MS"
    ];

    public static FreeMediaLayerOptionSettings Default => new("", null, "", "#FFFFFF", 40, "Segoe UI", "Center", 9_000);

    /// <summary>
    /// FontFamily comes back in the list's own casing, so "arial" becomes "Arial". TextPosition is
    /// compared case-sensitively, so "top" becomes "Center". FontSize 200 becomes 120.
    /// </summary>
    public FreeMediaLayerOptionSettings Normalize()
        => this with
        {
            MediaPath = MediaPath?.Trim() ?? string.Empty,
            Message = (Message ?? string.Empty).Trim(),
            TextColor = ColorPattern.IsMatch(TextColor ?? string.Empty) ? (TextColor ?? "#FFFFFF").ToUpperInvariant() : "#FFFFFF",
            FontSize = Math.Clamp(FontSize, 12, 120),
            FontFamily = FontFamilies.Contains(FontFamily, StringComparer.OrdinalIgnoreCase)
                ? FontFamilies.First(item => item.Equals(FontFamily, StringComparison.OrdinalIgnoreCase))
                : "Segoe UI",
            TextPosition = TextPosition is "Top" or "Bottom" ? TextPosition : "Center",
            DurationMs = Math.Clamp(DurationMs, 500, 300_000)
        };
}

/*
 * Detects spam-like repetition in chat text. HasRepeatedWord first collapses runs of one letter
 * and then repeated short syllables inside each word. It then compares each word with the one
 * before it, ignoring case.
 */
using System.Text.RegularExpressions;

namespace SyreMex.App.Services;

public static class TtsTextFilter
{
    /// <summary>
    /// Matches a lazy group of two to four letters followed by at least two more copies of itself,
    /// such as "ja" in "jajajaja".
    /// </summary>
    private static readonly Regex RepeatedSyllablePattern = new(
        @"(\p{L}{2,4}?)\1{2,}",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex WordPattern = new(
        @"[\p{L}\p{N}]+",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a letter followed by two or more copies of itself, so "oo" is left alone but "ooo"
    /// matches.
    /// </summary>
    private static readonly Regex RepeatedLetterPattern = new(
        @"(\p{L})\1{2,}",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string CollapseRepeatedSyllables(string text)
    {
        // Keeps two copies of the group, so both "jajaja" and "jajajaja" become "jaja".
        return RepeatedSyllablePattern.Replace(text, "$1$1");
    }

    public static bool HasRepeatedWord(string text)
    {
        string? previousWord = null;

        foreach (Match match in WordPattern.Matches(text))
        {
            // Normalizing first makes "holaaa" equal "hola" and "jajaja" equal "jajajaja", so
            // these pairs count as the same word.
            var normalizedWord = CollapseRepeatedSyllables(
                RepeatedLetterPattern.Replace(match.Value, "$1"));

            // Only neighbouring words are compared: "hola hola" returns true, while "hola a hola"
            // does not.
            if (previousWord is not null &&
                string.Equals(
                    previousWord,
                    normalizedWord,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            previousWord = normalizedWord;
        }

        // Empty text and single-word text also reach this point.
        return false;
    }
}

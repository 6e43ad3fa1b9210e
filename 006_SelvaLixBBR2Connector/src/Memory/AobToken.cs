/*
 * One parsed pattern byte, and the in-buffer search that the scanner's chunk walks call.
 */
namespace SelvaLix.BBR2Connector.Memory;

/// <summary>A wildcard matches any byte; its Value is 0.</summary>
public readonly record struct AobToken(byte Value, bool IsWildcard);

public sealed partial class BBR2PatternScanner
{
    /// <summary>Yields every offset of the buffer where the whole pattern matches.</summary>
    public static IEnumerable<int> FindMatches(byte[] bytes, AobToken[] pattern)
    {
        for (var start = 0; start + pattern.Length <= bytes.Length; start++)
        {
            var index = 0;
            while (index < pattern.Length && (pattern[index].IsWildcard || bytes[start + index] == pattern[index].Value)) index++;
            if (index == pattern.Length) yield return start;
        }
    }
}

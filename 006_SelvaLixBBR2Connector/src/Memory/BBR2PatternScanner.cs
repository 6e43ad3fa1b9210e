/*
 * Finds byte patterns in another process's memory, written as space-separated hex bytes with ? or
 * ?? as wildcards. Each public scan parses the pattern once and walks memory region by region
 * through TryQueryRegion. It skips regions that are not committed or are marked NoAccess or Guard,
 * and passes each remaining span to a chunked reader. The chunk readers fetch at most 1 MiB per
 * read and step forward by the chunk length minus (pattern length minus one), so a match that
 * crosses a chunk boundary is still found in the next chunk. ScanModule stays inside one module's
 * range, the process-wide scans cover user-mode addresses from 64 KiB upward, and
 * FindFirstWritableProcess returns the first hit a caller's predicate accepts.
 */
using System.Globalization;

namespace SelvaLix.BBR2Connector.Memory;

public sealed partial class BBR2PatternScanner
{
    /// <summary>
    /// Bytes fetched per read; longer ranges are read as successive chunks that overlap by the
    /// pattern length minus one.
    /// </summary>
    private const int ScanChunkSize = 1024 * 1024;

    /// <summary>
    /// Turns "48 8B ?? 05" into four tokens, the third a wildcard stored with value 0. Every other
    /// token must parse as a single hex byte, so "1FF" throws FormatException. RemoveEmptyEntries
    /// makes runs of spaces act as one separator.
    /// </summary>
    public static AobToken[] Parse(string pattern)
    {
        // Rejecting null and whitespace-only input here guarantees that the token array returned
        // below has at least one entry.
        if (string.IsNullOrWhiteSpace(pattern)) throw new FormatException("El patrón AOB está vacío.");
        return pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(token =>
            {
                if (token is "?" or "??") return new AobToken(0, true);
                if (!byte.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                    throw new FormatException($"Token AOB no válido: {token}.");
                return new AobToken(value, false);
            }).ToArray();
    }

    /// <summary>
    /// Searches only [BaseAddress, BaseAddress + Size) of the module and stops walking regions once
    /// maximumMatches addresses have been collected.
    /// </summary>
    public IReadOnlyList<nint> ScanModule(
        BBR2MemoryAccessor memory, BBR2ModuleInfo module, string pattern, int maximumMatches = 32)
    {
        var tokens = Parse(pattern);
        var result = new List<nint>();
        var start = module.BaseAddress.ToInt64();
        // checked makes an end address that overflows throw OverflowException instead of wrapping.
        var end = checked(start + module.Size);
        long current = start;

        while (current < end && result.Count < maximumMatches)
        {
            // A failed query or a zero-size region ends the walk, and the matches found so far are
            // returned.
            if (!memory.TryQueryRegion((nint)current, out var region) || region.RegionSize == 0) break;
            // The queried region can start before current or run past the module, so both ends are
            // clipped. For example, module 0x1000..0x5000 and region 0x0..0x2000 give the range
            // 0x1000..0x2000.
            var regionStart = Math.Max(current, region.BaseAddress.ToInt64());
            var regionEnd = Math.Min(end, checked(region.BaseAddress.ToInt64() + (long)region.RegionSize));
            // An empty clipped range would leave current where it is; stepping one byte keeps the
            // loop moving.
            if (regionEnd <= regionStart) { current++; continue; }
            var readable = region.State == MemoryState.Commit &&
                           (region.Protect & (MemoryProtection.NoAccess | MemoryProtection.Guard)) == 0;
            if (readable) ScanReadableRange(memory, regionStart, regionEnd, tokens, maximumMatches, result);
            // The walk jumps past the region whether or not it was scanned.
            current = regionEnd;
        }
        return result;
    }

    public IReadOnlyList<nint> ScanProcess(BBR2MemoryAccessor memory, string pattern, int maximumMatches = 32)
        => ScanProcess(memory, pattern, maximumMatches, writableOnly: false);

    public IReadOnlyList<nint> ScanWritableProcess(
        BBR2MemoryAccessor memory, string pattern, int maximumMatches = 32)
        => ScanProcess(memory, pattern, maximumMatches, writableOnly: true);

    /// <summary>
    /// Walks readable, writable user-mode regions from low to high addresses. It returns the first
    /// pattern hit for which predicate returns true, or null if no hit is accepted or the walk ends
    /// early. Unlike the list scans, it has no match limit.
    /// </summary>
    public nint? FindFirstWritableProcess(
        BBR2MemoryAccessor memory, string pattern, Func<nint, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        var tokens = Parse(pattern);
        // This is the top of user-mode address space on x64 Windows, and the walk ends there.
        const long UserModeEnd = 0x0000_7FFF_FFFF_FFFF;
        const MemoryProtection mask = MemoryProtection.ReadWrite |
                                      MemoryProtection.WriteCopy |
                                      MemoryProtection.ExecuteReadWrite |
                                      MemoryProtection.ExecuteWriteCopy;

        long address = 0x0000_0000_0001_0000;
        while (address < UserModeEnd)
        {
            if (!memory.TryQueryRegion((nint)address, out var region) || region.RegionSize == 0) break;
            var start = region.BaseAddress.ToInt64();
            var end = checked(start + (long)region.RegionSize);
            // If the region ends at or before the probe address, address advances by one byte so
            // the loop cannot stall.
            if (end <= address) { address++; continue; }
            var readable = region.State == MemoryState.Commit &&
                           (region.Protect & (MemoryProtection.NoAccess | MemoryProtection.Guard)) == 0;
            var writable = (region.Protect & mask) != 0;
            if (readable && writable)
            {
                // The start is clipped because a region query can report a base below the probe
                // address.
                var match = FindFirstInRange(memory, Math.Max(address, start), end, tokens, predicate);
                if (match is not null) return match;
            }
            address = end;
        }
        return null;
    }

    /// <summary>
    /// ScanProcess and ScanWritableProcess share this walk; writableOnly adds the protection
    /// filter.
    /// </summary>
    private static IReadOnlyList<nint> ScanProcess(
        BBR2MemoryAccessor memory, string pattern, int maximumMatches, bool writableOnly)
    {
        var tokens = Parse(pattern);
        var result = new List<nint>();
        const long UserModeEnd = 0x0000_7FFF_FFFF_FFFF;
        const MemoryProtection writableMask = MemoryProtection.ReadWrite |
                                              MemoryProtection.WriteCopy |
                                              MemoryProtection.ExecuteReadWrite |
                                              MemoryProtection.ExecuteWriteCopy;

        // Skip the first 64KiB. Stop at the end of normal user-mode x64 memory.
        long address = 0x0000_0000_0001_0000;
        // The walk ends at the user-mode limit, or as soon as the shared list is full.
        while (address < UserModeEnd && result.Count < maximumMatches)
        {
            if (!memory.TryQueryRegion((nint)address, out var region) || region.RegionSize == 0) break;
            var start = region.BaseAddress.ToInt64();
            var end = checked(start + (long)region.RegionSize);
            if (end <= address) { address++; continue; }

            var readable = region.State == MemoryState.Commit &&
                           (region.Protect & (MemoryProtection.NoAccess | MemoryProtection.Guard)) == 0;
            // When writableOnly is false, every readable region passes this filter.
            var matchesWriteFilter = !writableOnly || (region.Protect & writableMask) != 0;
            if (readable && matchesWriteFilter)
                ScanReadableRange(memory, Math.Max(address, start), end, tokens, maximumMatches, result);
            address = end;
        }
        return result;
    }

    /// <summary>
    /// Reads [start, end) chunk by chunk and appends each match's absolute address (chunk start
    /// plus offset) to the list it shares with the caller. It returns as soon as the list reaches
    /// maximumMatches, and it stops at the first failed read.
    /// </summary>
    private static void ScanReadableRange(
        BBR2MemoryAccessor memory,
        long start,
        long end,
        AobToken[] pattern,
        int maximumMatches,
        List<nint> matches)
    {
        // With a 4-byte pattern the overlap is 3. A 1 MiB chunk read at 0x10000 is followed by one
        // at 0x10000 + 0x100000 - 3, so a match starting in the last three bytes is read whole
        // next time.
        var overlap = Math.Max(0, pattern.Length - 1);
        var current = start;
        while (current < end && matches.Count < maximumMatches)
        {
            var count = (int)Math.Min(ScanChunkSize, end - current);
            if (!memory.TryReadBytes((nint)current, count, out var bytes)) break;
            foreach (var index in FindMatches(bytes, pattern))
            {
                var address = (nint)(current + index);
                // An address equal to the one just added is skipped, so the list never holds the
                // same address twice in a row.
                if (matches.Count == 0 || matches[^1] != address) matches.Add(address);
                if (matches.Count >= maximumMatches) return;
            }

            // If the chunk is no longer than the overlap, current would not advance; this happens
            // at the tail of the range, where the loop has to stop.
            if (count <= overlap) break;
            current += count - overlap;
        }
    }

    /// <summary>
    /// Uses the same overlapping chunk walk as ScanReadableRange but returns the first address the
    /// predicate accepts, or null when the range is exhausted or a read fails.
    /// </summary>
    private static nint? FindFirstInRange(
        BBR2MemoryAccessor memory,
        long start,
        long end,
        AobToken[] pattern,
        Func<nint, bool> predicate)
    {
        var overlap = Math.Max(0, pattern.Length - 1);
        // A pattern without wildcards becomes a plain byte array so the search can use span
        // IndexOf.
        var literal = pattern.All(token => !token.IsWildcard)
                        ? pattern.Select(token => token.Value).ToArray()
                        : null;
        var current = start;
        while (current < end)
        {
            var count = (int)Math.Min(ScanChunkSize, end - current);
            if (!memory.TryReadBytes((nint)current, count, out var bytes)) break;

            if (literal is not null)
            {
                var span = bytes.AsSpan();
                var consumed = 0;
                // After a rejected hit, the search resumes one byte past it, so overlapping
                // occurrences are still tested. For example, AA AA searched in AA AA AA hits at
                // offsets 0 and then 1.
                while (span.Length >= literal.Length)
                {
                    var match = span.IndexOf(literal);
                    if (match < 0) break;
                    // consumed converts an index in the shortened span back to an offset in the
                    // whole chunk.
                    var matchOffset = consumed + match;
                    if (predicate((nint)(current + matchOffset))) return (nint)(current + matchOffset);
                    consumed = matchOffset + 1;
                    span = bytes.AsSpan(consumed);
                }
            }
            else foreach (var match in FindMatches(bytes, pattern))
            {
                var address = (nint)(current + match);
                if (predicate(address)) return address;
            }

            // This has the same tail guard as in ScanReadableRange, and it stops the loop at the
            // end of the range.
            if (count <= overlap) break;
            current += count - overlap;
        }
        return null;
    }

}

/*
 * Follows a pointer chain. Each offset except the last is added to the current address, and the
 * pointer read there becomes the next address; the last offset is only added. For example, base
 * 0x1000 with offsets [0x10, 0x8] reads the pointer at 0x1010 and returns that value plus 8. It
 * returns false for a zero base, an overflowing sum, a failed read or a zero result.
 */
namespace SelvaLix.BBR2Connector.Memory;

public static class BBR2PointerResolver
{
    public static bool TryResolve(
        IBBR2MemoryReader memory,
        nint baseAddress,
        IReadOnlyList<long> offsets,
        out nint resolvedAddress)
    {
        resolvedAddress = 0;
        if (baseAddress == 0) return false;
        if (offsets.Count == 0)
        {
            resolvedAddress = baseAddress;
            return true;
        }

        var current = baseAddress;
        for (var index = 0; index < offsets.Count; index++)
        {
            nint next;
            try { next = checked((nint)(current.ToInt64() + offsets[index])); }
            catch (OverflowException) { return false; }

            if (index == offsets.Count - 1)
            {
                resolvedAddress = next;
                return unchecked((nuint)next) > 0;
            }
            if (!memory.TryReadPointer(next, out current)) return false;
        }
        return false;
    }
}

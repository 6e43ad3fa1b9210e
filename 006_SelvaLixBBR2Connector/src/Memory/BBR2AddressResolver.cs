/*
 * Turns an action's address profile into one address in the attached game: the base is the single
 * match of the profile's pattern in the main module, or a main-module offset, and the pointer
 * chain is followed from there.
 */
using SelvaLix.BBR2Connector.Profiles;

namespace SelvaLix.BBR2Connector.Memory;

public sealed class BBR2AddressResolver
{
    private readonly BBR2PatternScanner _scanner = new();

    /// <summary>No match, several matches or a broken chain give false.</summary>
    public bool TryResolve(BBR2ProcessContext context, string actionKey, BBR2AddressProfile address, out nint resolved)
    {
        resolved = 0;
        long baseAddress;
        if (!string.IsNullOrWhiteSpace(address.Pattern))
        {
            var matches = _scanner.ScanModule(context.Memory, context.MainModule, address.Pattern, 2);
            if (matches.Count != 1) return false;
            baseAddress = matches[0].ToInt64();
        }
        else if (address.ModuleOffset is long moduleOffset)
            baseAddress = context.MainModule.BaseAddress.ToInt64() + moduleOffset;
        else return false;
        return BBR2PointerResolver.TryResolve(context.Memory, (nint)(baseAddress + address.Offset), address.Offsets ?? [], out resolved);
    }
}

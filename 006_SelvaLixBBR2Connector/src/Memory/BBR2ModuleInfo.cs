/*
 * A loaded module of the game process by name, base address and size, and the lookups that list
 * them through the process's module list.
 */
using System.Diagnostics;

namespace SelvaLix.BBR2Connector.Memory;

public sealed record BBR2ModuleInfo(string Name, nint BaseAddress, long Size);

public static class BBR2ModuleResolver
{
    public static IReadOnlyList<BBR2ModuleInfo> Enumerate(Process process) =>
        process.Modules.Cast<ProcessModule>()
            .Select(module => new BBR2ModuleInfo(module.ModuleName, module.BaseAddress, module.ModuleMemorySize))
            .ToArray();

    /// <summary>The name compares case-insensitively; null when no module has it.</summary>
    public static BBR2ModuleInfo? Resolve(Process process, string moduleName) =>
        Enumerate(process).FirstOrDefault(module =>
            string.Equals(module.Name, moduleName, StringComparison.OrdinalIgnoreCase));
}

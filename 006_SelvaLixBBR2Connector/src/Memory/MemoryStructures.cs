/*
 * Win32 access-right, page-protection and page-state values plus the layout of a region-query
 * result, used when opening, reading and querying the game process.
 */
using System.Runtime.InteropServices;

namespace SelvaLix.BBR2Connector.Memory;

/// <summary>
/// Values combine with OR; for example, VmRead | VmWrite is 0x30.
/// </summary>
[Flags]
public enum ProcessAccessRights : uint
{
    VmOperation = 0x00000008,
    VmRead = 0x00000010,
    VmWrite = 0x00000020,
    QueryInformation = 0x00000400,
    QueryLimitedInformation = 0x00001000
}

[Flags]
public enum MemoryProtection : uint
{
    NoAccess = 0x01,
    ReadOnly = 0x02,
    ReadWrite = 0x04,
    WriteCopy = 0x08,
    Execute = 0x10,
    ExecuteRead = 0x20,
    ExecuteReadWrite = 0x40,
    ExecuteWriteCopy = 0x80,
    Guard = 0x100
}

public enum MemoryState : uint
{
    Commit = 0x1000,
    Reserve = 0x2000,
    Free = 0x10000
}

/// <summary>
/// Sequential layout keeps the native MEMORY_BASIC_INFORMATION field order so a region query can
/// fill it directly.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MemoryBasicInformation
{
    public nint BaseAddress;
    public nint AllocationBase;
    public uint AllocationProtect;
    public nuint RegionSize;
    public MemoryState State;
    public MemoryProtection Protect;
    public uint Type;
}

/*
 * Mirrors the Windows memory query structure and the numeric codes used when opening a process and
 * inspecting or accessing its memory regions.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvaLix.StrikersConnector.Memory;

/// <summary>
/// Layout of <c>MEMORY_BASIC_INFORMATION</c> on 64-bit Windows.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MemoryBasicInformation
{
    public nint BaseAddress;
    public nint AllocationBase;
    public uint AllocationProtect;
    public nuint RegionSize;
    public MemoryState State;
    /// <summary>
    /// A single value can combine protection bits, such as ReadWrite together with Guard, because
    /// the enum is a flags type.
    /// </summary>
    public MemoryProtection Protect;
    public MemoryType Type;
}

[Flags]
public enum MemoryProtection : uint
{
    NoAccess = 0x001,
    ReadOnly = 0x002,
    ReadWrite = 0x004,
    WriteCopy = 0x008,
    Execute = 0x010,
    ExecuteRead = 0x020,
    ExecuteReadWrite = 0x040,
    ExecuteWriteCopy = 0x080,
    Guard = 0x100,
}

public enum MemoryState : uint
{
    Commit = 0x1000,
    Reserve = 0x2000,
    Free = 0x10000,
}

public enum MemoryType : uint
{
    Image = 0x1000000,
    Mapped = 0x40000,
    Private = 0x20000,
}

[Flags]
public enum ProcessAccessRights : uint
{
    QueryInformation = 0x0400,
    QueryLimitedInformation = 0x1000,
    VmOperation = 0x0008,
    VmRead = 0x0010,
    VmWrite = 0x0020,
}

/*
 * Declares the Windows process-memory calls that DolphinMemory makes, over the structures in
 * KernelTypes.cs.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SelvaLix.StrikersConnector.Memory;

/// <summary>
/// Every declaration sets SetLastError, so after a failed call the Win32 error code can be read
/// with Marshal.GetLastWin32Error.
/// </summary>
internal static class NativeMethods
{
    [DllImport("kernel32", SetLastError = true)]
    public static extern SafeProcessHandle OpenProcess(ProcessAccessRights access, bool inheritHandle, int processId);

    /// <summary>
    /// The call returns false on failure, and bytesRead can be smaller than size on a partial read,
    /// so both must be checked.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    public static extern bool ReadProcessMemory(SafeProcessHandle process, nint baseAddress, [Out] byte[] buffer, nuint size, out nuint bytesRead);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool WriteProcessMemory(SafeProcessHandle process, nint baseAddress, byte[] buffer, nuint size, out nuint bytesWritten);

    /// <summary>
    /// The call returns the number of bytes written into information, or zero on failure; length is
    /// expected to be the size of that structure.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    public static extern nuint VirtualQueryEx(SafeProcessHandle process, nint address, out MemoryBasicInformation information, nuint length);
}

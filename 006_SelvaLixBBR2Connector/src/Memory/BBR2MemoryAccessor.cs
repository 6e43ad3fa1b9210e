/*
 * Opens the game process for memory access through the Windows kernel32 calls and reads, writes
 * and queries its memory. Numbers are coded little-endian by value type name (int32, uint32,
 * int64, float, double, byte). The instance owns the process handle until Dispose.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SelvaLix.BBR2Connector.Memory;

/// <summary>
/// Every Try method checks _handle.IsClosed directly or through TryReadBytes or TryWriteBytes.
/// After Dispose they all return false instead of calling kernel32.
/// </summary>
public sealed class BBR2MemoryAccessor : IBBR2MemoryReader, IDisposable
{
    private readonly SafeProcessHandle _handle;

    private BBR2MemoryAccessor(SafeProcessHandle handle) => _handle = handle;

    /// <summary>
    /// The target is always treated as 64-bit. Pointers are read as 8-byte little-endian values,
    /// whatever build the profile describes.
    /// </summary>
    public int PointerSize => 8;
    public string Architecture => "x64";

    /// <summary>Throws Win32Exception when the process can't be opened.</summary>
    public static BBR2MemoryAccessor Open(int processId)
    {
        var handle = OpenProcess(
            ProcessAccessRights.QueryInformation | ProcessAccessRights.VmOperation |
            ProcessAccessRights.VmRead | ProcessAccessRights.VmWrite, false, processId);
        // On failure OpenProcess returns an invalid handle, not null. That handle is disposed
        // before throwing, and SetLastError on the import makes the error code readable here.
        if (!handle.IsInvalid) return new BBR2MemoryAccessor(handle);
        handle.Dispose();
        throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public bool TryReadBytes(nint address, int count, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (_handle.IsClosed || count <= 0) return false;
        var buffer = new byte[count];
        // A partial read counts as failure. The caller then gets the empty array, never a short or
        // partly filled buffer.
        if (!ReadProcessMemory(_handle, address, buffer, (nuint)count, out var read) || read != (nuint)count) return false;
        bytes = buffer;
        return true;
    }

    public bool TryReadPointer(nint address, out nint value)
    {
        value = 0;
        if (!TryReadBytes(address, PointerSize, out var bytes)) return false;
        value = (nint)BinaryPrimitives.ReadInt64LittleEndian(bytes);
        return true;
    }

    /// <summary>
    /// An empty array gives false without calling WriteProcessMemory. A write that stores fewer
    /// bytes than asked also gives false.
    /// </summary>
    public bool TryWriteBytes(nint address, byte[] bytes) =>
        !_handle.IsClosed && bytes.Length > 0 &&
        WriteProcessMemory(_handle, address, bytes, (nuint)bytes.Length, out var written) &&
        written == (nuint)bytes.Length;

    public bool TryQueryRegion(nint address, out MemoryBasicInformation region)
    {
        region = default;
        // VirtualQueryEx returns how many bytes it wrote into the structure, and 0 means failure.
        // On failure the region stays default.
        return !_handle.IsClosed &&
            VirtualQueryEx(_handle, address, out region, (nuint)Marshal.SizeOf<MemoryBasicInformation>()) != 0;
    }

    /// <summary>An unknown value type throws ArgumentOutOfRangeException.</summary>
    public bool TryReadNumber(nint address, string valueType, out double value)
    {
        value = 0;
        // SizeOf runs before any read and throws for an unknown type name. The switch below
        // therefore sees only known names, and "double" is the only one that reaches its default
        // arm.
        if (!TryReadBytes(address, SizeOf(valueType), out var bytes)) return false;
        // The type name is lower-cased first, so "Float" and "float" both work. For example, the
        // bytes 00 00 80 3F read as float give 1.0.
        value = valueType.ToLowerInvariant() switch
        {
            "byte" => bytes[0],
            "int32" => BinaryPrimitives.ReadInt32LittleEndian(bytes),
            "uint32" => BinaryPrimitives.ReadUInt32LittleEndian(bytes),
            "int64" => BinaryPrimitives.ReadInt64LittleEndian(bytes),
            "float" => BinaryPrimitives.ReadSingleLittleEndian(bytes),
            _ => BinaryPrimitives.ReadDoubleLittleEndian(bytes)
        };
        return true;
    }

    public bool TryWriteNumber(nint address, string valueType, double value)
    {
        // The casts below truncate the fractional part toward zero. For example, 3.9 written as
        // int32 stores 3, and as byte stores 3.
        var bytes = new byte[SizeOf(valueType)];
        switch (valueType.ToLowerInvariant())
        {
            case "byte": bytes[0] = (byte)value; break;
            case "int32": BinaryPrimitives.WriteInt32LittleEndian(bytes, (int)value); break;
            case "uint32": BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)value); break;
            case "int64": BinaryPrimitives.WriteInt64LittleEndian(bytes, (long)value); break;
            case "float": BinaryPrimitives.WriteSingleLittleEndian(bytes, (float)value); break;
            default: BinaryPrimitives.WriteDoubleLittleEndian(bytes, value); break;
        }
        return TryWriteBytes(address, bytes);
    }

    /// <summary>
    /// Writes the replacement only where the code still holds the expected bytes, then reads it
    /// back; code already holding the replacement counts as patched.
    /// </summary>
    public bool TryPatchCodeBytes(nint address, byte[] expected, byte[] replacement)
    {
        // Only expected.Length bytes are read. The already-patched shortcut can therefore match
        // only when the replacement has the same length as the expected bytes.
        if (!TryReadBytes(address, expected.Length, out var current)) return false;
        if (current.AsSpan().SequenceEqual(replacement)) return true;
        // Nothing is written unless the current bytes equal the expected ones, so code holding
        // anything else is left untouched. The read-back confirms that the write actually landed.
        return current.AsSpan().SequenceEqual(expected) &&
            TryWriteBytes(address, replacement) &&
            TryReadBytes(address, replacement.Length, out var observed) &&
            observed.AsSpan().SequenceEqual(replacement);
    }

    /// <summary>
    /// The size table also acts as the list of accepted type names. Reading and writing both call
    /// it before any memory access.
    /// </summary>
    private static int SizeOf(string valueType) => valueType.ToLowerInvariant() switch
    {
        "byte" => 1,
        "int32" or "uint32" or "float" => 4,
        "int64" or "double" => 8,
        _ => throw new ArgumentOutOfRangeException(nameof(valueType), valueType, "Tipo de valor no soportado.")
    };

    /// <summary>
    /// This closes the process handle the instance owns. Later calls fail through the IsClosed
    /// checks.
    /// </summary>
    public void Dispose() => _handle.Dispose();

    [DllImport("kernel32", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(ProcessAccessRights access, bool inheritHandle, int processId);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool ReadProcessMemory(SafeProcessHandle process, nint baseAddress, [Out] byte[] buffer, nuint size, out nuint bytesRead);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool WriteProcessMemory(SafeProcessHandle process, nint baseAddress, byte[] buffer, nuint size, out nuint bytesWritten);

    [DllImport("kernel32", SetLastError = true)]
    private static extern nuint VirtualQueryEx(SafeProcessHandle process, nint address, out MemoryBasicInformation information, nuint length);
}

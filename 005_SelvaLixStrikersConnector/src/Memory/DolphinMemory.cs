/*
 * Gives typed access to another process's emulated console RAM. Attaching opens a handle with
 * query and memory read/write rights. It then walks the address space for a committed, mapped,
 * readable region of at least 24 MiB whose first 0x20 bytes hold the disc magic and a printable
 * six-byte id. Each read and write is range-checked against MEM1, shifted by that region's base
 * and coded big-endian. The instance owns the handle until Dispose.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SelvaLix.StrikersConnector.Memory;

/// <summary>
/// Lectura y escritura de la memoria emulada de un proceso Dolphin.
/// <para>
/// Una dirección de juego es una dirección big-endian de PowerPC; no es la
/// dirección virtual de Windows del mapeo donde Dolphin materializa
/// MEM1. <see cref="TryAttach"/> localiza ese mapeo de forma independiente en
/// cada ejecución, leyendo la cabecera del disco cargado al inicio de MEM1.
/// </para>
/// Cada lectura traduce la dirección de juego contra el mapeo localizado al adjuntarse.
/// </summary>
public sealed class DolphinMemory : IDisposable
{
    /// <summary>Inicio de MEM1 en las direcciones de juego de PowerPC.</summary>
    public const uint RamBase = 0x8000_0000;

    /// <summary>Tamaño de MEM1 espejado en Wii/GameCube: 24 MiB.</summary>
    public const int RamSize = 0x0180_0000;

    // La cabecera de un disco GameCube lleva la marca 0xC2339F3D en 0x01C.
    private const uint DiscMagic = 0xC233_9F3D;
    /// <summary>
    /// 0x20 bytes cover both the six-byte id at offset 0 and the magic word at 0x1C..0x1F.
    /// </summary>
    private const int DiscHeaderLength = 0x20;
    private const int GameIdLength = 6;

    // x64 Windows: VirtualQueryEx informa espacios de usuario por debajo de
    // 0x7fff'ffff'0000. Evita pedir regiones extendidas y que fallen por ERROR_INVALID_PARAMETER.
    private const ulong MaximumUserAddress = 0x7fff_ffff_0000;

    /// <summary>
    /// The handle is owned by this instance and closed by Dispose; once it is closed or invalid,
    /// every read and write is refused.
    /// </summary>
    private readonly SafeProcessHandle _handle;
    /// <summary>
    /// This is the host address where game address 0x8000_0000 lives in the target process.
    /// </summary>
    private readonly nint _mem1;

    private DolphinMemory(int processId, SafeProcessHandle handle, nint mem1, string gameId)
    {
        ProcessId = processId;
        _handle = handle;
        _mem1 = mem1;
        GameId = gameId;
    }

    public int ProcessId { get; }

    /// <summary>Identificador del disco leído al adjuntarse: se espera "G4QP01".</summary>
    public string GameId { get; }

    /// <summary>
    /// Adjunta al proceso con ese id y localiza su MEM1. Devuelve <c>null</c>
    /// si el proceso se fue, si no se puede leer, o si no expone MEM1 (aún no ha
    /// arrancado ningún juego GameCube).
    /// </summary>
    public static DolphinMemory? TryAttach(int processId)
    {
        var handle = NativeMethods.OpenProcess(
            ProcessAccessRights.QueryInformation |
            ProcessAccessRights.QueryLimitedInformation |
            ProcessAccessRights.VmOperation |
            ProcessAccessRights.VmRead |
            ProcessAccessRights.VmWrite,
            false,
            processId);
        // Opening fails for a process that has exited or refuses these rights; the invalid handle
        // is still disposed before returning.
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }

        // On success the new instance takes over the handle; otherwise the handle is released
        // here.
        if (TryLocateRam(handle, out var mem1, out var gameId))
        {
            return new DolphinMemory(processId, handle, mem1, gameId);
        }

        handle.Dispose();
        return null;
    }

    /// <summary>
    /// <c>true</c> si el handle sigue abierto y la misma dirección de MEM1
    /// todavía contiene el mismo juego. Lee solo la cabecera del disco.
    /// </summary>
    public bool IsStillLoaded()
    {
        // The comparison is ordinal against the id captured at attach, so either a different disc
        // at the same mapping or an unreadable mapping reports false.
        return !IsClosed &&
            TryReadDiscHeader(_handle, _mem1, out var gameId) &&
            string.Equals(gameId, GameId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lee <paramref name="count"/> bytes desde una dirección de juego.
    /// Falla (devuelve <c>false</c> y <paramref name="bytes"/> vacío) si el handle
    /// está cerrado, el rango sale de MEM1, o la lectura es parcial.
    /// </summary>
    public bool TryReadBytes(uint address, int count, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // count <= 0 is rejected before allocating, and the whole range must fit in MEM1; for
        // example, 4 bytes at 0x817F_FFFD cross the end and fail.
        if (IsClosed || count <= 0 || !IsRamRange(address, count))
        {
            return false;
        }

        var buffer = new byte[count];
        if (!NativeMethods.ReadProcessMemory(_handle, Translate(address), buffer, (nuint)count, out var read) ||
            (nint)read != count)
        {
            return false;
        }

        bytes = buffer;
        return true;
    }

    /// <summary>
    /// Escribe <paramref name="value"/> en una dirección de juego. Devuelve
    /// <c>true</c> solo si escribió todos los bytes en el proceso vigente.
    /// </summary>
    public bool TryWriteBytes(uint address, ReadOnlySpan<byte> value)
    {
        if (IsClosed || value.IsEmpty || !IsRamRange(address, value.Length))
        {
            return false;
        }

        // The span, stackalloc'd by the typed writers, is copied to a heap array for the native
        // call. A short write counts as failure.
        var buffer = value.ToArray();
        return NativeMethods.WriteProcessMemory(
            _handle,
            Translate(address),
            buffer,
            (nuint)buffer.Length,
            out var written) &&
            (nint)written == buffer.Length;
    }

    /// <summary>Lee un entero con signo de 32 bits almacenado en big-endian.</summary>
    public bool TryReadInt32(uint address, out int value)
    {
        value = 0;
        if (!TryReadBytes(address, 4, out var bytes))
        {
            return false;
        }

        value = BinaryPrimitives.ReadInt32BigEndian(bytes);
        return true;
    }

    /// <summary>Escribe un entero con signo de 32 bits en big-endian.</summary>
    public bool TryWriteInt32(uint address, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return TryWriteBytes(address, bytes);
    }

    /// <summary>Lee un float de 32 bits almacenado en big-endian.</summary>
    public bool TryReadSingle(uint address, out float value)
    {
        value = 0;
        if (!TryReadBytes(address, 4, out var bytes))
        {
            return false;
        }

        value = BinaryPrimitives.ReadSingleBigEndian(bytes);
        return true;
    }

    /// <summary>
    /// Encodes the float big-endian, so 1.0f is written as 3F 80 00 00.
    /// </summary>
    public bool TryWriteSingle(uint address, float value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteSingleBigEndian(bytes, value);
        return TryWriteBytes(address, bytes);
    }

    /// <summary>Lee un byte sin signo.</summary>
    public bool TryReadByte(uint address, out byte value)
    {
        value = 0;
        if (!TryReadBytes(address, 1, out var bytes))
        {
            return false;
        }

        value = bytes[0];
        return true;
    }

    public bool TryWriteByte(uint address, byte value)
    {
        return TryWriteBytes(address, stackalloc byte[] { value });
    }

    /// <summary>
    /// Lee un puntero de 32 bits big-endian y devuelve <c>false</c> si la lectura falla
    /// o si el puntero no apunta dentro del mapeo MEM1. Un 0 también cae en ese caso.
    /// </summary>
    public bool TryReadPointer(uint address, out uint pointer)
    {
        pointer = 0;
        if (!TryReadBytes(address, 4, out var bytes))
        {
            return false;
        }

        var value = BinaryPrimitives.ReadUInt32BigEndian(bytes);
        // Only the first pointed-to byte is checked; a later read through the pointer is
        // range-checked again by TryReadBytes.
        if (!IsRamRange(value, 1))
        {
            return false;
        }

        pointer = value;
        return true;
    }

    public static bool IsRamRange(uint address, int length)
    {
        // The end is summed in ulong so an address near 0xFFFF_FFFF cannot wrap. The exclusive
        // limit is 0x8180_0000, so 4 bytes at 0x817F_FFFC pass and 5 do not.
        return address >= RamBase &&
            length > 0 &&
            (ulong)address + (uint)length <= RamBase + (ulong)RamSize;
    }

    private nint Translate(uint address)
    {
        // Game address 0x8000_1234 maps to _mem1 + 0x1234. This is only meaningful after an
        // IsRamRange check, which every public reader and writer makes first.
        return _mem1 + unchecked((nint)(address - RamBase));
    }

    private static bool TryLocateRam(SafeProcessHandle handle, out nint mem1, out string gameId)
    {
        mem1 = 0;
        gameId = string.Empty;

        // No hay una API dedicada para localizar mapeos de Dolphin. Filtramos por
        // tamaño, estado, tipo y protección legibles, y luego verificamos que el
        // comienzo contiene la cabecera de un disco GameCube.
        var size = (nuint)Marshal.SizeOf<MemoryBasicInformation>();
        ulong address = 0;

        // Each query describes the region that contains address. A return value other than the
        // structure size means the query failed, and that ends the scan.
        while (address < MaximumUserAddress &&
            NativeMethods.VirtualQueryEx(handle, unchecked((nint)address), out var information, size) == size)
        {
            var regionSize = information.RegionSize;
            // A zero-size region would leave address unchanged and loop forever.
            if (regionSize == 0)
            {
                break;
            }

            // The first region passing every filter wins. A region under 24 MiB cannot hold MEM1,
            // and the header check comes last because it is the only one that reads the target's
            // memory.
            if (information.State == MemoryState.Commit &&
                information.Type == MemoryType.Mapped &&
                regionSize >= RamSize &&
                IsReadable(information.Protect) &&
                TryReadDiscHeader(handle, information.BaseAddress, out var candidateGameId))
            {
                mem1 = information.BaseAddress;
                gameId = candidateGameId;
                return true;
            }

            // Moves to the byte just past this region so the next query describes the following
            // one.
            address = (ulong)information.BaseAddress + regionSize;
        }

        return false;
    }

    private static bool IsReadable(MemoryProtection protection)
    {
        // Guard can accompany an otherwise readable protection, so NoAccess and Guard are ruled
        // out before the readable bits are tested.
        if ((protection & (MemoryProtection.NoAccess | MemoryProtection.Guard)) != 0)
        {
            return false;
        }

        return (protection & (
            MemoryProtection.ReadOnly |
            MemoryProtection.ReadWrite |
            MemoryProtection.WriteCopy |
            MemoryProtection.ExecuteRead |
            MemoryProtection.ExecuteReadWrite |
            MemoryProtection.ExecuteWriteCopy)) != 0;
    }

    private static bool TryReadDiscHeader(SafeProcessHandle handle, nint regionBase, out string gameId)
    {
        gameId = string.Empty;

        var header = new byte[DiscHeaderLength];
        if (!NativeMethods.ReadProcessMemory(
            handle,
            regionBase,
            header,
            (nuint)DiscHeaderLength,
            out var read) ||
            read != DiscHeaderLength)
        {
            return false;
        }

        // The magic is read big-endian at offset 0x1C; any other value means the region does not
        // start with a loaded disc header.
        var magic = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0x1c, 4));
        if (magic != DiscMagic)
        {
            return false;
        }

        var rawId = header.AsSpan(0, GameIdLength);
        // Each id byte must be printable ASCII from 0x20 to 0x7E, so data that only matches the
        // magic is still rejected.
        foreach (var character in rawId)
        {
            if (character is < 0x20 or > 0x7e)
            {
                return false;
            }
        }

        gameId = Encoding.ASCII.GetString(header, 0, GameIdLength);
        return true;
    }

    public void Dispose()
    {
        _handle.Dispose();
    }

    /// <summary>
    /// Every read and write checks this first; it is true after Dispose as well as for a handle
    /// that never opened.
    /// </summary>
    public bool IsClosed => _handle.IsClosed || _handle.IsInvalid;
}

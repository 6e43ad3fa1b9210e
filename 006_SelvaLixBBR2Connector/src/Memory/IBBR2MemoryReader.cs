namespace SelvaLix.BBR2Connector.Memory;

/// <summary>
/// Read-only access to the memory of the target.
/// </summary>
public interface IBBR2MemoryReader
{
    /// <summary>Size of a pointer on the active target.</summary>
    int PointerSize { get; }

    /// <summary>Attempts to read a byte sequence from the target.</summary>
    bool TryReadBytes(nint address, int count, out byte[] bytes);

    /// <summary>Attempts to read a pointer from the target.</summary>
    bool TryReadPointer(nint address, out nint value);
}

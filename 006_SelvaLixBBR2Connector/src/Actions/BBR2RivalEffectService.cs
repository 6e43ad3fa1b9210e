/*
 * Loads a named power-up into the item slot of each computer racer in the attached game process.
 * DeliverToRivals finds the player through BBR2NaturalPowerUpService, reads the power-up manager
 * from a fixed main-module offset and resolves the named definition through the manager's hash
 * table. Rival records are located by searching for one 8-byte value, first in the player's memory
 * region and then in all writable memory. Each record must pass marker and back-pointer checks.
 * Every slot write is read back and undone on mismatch.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using SelvaLix.BBR2Connector.Contracts;
using SelvaLix.BBR2Connector.Memory;
using SelvaLix.BBR2Connector.Profiles;

namespace SelvaLix.BBR2Connector.Actions;

public sealed class BBR2RivalEffectService
{
    internal const long MarkerOffset = 52;
    internal const long ControllerOffset = 648;
    private const long VehicleDefinitionOffset = 400;
    private const long DurationMultiplierOffset = 316;
    private const long RacePositionOffset = 1888;
    internal const long LoserHelperVtableRva = 0xA75D48;
    internal const long ManagerGlobalRva = 0xD6A948;
    internal const long SlotOffset = 16;
    internal const int SlotDataSize = 36;
    /// <summary>
    /// Caps how many candidate records either scan collects, so a region full of matching values
    /// stops at 64.
    /// </summary>
    private const int MaximumRacers = 64;
    internal const string PlayerMarker = "PlacedVehicle00";
    private const string MarkerPrefix = "PlacedVehicle";
    private readonly BBR2NaturalPowerUpService _players;
    private readonly BBR2PatternScanner _scanner = new();
    public BBR2RivalEffectService(BBR2NaturalPowerUpService players) { _players = players; }

    public BBR2EventResponse DeliverToRivals(BBR2ProcessContext context, BBR2EventRequest request, BBR2ActionProfile action)
    {
        if (string.IsNullOrWhiteSpace(action.InternalPowerUpName))
            return Reject(request, "action_not_supported", "El efecto no indica el objeto interno que debe recibir la IA.");
        string power = action.InternalPowerUpName;
        if (!_players.TryGetPlayer(context, out _, out var playerController, out var reason)) return Reject(request, "player_not_found", reason);
        var memory = context.Memory; IntPtr main = context.MainModule.BaseAddress;
        // The manager value must fall in the range LooksLikeUserPointer accepts; zero or a small
        // value is rejected here rather than dereferenced.
        if (!TryReadUInt64(memory, main + (nint)ManagerGlobalRva, out ulong manager) || !LooksLikeUserPointer(manager))
            return Reject(request, "address_not_resolved", "No se encontró el administrador interno de power-ups.");
        // The name plus a zero byte, so a five-letter name compares six bytes and a definition
        // whose name merely begins with it doesn't pass.
        byte[] expectedName = Encoding.ASCII.GetBytes(power + "\0");
        if (!TryLookupPowerUp(context.Memory, manager, power, out ulong powerUp) ||
            !context.Memory.TryReadBytes((nint)powerUp, expectedName.Length, out byte[] observedName) ||
            !observedName.SequenceEqual(expectedName))
            return Reject(request, "address_not_resolved", "No se encontró la definición interna exacta de " + power + ".");
        var rivals = FindRivals(context, playerController);
        if (rivals.Count == 0) return Reject(request, "player_not_found", "No hay rivales vivos; espera a que la carrera haya comenzado.");
        // Rivals are filled independently and one failure doesn't stop the rest, so 3 successes
        // out of 5 still reports executed with "3 de 5".
        int filled = 0; foreach (var rival in rivals) if (TryFillSlot(context, rival, powerUp)) filled++;
        return filled > 0
            ? new BBR2EventResponse(true, "executed", $"{power} cargado en {filled} de {rivals.Count} rivales.", request.RequestId)
            : Reject(request, "write_validation_failed", "Ningún rival aceptó " + power + ".");
    }

    private List<Rival> FindRivals(BBR2ProcessContext context, IntPtr playerController)
    {
        // The main-module address plus this offset is the 8-byte value whose occurrences mark
        // candidate rival records.
        ulong vtable = (ulong)(context.MainModule.BaseAddress.ToInt64() + LoserHelperVtableRva);
        var nearPlayer = CollectRivals(context, ScanRegion(context, playerController, vtable), playerController);
        if (nearPlayer.Count > 0) return nearPlayer;
        // Hex text in BitConverter byte order, little-endian on x64 Windows: the value 0x0102
        // becomes "02 01 00 00 00 00 00 00".
        string pattern = string.Join(' ', BitConverter.GetBytes(vtable).Select(value => value.ToString("X2")));

        return CollectRivals(
            context,
            _scanner.ScanWritableProcess(context.Memory, pattern, MaximumRacers),
            playerController);
    }

    private static List<IntPtr> ScanRegion(BBR2ProcessContext context, IntPtr anchor, ulong vtable)
    {
        const int chunkSize = 1024 * 1024;
        var matches = new List<IntPtr>();
        // A failed query or empty region yields an empty list, and FindRivals then falls back to
        // the full-process scan.
        if (!context.Memory.TryQueryRegion(anchor, out var region) || region.RegionSize == 0) return matches;
        long start = region.BaseAddress.ToInt64();
        long end = start + (long)region.RegionSize;
        byte[] pattern = BitConverter.GetBytes(vtable);
        // Reads 1 MiB at a time, so a 2.5 MiB region is read as 1, 1 and 0.5 MiB; the loop also
        // stops once 64 matches are found.
        for (long offset = start; offset < end && matches.Count < MaximumRacers; offset += chunkSize)
        {
            int count = (int)Math.Min(chunkSize, end - offset);
            // An unreadable chunk ends the region's scan instead of being skipped, and a tail
            // shorter than 8 bytes can't hold a match.
            if (count < sizeof(ulong) || !context.Memory.TryReadBytes((IntPtr)offset, count, out byte[] chunk)) break;
            for (int i = 0; i + sizeof(ulong) <= chunk.Length && matches.Count < MaximumRacers; i += sizeof(ulong))
                if (chunk.AsSpan(i, sizeof(ulong)).SequenceEqual(pattern)) matches.Add((IntPtr)(offset + i));
        }
        return matches;
    }

    private static List<Rival> CollectRivals(BBR2ProcessContext context, IReadOnlyList<IntPtr> candidates, IntPtr playerController)
    {
        var rivals = new List<Rival>();
        foreach (IntPtr entry in candidates)
        {
            // The candidate's second 8-byte field is read as the entity pointer; a candidate
            // equal to the player's controller address is skipped.
            if (entry == playerController || !TryReadUInt64(context.Memory, entry + 8, out ulong rawEntity) ||
                !LooksLikeUserPointer(rawEntity)) continue;

            IntPtr entity = (IntPtr)rawEntity;
            if (!context.Memory.TryReadBytes(entity + (nint)MarkerOffset, 16, out byte[] marker)) continue;
            // If no zero byte appears in the 16 bytes, IndexOf returns -1 and the candidate is
            // dropped.
            int terminator = Array.IndexOf(marker, (byte)0);
            // The zero must sit at index 15, so the name is the 13-character prefix plus exactly
            // two characters, e.g. PlacedVehicle07.
            if (terminator != MarkerPrefix.Length + 2) continue;
            string name = Encoding.ASCII.GetString(marker, 0, terminator);
            // The value at ControllerOffset must point back to the candidate, so a matching value
            // with no controller referring to it is ignored.
            if (!name.StartsWith(MarkerPrefix, StringComparison.Ordinal) ||
                string.Equals(name, PlayerMarker, StringComparison.Ordinal) ||
                !TryReadUInt64(context.Memory, entity + (nint)ControllerOffset, out ulong owner) ||
                (nint)owner != entry ||
                !context.Memory.TryReadNumber(entity + (nint)RacePositionOffset, "int32", out double position))
                continue;
            rivals.Add(new Rival(entity, entry, (int)position));
        }

        return [.. rivals.OrderBy(rival => rival.Position)];
    }
    internal static bool TryFillSlot(BBR2ProcessContext context, Rival rival, ulong powerUp)
    {
        IntPtr slot = rival.Controller + (nint)SlotOffset;
        // The slot's current 36 bytes are kept so a failed or mismatched write can be rolled back.
        if (!context.Memory.TryReadBytes(slot, SlotDataSize, out byte[] original)) return false;

        if (!TryReadUInt64(context.Memory, rival.Entity + (nint)VehicleDefinitionOffset, out ulong definition) ||
            !TryReadSingle(context.Memory, (IntPtr)definition + (nint)DurationMultiplierOffset, out float durationMultiplier) ||
            !TryReadSingle(context.Memory, (IntPtr)powerUp + 144, out float powerUpDuration)) return false;
        // Duration is the power-up's base value times the vehicle multiplier: a base of 10 with a
        // multiplier of 1.5 gives 15.
        float duration = powerUpDuration * durationMultiplier;
        // NaN, infinity or values outside these bounds (multiplier 0.05 to 20, base above 0 up to
        // 300, product above 0 up to 600) leave the slot untouched.
        if (!float.IsFinite(durationMultiplier) || durationMultiplier < 0.05f || durationMultiplier > 20f ||
            !float.IsFinite(powerUpDuration) || powerUpDuration <= 0f || powerUpDuration > 300f ||
            !float.IsFinite(duration) || duration <= 0f || duration > 600f) return false;
        // Working on a copy means bytes 20 to 31 keep their current values and only the fields
        // written below change.
        var mutated = original.ToArray();
        BinaryPrimitives.WriteUInt64LittleEndian(mutated.AsSpan(0, 8), powerUp);
        BinaryPrimitives.WriteInt32LittleEndian(mutated.AsSpan(8, 4), 0);
        BinaryPrimitives.WriteInt32LittleEndian(mutated.AsSpan(12, 4), 1);
        BinaryPrimitives.WriteSingleLittleEndian(mutated.AsSpan(16, 4), duration);
        BinaryPrimitives.WriteInt32LittleEndian(mutated.AsSpan(32, 4), 0);
        // The write is read back and compared byte for byte; on any failure the original bytes are
        // written again, and the restore's own result is ignored.
        if (!context.Memory.TryWriteBytes(slot, mutated) || !context.Memory.TryReadBytes(slot, mutated.Length, out byte[] observed) ||
            !observed.SequenceEqual(mutated)) { context.Memory.TryWriteBytes(slot, original); return false; }
        return true;
    }

    internal static bool TryLookupPowerUp(BBR2MemoryAccessor memory, ulong manager, string name, out ulong powerUp)
    {
        powerUp = 0;
        // Two-stage key: FNV-1a 32 over the UTF-8 name, then FNV-1a 64 over the four bytes of that
        // 32-bit hash; nodes store the 32-bit value for comparison.
        uint nameHash = Fnv1a32(Encoding.UTF8.GetBytes(name));
        ulong hash = Fnv1a64(BitConverter.GetBytes(nameHash));
        // The value at +0x58 must look like a pointer and ends the walk when a node equals it; a
        // mask above 0xFFFFF is refused.
        if (!TryReadUInt64(memory, (nint)(manager + 0x58), out var sentinel) ||
            !TryReadUInt64(memory, (nint)(manager + 0x68), out var buckets) ||
            !TryReadUInt64(memory, (nint)(manager + 0x80), out var currentMask) ||
            !LooksLikeUserPointer(sentinel) || !LooksLikeUserPointer(buckets) ||
            currentMask > 1048575) return false;
        // With a mask of 0xFF the index is the low 8 bits of the hash, and the bucket lies index ×
        // 16 bytes into the array.
        ulong bucketIndex = hash & currentMask;
        nint bucket = (nint)(buckets + bucketIndex * 16);
        if (!TryReadUInt64(memory, bucket, out var head) || !TryReadUInt64(memory, bucket + 8, out var node)) return false;
        // At most 512 nodes are visited; a non-pointer node or the +0x58 sentinel also ends the
        // walk.
        for (int steps = 0; steps < 512 && LooksLikeUserPointer(node) && node != sentinel; steps++)
        {
            if (!TryReadUInt32(memory, (nint)(node + (ulong)SlotOffset), out var hashCode)) return false;
            if (hashCode == nameHash)
                return TryReadUInt64(memory, (nint)(node + 24), out powerUp) && LooksLikeUserPointer(powerUp);
            // The bucket's first field marks its last node, which is still compared before the
            // walk stops.
            if (node == head) break;
            if (!TryReadUInt64(memory, (nint)(node + 8), out node)) return false;
        }
        return false;
    }

    internal static bool TryReadUInt64(BBR2MemoryAccessor memory, nint address, out ulong value)
    {
        value = 0;
        return memory.TryReadBytes(address, sizeof(ulong), out var bytes) &&
            (value = BinaryPrimitives.ReadUInt64LittleEndian(bytes)) >= 0;
    }

    private static bool TryReadUInt32(BBR2MemoryAccessor memory, nint address, out uint value)
    {
        value = 0;
        return memory.TryReadBytes(address, sizeof(uint), out var bytes) &&
            (value = BinaryPrimitives.ReadUInt32LittleEndian(bytes)) >= 0;
    }

    private static bool TryReadSingle(BBR2MemoryAccessor memory, nint address, out float value)
    {
        value = 0;
        if (!memory.TryReadBytes(address, sizeof(float), out var bytes)) return false;
        value = BinaryPrimitives.ReadSingleLittleEndian(bytes);
        return true;
    }

    /// <summary>
    /// Accepts 0x10000 through 0x7FFFFFFFFFFF, so zero and other small values are never followed as
    /// pointers.
    /// </summary>
    internal static bool LooksLikeUserPointer(ulong value) =>
        value >= 0x10000 && value <= 0x7ffffffffffful;

    private static uint Fnv1a32(ReadOnlySpan<byte> bytes)
    {
        // Standard FNV-1a 32-bit offset basis and prime; unchecked lets the multiply wrap modulo
        // 2^32.
        uint hash = 2166136261;
        foreach (byte value in bytes) hash = unchecked((hash ^ value) * 16777619);
        return hash;
    }

    private static ulong Fnv1a64(ReadOnlySpan<byte> bytes)
    {
        ulong hash = 14695981039346656037;
        foreach (byte value in bytes) hash = unchecked((hash ^ value) * 1099511628211);
        return hash;
    }

    /// <summary>
    /// A missing request id is returned as an empty string.
    /// </summary>
    private static BBR2EventResponse Reject(BBR2EventRequest request, string status, string message) =>
        new(false, status, message, request.RequestId ?? string.Empty);
    internal sealed record Rival(IntPtr Entity, IntPtr Controller, int Position);
}

/*
 * Finds the streamer's vehicle (the controller record whose vehicle carries the marker
 * PlacedVehicle00) and fills or clears its power-up slot, in the record layout that
 * BBR2RivalEffectService uses for the rivals. The vehicle found is kept per process and checked
 * again before reuse.
 */
using System.Text;
using SelvaLix.BBR2Connector.Contracts;
using SelvaLix.BBR2Connector.Memory;
using SelvaLix.BBR2Connector.Profiles;
using static SelvaLix.BBR2Connector.Actions.BBR2RivalEffectService;

namespace SelvaLix.BBR2Connector.Actions;

/// <summary>
/// Caches at most one player under _sync, as its process id, vehicle entity and controller record,
/// so concurrent requests share one scan. The cache is dropped whenever the process id differs or
/// the cached record no longer passes IsPlayerRecord.
/// </summary>
public sealed class BBR2NaturalPowerUpService
{
    private readonly BBR2PatternScanner _scanner = new();
    private readonly object _sync = new();
    private (int ProcessId, nint Entity, nint Controller)? _player;

    public bool TryGetPlayer(BBR2ProcessContext context, out nint playerEntity, out nint playerController, out string reason)
    {
        lock (_sync)
        {
            reason = string.Empty;
            // A cached hit is checked again against live memory, because the record it points to
            // may have been freed or reused since it was found.
            if (_player is { } known && known.ProcessId == context.ProcessId &&
                IsPlayerRecord(context, known.Controller, out playerEntity))
            {
                playerController = known.Controller;
                return true;
            }
            _player = null;
            // The scan pattern is the controller vtable address, module base plus
            // LoserHelperVtableRva, written as its bytes in machine order. On a little-endian
            // machine, 0x00007FF600001234 becomes "34 12 00 00 F6 7F 00 00".
            var vtable = (ulong)(context.MainModule.BaseAddress.ToInt64() + LoserHelperVtableRva);
            var pattern = string.Join(' ', BitConverter.GetBytes(vtable).Select(value => value.ToString("X2")));
            nint entity = 0;
            // The first writable match that passes IsPlayerRecord wins. The lambda captures
            // entity, so after the scan entity holds the vehicle of that match.
            var found = _scanner.FindFirstWritableProcess(context.Memory, pattern, entry => IsPlayerRecord(context, entry, out entity));
            if (found is not nint controller)
            {
                playerEntity = playerController = 0;
                reason = "No se encontró el vehículo del jugador; entra en una carrera.";
                return false;
            }
            _player = (context.ProcessId, entity, controller);
            playerEntity = entity;
            playerController = controller;
            return true;
        }
    }

    public BBR2EventResponse FillPowerUpSlot(BBR2ProcessContext context, BBR2EventRequest request, BBR2ActionProfile action)
    {
        // Checks run from cheapest to costliest, and each failure returns its own status, so the
        // caller can tell a missing action setting from a missing player or a missing definition.
        if (string.IsNullOrWhiteSpace(action.InternalPowerUpName))
            return Reject(request, "action_not_supported", "La acción no indica el objeto interno que debe cargarse.");
        if (!TryGetPlayer(context, out var entity, out var controller, out var reason)) return Reject(request, "player_not_found", reason);
        // The power-up definition is looked up by its internal name through the manager object
        // stored at ManagerGlobalRva. A manager value that fails LooksLikeUserPointer is treated
        // as not resolved.
        if (!TryReadUInt64(context.Memory, context.MainModule.BaseAddress + (nint)ManagerGlobalRva, out var manager) ||
            !LooksLikeUserPointer(manager) ||
            !TryLookupPowerUp(context.Memory, manager, action.InternalPowerUpName, out var powerUp))
            return Reject(request, "address_not_resolved", "No se encontró la definición interna de " + action.InternalPowerUpName + ".");
        if (!TryReadUInt64(context.Memory, controller + (nint)SlotOffset, out var current))
            return Reject(request, "memory_not_ready", "No se pudo leer la ranura del jugador.");
        // An occupied slot is never overwritten; a slot is filled only when its first eight bytes
        // read as zero.
        if (current != 0) return Reject(request, "slot_occupied", "La ranura del jugador ya tiene un power-up.");
        // The player is wrapped as a Rival, so the same TryFillSlot routine that serves rival
        // records writes the slot in their layout.
        return TryFillSlot(context, new Rival(entity, controller, 0), powerUp)
            ? new BBR2EventResponse(true, "executed", action.InternalPowerUpName + " cargado en la ranura del jugador.", request.RequestId)
            : Reject(request, "write_validation_failed", "La ranura del jugador no aceptó " + action.InternalPowerUpName + ".");
    }

    public BBR2EventResponse ClearPowerUpSlot(BBR2ProcessContext context, BBR2EventRequest request)
    {
        if (!TryGetPlayer(context, out _, out var controller, out var reason)) return Reject(request, "player_not_found", reason);
        var slot = controller + (nint)SlotOffset;
        if (!context.Memory.TryReadBytes(slot, SlotDataSize, out var original))
            return Reject(request, "memory_not_ready", "No se pudo leer la ranura del jugador.");
        // The original bytes are kept for restoring. Only the first 20 of the SlotDataSize bytes
        // are zeroed, and the rest are written back unchanged.
        var cleared = original.ToArray();
        cleared.AsSpan(0, 20).Clear();
        // The write counts as done only when a read-back matches byte for byte. Otherwise the
        // original bytes are written back, without checking that restore, and the request is
        // rejected.
        if (!context.Memory.TryWriteBytes(slot, cleared) ||
            !context.Memory.TryReadBytes(slot, cleared.Length, out var observed) || !observed.SequenceEqual(cleared))
        {
            context.Memory.TryWriteBytes(slot, original);
            return Reject(request, "write_validation_failed", "No se pudo vaciar la ranura del jugador.");
        }
        return new BBR2EventResponse(true, "executed", "Ranura del jugador vaciada.", request.RequestId);
    }

    /// <summary>The record's vehicle must carry the player marker and point back to the record.</summary>
    private static bool IsPlayerRecord(BBR2ProcessContext context, nint controller, out nint entity)
    {
        entity = 0;
        // The controller record holds the vehicle pointer at +8. That vehicle must carry
        // PlayerMarker plus a terminating zero byte at MarkerOffset, and its pointer at
        // ControllerOffset must equal controller, so a stale or accidental pattern match fails.
        if (!TryReadUInt64(context.Memory, controller + 8, out var raw) || !LooksLikeUserPointer(raw) ||
            !context.Memory.TryReadBytes((nint)raw + (nint)MarkerOffset, PlayerMarker.Length + 1, out var marker) ||
            !marker.AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(PlayerMarker + "\0")) ||
            !TryReadUInt64(context.Memory, (nint)raw + (nint)ControllerOffset, out var owner) || (nint)owner != controller)
            return false;
        entity = (nint)raw;
        return true;
    }

    /// <summary>
    /// A null RequestId is returned as an empty string.
    /// </summary>
    private static BBR2EventResponse Reject(BBR2EventRequest request, string status, string message) =>
        new(false, status, message, request.RequestId ?? string.Empty);
}

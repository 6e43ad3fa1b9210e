/*
 * Finds running Dolphin processes, attaches to the first one whose memory opens, and caches that
 * handle under a lock so later Attach calls reuse it while it stays loaded. Attach also sorts the
 * loaded game ID into attached, wrong region or wrong game. The static readers take an attached
 * handle and follow pointers from fixed addresses to build a snapshot or to locate the HUD
 * overlay. In a snapshot, any failed read aborts the whole result.
 */
using System.Diagnostics;

namespace SelvaLix.StrikersConnector.Memory;

public sealed class StrikersProcessService : IDisposable
{
    private static readonly string[] ProcessNames = ["Dolphin", "DolphinQt2", "DolphinWx"];
    /// <summary>
    /// Guards _memory so that Attach and Reset never interleave between checking, disposing and
    /// replacing the handle.
    /// </summary>
    private readonly object _sync = new();
    private DolphinMemory? _memory;

    public StrikersAttachment Attach()
    {
        lock (_sync)
        {
            // Reuses the cached handle as long as it still reports loaded, even when it is
            // attached to the wrong region or game, so Describe runs again on the same ID.
            if (_memory is not null && _memory.IsStillLoaded())
                return Describe(_memory);

            // Disposes a stale handle before searching, so a dead process is never left cached.
            Reset();

            var processIds = FindDolphinProcessIds();
            if (processIds.Count == 0)
                return new StrikersAttachment(false, "dolphin_not_running",
                    "Dolphin no está abierto. Ábrelo y carga Mario Smash Football.");

            // IDs are tried in ProcessNames order, and the first one that yields memory is cached
            // and described; later ones are ignored.
            foreach (var pid in processIds)
            {
                var memory = DolphinMemory.TryAttach(pid);
                if (memory is not null)
                {
                    _memory = memory;
                    return Describe(memory);
                }
            }

            return new StrikersAttachment(false, "game_not_loaded",
                "Dolphin está abierto pero no hay ningún juego cargado en memoria.");
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _memory?.Dispose();
            _memory = null;
        }
    }

    public void Dispose() => Reset();

    /// <summary>
    /// Una sola foto coherente de memoria. Un campo que no se pudo leer deja la
    /// foto entera por leer y que lo decida la capa de arriba: leer a medias da
    /// valores que no existieron a la vez.
    /// </summary>
    public static bool TryReadSnapshot(DolphinMemory memory, out StrikersSnapshot? snapshot)
    {
        snapshot = null;

        // Every later address derives from this pointer, so if it does not resolve, nothing else
        // is read.
        if (!memory.TryReadPointer(0x80371368u, out var gameAddress))
            return false;

        if (!memory.TryReadInt32(gameAddress + 36u, out var rawState))
            return false;
        if (!memory.TryReadSingle(gameAddress + 28u, out var duration))
            return false;
        if (!memory.TryReadByte(gameAddress + 66u, out var suddenDeath))
            return false;

        // The clock sits behind its own pointer inside the game block, and its fields are read
        // relative to clockAddress rather than gameAddress.
        if (!memory.TryReadPointer(gameAddress + 12u, out var clockAddress))
            return false;
        if (!memory.TryReadSingle(clockAddress + 12u, out var endTime))
            return false;
        if (!memory.TryReadSingle(clockAddress + 8u, out var timer))
            return false;
        if (!memory.TryReadSingle(clockAddress + 4u, out var timeScale))
            return false;
        if (!memory.TryReadInt32(clockAddress + 24u, out var clockState))
            return false;

        var teams = new List<StrikersTeamState>(2);
        // Exactly two teams are read, indices 0 and 1; GetState relies on this when it indexes
        // Teams directly.
        for (var index = 0; index < 2; index++)
        {
            if (!memory.TryReadPointer(StrikersMemoryMap.TeamPointerAddress(index), out var teamAddress))
                return false;
            if (!memory.TryReadInt32(teamAddress + 60u, out var currentSlot))
                return false;
            if (!memory.TryReadInt32(teamAddress + 64u, out var score))
                return false;

            var slots = new List<StrikersPowerUpSlot>(2);
            // Each slot holds three fields: a power-up id at the slot address, a count at +4 and
            // an enabled byte at +8.
            for (var slot = 0; slot < 2; slot++)
            {
                var slotAddress = StrikersMemoryMap.PowerUpSlotAddress(teamAddress, slot);
                if (!memory.TryReadInt32(slotAddress, out var rawPowerUp))
                    return false;
                if (!memory.TryReadInt32(slotAddress + 4u, out var times))
                    return false;
                if (!memory.TryReadByte(slotAddress + 8u, out var enabled))
                    return false;

                slots.Add(new StrikersPowerUpSlot(ToPowerUp(rawPowerUp), times, enabled != 0));
            }

            teams.Add(new StrikersTeamState(index, teamAddress, currentSlot, score, slots));
        }

        snapshot = new StrikersSnapshot(
            memory.GameId,
            gameAddress,
            ToGameState(rawState),
            suddenDeath != 0,
            duration,
            new StrikersClockState(clockAddress, endTime, timer, timeScale, clockState),
            teams);
        return true;
    }

    /// <summary>
    /// Dirección del overlay del HUD en el gestor de widgets.
    /// </summary>
    public static bool TryResolveHudOverlay(DolphinMemory memory, out uint hud)
    {
        hud = 0u;

        if (!memory.TryReadPointer(0x80371520u, out var manager))
            return false;
        if (!memory.TryReadInt32(manager + 4u, out var total))
            return false;

        // At most 32 entries are scanned, and a zero or negative count scans none, so the method
        // returns false.
        var scanned = Math.Min(total, 32);
        for (var index = 0; index < scanned; index++)
        {
            var offset = (uint)index * 4u;
            if (!memory.TryReadInt32(manager + 8u + offset, out var widgetId))
                continue;
            // The id table starts at +8 and the pointer table at +136, and both use the same
            // offset. Index 3 gives offset 12, so the id is at manager+20 and the pointer at
            // manager+148.
            if (widgetId == 67)
                return memory.TryReadPointer(manager + 136u + offset, out hud);
        }

        return false;
    }

    /// <summary>
    /// Only G4QP01 reports success. Every other ID still carries the memory handle, so callers can
    /// see the ID while Success is false.
    /// </summary>
    private static StrikersAttachment Describe(DolphinMemory memory) =>
        memory.GameId switch
        {
            "G4QP01" =>
                new StrikersAttachment(true, "attached",
                    $"Dolphin adjunto con Mario Smash Football ({memory.GameId}).", memory, memory.GameId),
            "G4QE01" or "G4QJ01" =>
                new StrikersAttachment(false, "wrong_region",
                    $"El juego cargado es {memory.GameId}. Este conector sólo conoce las direcciones de " +
                    "la versión europea G4QP01: en las demás escribiría en memoria equivocada.",
                    memory, memory.GameId),
            _ => new StrikersAttachment(false, "wrong_game",
                    $"En Dolphin está cargado {memory.GameId}, no Mario Smash Football.",
                    memory, memory.GameId),
        };

    private static List<int> FindDolphinProcessIds()
    {
        var ids = new List<int>();
        foreach (var name in ProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    // Only processes that are still running are collected; one that ends in
                    // between is skipped by the catch.
                    if (!process.HasExited)
                        ids.Add(process.Id);
                }
                catch (InvalidOperationException)
                {
                    // El proceso terminó entre el recuento y la comprobación.
                }
                finally
                {
                    // Each Process object is disposed whether or not its ID was kept; only the
                    // integer IDs leave this method.
                    process.Dispose();
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Values outside the enum map to None instead of producing an undefined enum value.
    /// </summary>
    private static StrikersGameState ToGameState(int value) =>
        Enum.IsDefined(typeof(StrikersGameState), value) ? (StrikersGameState)value : StrikersGameState.None;

    private static StrikersPowerUp ToPowerUp(int value) =>
        Enum.IsDefined(typeof(StrikersPowerUp), value) ? (StrikersPowerUp)value : StrikersPowerUp.None;
}

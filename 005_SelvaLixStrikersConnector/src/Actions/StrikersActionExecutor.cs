/*
 * Runs one viewer action against the game: it checks the request, attaches to the emulator, reads
 * a snapshot and sends the key to the score, item, clear or clock handler. A semaphore lets only
 * one action through at a time, so the attach, read and write steps of two requests never
 * interleave. Each handler works out the new value from the snapshot, writes it, reads it back and
 * answers executed, no_effect or a rejection status, along with before and after values. Score,
 * item and clear actions need only an existing match; clock actions also need the match to be in
 * progress.
 */
using SelvaLix.StrikersConnector.Contracts;
using SelvaLix.StrikersConnector.Memory;

namespace SelvaLix.StrikersConnector.Actions;

public sealed class StrikersActionExecutor
{
    private readonly StrikersProcessService _process;
    private readonly StrikersClockFreezeService _freeze;
    private readonly StrikersOptions _options;
    /// <summary>
    /// Held across the whole attach, snapshot and write sequence, and released in the finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public StrikersActionExecutor(
        StrikersProcessService process,
        StrikersClockFreezeService freeze,
        StrikersOptions options)
    {
        _process = process;
        _freeze = freeze;
        _options = options;
    }

    public async Task<StrikersEventResponse> ExecuteAsync(
        StrikersEventRequest request,
        CancellationToken cancellationToken)
    {
        // These checks run before the gate, so malformed requests never queue behind a running
        // action.
        if (string.IsNullOrWhiteSpace(request.RequestId))
            return Reject(request, "invalid_parameter", "request_id es obligatorio.");

        if (string.IsNullOrWhiteSpace(request.ActionKey))
            return Reject(request, "invalid_parameter", "action_key es obligatorio.");

        if (!StrikersActionCatalog.Contains(request.ActionKey))
            return Reject(request, "action_not_supported", "La acción no existe en este conector.");

        // Stays outside the try: if cancellation fires while waiting, nothing was acquired, so
        // there is nothing to release.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            StrikersAttachment attachment = _process.Attach();
            if (!attachment.Success || attachment.Memory is null)
                return Reject(request, attachment.Status, attachment.Message);

            // A failed snapshot means the game is loaded but its pointers do not resolve yet.
            if (!StrikersProcessService.TryReadSnapshot(attachment.Memory, out StrikersSnapshot? snapshot) ||
                snapshot is null)
            {
                return Reject(request, "pointer_unavailable",
                    "El juego está cargado pero sus punteros todavía no resuelven: ocurre entre " +
                    "pantallas, antes de que el partido exista.");
            }

            if (!snapshot.MatchExists)
            {
                return Reject(request, "not_in_match",
                    "No hay partido (" + StrikersNames.Describe(snapshot.State) + "). Fuera del " +
                    "partido los contadores no representan nada y el juego deshace cualquier cambio.");
            }

            DolphinMemory memory = attachment.Memory;

            // Score, item and clear keys are tried first because they do not need a running clock;
            // Contains has already passed, so whatever key is left is a clock key.
            if (StrikersActionCatalog.Scores.TryGetValue(request.ActionKey, out StrikersScoreAction? score))
                return ApplyScore(request, memory, snapshot, score);

            if (StrikersActionCatalog.PowerUps.TryGetValue(request.ActionKey, out StrikersPowerUpAction? item))
                return GrantPowerUp(request, memory, snapshot, item);

            if (StrikersActionCatalog.ClearKeys.Contains(request.ActionKey))
                return ClearPowerUp(request, memory, snapshot,
                    string.Equals(request.ActionKey, StrikersActionCatalog.ClearRivalItemKey, StringComparison.OrdinalIgnoreCase));

            // Only clock keys reach this point, and they require the match to be in play.
            if (!snapshot.MatchInProgress)
                return Reject(request, "not_in_play",
                    "El reloj está detenido (" + StrikersNames.Describe(snapshot.State) + ").");

            return ApplyClock(request, memory, snapshot);
        }
        finally
        {
            _gate.Release();
        }
    }

    StrikersEventResponse ApplyScore(
        StrikersEventRequest request,
        DolphinMemory memory,
        StrikersSnapshot snapshot,
        StrikersScoreAction action)
    {
        StrikersTeamState? team = ResolveTeam(snapshot, action.Rival);
        if (team is null) return TeamUnavailable(request);

        int before = team.Score;
        // The result is clamped to 0 through 99. A steal at 0 stays at 0, and a goal at 99 stays
        // at 99; both come back as no_effect, and the message picks zero or the cap by the earlier
        // score.
        int after = Math.Clamp(before + action.Delta, 0, 99);
        if (after == before)
        {
            return NoEffect(request, before, after,
                before == 0
                    ? "Sin efecto: el marcador ya está en cero."
                    : $"Sin efecto: el marcador ya está en {before}, que es el tope.");
        }

        // The score sits 64 bytes past the team's address, and the write counts only once the same
        // value reads back.
        uint address = team.Address + 64u;
        if (!memory.TryWriteInt32(address, after) ||
            !memory.TryReadInt32(address, out int confirmed) ||
            confirmed != after)
        {
            return WriteFailed(request);
        }

        string side = action.Rival ? "del rival" : "propio";

        // Runs after the confirmed score write; if it fails, the score is still changed and only a
        // note is added to the message.
        bool synced = TrySyncScoreboard(memory, team.Index, after);

        return Executed(request, $"Marcador {side}: {before} → {after}.{(synced ? string.Empty : " El marcador de pantalla no se pudo refrescar.")}",
            before, after);
    }

    /// <summary>
    /// Returns false when the HUD overlay does not resolve. Each team's fields sit 4 bytes apart,
    /// so team 1 adds 4 to each per-team offset. The &amp;&amp; chain stops at the first failed
    /// write and leaves earlier writes in place.
    /// </summary>
    static bool TrySyncScoreboard(DolphinMemory memory, int teamIndex, int target)
    {
        if (!StrikersProcessService.TryResolveHudOverlay(memory, out uint overlay)) return false;

        uint teamOffset = (uint)teamIndex * 4;

        return
            memory.TryWriteInt32(overlay + 312u + teamOffset, target) &&
            memory.TryWriteInt32(overlay + 304u + teamOffset, target - 1) &&
            memory.TryWriteByte(overlay + 299u, 0) &&
            memory.TryWriteSingle(overlay + 472u + teamOffset, 0.5f);
    }

    StrikersEventResponse GrantPowerUp(
        StrikersEventRequest request,
        DolphinMemory memory,
        StrikersSnapshot snapshot,
        StrikersPowerUpAction action)
    {
        StrikersTeamState? team = ResolveTeam(snapshot, action.Rival);
        if (team is null) return TeamUnavailable(request);

        // Picks the slot that already holds this item, otherwise a free slot, otherwise the team's
        // SafeSlot.
        int slot = FindSlotFor(team, action.PowerUp);
        StrikersPowerUpSlot current = team.Slots[slot];
        // Stacking means the chosen slot already holds a positive count of the same item.
        bool stacking = current.Type == action.PowerUp && current.Count > 0;

        // The cap is 5: with five already held, nothing is written.
        if (stacking && current.Count >= 5)
        {
            return NoEffect(request, current.Count, current.Count,
                $"Sin efecto: ya lleva {current.Count} unidades de " +
                $"{StrikersNames.Describe(action.PowerUp)}, que es el tope del conector.");
        }

        // Set only when a different item with a positive count gets overwritten, which happens
        // when FindSlotFor fell back to SafeSlot.
        string? replaces = !stacking && current.Type != StrikersPowerUp.None && current.Count > 0
            ? StrikersNames.Describe(current.Type)
            : null;

        // For example, a slot holding 2 red shells becomes 3; every other case starts at 1.
        int ammunition = stacking ? current.Count + 1 : 1;
        uint address = StrikersMemoryMap.PowerUpSlotAddress(team.Address, slot);

        // Writes the type, the count at +4 and a byte of 1 at +8; only type and count are read
        // back.
        if (!memory.TryWriteInt32(address, (int)action.PowerUp) ||
            !memory.TryWriteInt32(address + 4u, ammunition) ||
            !memory.TryWriteByte(address + 8u, 1))
        {
            return WriteFailed(request);
        }

        if (!memory.TryReadInt32(address, out int type) ||
            !memory.TryReadInt32(address + 4u, out int confirmedAmmunition) ||
            type != (int)action.PowerUp || confirmedAmmunition != ammunition)
        {
            return WriteFailed(request);
        }

        string target = action.Rival ? "El rival recibe" : "Recibes";
        // The before value is the earlier count when stacking and 0 when the slot was free or
        // replaced.
        return Executed(request,
            $"{target} {StrikersNames.Describe(action.PowerUp)} ×{ammunition}." +
            (replaces is null ? string.Empty : " Sustituye a " + replaces + ", con las dos ranuras ocupadas."),
            stacking ? current.Count : 0,
            ammunition);
    }

    /// <summary>
    /// Two passes, first matching item and then free slot; when neither finds a slot, the team's
    /// SafeSlot is used.
    /// </summary>
    static int FindSlotFor(StrikersTeamState team, StrikersPowerUp powerUp)
    {
        // Sumar el mismo objeto va a su ranura; con la otra ocupada se sustituye esa, que
        // para el jugador es lo único posible: no hay dónde meter un tercero.
        for (int index = 0; index < team.Slots.Count; index++)
            if (team.Slots[index].Type == powerUp && team.Slots[index].Count > 0) return index;

        for (int index = 0; index < team.Slots.Count; index++)
            if (team.Slots[index].Type == StrikersPowerUp.None || team.Slots[index].Count <= 0) return index;

        return team.SafeSlot;
    }

    /// <summary>
    /// Returns SafeSlot when the team's Current holds an item, otherwise the first occupied slot.
    /// If nothing is held it still returns SafeSlot, and the caller then sees an empty slot.
    /// </summary>
    static int FindOccupiedSlot(StrikersTeamState team)
    {
        // Por dónde va lo que lleva puesto, que no es siempre el primero.
        if (team.Current.Type != StrikersPowerUp.None && team.Current.Count > 0) return team.SafeSlot;

        for (int index = 0; index < team.Slots.Count; index++)
            if (team.Slots[index].Type != StrikersPowerUp.None && team.Slots[index].Count > 0) return index;

        return team.SafeSlot;
    }

    StrikersEventResponse ClearPowerUp(
        StrikersEventRequest request,
        DolphinMemory memory,
        StrikersSnapshot snapshot,
        bool rival)
    {
        StrikersTeamState? team = ResolveTeam(snapshot, rival);
        if (team is null) return TeamUnavailable(request);

        int slot = FindOccupiedSlot(team);
        StrikersPowerUpSlot held = team.Slots[slot];
        // Nothing held means no_effect with 0 → 0 and no write.
        if (held.Type == StrikersPowerUp.None || held.Count <= 0)
        {
            return NoEffect(request, 0, 0,
                rival ? "Sin efecto: el rival no llevaba ningún objeto."
                      : "Sin efecto: no llevabas ningún objeto.");
        }

        uint address = StrikersMemoryMap.PowerUpSlotAddress(team.Address, slot);
        // Clearing writes type -1, count 0 and a 0 byte at +8; only the count is read back.
        if (!memory.TryWriteInt32(address, -1) ||
            !memory.TryWriteInt32(address + 4u, 0) ||
            !memory.TryWriteByte(address + 8u, 0))
        {
            return WriteFailed(request);
        }

        if (!memory.TryReadInt32(address + 4u, out int confirmed) ||
            confirmed != 0)
        {
            return WriteFailed(request);
        }

        string label = rival ? "El rival se queda" : "Te quedas";
        // Before is the count that was held, after is 0.
        return Executed(request, label + " sin " + StrikersNames.Describe(held.Type) + ".", held.Count, 0);
    }

    StrikersEventResponse ApplyClock(
        StrikersEventRequest request,
        DolphinMemory memory,
        StrikersSnapshot snapshot)
    {
        StrikersClockState clock = snapshot.Clock;
        float duration = snapshot.GameDuration;
        // A duration of zero or less means the match clock is not set up yet, so nothing is
        // written.
        if (duration <= 0f) return Reject(request, "clock_unavailable", "El reloj del partido todavía no tiene duración asignada.");

        // The timer float sits 8 bytes past the clock's address; the freeze code uses the scale
        // float at +4.
        uint timerAddress = clock.Address + 8u;
        int beforeRemaining = (int)Math.Round(snapshot.Remaining);

        if (string.Equals(request.ActionKey, StrikersActionCatalog.TimeFreezeKey, StringComparison.OrdinalIgnoreCase))
        {
            return FreezeClock(request, memory, clock, beforeRemaining);
        }

        if (string.Equals(request.ActionKey, StrikersActionCatalog.PeriodEndKey, StringComparison.OrdinalIgnoreCase))
        {
            // Writing the full duration into the timer ends the period; this write is not read
            // back, and the reported after value is 0.
            if (!memory.TryWriteSingle(timerAddress, duration))
                return WriteFailed(request);

            return Executed(request, "El período termina.", beforeRemaining, 0);
        }

        bool adding = string.Equals(request.ActionKey, StrikersActionCatalog.TimeAddKey, StringComparison.OrdinalIgnoreCase);
        // The timer counts elapsed time, and remaining is duration minus timer. Adding time lowers
        // the timer to no less than 0, and subtracting raises it to at most duration minus 1. With
        // duration 300 and timer 290, adding gives target 275, a step of 15 and 25 left;
        // subtracting gives min(299, 305) = 299, a step of 9 and 1 left.
        float target = adding
            ? Math.Max(0f, clock.Timer - StrikersActionCatalog.TimeStepSeconds)
            : Math.Min(duration - 1f, clock.Timer + StrikersActionCatalog.TimeStepSeconds);
        float step = adding ? clock.Timer - target : target - clock.Timer;

        // A step under half a second, such as a timer of 0.3 when adding or 299.2 when
        // subtracting, writes nothing.
        if (step < 0.5f)
        {
            return NoEffect(request, beforeRemaining, beforeRemaining,
                adding
                    ? "Sin efecto: el período acaba de empezar."
                    : "Sin efecto: al período le queda menos de un segundo.");
        }

        if (!memory.TryWriteSingle(timerAddress, target))
            return WriteFailed(request);

        // Allows up to one second between the written and the read-back value.
        if (!memory.TryReadSingle(timerAddress, out float confirmed) ||
            Math.Abs(confirmed - target) > 1f)
        {
            return WriteFailed(request);
        }

        // Remaining is worked out from the target, not from the value read back.
        int after = (int)Math.Round(Math.Max(0f, duration - target));
        return Executed(request,
            adding
                ? $"El período gana {StrikersActionCatalog.TimeStepSeconds:0} segundos: quedan {after}."
                : $"El período pierde {StrikersActionCatalog.TimeStepSeconds:0} segundos: quedan {after}.",
            beforeRemaining,
            after);
    }

    StrikersEventResponse FreezeClock(
        StrikersEventRequest request,
        DolphinMemory memory,
        StrikersClockState clock,
        int beforeRemaining)
    {
        // Sets the clock's scale to 0 and requires it to read back exactly 0, then passes the
        // scale from the snapshot and the ten-second span to _freeze.Hold.
        TimeSpan freeze = TimeSpan.FromMilliseconds(StrikersActionCatalog.FreezeMilliseconds);
        uint scaleAddress = clock.Address + 4u;

        // El reloj corre en tiempo real: con la velocidad a cero no avanza.
        if (!memory.TryWriteSingle(scaleAddress, 0f) ||
            !memory.TryReadSingle(scaleAddress, out float confirmed) ||
            confirmed != 0f)
        {
            return WriteFailed(request);
        }

        // Read before Hold, so it tells whether a freeze was already running when this request
        // came.
        bool renewed = _freeze.IsFrozen;
        _freeze.Hold(clock.TimeScale, freeze);

        string message = renewed
            ? $"El reloj sigue congelado {freeze.TotalSeconds:0} segundos más."
            : $"Reloj congelado {freeze.TotalSeconds:0} segundos con {beforeRemaining} por jugar.";
        // Before and after are equal because freezing leaves the remaining time unchanged.
        return Executed(request, message, beforeRemaining, beforeRemaining);
    }

    /// <summary>
    /// Team indices come from the options; null when the snapshot has no team at that index.
    /// </summary>
    StrikersTeamState? ResolveTeam(StrikersSnapshot snapshot, bool rival)
        => snapshot.Team(rival ? _options.RivalTeamIndex : _options.StreamerTeamIndex);

    static StrikersEventResponse Executed(StrikersEventRequest request, string message, int? before, int? after)
        => new(true, "executed", message, request.RequestId, before, after);

    /// <summary>
    /// Not ok, but it still carries before and after so the caller can show the unchanged value.
    /// </summary>
    static StrikersEventResponse NoEffect(StrikersEventRequest request, int before, int after, string message)
        => new(false, "no_effect", message, request.RequestId, before, after);

    static StrikersEventResponse WriteFailed(StrikersEventRequest request)
        => Reject(request, "write_validation_failed",
            "La escritura no quedó confirmada al releer la memoria del juego.");

    static StrikersEventResponse TeamUnavailable(StrikersEventRequest request)
        => Reject(request, "pointer_unavailable", "El equipo indicado todavía no existe en memoria.");

    /// <summary>
    /// Rejections carry no values, and a null request id becomes an empty string.
    /// </summary>
    static StrikersEventResponse Reject(StrikersEventRequest request, string status, string message)
        => new(false, status, message, request.RequestId ?? string.Empty, null, null);
}

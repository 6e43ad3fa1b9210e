/*
 * Turns a fresh attach and memory snapshot into health and state responses. Each call attaches
 * through the process service and then reads a snapshot; the first stage that fails picks the
 * status and message and leaves the later fields empty. Health reports the streamer and rival
 * teams chosen by configured indices, while state reports every team with hex addresses and the
 * HUD overlay pointer.
 */
using SelvaLix.StrikersConnector.Actions;
using SelvaLix.StrikersConnector.Contracts;
using SelvaLix.StrikersConnector.Memory;

namespace SelvaLix.StrikersConnector.Health;

public sealed class StrikersHealthService
{
    public const string ConnectorVersion = "0.2.0";
    public const string ServiceName = "strikers-connector";

    private readonly StrikersProcessService _process;
    private readonly StrikersAutomaticItemsService _automaticItems;
    private readonly StrikersOptions _options;

    public StrikersHealthService(
        StrikersProcessService process,
        StrikersAutomaticItemsService automaticItems,
        StrikersOptions options)
    {
        _process = process;
        _automaticItems = automaticItems;
        _options = options;
    }

    /// <summary>
    /// Works through three stages. An attach failure returns the attach status, an unreadable
    /// snapshot returns waiting_for_match, and a readable snapshot returns match_in_progress or
    /// waiting_for_match depending on its state.
    /// </summary>
    public StrikersHealthResponse GetHealth()
    {
        var attachment = _process.Attach();
        // True even when the game is wrong or not loaded; only a missing Dolphin process makes it
        // false.
        var dolphinAttached = attachment.Status != "dolphin_not_running";
        var gameLoaded = attachment.Success;

        if (!attachment.Success || attachment.Memory is null)
        {
            // Sin memoria el ON/OFF no se puede leer: se deja sin valor.
            return Build(dolphinAttached, false, attachment.GameId, null, attachment.Status, attachment.Message);
        }

        // A failed read leaves the automatic-items flag null rather than assuming on or off.
        var automaticItems = _automaticItems.TryRead(attachment.Memory, out var value) ? value : (bool?)null;

        if (!StrikersProcessService.TryReadSnapshot(attachment.Memory, out var snapshot) || snapshot is null)
            return Build(dolphinAttached, gameLoaded, attachment.GameId, null, "waiting_for_match",
                "Mario Smash Football está cargado. Entra en un partido para que las acciones surtan efecto.",
                automaticItems);

        // Both indices come from options. An index outside the team list gives null, and the
        // message then shows 0 for that side; for example, index 5 yields a score of 0.
        var streamer = snapshot.Team(_options.StreamerTeamIndex);
        var rival = snapshot.Team(_options.RivalTeamIndex);
        var matchSummary = $"{StrikersNames.Describe(snapshot.State)} · " +
                           $"marcador {streamer?.Score ?? 0}–{rival?.Score ?? 0}.";

        // PostGoal or EndGame yield waiting_for_match but still get the score message, because
        // MatchExists covers more states than MatchInProgress.
        return Build(dolphinAttached, gameLoaded, attachment.GameId, snapshot,
            snapshot.MatchInProgress ? "match_in_progress" : "waiting_for_match",
            snapshot.MatchExists
                ? matchSummary
                : $"Sin partido ({StrikersNames.Describe(snapshot.State)}).",
            automaticItems);
    }

    /// <summary>
    /// Estado completo: las direcciones resueltas, los punteros vivos y los
    /// power-ups de los equipos.
    /// </summary>
    public StrikersStateResponse GetState()
    {
        // Unlike health, this reports pointer_unavailable when the snapshot cannot be read, and it
        // lists every team instead of two chosen ones.
        var attachment = _process.Attach();
        if (!attachment.Success || attachment.Memory is null)
            return new StrikersStateResponse(
                false, attachment.Status, attachment.Message, attachment.GameId, null, null, null,
                null, null, null, null, null, null, null, Array.Empty<StrikersTeamStateResponse>(), null);

        if (!StrikersProcessService.TryReadSnapshot(attachment.Memory, out var snapshot) || snapshot is null)
            return new StrikersStateResponse(
                false, "pointer_unavailable",
                "El juego está cargado pero sus punteros todavía no resuelven.",
                attachment.GameId, null, null, null, null, null, null, null, null, null, null,
                Array.Empty<StrikersTeamStateResponse>(), null);

        // Addresses are formatted as eight-digit uppercase hex, so 0x1A2B becomes 0x00001A2B.
        var teams = snapshot.Teams.Select(team => new StrikersTeamStateResponse(
            team.Index,
            $"0x{team.Address:X8}",
            team.Score,
            team.CurrentSlot,
            team.Slots.Select(slot => slot.Description).ToArray())).ToArray();

        // The message indexes teams 0 and 1 directly, which works because a snapshot is only built
        // with two teams. The HUD field is null when the overlay cannot be resolved.
        return new StrikersStateResponse(
            true,
            snapshot.MatchInProgress ? "match_in_progress" : "waiting_for_match",
            $"Punteros resueltos · {StrikersNames.Describe(snapshot.State)} · " +
            $"marcador {snapshot.Teams[0].Score}–{snapshot.Teams[1].Score}.",
            snapshot.GameId,
            $"0x{snapshot.GameAddress:X8}",
            StrikersNames.Describe(snapshot.State),
            (int)snapshot.State,
            snapshot.SuddenDeath,
            $"0x{snapshot.Clock.Address:X8}",
            snapshot.Clock.Timer,
            snapshot.Clock.EndTime,
            snapshot.Clock.TimeScale,
            snapshot.Clock.State,
            snapshot.GameDuration,
            teams,
            StrikersProcessService.TryResolveHudOverlay(attachment.Memory, out var hud)
                ? $"0x{hud:X8}"
                : null);
    }

    /// <summary>
    /// Ok is always true here, so callers tell failures apart by Status. With no snapshot, every
    /// match field is null and MatchInProgress is false.
    /// </summary>
    private StrikersHealthResponse Build(
        bool dolphinAttached,
        bool gameLoaded,
        string? gameId,
        StrikersSnapshot? snapshot,
        string status,
        string message,
        bool? automaticItems = null)
    {
        var streamer = snapshot?.Team(_options.StreamerTeamIndex);
        var rival = snapshot?.Team(_options.RivalTeamIndex);

        return new StrikersHealthResponse(
            Service: ServiceName,
            ConnectorRunning: true,
            ConnectorVersion: ConnectorVersion,
            DolphinAttached: dolphinAttached,
            GameLoaded: gameLoaded,
            GameId: gameId,
            StreamerTeam: _options.StreamerTeamIndex,
            MatchInProgress: snapshot?.MatchInProgress ?? false,
            GameState: snapshot is null ? null : StrikersNames.Describe(snapshot.State),
            ScoreFor: streamer?.Score,
            ScoreAgainst: rival?.Score,
            ItemFor: streamer?.Current.Description,
            ItemAgainst: rival?.Current.Description,
            TimeElapsed: snapshot?.Clock.Timer,
            TimeTotal: snapshot?.GameDuration,
            SupportedActions: StrikersActionCatalog.Keys,
            Status: status,
            Message: message,
            AutomaticItems: automaticItems);
    }
}

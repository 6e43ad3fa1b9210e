/*
 * Classifies one emulator state reply into reachable, script-answered, game-loaded and in-level
 * flags. It derives a state string and a message from those flags, and fills the lives, masks and
 * fruit counts only when the game is ready.
 */
using SelvaLix.CrashConnector.Actions;
using SelvaLix.CrashConnector.Contracts;
using SelvaLix.CrashConnector.Emulator;

namespace SelvaLix.CrashConnector.Health;

/// <summary>
/// Evalúa el emulador bajo demanda. Cada petición realiza su evaluación inmediata
/// y espera la evidencia del script dedicado; el conector no retiene información
/// de una comprobación anterior.
/// </summary>
public sealed class CrashHealthService
{
    public const string ServiceName = "crash-connector";
    public const string ConnectorVersion = "0.3.0";
    public const string GameRegion = "PAL SCES_003.44";

    private readonly CrashReduxClient _emulator;

    public CrashHealthService(CrashReduxClient emulator)
    {
        _emulator = emulator;
    }

    public async Task<CrashHealthResponse> GetHealthAsync(CancellationToken cancellationToken)
    {
        var state = await _emulator.SendAsync("op=state", cancellationToken);

        // A failed reply still counts as reachable when its error shows that the emulator
        // answered, either with a non-success status or with a body lacking ok. Any other error,
        // such as timeout, counts as unreachable and becomes the reported state itself.
        var emulatorReachable = state.Ok || state.Error is "bootstrap_missing" or "emulator_error" or "invalid_reply";
        var bootstrapLoaded = state.Ok;
        var gameLoaded = state.Ok && state.Flag("loaded");
        // A reply without in_level is treated as being in a level, and one with it passes only on
        // 1. So ok=1;loaded=1 gives game_ready, and ok=1;loaded=1;in_level=0 gives not_in_level.
        var inLevel = gameLoaded && (!state.Has("in_level") || state.Flag("in_level"));
        var gameReady = gameLoaded && inLevel;

        var emulatorState = !emulatorReachable
            ? state.Error ?? "emulator_unreachable"
            : !bootstrapLoaded ? CrashActionExecutor.StatusFor(state.Error) : !gameLoaded ? "game_not_loaded" : !inLevel ? "not_in_level" : "game_ready";

        var message = emulatorState switch
        {
            "game_ready" => "PCSX-Redux y Crash Bandicoot están listos.",
            "game_not_loaded" => "Conector y guion listos; carga el disco de Crash Bandicoot y entra a un nivel.",
            "not_in_level" => "Crash está fuera del nivel, en el mapa de la isla o en un menú. Entra a un nivel para que las acciones surtan efecto.",
            _ => CrashActionExecutor.MessageFor(state.Error),
        };

        // The literal true reports that the connector itself is up. Pending keys are sorted
        // case-insensitively so the list order is stable, and each count is null when its field is
        // missing or is not an integer.
        return new CrashHealthResponse(
            ServiceName,
            true,
            ConnectorVersion,
            _emulator.BaseUrl,
            emulatorReachable,
            bootstrapLoaded,
            gameReady,
            GameRegion,
            gameReady ? state.Number("lives") : null,
            gameReady ? state.Number("masks") : null,
            gameReady ? state.Number("wumpa") : null,
            CrashActionCatalog.Keys,
            CrashActionCatalog.Pending.OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToArray(),
            emulatorState,
            message);
    }
}

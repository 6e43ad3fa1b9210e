/*
 * Holds one consistent read of a match, with helpers for whether a match is running, whether one
 * is on screen, and the seconds left. For example, a duration of 300 and a timer of 310 give a
 * Remaining of 0, never a negative value.
 */
namespace SelvaLix.StrikersConnector.Memory;

/// <summary>
/// Foto de memoria de un partido: un punto de lectura, con el reloj, los dos equipos
/// y quién va ganando. La lee el diagnóstico.
/// </summary>
public sealed record StrikersSnapshot(
    string GameId,
    uint GameAddress,
    StrikersGameState State,
    bool SuddenDeath,
    float GameDuration,
    StrikersClockState Clock,
    IReadOnlyList<StrikersTeamState> Teams)
{
    /// <summary>Hay partido en curso, con el reloj avanzando.</summary>
    public bool MatchInProgress =>
        State is StrikersGameState.Gameplay or StrikersGameState.Overtime;

    /// <summary>Hay partido en pantalla (en juego, en los goles o pitando el final).</summary>
    public bool MatchExists => State is StrikersGameState.PostGoal or StrikersGameState.EndGame
        or StrikersGameState.Gameplay or StrikersGameState.Overtime;

    /// <summary>Segundos que quedan en el partido.</summary>
    public float Remaining => Math.Max(0f, GameDuration - Clock.Timer);

    /// <summary>
    /// Returns null instead of throwing when the index falls outside the team list.
    /// </summary>
    public StrikersTeamState? Team(int index) =>
        index < 0 || index >= Teams.Count ? null : Teams[index];
}

/*
 * Maps the integer state codes read from game memory to named states, with -1 meaning no state.
 */
namespace SelvaLix.StrikersConnector.Memory;

/// <summary>
/// Friendly labels for the game states the game writes.
/// </summary>
public enum StrikersGameState
{
    None = -1,
    PreGame = 0,
    Kickoff = 1,
    PostGoal = 2,
    EndGame = 3,
    Gameplay = 4,
    Overtime = 5,
}

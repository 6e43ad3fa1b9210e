/*
 * Maps the integer power-up codes read from game memory to named items, with -1 meaning none.
 */
namespace SelvaLix.StrikersConnector.Memory;

/// <summary>
/// Power-up codes the game writes.
/// </summary>
public enum StrikersPowerUp
{
    None = -1,
    GreenShell = 0,
    RedShell = 1,
    SpinyShell = 2,
    FreezeShell = 3,
    Banana = 4,
    Bobomb = 5,
    ChainChomp = 6,
    Mushroom = 7,
    Star = 8,
}

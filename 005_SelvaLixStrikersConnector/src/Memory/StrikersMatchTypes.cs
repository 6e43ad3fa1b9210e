/*
 * The pieces of a match snapshot and of an attach result, the fixed addresses of the team blocks,
 * and the labels that messages show for states and items.
 */
namespace SelvaLix.StrikersConnector.Memory;

/// <summary>Result of an attach: Memory and GameId are set whenever a game id was read.</summary>
public sealed record StrikersAttachment(
    bool Success, string Status, string Message, DolphinMemory? Memory = null, string? GameId = null);

public sealed record StrikersClockState(uint Address, float EndTime, float Timer, float TimeScale, int State);

public sealed record StrikersPowerUpSlot(StrikersPowerUp Type, int Count, bool Enabled)
{
    public string Description => Type == StrikersPowerUp.None || Count <= 0
        ? StrikersNames.Describe(StrikersPowerUp.None)
        : $"{StrikersNames.Describe(Type)} ×{Count}";
}

public sealed record StrikersTeamState(
    int Index, uint Address, int CurrentSlot, int Score, IReadOnlyList<StrikersPowerUpSlot> Slots)
{
    /// <summary>The current slot when it indexes a slot, else slot 0.</summary>
    public int SafeSlot => CurrentSlot >= 0 && CurrentSlot < Slots.Count ? CurrentSlot : 0;

    public StrikersPowerUpSlot Current => Slots[SafeSlot];
}

public static class StrikersMemoryMap
{
    /// <summary>Pointers to the two team blocks, next to the game pointer.</summary>
    public static uint TeamPointerAddress(int index) => 0x8037136Cu + (uint)index * 4u;

    /// <summary>Slots follow the score: type, count at +4 and enabled byte at +8, 12 bytes each.</summary>
    public static uint PowerUpSlotAddress(uint teamAddress, int slot) => teamAddress + 68u + (uint)slot * 12u;
}

public static class StrikersNames
{
    public static string Describe(StrikersGameState state) => state switch
    {
        StrikersGameState.PreGame => "antes del partido",
        StrikersGameState.Kickoff => "saque inicial",
        StrikersGameState.PostGoal => "gol marcado",
        StrikersGameState.EndGame => "final del partido",
        StrikersGameState.Gameplay => "en juego",
        StrikersGameState.Overtime => "gol de oro",
        _ => "sin partido",
    };

    public static string Describe(StrikersPowerUp powerUp) => powerUp switch
    {
        StrikersPowerUp.GreenShell => "caparazón verde",
        StrikersPowerUp.RedShell => "caparazón rojo",
        StrikersPowerUp.SpinyShell => "caparazón de pinchos",
        StrikersPowerUp.FreezeShell => "caparazón de hielo",
        StrikersPowerUp.Banana => "plátano",
        StrikersPowerUp.Bobomb => "Bob-omb",
        StrikersPowerUp.ChainChomp => "Chomp cadenas",
        StrikersPowerUp.Mushroom => "champiñón",
        StrikersPowerUp.Star => "estrella",
        _ => "ninguno",
    };
}

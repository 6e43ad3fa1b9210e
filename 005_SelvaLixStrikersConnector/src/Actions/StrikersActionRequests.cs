/*
 * Action requests to grant a power-up or change a score by Delta, each carrying a Rival flag.
 */
using SelvaLix.StrikersConnector.Memory;

namespace SelvaLix.StrikersConnector.Actions;

public sealed record StrikersPowerUpAction(StrikersPowerUp PowerUp, bool Rival);
public sealed record StrikersScoreAction(bool Rival, int Delta);

/*
 * Kick gift with its coin value and last seen UTC time.
 */
namespace SyreMex.App.Services;

public sealed record KickGift(string Name, int Coins, DateTime LastSeenUtc);

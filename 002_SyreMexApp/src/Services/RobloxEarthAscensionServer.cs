/*
 * Immutable records hold one player's race time and a numbered race's winner card.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed record RobloxRaceRecord(long UserId, string Name, double Time, DateTimeOffset At);
/// <summary>
/// UserId may be null here, unlike in RobloxRaceRecord.
/// </summary>
public sealed record RobloxRaceWinnerCard(int Race, long? UserId, string Name, double Time, DateTimeOffset At);

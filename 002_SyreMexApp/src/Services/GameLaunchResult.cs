/*
 * Carries whether a game launch started, plus a message about the result.
 */
namespace SyreMex.App.Services;

public sealed record GameLaunchResult(bool Started, string Message);

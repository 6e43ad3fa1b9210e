/*
 * Immutable record holding one layer's key, name, icon, description, and integer width and height.
 */
namespace SyreMex.App.Services;

public sealed record RobloxRaceLayer(
    string Key,
    string Name,
    string Icon,
    string Description,
    int Width,
    int Height);

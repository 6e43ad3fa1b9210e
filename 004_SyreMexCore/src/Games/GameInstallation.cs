/*
 * Describes one installed game copy by id, game key, folder and a mod version that may be null.
 */
namespace SyreMex.Core.Games;

public sealed record GameInstallation(
    Guid Id,
    string GameKey,
    string DisplayName,
    string DirectoryPath,
    Version? InstalledModVersion);

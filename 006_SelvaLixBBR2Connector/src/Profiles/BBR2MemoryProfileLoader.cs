/*
 * Reads the memory profiles, one JSON file per game build, from the profiles folder next to the
 * program, and picks the one whose module name, architecture, SHA-256 and size match a build.
 */
using System.Text.Json;

namespace SelvaLix.BBR2Connector.Profiles;

/// <summary>
/// Where the address lies: a unique pattern match in the main module or a main-module offset,
/// plus Offset, followed through the pointer chain of Offsets.
/// </summary>
public sealed record BBR2AddressProfile(
    string? Pattern,
    long? ModuleOffset,
    long Offset,
    IReadOnlyList<long> Offsets);

public sealed class BBR2MemoryProfileLoader
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public string Directory { get; } = Path.Combine(AppContext.BaseDirectory, "profiles");

    public IReadOnlyList<BBR2MemoryProfile> LoadAll() =>
        System.IO.Directory.Exists(Directory)
            ? System.IO.Directory.GetFiles(Directory, "*.json").Order(StringComparer.Ordinal)
                .Select(file => JsonSerializer.Deserialize<BBR2MemoryProfile>(File.ReadAllText(file), Options)
                    ?? throw new JsonException($"Perfil vacío: {file}."))
                .ToArray()
            : [];

    /// <summary>A profile without a file size matches any size.</summary>
    public BBR2MemoryProfile? FindCompatible(string moduleName, string architecture, string sha256, long fileSize) =>
        LoadAll().FirstOrDefault(profile =>
            string.Equals(profile.Game.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(profile.Game.Architecture, architecture, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(profile.Game.Sha256, sha256, StringComparison.OrdinalIgnoreCase) &&
            (profile.Game.FileSize is null || profile.Game.FileSize == fileSize));
}

using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// Reads the overlay designs saved per group (overlays/designs.json) and locates the plate images
/// published for them (overlays/published).
/// </summary>
public sealed class OverlayDesignService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static string DesignsPath => AccountProfileStorage.ProjectPath("SelvaLix", "overlays", "designs.json");

    /// <summary>
    /// The design last saved for the group, or null when there is none or the file cannot be read.
    /// </summary>
    public OverlayDesign? LoadLast(Guid groupId)
    {
        try
        {
            if (!File.Exists(DesignsPath)) return null;
            var designs = JsonSerializer.Deserialize<Dictionary<Guid, OverlayDesign>>(File.ReadAllText(DesignsPath), JsonOptions);
            return designs?.GetValueOrDefault(groupId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Keeps the group's design as its last one, beside the other groups' designs.</summary>
    public void SaveLast(Guid groupId, OverlayDesign design)
    {
        Dictionary<Guid, OverlayDesign> designs = [];
        if (File.Exists(DesignsPath))
            designs = JsonSerializer.Deserialize<Dictionary<Guid, OverlayDesign>>(File.ReadAllText(DesignsPath), JsonOptions) ?? [];
        designs[groupId] = design;
        Directory.CreateDirectory(Path.GetDirectoryName(DesignsPath)!);
        var temporary = DesignsPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(designs, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, DesignsPath, overwrite: true);
    }

    /// <summary>
    /// The whole overlay is "{group}.png"; numbered plates are "{group}-{part}.png". The file may
    /// not exist yet.
    /// </summary>
    public string PublishedImagePath(Guid groupId, int? part) =>
        AccountProfileStorage.ProjectPath("SelvaLix", "overlays", "published",
            part is null ? $"{groupId:D}.png" : $"{groupId:D}-{part}.png");
}

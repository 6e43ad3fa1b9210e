/*
 * Stores the app's groups, their assignments, recent TikTok handles and the chosen live platform
 * in one JSON state file, and rebuilds view-model objects from that file. Load reads the file and
 * rejects any schema version other than the current one. It then maps each saved group and
 * assignment onto GroupListItem and AssignmentListItem, converting older field shapes as it goes.
 * Save goes the other way through ToSavedAssignment and writes a temporary file that is then moved
 * over the real one. Image paths under the app's Catalogs folder are saved as portable
 * "Catalogs/..." strings and turned back into full paths on load. Both Load and Save report I/O,
 * access and JSON failures in their result objects instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public sealed class AppStateService
{
  /// <summary>
  /// Load accepts a document only when its SchemaVersion equals this value, so both older and newer
  /// numbers are refused. Save always writes this value.
  /// </summary>
  private const int CurrentSchemaVersion = 1;
  /// <summary>
  /// Case-insensitive matching lets property names in the file differ in casing from the record
  /// parameters when the file is read.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNameCaseInsensitive = true,
    WriteIndented = true
  };

  /// <summary>
  /// Keyed by game key and command key. On load, a saved command that matches an entry gets this
  /// display name instead of its stored name. Commands in other games that share the same key are
  /// left unchanged.
  /// </summary>
  private static readonly Dictionary<(string GameKey, string CommandKey), string> RenamedCommands = new()
  {
    [("roblox_parque", "queue_priority")] = "Aura",
    [("roblox_batalla", "battle_ki")] = "Ki: vida extra",
    [("roblox_batalla", "battle_revive")] = "Revivir",
    [("roblox_bolera", "bowl_join")] = "Zombi Normal"
  };

  public string StateFilePath => AccountProfileStorage.ProjectPath("SyreMex", "app-state.json");

  public AppStateLoadResult Load()
  {
    // A missing file counts as having no saved state. It gives empty groups and handles and no
    // error message.
    if (!File.Exists(StateFilePath))
    {
      return new AppStateLoadResult(Array.Empty<LoadedGroupState>(), null, Array.Empty<string>());
    }

    try
    {
      var document = JsonSerializer.Deserialize<AppStateDocument>(File.ReadAllText(StateFilePath), JsonOptions);
      // A null document, a null Groups list or any other schema version loads nothing and returns
      // a user-facing message instead of partial data.
      if (document is null || document.Groups is null || document.SchemaVersion != CurrentSchemaVersion)
      {
        return new AppStateLoadResult(
          Array.Empty<LoadedGroupState>(),
          "El archivo de configuración tiene una versión no compatible y no fue cargado.",
          Array.Empty<string>());
      }

      // The platform name is parsed case-insensitively. A missing or unknown value falls back to
      // TikTok.
      var platform = Enum.TryParse<LivePlatform>(document.Platform, true, out var parsed) ? parsed : LivePlatform.TikTok;
      var loaded = new List<LoadedGroupState>();
      foreach (var savedGroup in document.Groups)
      {
        // Groups for roblox_parque always get this display name, whatever name was saved.
        var displayName = savedGroup.GameKey == "roblox_parque"
          ? "Discoteca Roblox"
          : savedGroup.GameDisplayName;
        var group = new GroupListItem(
          savedGroup.Id,
          savedGroup.Name,
          savedGroup.GameKey,
          displayName)
        {
          DirectoryPath = savedGroup.DirectoryPath,
          ConnectorBaseUrl = ResolveConnectorBaseUrl(savedGroup.GameKey, savedGroup.ConnectorBaseUrl),
          IsOperating = savedGroup.IsOperating,
          MarioKartPlayWithoutItemBoxes = savedGroup.MarioKartPlayWithoutItemBoxes,
          BBR2PlayWithoutTrackPowerUps = savedGroup.BBR2PlayWithoutTrackPowerUps,
          StrikersPlayWithoutAutomaticItems = savedGroup.StrikersPlayWithoutAutomaticItems
        };
        var assignments = new ObservableCollection<AssignmentListItem>();

        // An assignment saved with EventType "TapBatch" is rewritten below as a like event. Its
        // summary comes from LikeThreshold, so a threshold of 30 gives "30 Me gusta por persona".
        foreach (var savedAssignment in savedGroup.Assignments)
        {
          var assignment = new AssignmentListItem
          {
            IsActive = savedAssignment.IsActive,
            ShowInOverlay = savedAssignment.ShowInOverlay
          };
          assignment.EventType = savedAssignment.EventType == "TapBatch" ? "Like" : savedAssignment.EventType;
          assignment.EventId = savedAssignment.EventType == "TapBatch" ? "like" : savedAssignment.EventId;
          assignment.EventName = savedAssignment.EventType == "TapBatch" ? "Me gusta" : savedAssignment.EventName;
          assignment.EventIcon = savedAssignment.EventType == "TapBatch" ? "♥" : savedAssignment.EventIcon;
          // This call gets the original saved EventType, so a TapBatch entry is passed as
          // "TapBatch" and not "Like".
          assignment.EventImageUrl = ResolveEventImage(savedAssignment.EventType, savedAssignment.EventId, savedAssignment.EventImageUrl, platform);
          assignment.EventSummary = savedAssignment.EventType == "TapBatch"
            ? $"{savedAssignment.LikeThreshold} Me gusta por persona"
            : savedAssignment.EventSummary;
          assignment.EventQuantity = savedAssignment.EventQuantity;
          assignment.RepeatCount = savedAssignment.RepeatCount;
          assignment.DelayMs = savedAssignment.DelayMs;
          assignment.IntervalMs = savedAssignment.IntervalMs;
          assignment.LikeThreshold = savedAssignment.LikeThreshold;
          assignment.FollowOncePerViewer = savedAssignment.FollowOncePerViewer;
          // Null text fields become empty strings so the view model never holds null for them.
          assignment.ChatMessage = savedAssignment.ChatMessage ?? string.Empty;
          assignment.CooldownSeconds = savedAssignment.CooldownSeconds;
          assignment.AllowedAudience = savedAssignment.AllowedAudience;
          assignment.AllowedUsers = savedAssignment.AllowedUsers ?? string.Empty;
          assignment.MinimumCoins = savedAssignment.MinimumCoins;
          assignment.MaximumCoins = savedAssignment.MaximumCoins;
          assignment.Id = savedAssignment.Id;
          assignment.SoundEnabled = savedAssignment.SoundEnabled;
          assignment.SoundFilePath = savedAssignment.SoundFilePath ?? string.Empty;
          assignment.SoundMediaReference = savedAssignment.SoundMediaReference;
          assignment.SoundVolume = savedAssignment.SoundVolume;
          assignment.SoundDelayMs = savedAssignment.SoundDelayMs;
          assignment.AlertEnabled = savedAssignment.AlertEnabled;
          assignment.AlertText = savedAssignment.AlertText ?? "{usuario} activó {evento}";
          assignment.AlertDurationMs = savedAssignment.AlertDurationMs;
          // GameAlertChannel is read first, then the older OverlaySlot property (mapped to
          // LegacyOverlaySlot), then 1. The result is clamped to 1..2, so a stored slot of 3
          // becomes 2 and 0 becomes 1.
          assignment.GameAlertChannel = Math.Clamp(savedAssignment.GameAlertChannel ?? savedAssignment.LegacyOverlaySlot ?? 1, 1, 2);
          assignment.AlertShowAvatar = savedAssignment.AlertShowAvatar;
          assignment.AlertPosition = savedAssignment.AlertPosition;
          assignment.AlertSize = savedAssignment.AlertSize;
          assignment.AlertEnterAnimation = savedAssignment.AlertEnterAnimation;
          assignment.AlertExitAnimation = savedAssignment.AlertExitAnimation;
          // The list of alert media paths is used when it has entries. Otherwise the single
          // AlertMediaPath becomes a one-item list, or an empty list when that path is blank.
          var alertMediaPaths = savedAssignment.AlertMediaPaths is { Count: > 0 }
            ? savedAssignment.AlertMediaPaths
            : string.IsNullOrWhiteSpace(savedAssignment.AlertMediaPath)
                ? []
                : [savedAssignment.AlertMediaPath];
          assignment.SetAlertMedia(alertMediaPaths, savedAssignment.AlertMediaReferences);
          // A null Commands list is treated as no commands.
          foreach (var savedCommand in savedAssignment.Commands ?? [])
          {
            var commandName = RenamedCommands.TryGetValue((savedGroup.GameKey, savedCommand.Key), out var renamedName)
              ? renamedName
              : savedCommand.Name;
            assignment.Commands.Add(new AssignmentCommandItem(
              savedCommand.Key,
              commandName,
              savedCommand.Category,
              savedCommand.InternalId,
              savedCommand.Icon,
              ResolveCommandImage(savedCommand.Key, savedCommand.ImagePath)));
          }

          // RefreshCommands is called once, after every saved command has been added.
          assignment.RefreshCommands();
          assignments.Add(assignment);
        }

        // The group's count is set from the assignments actually rebuilt here.
        group.AssignmentCount = assignments.Count;
        loaded.Add(new LoadedGroupState(group, assignments));
      }

      // The saved list of recent handles is used when it is non-empty. Otherwise the single
      // LastTikTokHandle is used. Either way the result is capped at five.
      IReadOnlyList<string> recentTikTok = document.RecentTikTokHandles is { Count: > 0 }
        ? document.RecentTikTokHandles
        : string.IsNullOrWhiteSpace(document.LastTikTokHandle)
            ? Array.Empty<string>()
            : new[] { document.LastTikTokHandle };
      return new AppStateLoadResult(loaded, null, recentTikTok.Take(5).ToArray(), platform);
    }
    catch (Exception exception) when (
      exception is IOException or UnauthorizedAccessException or JsonException)
    {
      // Only I/O, access and JSON errors are caught here. Any other exception goes to the caller.
      return new AppStateLoadResult(
        Array.Empty<LoadedGroupState>(),
        $"No se pudo cargar la configuración guardada: {exception.Message}",
        Array.Empty<string>());
    }
  }

  public AppStateSaveResult Save(
    IEnumerable<GroupListItem> groups,
    IReadOnlyDictionary<Guid, ObservableCollection<AssignmentListItem>> assignmentsByGroup,
    IReadOnlyList<string> recentTikTokHandles,
    LivePlatform platform)
  {
    try
    {
      // A group with no entry in assignmentsByGroup is saved with an empty assignment list.
      // LastTikTokHandle is filled from the first recent handle, and the list is capped at five.
      var document = new AppStateDocument(
        CurrentSchemaVersion,
        DateTime.UtcNow,
        groups.Select(group => new SavedGroup(
          group.Id,
          group.Name,
          group.GameKey,
          group.GameDisplayName,
          group.DirectoryPath,
          group.ConnectorBaseUrl,
          assignmentsByGroup.TryGetValue(group.Id, out var assignments)
            ? assignments.Select(ToSavedAssignment).ToList()
            : [],
          group.IsOperating,
          group.MarioKartPlayWithoutItemBoxes,
          group.BBR2PlayWithoutTrackPowerUps,
          group.StrikersPlayWithoutAutomaticItems)).ToList(),
        recentTikTokHandles.FirstOrDefault(),
        recentTikTokHandles.Take(5).ToList(),
        platform.ToString());

      // The null-forgiving operator assumes the state path always has a directory part.
      Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath)!);
      // The JSON goes to a ".tmp" file first and is then moved over the real file. A failure while
      // writing therefore leaves the previous state file in place.
      var temporaryPath = StateFilePath + ".tmp";
      File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document, JsonOptions));
      File.Move(temporaryPath, StateFilePath, overwrite: true);
      return new AppStateSaveResult(true, null);
    }
    catch (Exception exception) when (
      exception is IOException or UnauthorizedAccessException or JsonException)
    {
      // On failure the raw exception message is returned, and nothing is rethrown.
      return new AppStateSaveResult(false, exception.Message);
    }
  }

  /// <summary>
  /// The arguments are positional and must follow SavedAssignment's parameter order.
  /// LegacyOverlaySlot is passed null, so with WhenWritingNull the OverlaySlot property is never
  /// written and the channel is kept only in GameAlertChannel. Only the event and command image
  /// paths are made portable. Sound and alert media paths are saved as they are.
  /// </summary>
  private static SavedAssignment ToSavedAssignment(AssignmentListItem assignment)
  {
    return new SavedAssignment(
      assignment.EventType,
      assignment.EventId,
      assignment.EventName,
      assignment.EventIcon,
      ToPortableCatalogPath(assignment.EventImageUrl),
      assignment.EventSummary,
      assignment.EventQuantity,
      assignment.RepeatCount,
      assignment.DelayMs,
      assignment.IntervalMs,
      assignment.LikeThreshold,
      assignment.FollowOncePerViewer,
      assignment.ChatMessage,
      assignment.CooldownSeconds,
      assignment.MinimumCoins,
      assignment.MaximumCoins,
      assignment.Commands.Select(command => new SavedCommand(
        command.Key,
        command.Name,
        command.Category,
        command.InternalId,
        command.Icon,
        ToPortableCatalogPath(command.ImagePath))).ToList(),
      assignment.Id,
      assignment.SoundEnabled,
      assignment.SoundFilePath,
      assignment.SoundVolume,
      assignment.SoundDelayMs,
      assignment.AlertEnabled,
      assignment.AlertText,
      assignment.AlertDurationMs,
      null,
      AlertMediaPath: assignment.AlertMediaPath,
      AlertShowAvatar: assignment.AlertShowAvatar,
      assignment.GameAlertChannel,
      assignment.AlertPosition,
      assignment.AlertSize,
      assignment.AlertEnterAnimation,
      assignment.AlertExitAnimation,
      assignment.AlertMediaPaths.ToList(),
      assignment.AlertMediaReferences.ToList(),
      assignment.SoundMediaReference,
      assignment.IsActive,
      assignment.ShowInOverlay,
      assignment.AllowedAudience,
      assignment.AllowedUsers);
  }

  /// <summary>
  /// A blank path gives null, and an http or https URL is kept unchanged. A path outside
  /// BaseDirectory/Catalogs is also returned unchanged. A path inside it becomes "Catalogs/" plus
  /// the relative path with forward slashes, so BaseDirectory\Catalogs\gifts\rose.png becomes
  /// "Catalogs/gifts/rose.png".
  /// </summary>
  private static string? ToPortableCatalogPath(string? path)
  {
    if (string.IsNullOrWhiteSpace(path))
    {
      return null;
    }

    if (Uri.TryCreate(path, UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https")
    {
      return path;
    }

    var catalogRoot = Path.Combine(AppContext.BaseDirectory, "Catalogs") + Path.DirectorySeparatorChar;
    // A relative path is resolved against the current working directory before the prefix check.
    var fullPath = Path.GetFullPath(path);
    if (!fullPath.StartsWith(catalogRoot, StringComparison.OrdinalIgnoreCase))
    {
      return path;
    }

    return "Catalogs/" + Path.GetRelativePath(catalogRoot, fullPath).Replace('\\', '/');
  }

  /// <summary>
  /// This reverses ToPortableCatalogPath. A path not starting with "Catalogs/" (a URL or an
  /// absolute path, for example) is returned unchanged. A catalog path is rebuilt under
  /// BaseDirectory and returned only if it stays inside the Catalogs root and the file exists;
  /// otherwise the result is null. For example, "Catalogs/../x.png" resolves outside the root and
  /// gives null.
  /// </summary>
  private static string? ResolveCatalogImage(string? path)
  {
    if (string.IsNullOrWhiteSpace(path))
    {
      return null;
    }

    if (!path.StartsWith("Catalogs/", StringComparison.OrdinalIgnoreCase))
    {
      return path;
    }

    var relativePath = path["Catalogs/".Length..]
      .Replace('/', Path.DirectorySeparatorChar);
    var resolvedPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Catalogs", relativePath));
    var catalogRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Catalogs"))
      + Path.DirectorySeparatorChar;
    return resolvedPath.StartsWith(catalogRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(resolvedPath)
      ? resolvedPath
      : null;
  }

  /// <summary>
  /// The catalog's icon for the command key takes priority. The saved path is used only when the
  /// catalog has no icon for that key.
  /// </summary>
  private static string? ResolveCommandImage(string key, string? savedPath)
  {
    return CatalogService.ResolveGameIconPath(key) ?? ResolveCatalogImage(savedPath);
  }

  /// <summary>
  /// Mutates each assignment in place and passes its current image as the saved path, so it can be
  /// run again whenever the platform argument differs.
  /// </summary>
  public static void RefreshEventImages(IEnumerable<AssignmentListItem> assignments, LivePlatform platform)
  {
    foreach (var assignment in assignments)
    {
      assignment.EventImageUrl = ResolveEventImage(assignment.EventType, assignment.EventId, assignment.EventImageUrl, platform);
    }
  }

  /// <summary>
  /// The checks run in order. A Gift with a catalog icon uses that icon. A Coins event gets the
  /// Kick icon on Kick and null elsewhere. A Gift on Kick without a catalog icon gets the Kick
  /// icon. Anything else resolves the saved path, but a "kicks.png" image is dropped when the
  /// platform is not Kick.
  /// </summary>
  private static string? ResolveEventImage(string eventType, string eventId, string? savedPath, LivePlatform platform)
  {
    if (string.Equals(eventType, "Gift", StringComparison.OrdinalIgnoreCase) &&
        CatalogService.ResolveGiftIconPath(eventId) is { } iconPath)
    {
      return iconPath;
    }

    if (string.Equals(eventType, "Coins", StringComparison.OrdinalIgnoreCase))
    {
      return platform == LivePlatform.Kick ? KickGiftCatalogService.KicksIconPath() : null;
    }

    if (platform == LivePlatform.Kick &&
        string.Equals(eventType, "Gift", StringComparison.OrdinalIgnoreCase) &&
        KickGiftCatalogService.KicksIconPath() is { } kicksIcon)
    {
      return kicksIcon;
    }

    var path = ResolveCatalogImage(savedPath);
    return platform != LivePlatform.Kick &&
      path is not null &&
      string.Equals(Path.GetFileName(path), "kicks.png", StringComparison.OrdinalIgnoreCase)
        ? null
        : path;
  }

  private static string ResolveConnectorBaseUrl(string gameKey, string? savedBaseUrl)
  {
    if (string.IsNullOrWhiteSpace(savedBaseUrl))
    {
      return GameConnectorClientFactory.DefaultBaseUrl(gameKey);
    }

    var trimmedBaseUrl = savedBaseUrl.TrimEnd('/');
    if (gameKey == "mario_kart" &&
        string.Equals(trimmedBaseUrl, "http://127.0.0.1:5010", StringComparison.OrdinalIgnoreCase))
    {
      return GameConnectorClientFactory.DefaultBaseUrl(gameKey);
    }

    // The untrimmed saved value is returned, so any trailing slash is kept.
    return savedBaseUrl;
  }

  private static string? FindProjectRoot() => AccountProfileStorage.FindProjectRoot();

  /// <summary>
  /// The optional parameters let files without these properties still deserialize, with null
  /// values.
  /// </summary>
  private sealed record AppStateDocument(
    int SchemaVersion,
    DateTime SavedAtUtc,
    List<SavedGroup> Groups,
    string? LastTikTokHandle = null,
    List<string>? RecentTikTokHandles = null,
    string? Platform = null);

  private sealed record SavedGroup(
    Guid Id,
    string Name,
    string GameKey,
    string GameDisplayName,
    string DirectoryPath,
    string ConnectorBaseUrl,
    List<SavedAssignment> Assignments,
    bool IsOperating = false,
    bool MarioKartPlayWithoutItemBoxes = false,
    bool BBR2PlayWithoutTrackPowerUps = false,
    bool StrikersPlayWithoutAutomaticItems = false);

  /// <summary>
  /// Parameter defaults fill in any properties missing from the file. For example, an assignment
  /// without CooldownSeconds loads with 5, and one without AlertDurationMs loads with 3500.
  /// </summary>
  private sealed record SavedAssignment(
    string EventType,
    string EventId,
    string EventName,
    string EventIcon,
    string? EventImageUrl,
    string EventSummary,
    int EventQuantity,
    int RepeatCount,
    int DelayMs,
    int IntervalMs,
    int LikeThreshold = 30,
    bool FollowOncePerViewer = true,
    string? ChatMessage = null,
    int CooldownSeconds = 5,
    int MinimumCoins = 1,
    int MaximumCoins = 1_000_000,
    List<SavedCommand>? Commands = null,
    Guid Id = default,
    bool SoundEnabled = false,
    string? SoundFilePath = null,
    double SoundVolume = 0.8,
    int SoundDelayMs = 0,
    bool AlertEnabled = false,
    string? AlertText = null,
    int AlertDurationMs = 3500,
    [property: System.Text.Json.Serialization.JsonPropertyName("OverlaySlot")]
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    int? LegacyOverlaySlot = null,
    string? AlertMediaPath = null,
    bool AlertShowAvatar = false,
    int? GameAlertChannel = null,
    string AlertPosition = "Center",
    string AlertSize = "Large",
    string AlertEnterAnimation = "Scale",
    string AlertExitAnimation = "Fade",
    List<string>? AlertMediaPaths = null,
    List<CloudMediaReference>? AlertMediaReferences = null,
    CloudMediaReference? SoundMediaReference = null,
    bool IsActive = true,
    bool ShowInOverlay = true,
    string AllowedAudience = "Anyone",
    string? AllowedUsers = null);

  /// <summary>
  /// ImagePath holds the portable form written by ToPortableCatalogPath. InternalId may be null.
  /// </summary>
  private sealed record SavedCommand(
    string Key,
    string Name,
    string Category,
    int? InternalId,
    string Icon,
    string? ImagePath);
}

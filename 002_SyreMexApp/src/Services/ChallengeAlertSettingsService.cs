using System.IO;
using System.Text.Json;
using SyreMex.App.ViewModels;

namespace SyreMex.App.Services;

public sealed class ChallengeAlertSettingsService
{
    public const string DefaultTitleColor = "#FFFFFF";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public string FilePath => AccountProfileStorage.ProjectPath("SelvaLix", "alerts", "challenge-alerts.json");

    public ChallengeAlertSet Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return new ChallengeAlertSet([], DefaultTitleColor);
            }

            string json = File.ReadAllText(FilePath);
            ChallengeAlertDocument? document = JsonSerializer.Deserialize<ChallengeAlertDocument>(json, JsonOptions);
            if (document?.Challenges is null)
            {
                return new ChallengeAlertSet([], DefaultTitleColor);
            }

            return new ChallengeAlertSet(
                document.Challenges.Select(ToViewModel).ToArray(),
                string.IsNullOrWhiteSpace(document.TitleColor) ? DefaultTitleColor : document.TitleColor);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ChallengeAlertSet([], DefaultTitleColor);
        }
    }

    public void Save(IEnumerable<AssignmentListItem> challenges, string titleColor)
    {
        ChallengeAlertDocument document = new(
            SchemaVersion: 1,
            SavedAtUtc: DateTime.UtcNow,
            Challenges: challenges.Select(ToSaved).ToList(),
            TitleColor: titleColor);

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string temporaryFilePath = FilePath + ".tmp";
        File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(temporaryFilePath, FilePath, overwrite: true);
    }

    private static AssignmentListItem ToViewModel(SavedChallengeAlert saved)
    {
        AssignmentListItem item = new()
        {
            IsActive = saved.IsActive,
            Id = saved.Id,
            EventType = saved.EventType,
            EventId = saved.EventId,
            EventName = saved.EventName,
            EventIcon = saved.EventIcon,
            EventImageUrl = saved.EventImageUrl,
            EventSummary = saved.EventSummary,
            MinimumCoins = saved.MinimumCoins,
            MaximumCoins = saved.MaximumCoins,
            AllowedAudience = saved.AllowedAudience
        };

        item.AllowedUsers = saved.AllowedUsers ?? string.Empty;
        item.AlertEnabled = true;
        item.AlertDurationMs = saved.AlertDurationMs;
        item.AlertShowAvatar = true;
        item.ChallengeTitle = saved.ChallengeTitle ?? string.Empty;
        item.SoundEnabled = saved.SoundEnabled;
        item.SoundFilePath = saved.SoundFilePath ?? string.Empty;
        item.SoundMediaReference = saved.SoundMediaReference;
        item.SoundVolume = saved.SoundVolume;
        item.SoundDelayMs = saved.SoundDelayMs;
        item.AlertPosition = saved.AlertPosition;
        item.AlertSize = saved.AlertSize;
        item.AlertEnterAnimation = saved.AlertEnterAnimation;
        item.AlertExitAnimation = saved.AlertExitAnimation;
        item.SetAlertMedia(saved.AlertMediaPaths, saved.AlertMediaReferences);
        return item;
    }

    private static SavedChallengeAlert ToSaved(AssignmentListItem challenge)
    {
        return new SavedChallengeAlert(
            challenge.Id,
            challenge.EventType,
            challenge.EventId,
            challenge.EventName,
            challenge.EventIcon,
            challenge.EventImageUrl,
            challenge.EventSummary,
            challenge.MinimumCoins,
            challenge.MaximumCoins,
            challenge.ChallengeTitle,
            challenge.AlertDurationMs,
            challenge.SoundEnabled,
            challenge.SoundFilePath,
            challenge.SoundMediaReference,
            challenge.SoundVolume,
            challenge.SoundDelayMs,
            challenge.AlertPosition,
            challenge.AlertSize,
            challenge.AlertEnterAnimation,
            challenge.AlertExitAnimation,
            challenge.AlertMediaPaths.ToList(),
            challenge.AlertMediaReferences.ToList(),
            challenge.IsActive,
            challenge.AllowedAudience,
            challenge.AllowedUsers);
    }

    private sealed record ChallengeAlertDocument(int SchemaVersion, DateTime SavedAtUtc, List<SavedChallengeAlert> Challenges, string TitleColor = DefaultTitleColor);
    private sealed record SavedChallengeAlert(
        Guid Id,
        string EventType,
        string EventId,
        string EventName,
        string EventIcon,
        string EventImageUrl,
        string EventSummary,
        int MinimumCoins,
        int MaximumCoins,
        string ChallengeTitle,
        int AlertDurationMs,
        bool SoundEnabled,
        string SoundFilePath,
        CloudMediaReference? SoundMediaReference,
        double SoundVolume,
        int SoundDelayMs,
        string AlertPosition = "Center",
        string AlertSize = "Large",
        string AlertEnterAnimation = "Scale",
        string AlertExitAnimation = "Fade",
        List<string>? AlertMediaPaths = null,
        List<CloudMediaReference>? AlertMediaReferences = null,
        bool IsActive = true,
        string AllowedAudience = "Anyone",
        string? AllowedUsers = null);
}

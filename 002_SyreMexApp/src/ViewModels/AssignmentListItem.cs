/*
 * Holds one editable, bindable assignment: which live event triggers it, how its commands repeat
 * and are timed, and the optional sound and on-screen alert that go with it. Every setter clamps
 * or normalizes its input and then goes through Set, which raises PropertyChanged only when the
 * stored value really changes; some setters then also notify the derived summary strings built
 * from that value. Changes to the Commands collection are not observed by the class itself, so
 * callers call RefreshCommands after editing it. Alert media paths and their cloud references are
 * kept as parallel lists that change only through SetAlertMedia.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SyreMex.App.Services;

namespace SyreMex.App.ViewModels;

public sealed class AssignmentListItem : INotifyPropertyChanged
{
    private Guid _id = Guid.NewGuid();
    private string _eventType = "Gift";
    private string _eventId = string.Empty;
    private string _eventName = string.Empty;
    private string _eventIcon = "🎁";
    private string _eventImageUrl = string.Empty;
    private string _eventSummary = string.Empty;
    private int _eventQuantity = 1;
    private int _repeatCount = 1;
    private int _delayMs;
    private int _intervalMs = 100;
    private int _likeThreshold = 30;
    private bool _followOncePerViewer = true;
    private string _chatMessage = string.Empty;
    private int _cooldownSeconds = 5;
    private int _minimumCoins = 1;
    /// <summary>
    /// Each coin bound is floored at zero on its own; the setters do not compare the two against
    /// each other.
    /// </summary>
    private int _maximumCoins = 1000000;
    private bool _soundEnabled;
    private string _soundFilePath = string.Empty;
    private double _soundVolume = 0.8;
    private int _soundDelayMs;
    private bool _alertEnabled;
    private string _alertText = "{usuario} activó {evento}";
    private int _alertDurationMs = 3500;
    private int _gameAlertChannel = 1;
    private int _generalAlertChannel = 1;
    /// <summary>
    /// Parallel to _alertMediaReferences: the reference at index i belongs to the path at index i,
    /// and SetAlertMedia keeps both lists the same length.
    /// </summary>
    private readonly List<string> _alertMediaPaths = new();
    private readonly List<CloudMediaReference?> _alertMediaReferences = new();
    private CloudMediaReference? _soundMediaReference;
    private bool _alertShowAvatar;
    private string _challengeTitle = string.Empty;
    private string _alertPosition = "Center";
    private string _alertSize = "Large";
    private string _alertEnterAnimation = "Scale";
    private string _alertExitAnimation = "Fade";
    private string _allowedAudience = "Anyone";
    private string _allowedUsers = string.Empty;
    private bool _isAvailableUnderPlan = true;
    private bool _isActive = true;
    private bool _showInOverlay = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Adding or removing commands raises nothing here; the derived Entity*, ConfigurationSummary
    /// and CanTest values are refreshed only by RefreshCommands.
    /// </summary>
    public ObservableCollection<AssignmentCommandItem> Commands { get; } = new();

    public bool IsAvailableUnderPlan
    {
        get => _isAvailableUnderPlan;
        set => Set(ref _isAvailableUnderPlan, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value);
    }

    public bool ShowInOverlay
    {
        get => _showInOverlay;
        set => Set(ref _showInOverlay, value);
    }

    public Guid Id
    {
        get => _id;
        // Guid.Empty is replaced with a fresh identifier, so Id is never empty; this setter raises
        // no PropertyChanged.
        set => _id = value == Guid.Empty ? Guid.NewGuid() : value;
    }

    public string EventType
    {
        get => _eventType;
        set => Set(ref _eventType, value);
    }

    public string EventId
    {
        get => _eventId;
        set => Set(ref _eventId, value);
    }

    public string EventName
    {
        get => _eventName;
        set => Set(ref _eventName, value);
    }

    public string EventIcon
    {
        get => _eventIcon;
        set => Set(ref _eventIcon, value);
    }

    public string EventImageUrl
    {
        get => _eventImageUrl;
        set => Set(ref _eventImageUrl, value);
    }

    public string EventSummary
    {
        get => _eventSummary;
        set => Set(ref _eventSummary, value);
    }

    public int EventQuantity
    {
        get => _eventQuantity;
        set
        {
            // Values below 1 are raised to 1 (0 or -3 both store 1), and a real change also
            // refreshes the summaries that embed the quantity.
            if (Set(ref _eventQuantity, Math.Max(1, value)))
            {
                NotifySummaries();
            }
        }
    }

    public int RepeatCount
    {
        get => _repeatCount;
        set
        {
            if (Set(ref _repeatCount, Math.Max(1, value)))
            {
                NotifySummaries();
            }
        }
    }

    public int DelayMs
    {
        get => _delayMs;
        set
        {
            // Negative delays are stored as 0; the interval setter below follows the same rule.
            if (Set(ref _delayMs, Math.Max(0, value)))
            {
                NotifySummaries();
            }
        }
    }

    public int IntervalMs
    {
        get => _intervalMs;
        set
        {
            if (Set(ref _intervalMs, Math.Max(0, value)))
            {
                NotifySummaries();
            }
        }
    }

    public int LikeThreshold
    {
        get => _likeThreshold;
        // Floored at 1 and, unlike the quantity and timing setters, it triggers no summary
        // refresh.
        set => Set(ref _likeThreshold, Math.Max(1, value));
    }

    public bool FollowOncePerViewer
    {
        get => _followOncePerViewer;
        set => Set(ref _followOncePerViewer, value);
    }

    public string ChatMessage
    {
        get => _chatMessage;
        set => Set(ref _chatMessage, value ?? string.Empty);
    }

    public int CooldownSeconds
    {
        get => _cooldownSeconds;
        set => Set(ref _cooldownSeconds, Math.Max(0, value));
    }

    public string AllowedAudience
    {
        get => _allowedAudience;
        // The stored value is whatever LiveAudience.Normalize returns, so reading it back can
        // differ from what was assigned.
        set => Set(ref _allowedAudience, LiveAudience.Normalize(value));
    }

    public string AllowedUsers
    {
        get => _allowedUsers;
        // Surrounding whitespace is trimmed and null becomes an empty string before comparison, so
        // "  x " and "x" count as the same value.
        set => Set(ref _allowedUsers, value?.Trim() ?? string.Empty);
    }

    public int MinimumCoins
    {
        get => _minimumCoins;
        set => Set(ref _minimumCoins, Math.Max(0, value));
    }

    public int MaximumCoins
    {
        get => _maximumCoins;
        set => Set(ref _maximumCoins, Math.Max(0, value));
    }

    public bool SoundEnabled
    {
        get => _soundEnabled;
        set => Set(ref _soundEnabled, value);
    }

    public string SoundFilePath
    {
        get => _soundFilePath;
        set
        {
            if (Set(ref _soundFilePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(SoundSummary));
            }
        }
    }

    public CloudMediaReference? SoundMediaReference
    {
        get => _soundMediaReference;
        set => Set(ref _soundMediaReference, value);
    }

    public double SoundVolume
    {
        get => _soundVolume;
        // Kept between 0 and 1; for example, 1.5 is stored as 1.
        set => Set(ref _soundVolume, Math.Clamp(value, 0, 1));
    }

    public int SoundDelayMs
    {
        get => _soundDelayMs;
        // Kept between 0 and 30000 ms.
        set => Set(ref _soundDelayMs, Math.Clamp(value, 0, 30000));
    }

    public bool AlertEnabled
    {
        get => _alertEnabled;
        set => Set(ref _alertEnabled, value);
    }

    public string AlertText
    {
        get => _alertText;
        set => Set(ref _alertText, value ?? string.Empty);
    }

    public int AlertDurationMs
    {
        get => _alertDurationMs;
        set
        {
            // Kept between 500 ms and 600000 ms; assigning 200 stores 500, which
            // ChallengeDurationSummary shows as "0.5 s".
            if (Set(ref _alertDurationMs, Math.Clamp(value, 500, 600000)))
            {
                OnPropertyChanged(nameof(ChallengeDurationSummary));
            }
        }
    }

    public int GameAlertChannel
    {
        get => _gameAlertChannel;
        // Only channels 1 and 2 are possible; out-of-range values snap to the nearest end.
        set => Set(ref _gameAlertChannel, Math.Clamp(value, 1, 2));
    }

    public int GeneralAlertChannel
    {
        get => _generalAlertChannel;
        set
        {
            // Channels 1 to 3 are allowed, and a change also refreshes the channel's display name.
            if (Set(ref _generalAlertChannel, Math.Clamp(value, 1, 3)))
            {
                OnPropertyChanged(nameof(GeneralAlertChannelName));
            }
        }
    }

    public string AlertMediaPath
    {
        // Exposes only the first entry of the media list.
        get => _alertMediaPaths.FirstOrDefault() ?? string.Empty;
        // Assigning replaces the whole list with one entry (or none if blank) and drops every
        // cloud reference, because SetAlertMediaPaths pads the references with nulls.
        set => SetAlertMediaPaths(string.IsNullOrWhiteSpace(value) ? Array.Empty<string>() : [value]);
    }

    public IReadOnlyList<string> AlertMediaPaths => _alertMediaPaths;
    public IReadOnlyList<CloudMediaReference?> AlertMediaReferences => _alertMediaReferences;
    public bool AlertShowAvatar
    {
        get => _alertShowAvatar;
        set => Set(ref _alertShowAvatar, value);
    }

    public string ChallengeTitle
    {
        get => _challengeTitle;
        set
        {
            if (Set(ref _challengeTitle, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(ChallengeTitleSummary));
            }
        }
    }

    public string AlertPosition
    {
        get => _alertPosition;
        // Matching is case-insensitive and returns the canonical casing ("top" becomes "Top");
        // null or an unknown value falls back to the first option, here "Center".
        set => Set(ref _alertPosition, Normalize(value, "Center", "Top", "Bottom", "Left", "Right"));
    }

    public string AlertSize
    {
        get => _alertSize;
        set => Set(ref _alertSize, Normalize(value, "Large", "Small", "Medium"));
    }

    public string AlertEnterAnimation
    {
        get => _alertEnterAnimation;
        set => Set(ref _alertEnterAnimation, Normalize(value, "Scale", "Fade", "Slide"));
    }

    public string AlertExitAnimation
    {
        get => _alertExitAnimation;
        set => Set(ref _alertExitAnimation, Normalize(value, "Fade", "Scale", "Slide"));
    }

    /// <summary>
    /// Chooses by command count: a prompt when empty, the single command's name, or a count of
    /// random options.
    /// </summary>
    public string EntityDisplayName => Commands.Count switch
    {
        0 => "Seleccionar comando",
        1 => Commands[0].Name,
        _ => $"{Commands.Count} opciones aleatorias"
    };

    public string EntityDisplayIcon => Commands.Count == 0 ? "＋" : Commands[0].Icon;

    /// <summary>
    /// Takes the first command that has a non-blank image path, not necessarily the first command.
    /// </summary>
    public string? EntityImagePath => Commands.FirstOrDefault(command => !string.IsNullOrWhiteSpace(command.ImagePath))?.ImagePath;

    public string EntitySummary =>
        Commands.Count == 0
            ? "Pendiente"
            : $"Cantidad {EventQuantity} · retraso {DelayMs} ms · intervalo {IntervalMs} ms";

    public string ConfigurationSummary =>
        Commands.Count switch
        {
            0 => "Configuración pendiente",
            1 => Commands[0].Name,
            _ => "Aleatorio: varios"
        };

    public bool CanTest => Commands.Count > 0;

    public string AlertMediaName => _alertMediaPaths.Count switch
    {
        0 => "Seleccionar imágenes o videos",
        1 => Path.GetFileName(_alertMediaPaths[0]),
        _ => $"{_alertMediaPaths.Count} recursos aleatorios"
    };

    /// <summary>
    /// Checked in order: several files give the random icon; otherwise a video extension on the
    /// first path gives the play icon; a blank path gives the add icon; any other single file gives
    /// the generic media icon.
    /// </summary>
    public string AlertMediaIcon => _alertMediaPaths.Count > 1
        ? "⤨"
        : IsVideo(AlertMediaPath) ? "▶"
        : string.IsNullOrWhiteSpace(AlertMediaPath) ? "＋" : "▧";

    /// <summary>
    /// A preview path is offered only when the first path has an image extension; videos and other
    /// files give null.
    /// </summary>
    public string? AlertMediaPreviewPath => IsImage(AlertMediaPath) ? AlertMediaPath : null;
    public string SoundSummary => string.IsNullOrWhiteSpace(SoundFilePath)
        ? "Añadir audio"
        : Path.GetFileName(SoundFilePath);
    public string GeneralAlertChannelName => $"Alerta general {GeneralAlertChannel}";
    public string ChallengeTitleSummary => string.IsNullOrWhiteSpace(ChallengeTitle) ? "Sin título" : ChallengeTitle;
    /// <summary>
    /// Resolved on every read; SetAlertMedia notifies it because the result can depend on the alert
    /// media.
    /// </summary>
    public string? ChallengeThumbnailPreviewPath => ChallengeThumbnails.ResolveForMenu(this);
    public string ChallengeThumbnailIcon => ChallengeThumbnailPreviewPath is null ? "▶" : "▧";
    /// <summary>
    /// Format "0.#" keeps at most one decimal: 3500 gives "3.5 s" and 60000 gives "60 s".
    /// </summary>
    public string ChallengeDurationSummary => $"{AlertDurationMs / 1000d:0.#} s";
    /// <summary>
    /// Raises change notifications for every value derived from Commands; required after any edit
    /// to that collection.
    /// </summary>
    public void RefreshCommands()
    {
        OnPropertyChanged(nameof(EntityDisplayName));
        OnPropertyChanged(nameof(EntityDisplayIcon));
        OnPropertyChanged(nameof(EntityImagePath));
        OnPropertyChanged(nameof(EntitySummary));
        OnPropertyChanged(nameof(ConfigurationSummary));
        OnPropertyChanged(nameof(CanTest));
    }

    /// <summary>
    /// Passing no references makes every path's reference null.
    /// </summary>
    public void SetAlertMediaPaths(IEnumerable<string> paths)
    {
        SetAlertMedia(paths, null);
    }

    public void SetAlertMedia(
        IEnumerable<string> paths,
        IEnumerable<CloudMediaReference?>? references)
    {
        // Blank entries are skipped, the rest are trimmed, and case-insensitive duplicates keep
        // their first occurrence: [" a.png", "A.PNG", ""] becomes ["a.png"].
        var normalized = (paths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // References are matched by position against the filtered path list: extras are cut off
        // and missing ones padded with null, so 3 paths and 1 reference give [ref, null, null].
        var normalizedReferences = (references ?? [])
            .Take(normalized.Count)
            .ToList();
        while (normalizedReferences.Count < normalized.Count)
        {
            normalizedReferences.Add(null);
        }

        // Returns early when nothing differs so that no notifications fire; paths compare
        // case-insensitively, references by their default equality.
        if (_alertMediaPaths.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase)
            && _alertMediaReferences.SequenceEqual(normalizedReferences))
        {
            return;
        }

        // The lists are updated in place, so the read-only views handed out earlier stay the same
        // instances and see the new contents.
        _alertMediaPaths.Clear();
        _alertMediaPaths.AddRange(normalized);
        _alertMediaReferences.Clear();
        _alertMediaReferences.AddRange(normalizedReferences);
        OnPropertyChanged(nameof(AlertMediaPath));
        OnPropertyChanged(nameof(AlertMediaPaths));
        OnPropertyChanged(nameof(AlertMediaName));
        OnPropertyChanged(nameof(AlertMediaIcon));
        OnPropertyChanged(nameof(AlertMediaPreviewPath));
        OnPropertyChanged(nameof(ChallengeThumbnailPreviewPath));
        OnPropertyChanged(nameof(ChallengeThumbnailIcon));
    }

    public string? PickRandomAlertMediaPath()
    {
        // Only paths whose files exist at the time of the call are candidates; returns null when
        // none exist, including when the list is empty.
        var available = _alertMediaPaths.Where(File.Exists).ToArray();
        return available.Length == 0
            ? null
            : available[Random.Shared.Next(available.Length)];
    }

    public AlertMediaChoice? PickRandomAlertMedia()
    {
        var available = AvailableAlertMedia();
        return available.Length == 0
            ? null
            : available[Random.Shared.Next(available.Length)];
    }

    /// <summary>
    /// Returns the earliest entry in list order whose file exists, or null.
    /// </summary>
    public AlertMediaChoice? FirstAlertMedia()
    {
        return AvailableAlertMedia().FirstOrDefault();
    }

    /// <summary>
    /// Paths are paired with references before missing files are filtered out, so each choice keeps
    /// the reference from its own index.
    /// </summary>
    private AlertMediaChoice[] AvailableAlertMedia()
    {
        return _alertMediaPaths
            .Select((path, index) => new AlertMediaChoice(
                path,
                index < _alertMediaReferences.Count ? _alertMediaReferences[index] : null))
            .Where(choice => File.Exists(choice.Path))
            .ToArray();
    }

    /// <summary>
    /// Copies the settings through the public setters. Id is not assigned, so the clone gets its
    /// own fresh identifier, and IsAvailableUnderPlan keeps its default of true.
    /// </summary>
    public AssignmentListItem Clone()
    {
        var clone = new AssignmentListItem
        {
            IsActive = IsActive,
            ShowInOverlay = ShowInOverlay,
            EventType = EventType,
            EventId = EventId,
            EventName = EventName,
            EventIcon = EventIcon,
            EventImageUrl = EventImageUrl,
            EventSummary = EventSummary,
            EventQuantity = EventQuantity,
            RepeatCount = RepeatCount,
            DelayMs = DelayMs,
            IntervalMs = IntervalMs,
            LikeThreshold = LikeThreshold,
            FollowOncePerViewer = FollowOncePerViewer,
            ChatMessage = ChatMessage,
            CooldownSeconds = CooldownSeconds,
            AllowedAudience = AllowedAudience,
            AllowedUsers = AllowedUsers,
            MinimumCoins = MinimumCoins,
            MaximumCoins = MaximumCoins,
            SoundEnabled = SoundEnabled,
            SoundFilePath = SoundFilePath,
            SoundMediaReference = SoundMediaReference,
            SoundVolume = SoundVolume,
            SoundDelayMs = SoundDelayMs,
            AlertEnabled = AlertEnabled,
            AlertText = AlertText,
            AlertDurationMs = AlertDurationMs,
            GameAlertChannel = GameAlertChannel,
            GeneralAlertChannel = GeneralAlertChannel,
            AlertShowAvatar = AlertShowAvatar,
            ChallengeTitle = ChallengeTitle,
            AlertPosition = AlertPosition,
            AlertSize = AlertSize,
            AlertEnterAnimation = AlertEnterAnimation,
            AlertExitAnimation = AlertExitAnimation
        };
        // Media is copied after the initializer so that paths and their references stay paired.
        clone.SetAlertMedia(AlertMediaPaths, AlertMediaReferences);
        foreach (var command in Commands)
        {
            // The with expression gives each command a shallow copy, so the clone's collection
            // does not hold the original items.
            clone.Commands.Add(command with { });
        }

        // Needed because adding to Commands raises none of the derived notifications.
        clone.RefreshCommands();
        return clone;
    }

    /// <summary>
    /// Copies only the event identity and the trigger filters (likes, follow, chat, cooldown,
    /// audience, users, coins); the quantity, timing, sound, alert, commands and Id stay unchanged.
    /// </summary>
    public void ApplyEventFrom(AssignmentListItem source)
    {
        EventType = source.EventType;
        EventId = source.EventId;
        EventName = source.EventName;
        EventIcon = source.EventIcon;
        EventImageUrl = source.EventImageUrl;
        EventSummary = source.EventSummary;
        LikeThreshold = source.LikeThreshold;
        FollowOncePerViewer = source.FollowOncePerViewer;
        ChatMessage = source.ChatMessage;
        CooldownSeconds = source.CooldownSeconds;
        AllowedAudience = source.AllowedAudience;
        AllowedUsers = source.AllowedUsers;
        MinimumCoins = source.MinimumCoins;
        MaximumCoins = source.MaximumCoins;
    }

    private static bool IsVideo(string path)
    {
        // The extension is lowercased, so ".MP4" and ".mp4" are both treated as video.
        var extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
        return extension is ".webm" or ".mp4" or ".m4v" or ".mov";
    }

    private static bool IsImage(string path)
    {
        var extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp";
    }

    /// <summary>
    /// The fallback is listed first, so it wins whenever nothing matches.
    /// </summary>
    private static string Normalize(string? value, string fallback, params string[] alternatives)
    {
        return new[] { fallback }
            .Concat(alternatives)
            .FirstOrDefault(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase))
            ?? fallback;
    }

    /// <summary>
    /// Returns true only when the value changed, which lets setters chain extra notifications; the
    /// property name comes from CallerMemberName.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// Called by the quantity and timing setters.
    /// </summary>
    private void NotifySummaries()
    {
        OnPropertyChanged(nameof(EntitySummary));
        OnPropertyChanged(nameof(ConfigurationSummary));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

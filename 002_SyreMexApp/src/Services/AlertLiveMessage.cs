
/*
 * Immutable payload describing one live alert: its assignment id, text and duration, optional
 * sound, avatar and event image or media, display channel, layout and animation choices, and the
 * viewer event that triggered it, with quantity and coins.
 */
namespace SyreMex.App.Services;

/// <summary>
/// Optional members default to no media, a centred large alert that scales in and fades out, and a
/// single Gift event.
/// </summary>
public sealed record AlertLiveMessage(
    Guid AssignmentId,
    bool AlertEnabled,
    string Text,
    int AlertDurationMs,
    bool SoundEnabled,
    string SoundPath,
    double SoundVolume,
    int SoundDelayMs,
    string AvatarUrl,
    string EventImagePath,
    AlertChannel Channel,
    string? AlertMediaPath = null,
    string? SoundUrl = null,
    string? EventImageUrl = null,
    string? AlertMediaUrl = null,
    bool AlertMediaIsVideo = false,
    bool AlertShowAvatar = false,
    string AlertPosition = "Center",
    string AlertSize = "Large",
    string AlertEnterAnimation = "Scale",
    string AlertExitAnimation = "Fade",
    string DisplayName = "Espectador",
    string EventType = "Gift",
    string EventName = "",
    int EventQuantity = 1,
    int EventCoins = 0,
    string? EventMessage = null);

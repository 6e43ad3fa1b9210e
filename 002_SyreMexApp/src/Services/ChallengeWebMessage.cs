using System;

namespace SyreMex.App.Services;

/// <summary>
/// Challenge alert shown on the overlay.
/// </summary>
/// <param name="Id">Unique alert id.</param>
/// <param name="AlertId">Alert id.</param>
/// <param name="Title">Display title.</param>
/// <param name="DisplayName">Display subname (viewer name).</param>
/// <param name="AvatarUrl">Avatar image URL or path.</param>
/// <param name="EventImagePath">Event image URL or path.</param>
/// <param name="DurationMs">Display duration in ms.</param>
/// <param name="MediaPath">Alert media URL or path.</param>
/// <param name="SoundEnabled">Whether to play alert sound.</param>
/// <param name="SoundPath">Sound file URL or path.</param>
/// <param name="SoundVolume">Sound volume.</param>
/// <param name="SoundDelayMs">Delay before sound in ms.</param>
/// <param name="Position">Screen position.</param>
/// <param name="Size">Size preset.</param>
/// <param name="EnterAnimation">Enter animation.</param>
/// <param name="ExitAnimation">Exit animation.</param>
/// <param name="TitleColor">Title color hex.</param>
/// <param name="MediaUrl">Public URL for the media file.</param>
/// <param name="SoundUrl">Public URL for the sound file.</param>
/// <param name="EventImageUrl">Public URL for the event image.</param>
/// <param name="MediaIsVideo">True if media file is a video.</param>
public sealed record ChallengeWebMessage(
    Guid Id,
    Guid AlertId,
    string Title,
    string DisplayName,
    string AvatarUrl,
    string EventImagePath,
    int DurationMs,
    string MediaPath,
    bool SoundEnabled,
    string SoundPath,
    double SoundVolume,
    int SoundDelayMs,
    string Position = "Center",
    string Size = "Large",
    string EnterAnimation = "Scale",
    string ExitAnimation = "Fade",
    string TitleColor = "#FFFFFF",
    string? MediaUrl = null,
    string? SoundUrl = null,
    string? EventImageUrl = null,
    bool MediaIsVideo = false);

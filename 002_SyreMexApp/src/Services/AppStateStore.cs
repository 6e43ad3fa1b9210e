/*
 * Result records for loading and saving app state: loaded groups with their assignment
 * collections, an optional warning, recent TikTok handles and a platform defaulting to TikTok.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public sealed record LoadedGroupState(
    GroupListItem Group,
    System.Collections.ObjectModel.ObservableCollection<AssignmentListItem> Assignments);

public sealed record AppStateLoadResult(
    IReadOnlyList<LoadedGroupState> Groups,
    string? Warning,
    IReadOnlyList<string> RecentTikTokHandles,
    LivePlatform Platform = LivePlatform.TikTok);

/// <summary>
/// Save outcome as a success flag plus an optional error message.
/// </summary>
public sealed record AppStateSaveResult(bool Success, string? Error);

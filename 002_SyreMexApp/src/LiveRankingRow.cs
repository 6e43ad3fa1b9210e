using System.Windows.Media;

namespace SyreMex.App;

/// <summary>
/// One row of the live donors or likes ranking. Initial stands in for the avatar when there is
/// none; Value is already formatted for display.
/// </summary>
public sealed record LiveRankingRow(
    int Position,
    string DisplayName,
    string Initial,
    ImageSource? Avatar,
    string Value,
    bool IsLeader,
    bool IsLikes,
    bool ShowAvatar);

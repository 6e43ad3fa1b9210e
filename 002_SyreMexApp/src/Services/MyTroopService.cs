/*
 * Declares the kinds of last-activity entries and the two leaderboard rankings, donors and likes.
 */
using System.Windows.Threading;
using SyreMex.App.ViewModels;

namespace SyreMex.App.Services;

public enum LastActivityKind
{
    Follower,
    Gifter,
    Like,
    Share,
    Chatter,
    Subscriber
}

public enum LeaderboardKind
{
    Donors,
    Likes
}

using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Remembers, per viewer and until Reset at the end of the LIVE, the follower, friend and Super Fan
/// status that an event confirmed once, because TikTok does not report it on every event.
/// </summary>
public sealed class LiveAudienceTracker
{
    private readonly object _gate = new();
    private readonly HashSet<string> _followers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _friends = new(StringComparer.Ordinal);
    private readonly HashSet<string> _superFans = new(StringComparer.Ordinal);

    /// <summary>
    /// Records what the event confirms and returns it with every flag remembered for its viewer.
    /// A follow event confirms a follower. Events with no viewer id or handle pass unchanged.
    /// </summary>
    public NormalizedLiveEvent Apply(NormalizedLiveEvent liveEvent)
    {
        var key = string.IsNullOrWhiteSpace(liveEvent.ActorSessionId) ? liveEvent.UserHandle : liveEvent.ActorSessionId;
        if (string.IsNullOrWhiteSpace(key)) return liveEvent;
        lock (_gate)
        {
            if (liveEvent.IsFollower || liveEvent.Type == LiveEventType.Follow) _followers.Add(key);
            if (liveEvent.IsFriend) _friends.Add(key);
            if (liveEvent.IsSuperFan) _superFans.Add(key);
            return liveEvent with
            {
                IsFollower = _followers.Contains(key),
                IsFriend = _friends.Contains(key),
                IsSuperFan = _superFans.Contains(key)
            };
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _followers.Clear();
            _friends.Clear();
            _superFans.Clear();
        }
    }
}

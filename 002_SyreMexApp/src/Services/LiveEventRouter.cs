/*
 * Decides which configured assignments fire for each incoming live event, and keeps the
 * per-assignment, per-viewer state that decision needs. Match drops events that are not final,
 * then skips inactive assignments and those whose audience rules reject the event. It then either
 * counts like milestones or tests the event-type rule. All four state tables are keyed by
 * assignment id plus actor session id, so Forget can drop one assignment's entries by prefix and
 * ResetSession clears everything. LikeTotal reads the milestone counts that Match has just
 * updated, so it belongs after Match for the same event.
 */
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public sealed class LiveEventRouter
{
    /// <summary>
    /// Likes left below the threshold, carried into the next like event from the same viewer for
    /// the same assignment.
    /// </summary>
    private readonly Dictionary<string, int> _likeRemainders = new(StringComparer.Ordinal);
    /// <summary>
    /// Running count of thresholds crossed per viewer and assignment; LikeTotal turns it back into
    /// a like count.
    /// </summary>
    private readonly Dictionary<string, long> _likeMilestones = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of viewers who already triggered a follow assignment that has FollowOncePerViewer set.
    /// </summary>
    private readonly HashSet<string> _followed = new(StringComparer.Ordinal);
    /// <summary>
    /// Receive time of the last accepted chat or share match per viewer and assignment, checked
    /// against CooldownSeconds.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _cooldowns = new(StringComparer.Ordinal);

    public void ResetSession()
    {
        _likeRemainders.Clear(); _likeMilestones.Clear(); _followed.Clear(); _cooldowns.Clear();
    }

    public void Forget(Guid assignmentId)
    {
        // With an empty actor the key is just the "id:" prefix that every entry for this
        // assignment starts with.
        string prefix = Key(assignmentId, string.Empty);
        // Keys are copied with ToArray before removing, so the dictionary is not changed while it
        // is being enumerated.
        foreach (var key in _likeRemainders.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray()) _likeRemainders.Remove(key);
        foreach (var key in _likeMilestones.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray()) _likeMilestones.Remove(key);
        foreach (var key in _cooldowns.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray()) _cooldowns.Remove(key);
        _followed.RemoveWhere(key => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    private static string Key(Guid assignmentId, string actorSessionId) => $"{assignmentId:D}:{actorSessionId}";

    public IReadOnlyList<AssignmentListItem> Match(NormalizedLiveEvent liveEvent, IEnumerable<AssignmentListItem> assignments)
    {
        if (!liveEvent.IsFinal) return Array.Empty<AssignmentListItem>();
        var matches = new List<AssignmentListItem>();
        foreach (var assignment in assignments)
        {
            if (!assignment.IsActive || !LiveAudience.Allows(assignment.AllowedAudience, assignment.AllowedUsers, liveEvent)) continue;
            if (assignment.EventType is "Like" or "TapBatch")
            {
                // One like event can cross several thresholds at once; the assignment is added
                // once per milestone, so each crossing fires separately.
                int milestones = MatchLikes(liveEvent, assignment);
                for (int index = 0; index < milestones; index++) matches.Add(assignment);
            }
            else if (Matches(liveEvent, assignment)) matches.Add(assignment);
        }
        // For like batches the highest threshold comes first; all other events keep the input
        // order of assignments.
        return liveEvent.Type is LiveEventType.Like or LiveEventType.TapBatch
            ? matches.OrderByDescending(item => item.LikeThreshold).ToArray()
            : matches;
    }

    /// <summary>
    /// Some arms change state. A follow is recorded only when FollowOncePerViewer is set. A
    /// cooldown timestamp is stored only after every earlier condition in its arm has passed,
    /// because &amp;&amp; stops at the first false.
    /// </summary>
    private bool Matches(NormalizedLiveEvent e, AssignmentListItem a) => a.EventType switch
    {
        "Gift" => e.Type == LiveEventType.Gift && a.EventId == e.TriggerKey,
        "Coins" => e.Type == LiveEventType.Gift && e.Coins >= a.MinimumCoins && e.Coins <= a.MaximumCoins,
        "Follow" => e.Type == LiveEventType.Follow && (!a.FollowOncePerViewer || _followed.Add(Key(a.Id, e.ActorSessionId))),
        "Chat" => e.Type == LiveEventType.Chat && !StartsWithCommand(e.Message) &&
            (string.IsNullOrWhiteSpace(a.ChatMessage) ||
             string.Equals(a.ChatMessage.Trim(), e.Message?.Trim(), StringComparison.CurrentCultureIgnoreCase)) &&
            PassCooldown(a, e),
        "ViewerJoined" => e.Type == LiveEventType.ViewerJoined,
        "Share" => e.Type == LiveEventType.Share && PassCooldown(a, e),
        "Subscription" => e.Type == LiveEventType.Subscription,
        "SubscriptionGift" => e.Type == LiveEventType.SubscriptionGift,
        "Reward" => e.Type == LiveEventType.Reward && string.Equals(a.EventId, e.TriggerKey, StringComparison.CurrentCultureIgnoreCase),
        _ => false
    };

    private int MatchLikes(NormalizedLiveEvent e, AssignmentListItem a)
    {
        if (e.Type is not LiveEventType.Like and not LiveEventType.TapBatch) return 0;
        string key = Key(a.Id, e.ActorSessionId);
        // Every event counts at least one like. Example with threshold 100: a remainder of 80 plus
        // quantity 250 gives 330, which leaves 30 and yields 3 milestones.
        int total = _likeRemainders.GetValueOrDefault(key) + Math.Max(1, e.Quantity);
        int threshold = Math.Max(1, a.LikeThreshold);
        _likeRemainders[key] = total % threshold;
        int milestones = total / threshold;
        if (milestones > 0) _likeMilestones[key] = _likeMilestones.GetValueOrDefault(key) + milestones;
        // Only the returned count is capped; the stored milestone total keeps the full value.
        return Math.Min(10_000, milestones);
    }

    public long LikeTotal(AssignmentListItem assignment, string actorSessionId, int occurrence, int occurrencesInBatch)
    {
        long viewerTotal = _likeMilestones.GetValueOrDefault(Key(assignment.Id, actorSessionId));
        // occurrence is a zero-based index within this batch. Example: 5 stored milestones, a
        // batch of 3 and threshold 100 give 300 for occurrence 0 and 500 for occurrence 2. The
        // floor of 1 keeps the result at one threshold or more.
        long firstInBatch = Math.Max(1, viewerTotal - occurrencesInBatch + occurrence + 1);
        return firstInBatch * Math.Max(1, assignment.LikeThreshold);
    }

    private bool PassCooldown(AssignmentListItem a, NormalizedLiveEvent e)
    {
        if (a.CooldownSeconds <= 0) return true;
        string key = Key(a.Id, e.ActorSessionId);
        // A repeat inside the window is rejected without moving the stored time, so the window is
        // measured from the last accepted event.
        if (_cooldowns.TryGetValue(key, out var previous) && e.ReceivedAt - previous < TimeSpan.FromSeconds(a.CooldownSeconds)) return false;
        _cooldowns[key] = e.ReceivedAt;
        return true;
    }

    private static bool StartsWithCommand(string message)
        => message?.TrimStart().StartsWith('!') == true;
}

/*
 * Keeps, for each activity kind, the display name and avatar of the viewer behind the most recent
 * matching live event, so views can show who last acted. Apply maps an incoming event to a kind
 * and overwrites that kind's single entry. SetSample writes placeholder names for previews, and
 * Reset clears everything. All reads and writes of the dictionary happen under one lock.
 */
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>Guarda, en una entrada fija por tipo verificado, al usuario que originó la actividad más reciente.</summary>
public sealed class LastActivityService
{
    private readonly object _gate = new();
    /// <summary>
    /// Holds at most one entry per kind; each newer event replaces the previous one.
    /// </summary>
    private readonly Dictionary<LastActivityKind, LastActivityEntry> _entries = new();

    /// <summary>Actualiza la entrada cuando el evento corresponde a un tipo admitido.</summary>
    public bool Apply(NormalizedLiveEvent liveEvent, out LastActivityKind kind)
    {
        // Unsupported events leave the entries untouched and return false; kind is then only a
        // placeholder.
        if (!TryKind(liveEvent, out kind)) return false;
        // A blank name is shown as "Espectador"; other names are trimmed.
        var entry = new LastActivityEntry(
            string.IsNullOrWhiteSpace(liveEvent.DisplayName) ? "Espectador" : liveEvent.DisplayName.Trim(),
            liveEvent.AvatarUri?.ToString());
        lock (_gate) _entries[kind] = entry;
        return true;
    }

    public LastActivityEntry Snapshot(LastActivityKind kind)
    {
        // Returns null for a kind that has not been set since construction or the last Reset.
        lock (_gate) return _entries.GetValueOrDefault(kind);
    }

    /// <summary>Guarda un nombre de ejemplo para que la vista previa pruebe cada layout.</summary>
    public LastActivityEntry SetSample(LastActivityKind kind)
    {
        // Overwrites any real entry for that kind with a name-only placeholder that has no avatar.
        var entry = new LastActivityEntry(kind switch
        {
            LastActivityKind.Follower => "Nuevo seguidor",
            LastActivityKind.Gifter => "Donador reciente",
            LastActivityKind.Like => "Fan de Me gusta",
            LastActivityKind.Share => "Compartidor reciente",
            LastActivityKind.Subscriber => "Suscriptor reciente",
            _ => "Comentarista reciente"
        }, null);
        lock (_gate) _entries[kind] = entry;
        return entry;
    }

    public void Reset()
    {
        lock (_gate) _entries.Clear();
    }

    /// <summary>
    /// The switch's default of Follower is only a placeholder; the return value is computed
    /// separately, so both lists must name the same event types. Gifts count only when IsFinal is
    /// set, and TapBatch and Like both map to Like.
    /// </summary>
    private static bool TryKind(NormalizedLiveEvent liveEvent, out LastActivityKind kind)
    {
        kind = liveEvent.Type switch
        {
            LiveEventType.Follow => LastActivityKind.Follower,
            LiveEventType.Gift when liveEvent.IsFinal => LastActivityKind.Gifter,
            LiveEventType.TapBatch or LiveEventType.Like => LastActivityKind.Like,
            LiveEventType.Share => LastActivityKind.Share,
            LiveEventType.Chat => LastActivityKind.Chatter,
            LiveEventType.Subscription or LiveEventType.SubscriptionGift => LastActivityKind.Subscriber,
            _ => LastActivityKind.Follower
        };
        return liveEvent.Type is LiveEventType.Follow or LiveEventType.TapBatch or LiveEventType.Like
            or LiveEventType.Share or LiveEventType.Chat or LiveEventType.Subscription or LiveEventType.SubscriptionGift
            || liveEvent.Type == LiveEventType.Gift && liveEvent.IsFinal;
    }
}

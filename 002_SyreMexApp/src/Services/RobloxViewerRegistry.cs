using System.IO;
using System.Text.Json;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// The Roblox account a viewer plays with. A generic link is a stand-in identity (negative id)
/// made for a viewer who sent an avatar gift without registering.
/// </summary>
public sealed record RobloxViewerLink(long UserId, string Name, DateTimeOffset LinkedAt, bool IsGeneric = false);

/// <summary>
/// What Link did: the viewer's link afterwards, and the test viewer that lost the account, if any.
/// </summary>
public sealed record RobloxLinkOutcome(RobloxLinkStatus Status, RobloxViewerLink? Current, string? ReleasedTestViewer = null);

/// <summary>
/// Viewer key → Roblox account, one account per viewer, kept in the account's <c>viewers.json</c>.
/// </summary>
public sealed class RobloxViewerRegistry
{
    public const string FileName = "viewers.json";

    /// <summary>How long a real link stays before the viewer may switch to another account.</summary>
    public static readonly TimeSpan ChangeCooldown = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private readonly Dictionary<string, RobloxViewerLink> _links = new(StringComparer.Ordinal);
    private string? _folder;

    /// <summary>
    /// The viewer's key: the connector's handle, or the session id without one; trimmed, without
    /// "@" and in lowercase. Empty when the event names nobody.
    /// </summary>
    public static string ViewerKey(NormalizedLiveEvent liveEvent)
    {
        var raw = string.IsNullOrWhiteSpace(liveEvent.UserHandle) ? liveEvent.ActorSessionId : liveEvent.UserHandle;
        return (raw ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
    }

    /// <summary>Reads the links of the account folder; no folder means none.</summary>
    public void Load(string? folder)
    {
        Dictionary<string, RobloxViewerLink>? stored = null;
        try
        {
            var path = folder is null ? null : Path.Combine(folder, FileName);
            if (path is not null && File.Exists(path))
                stored = JsonSerializer.Deserialize<Dictionary<string, RobloxViewerLink>>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Un archivo ilegible vale como si no existiera.
        }

        lock (_gate)
        {
            _folder = folder;
            _links.Clear();
            foreach (var (viewer, link) in stored ?? [])
                if (link is not null)
                    _links[viewer] = link;
        }
    }

    /// <summary>Forgets every link, so a new session starts with nobody registered.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _links.Clear();
            SaveLocked();
        }
    }

    public RobloxViewerLink? Find(string viewer)
    {
        lock (_gate)
            return _links.TryGetValue(viewer, out var link) ? link : null;
    }

    /// <summary>
    /// Links the viewer to a Roblox account. An account held by another viewer is Taken, unless
    /// that viewer is a test viewer, who then loses it; a real link younger than ChangeCooldown
    /// cannot switch.
    /// </summary>
    public RobloxLinkOutcome Link(string viewer, RobloxUser user, DateTimeOffset now)
    {
        lock (_gate)
        {
            _links.TryGetValue(viewer, out var current);
            if (current is { IsGeneric: false } && current.UserId == user.Id)
                return new RobloxLinkOutcome(RobloxLinkStatus.Unchanged, current);
            if (current is { IsGeneric: false } && now - current.LinkedAt < ChangeCooldown)
                return new RobloxLinkOutcome(RobloxLinkStatus.Cooldown, current);

            string? released = null;
            foreach (var (other, link) in _links)
            {
                if (other == viewer || link.IsGeneric || link.UserId != user.Id)
                    continue;
                if (!other.StartsWith(RobloxBridge.TestViewerPrefix, StringComparison.Ordinal))
                    return new RobloxLinkOutcome(RobloxLinkStatus.Taken, current);

                released = other;
                break;
            }

            if (released is not null)
                _links.Remove(released);

            var linked = new RobloxViewerLink(user.Id, user.Name, now);
            _links[viewer] = linked;
            SaveLocked();
            return new RobloxLinkOutcome(current is null ? RobloxLinkStatus.Linked : RobloxLinkStatus.Changed, linked, released);
        }
    }

    /// <summary>Gives the viewer a generic identity with a negative id of its own.</summary>
    public RobloxViewerLink LinkGeneric(string viewer, string name, DateTimeOffset now)
    {
        lock (_gate)
        {
            var lowest = _links.Values.Where(link => link.IsGeneric).Select(link => link.UserId).DefaultIfEmpty(0).Min();
            var link = new RobloxViewerLink(Math.Min(lowest, 0) - 1, name, now, IsGeneric: true);
            _links[viewer] = link;
            SaveLocked();
            return link;
        }
    }

    public void Unlink(string viewer)
    {
        lock (_gate)
            if (_links.Remove(viewer))
                SaveLocked();
    }

    private void SaveLocked()
    {
        if (_folder is not null)
            RobloxBridge.SaveJson(_folder, FileName, _links);
    }
}

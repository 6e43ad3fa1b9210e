/*
 * Resolves usernames to user records by batching them into POST requests, caches the outcomes,
 * fetches avatar headshot URLs, and parses "@name" chat messages into registration tokens.
 * ResolveAsync checks the caches, then joins or creates a pending completion source for the name
 * and schedules at most one delayed flush. The flush takes a snapshot of the pending names,
 * queries them in chunks, records each outcome in the found or missing cache and completes the
 * waiting tasks. All dictionaries and the flush flag are shared under one lock. Headshot lookups
 * keep their own cache and retry window apart from name resolution.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>Coalesces pseudonymous profile lookups without exposing cached lifetime or size.</summary>
public sealed class RobloxUserLookupService : IDisposable
{
    /// <summary>
    /// Cap on names per POST; for example, 120 pending names become chunks of 50, 50 and 20, which
    /// is three requests.
    /// </summary>
    private const int MaximumBatch = 50;
    private static readonly Uri DefaultUsersEndpoint = new("https://users.roblox.com/v1/usernames/users");
    private static readonly Uri DefaultHeadshotEndpoint = new("https://thumbnails.roblox.com/v1/users/avatar-headshot");
    /// <summary>
    /// A name the service reported absent answers NotFound for this long, then is queried again.
    /// </summary>
    private static readonly TimeSpan MissingLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// After a failed or in-flight headshot fetch, calls for that id return null for this long
    /// instead of sending another request.
    /// </summary>
    private static readonly TimeSpan HeadshotRetry = TimeSpan.FromMinutes(2);
    private readonly HttpClient _http;
    private readonly Uri _usersEndpoint;
    private readonly Uri _headshotEndpoint;
    private readonly TimeSpan _batchWindow;
    /// <summary>
    /// Guards every dictionary below and _flushScheduled.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Case-insensitive, so "Foo" and "foo" share cache and pending entries; this cache has no
    /// expiry here.
    /// </summary>
    private readonly Dictionary<string, RobloxUser> _found = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _missing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One completion source per name, so concurrent callers for the same name share one result.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<RobloxLookup>> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, string> _headshots = [];
    private readonly Dictionary<long, DateTimeOffset> _headshotMisses = [];
    private bool _flushScheduled;
    /// <summary>
    /// Counts every HTTP attempt, for both users and headshots, including ones that fail.
    /// </summary>
    private int _requestCount;

    public RobloxUserLookupService() : this(null) { }

    public RobloxUserLookupService(HttpMessageHandler? messageHandler, Uri? usersEndpoint = null,
        Uri? headshotEndpoint = null, TimeSpan? batchWindow = null)
    {
        _http = messageHandler is null ? new HttpClient() : new HttpClient(messageHandler);
        // This timeout applies to every request, so a slow endpoint surfaces as cancellation or
        // failure after 8 seconds.
        _http.Timeout = TimeSpan.FromSeconds(8);
        _usersEndpoint = usersEndpoint ?? DefaultUsersEndpoint;
        _headshotEndpoint = headshotEndpoint ?? DefaultHeadshotEndpoint;
        _batchWindow = batchWindow ?? TimeSpan.FromSeconds(1);
    }

    public int RequestCount => Volatile.Read(ref _requestCount);

    public Task<RobloxLookup> ResolveAsync(string username, CancellationToken cancellationToken = default)
    {
        // An invalid name answers NotFound at once, with no cache entry and no request.
        if (!RobloxUsername.IsValid(username))
            return Task.FromResult(new RobloxLookup(RobloxLookupStatus.NotFound, null));

        lock (_gate)
        {
            if (_found.TryGetValue(username, out RobloxUser? user))
                return Task.FromResult(new RobloxLookup(RobloxLookupStatus.Found, user));
            // An expired miss is not removed here; it falls through, is queued again and is
            // overwritten by the next flush.
            if (_missing.TryGetValue(username, out DateTimeOffset expires) && expires > DateTimeOffset.UtcNow)
                return Task.FromResult(new RobloxLookup(RobloxLookupStatus.NotFound, null));
            if (!_pending.TryGetValue(username, out TaskCompletionSource<RobloxLookup>? source))
            {
                // Continuations run asynchronously, so awaiting callers' code does not run inline
                // inside the flush loop's TrySetResult.
                source = new TaskCompletionSource<RobloxLookup>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pending[username] = source;
            }
            // The first call in a window starts the one fire-and-forget flush; later calls only
            // add names to _pending.
            if (!_flushScheduled)
            {
                _flushScheduled = true;
                _ = FlushAfterWindowAsync();
            }

            // Cancelling abandons only this caller's wait; the pending entry stays and is still
            // resolved for other callers.
            return source.Task.WaitAsync(cancellationToken);
        }
    }

    public async Task<string?> HeadshotUrlAsync(long userId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_headshots.TryGetValue(userId, out string? cached)) return cached;
            if (_headshotMisses.TryGetValue(userId, out DateTimeOffset miss) && miss > DateTimeOffset.UtcNow) return null;
            // Writing the miss before the request makes concurrent calls for the same id return
            // null rather than fetch twice; success removes it.
            _headshotMisses[userId] = DateTimeOffset.UtcNow + HeadshotRetry;
        }

        try
        {
            Uri endpoint = new($"{_headshotEndpoint}?userIds={userId}&size=150x150&format=Png&isCircular=false");
            Interlocked.Increment(ref _requestCount);
            using HttpResponseMessage response = await _http.GetAsync(endpoint, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (!document.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array) return null;
            foreach (JsonElement item in data.EnumerateArray())
            {
                // Only items whose state is "Completed" count, and the first acceptable URL wins.
                if (String(item, "state") != "Completed") continue;
                string? url = String(item, "imageUrl");
                // Accepts only absolute https URLs whose host ends in ".rbxcdn.com"; any other URL
                // is skipped.
                if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
                    uri.Scheme == Uri.UriSchemeHttps &&
                    uri.Host.EndsWith(".rbxcdn.com", StringComparison.OrdinalIgnoreCase))
                {
                    lock (_gate)
                    {
                        _headshots[userId] = url;
                        _headshotMisses.Remove(userId);
                    }
                    return url;
                }
            }
            return null;
        }
        catch (HttpRequestException)
        {
            // Missing artwork must not block identity, chat, or enforcement.
            return null;
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, and the miss entry keeps later calls quiet for the retry
            // window.
            return null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Catches cancellations the caller did not request, such as the client timeout; a
            // cancellation the caller requested still propagates.
            return null;
        }
    }

    private async Task FlushAfterWindowAsync()
    {
        // Names that arrive during this delay join the same batch.
        await Task.Delay(_batchWindow);
        Dictionary<string, TaskCompletionSource<RobloxLookup>> batch;
        lock (_gate)
        {
            // The pending set is copied and cleared under the lock, so names arriving later go
            // into a fresh window with its own flush.
            batch = new Dictionary<string, TaskCompletionSource<RobloxLookup>>(_pending, StringComparer.OrdinalIgnoreCase);
            _pending.Clear();
            _flushScheduled = false;
        }

        foreach (string[] names in batch.Keys.Chunk(MaximumBatch))
        {
            Dictionary<string, RobloxUser>? found = null;
            // Any failure leaves found null, and the whole chunk then reports Unavailable without
            // caching, so a later call retries.
            try { found = await QueryAsync(names); }
            catch (Exception)
            {
                // Transport failure today must not permanently suppress future joins.
            }
            foreach (string name in names)
            {
                RobloxLookup result;
                lock (_gate)
                {
                    if (found is null)
                    {
                        result = new RobloxLookup(RobloxLookupStatus.Unavailable, null);
                    }
                    else if (found.TryGetValue(name, out RobloxUser? user))
                    {
                        _found[name] = user;
                        result = new RobloxLookup(RobloxLookupStatus.Found, user);
                    }
                    else
                    {
                        // A name absent from a successful response is cached as missing for
                        // MissingLifetime.
                        _missing[name] = DateTimeOffset.UtcNow + MissingLifetime;
                        result = new RobloxLookup(RobloxLookupStatus.NotFound, null);
                    }
                }
                // Called outside the lock; each name's waiters are released as soon as its chunk
                // completes.
                batch[name].TrySetResult(result);
            }
            found = null;
        }
    }

    private async Task<Dictionary<string, RobloxUser>> QueryAsync(string[] names)
    {
        // Counted before sending, so failed requests are included.
        Interlocked.Increment(ref _requestCount);
        using HttpResponseMessage response = await _http.PostAsJsonAsync(_usersEndpoint,
            new UsernamesRequest(names, true));
        // A non-success status throws, and FlushAfterWindowAsync turns that into Unavailable.
        response.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Dictionary<string, RobloxUser> result = new(StringComparer.OrdinalIgnoreCase);
        // Without a data array the result is empty, so every name in the chunk becomes NotFound
        // and is cached as missing.
        if (!document.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
            return result;
        foreach (JsonElement item in data.EnumerateArray())
        {
            string? requested = String(item, "requestedUsername");
            // An entry needs requestedUsername and a positive 64-bit id; any other entry is
            // dropped, which leaves that name NotFound.
            if (requested is not null && item.TryGetProperty("id", out JsonElement idElement) &&
                idElement.TryGetInt64(out long id) && id > 0)
            {
                string name = String(item, "name") ?? requested;
                // Keyed by the requested name so the flush can match it case-insensitively to the
                // pending key; displayName falls back to name, and name falls back to the
                // requested name.
                result[requested] = new RobloxUser(id, name, String(item, "displayName") ?? name);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns a value only for a string property of an object; a JSON null, a number or a missing
    /// property gives null.
    /// </summary>
    private static string? String(JsonElement item, string property)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// With the handler constructor, HttpClient disposes the supplied handler by default as well.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Serializes as {"usernames":[...],"excludeBannedUsers":true}.
    /// </summary>
    private sealed record UsernamesRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("usernames")] IReadOnlyList<string> Usernames,
        [property: System.Text.Json.Serialization.JsonPropertyName("excludeBannedUsers")] bool ExcludeBannedUsers);
}

public sealed record RobloxUser(long Id, string Name, string DisplayName);
/// <summary>
/// User is set only when Status is Found.
/// </summary>
public sealed record RobloxLookup(RobloxLookupStatus Status, RobloxUser? User);

/// <summary>Extracts a single self-registration token from chat without using it as trusted identity.</summary>
public static class RobloxUsername
{
    public static bool IsValid(string? value)
    {
        // Between 3 and 20 characters, with no underscore at either end.
        if (value is null || value.Length is < 3 or > 20) return false;
        if (value[0] == '_' || value[^1] == '_') return false;
        int underscores = 0;
        foreach (char c in value)
        {
            // At most one underscore, and every other character is an ASCII letter or digit;
            // "ab_1" passes, "a_b_c" fails at the second underscore.
            if (c == '_') { if (++underscores > 1) return false; continue; }
            if (!char.IsAsciiLetterOrDigit(c)) return false;
        }
        return true;
    }

    public static RobloxChatRegistration Parse(string? message)
    {
        // A null message becomes empty, which gives None.
        string trimmed = message?.Trim() ?? string.Empty;
        // After trimming, the message must be "@" plus at least one character with no whitespace
        // anywhere; "@foo bar" gives None, while "@ab" gives InvalidUsername with "ab" because it
        // is too short.
        if (trimmed.Length < 2 || trimmed[0] != '@' || trimmed.Any(char.IsWhiteSpace))
            return RobloxChatRegistration.None;
        string candidate = trimmed[1..];
        return IsValid(candidate)
            ? new RobloxChatRegistration(RobloxChatRegistrationKind.Username, candidate)
            : new RobloxChatRegistration(RobloxChatRegistrationKind.InvalidUsername, candidate);
    }
}

public readonly record struct RobloxChatRegistration(RobloxChatRegistrationKind Kind, string Username)
{
    /// <summary>
    /// Carries an empty Username, so callers can check Kind without null checks.
    /// </summary>
    public static RobloxChatRegistration None => new(RobloxChatRegistrationKind.None, string.Empty);
}

/*
 * Turns live-stream events and manual text into spoken announcements. Each event is filtered,
 * formatted and queued by priority, then synthesized through the speech service and published to
 * the overlay web server, which reports back when playback ends. The queue, prefetch cache,
 * cooldowns, like counters, follower set and current item are all shared between public callers
 * and one background processor loop, and all are guarded by `_gate`. Events and overlay calls are
 * mostly made after the lock is released. At most one `ProcessQueueAsync` loop runs at a time. It
 * is started by enqueueing, resuming or applying settings, and it restarts itself if work remains
 * when it exits. While one item waits or plays, the next one is synthesized ahead of time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public sealed class TtsPlaybackService : IAsyncDisposable
{
    /// <summary>
    /// Read under the lock so callers see the record exactly as last swapped in by `ApplySettings`.
    /// </summary>
    public TtsSettings Settings { get { lock (_gate) { return _settings; } } }
    public event EventHandler<TtsRuntimeSnapshot>? SnapshotChanged;
    public event EventHandler? SpeechStarted;
    public Task<IReadOnlyList<TtsVoiceInfo>> GetVoicesAsync(CancellationToken cancellationToken = default) => _speech.GetVoicesAsync(cancellationToken);
    public string NeuralStatus => _speech.NeuralStatus;

    private readonly OverlayWebServer _overlayServer;
    private readonly SpeechService _speech;
    private readonly ViewerVoiceService? _viewerVoices;
    /// <summary>
    /// Synthesis tasks started ahead of playback, keyed only by queued item id. Because the key
    /// ignores voice, rate and volume, the cache is cleared whenever any of those can change.
    /// </summary>
    private readonly Dictionary<Guid, Task<SynthesizedSpeech>> _prefetched = new();
    private readonly object _gate = new();
    /// <summary>
    /// Last accepted `ReceivedAt` per "Type:actor" key, used to throttle repeated follows, joins,
    /// shares and subscriptions from the same viewer.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _cooldowns = new(StringComparer.Ordinal);
    /// <summary>
    /// Likes per actor that have not yet reached `LikeThreshold`, carried into that actor's next
    /// like event.
    /// </summary>
    private readonly Dictionary<string, int> _likeRemainders = new(StringComparer.Ordinal);
    /// <summary>
    /// Actors seen as followers during this session, either by the follower flag or a follow event;
    /// consulted when `FollowersOnly` is set.
    /// </summary>
    private readonly HashSet<string> _knownFollowers = new(StringComparer.Ordinal);
    /// <summary>
    /// Gift id to display name, matched case-insensitively; left empty if loading the catalog
    /// throws, so `Format` falls back to the raw key.
    /// </summary>
    private readonly Dictionary<string, string> _giftNames;
    private readonly List<QueuedSpeech> _queue = [];
    private readonly CancellationTokenSource _lifetime = new();
    private TtsSettings _settings;
    private QueuedSpeech? _current;
    /// <summary>
    /// Cancelled by `SkipCurrent` or disposal to abort every wait of the item being played; linked
    /// to `_lifetime`.
    /// </summary>
    private CancellationTokenSource? _currentCancellation;
    /// <summary>
    /// Completed when the overlay reports the current item finished, or when it is skipped.
    /// </summary>
    private TaskCompletionSource<bool>? _playbackCompletion;
    /// <summary>
    /// UTC time before which no new item may start playing; `DeferFor` only ever moves it later.
    /// </summary>
    private DateTimeOffset _deferUntil;
    /// <summary>
    /// Increasing counter that keeps items of equal priority in arrival order.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// True while a processor loop owns the queue; `StartProcessor` checks and sets it under the
    /// lock so a second loop is never started.
    /// </summary>
    private bool _processing;
    private bool _paused;
    private string? _lastError;

    private static readonly Regex UrlPattern = new(@"(?:https?://|www\.)\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a character followed by three or more copies of itself; `Sanitize` replaces the run
    /// with three copies, so "noooooo" becomes "nooo".
    /// </summary>
    private static readonly Regex RepeatedCharacterPattern = new(@"(.)\1{3,}", RegexOptions.Compiled);
    private static readonly Regex WhiteSpacePattern = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Bracketed tokens of 1 to 24 word characters, spaces or hyphens, such as "[smile]".
    /// </summary>
    private static readonly Regex EmotePattern = new(@"\[[\w \-]{1,24}\]", RegexOptions.Compiled);
    /// <summary>
    /// Eye-nose-mouth emoticons not preceded by a digit, plus word-like ones (xD, &lt;3, ^_^, -_-)
    /// only at the start or after whitespace. Any run of them must be followed by whitespace, end
    /// of text or punctuation.
    /// </summary>
    private static readonly Regex EmoticonPattern = new(@"(?:(?<!\d)[:;=8][-~o^']?[)\]\[(dDpPvV3/\\|]|(?<=\s|^)(?:[xX][dD]|<3+|\^_?\^|[oO0]_[oO0]|-_-|\._\.|[tT]_[tT]|[uU]_[uU]))+(?=\s|$|[.,;:!?…])", RegexOptions.Compiled);

    /// <summary>
    /// Falls back to a new `SpeechService` when none is given. Both event subscriptions made here
    /// are removed in `DisposeAsync`.
    /// </summary>
    public TtsPlaybackService(OverlayWebServer overlayServer, TtsSettings settings, SpeechService? speech = null, ViewerVoiceService? viewerVoices = null)
    {
        _overlayServer = overlayServer;
        _speech = speech ?? new SpeechService();
        _viewerVoices = viewerVoices;
        if (_viewerVoices != null) _viewerVoices.Changed += ViewerVoices_Changed;
        _settings = settings.Normalize();
        try { _giftNames = new CatalogService().LoadGifts().ToDictionary(item => item.Id, item => item.Name, StringComparer.OrdinalIgnoreCase); }
        catch { _giftNames = new(StringComparer.OrdinalIgnoreCase); }
        _overlayServer.TtsPlaybackCompleted += OverlayServer_TtsPlaybackCompleted;
    }

    public void ApplySettings(TtsSettings settings)
    {
        TtsSettings normalized = settings.Normalize();
        bool skipCurrent = false;
        bool resume = false;
        lock (_gate)
        {
            // Cached audio was rendered with the old voice, rate or volume, so it is dropped when
            // any of these change.
            if (normalized.VoiceId != _settings.VoiceId || normalized.Rate != _settings.Rate || normalized.Volume != _settings.Volume)
                _prefetched.Clear();
            _settings = normalized;
            // Shrinking the limit removes entries from the back: the largest priority number
            // first, and among those the oldest. For example, with priorities [0,3,3,2,3] and a
            // new maximum of 3, the two earliest priority-3 items go.
            while (_queue.Count > normalized.MaximumQueueItems)
            {
                QueuedSpeech lowest = _queue.OrderByDescending(entry => entry.Priority).ThenBy(entry => entry.Sequence).First();
                _queue.Remove(lowest);
            }
            // Disabling stops everything: the queue and cache are emptied, the playing item is
            // skipped and a pause is lifted. These follow-up calls happen after the lock is
            // released.
            if (!normalized.Enabled)
            {
                _queue.Clear();
                _prefetched.Clear();
                skipCurrent = _current != null;
                resume = _paused;
                _paused = false;
            }
        }

        if (skipCurrent) SkipCurrent();
        if (resume) _overlayServer.SetTtsPaused(false);
        NotifyChanged();
        StartProcessor();
    }

    /// <summary>
    /// Applies filters in a fixed order: enabled, follower status, per-type rule, gift and chat
    /// checks, like aggregation, cooldown, then formatting. A rejection at any step returns false
    /// without queueing.
    /// </summary>
    public bool TryEnqueue(NormalizedLiveEvent liveEvent)
    {
        TtsSettings settings; string actorKey;
        lock (_gate)
        {
            settings = _settings;
            if (!settings.Enabled) return false;
            actorKey = ActorKey(liveEvent);
            // Follower status is recorded before the `FollowersOnly` check, so a follow event lets
            // its own actor through.
            if (liveEvent.IsFollower || liveEvent.Type == LiveEventType.Follow) _knownFollowers.Add(actorKey);
            if (settings.FollowersOnly && !_knownFollowers.Contains(actorKey)) return false;
        }

        var rule = RuleFor(liveEvent.Type, settings);
        if (rule is not { Enabled: true }) return false;
        // Gifts are spoken only on their final event and only when worth at least
        // `MinimumGiftCoins`.
        if (liveEvent.Type == LiveEventType.Gift && (!liveEvent.IsFinal || liveEvent.Coins < settings.MinimumGiftCoins)) return false;
        if (liveEvent.Type == LiveEventType.Chat && settings.IgnoreCommands && (liveEvent.Message?.TrimStart().StartsWith('!') == true)) return false;
        // A chat line whose template reads the message is dropped when nothing speakable remains
        // after sanitizing.
        if (liveEvent.Type == LiveEventType.Chat && rule.Template.Contains("{mensaje}", StringComparison.CurrentCultureIgnoreCase)
            && string.IsNullOrWhiteSpace(Sanitize(liveEvent.Message ?? string.Empty, settings))) return false;
        if (liveEvent.Type == LiveEventType.Chat && TtsTextFilter.HasRepeatedWord(Sanitize(liveEvent.Message ?? string.Empty, settings))) return false;

        int quantity = Math.Max(1, liveEvent.Quantity);
        // Likes accumulate per actor and are spoken in whole multiples of the threshold. For
        // example, with threshold 50, a stored remainder of 30 and 45 new likes, combined is 75:
        // 50 is spoken and 25 is kept. Below 50 the total is only stored.
        if (liveEvent.Type is LiveEventType.Like or LiveEventType.TapBatch)
        {
            string groupingKey = ActorKey(liveEvent);
            lock (_gate)
            {
                int combined = _likeRemainders.GetValueOrDefault(groupingKey) + quantity;
                if (combined < settings.LikeThreshold) { _likeRemainders[groupingKey] = combined; return false; }
                quantity = combined - combined % settings.LikeThreshold;
                _likeRemainders[groupingKey] = combined % settings.LikeThreshold;
            }
        }
        // The cooldown is measured with the events' own `ReceivedAt` times, not the wall clock. A
        // rejected event does not refresh the stored time.
        if (liveEvent.Type is LiveEventType.Follow or LiveEventType.ViewerJoined or LiveEventType.Share or LiveEventType.Subscription or LiveEventType.SubscriptionGift)
        {
            string cooldownKey = $"{liveEvent.Type}:{ActorKey(liveEvent)}";
            lock (_gate)
            {
                if (_cooldowns.TryGetValue(cooldownKey, out DateTimeOffset previous) && liveEvent.ReceivedAt - previous < TimeSpan.FromSeconds(settings.UserCooldownSeconds)) return false;
                _cooldowns[cooldownKey] = liveEvent.ReceivedAt;
            }
        }

        string text = Format(rule.Template, liveEvent, quantity, settings);
        if (string.IsNullOrWhiteSpace(text)) return false;
        return Enqueue(text, SourceName(liveEvent.Type), Priority(liveEvent.Type), ViewerVoiceService.SpeakerHandle(liveEvent));
    }

    /// <summary>
    /// Manual text gets the highest priority (0) and may force a voice. A blank voice id is treated
    /// as no override.
    /// </summary>
    public bool EnqueueManual(string text, string? voiceId = null)
    {
        TtsSettings settings; lock (_gate) settings = _settings;
        if (!settings.Enabled) return false;
        string sanitized = Sanitize(text, settings);
        return !string.IsNullOrWhiteSpace(sanitized) && Enqueue(sanitized, "Prueba manual", 0, null, string.IsNullOrWhiteSpace(voiceId) ? null : voiceId);
    }

    /// <summary>
    /// Speaks on this machine through the speech service, bypassing the queue and the overlay; it
    /// does not check `Enabled`. Throws if nothing speakable remains after sanitizing.
    /// </summary>
    public Task PreviewLocallyAsync(string text, string? voiceId = null, CancellationToken cancellationToken = default)
    {
        TtsSettings settings; lock (_gate) settings = _settings;
        string sanitized = Sanitize(text, settings);
        if (string.IsNullOrWhiteSpace(sanitized)) throw new ArgumentException("Escribe un texto para probar la voz.", nameof(text));
        return _speech.SpeakLocallyAsync(sanitized, string.IsNullOrWhiteSpace(voiceId) ? settings.VoiceId : voiceId, settings.Rate, settings.Volume, cancellationToken);
    }

    /// <summary>
    /// Zero or negative durations are ignored. A shorter request never cuts an existing deferral:
    /// asking for 5 s and then 2 s keeps the 5 s target.
    /// </summary>
    public void DeferFor(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero) return;
        lock (_gate)
        {
            DateTimeOffset target = DateTimeOffset.UtcNow + duration;
            if (target > _deferUntil) _deferUntil = target;
        }
    }

    /// <summary>
    /// Has no effect while disabled. Pausing stops new items from starting and freezes the playback
    /// timeout; resuming restarts the processor, because the loop exits when it finds itself
    /// paused.
    /// </summary>
    public void TogglePause()
    {
        bool paused;
        lock (_gate)
        {
            if (!_settings.Enabled) return;
            paused = _paused = !_paused;
        }
        _overlayServer.SetTtsPaused(paused);
        NotifyChanged();
        if (!paused) StartProcessor();
    }

    /// <summary>
    /// Cancelling makes the processor's awaits throw `OperationCanceledException`, which it
    /// swallows, and completing the TCS releases a playback wait. The overlay is told to stop that
    /// item's audio.
    /// </summary>
    public void SkipCurrent()
    {
        Guid? currentId; CancellationTokenSource? cancellation; TaskCompletionSource<bool>? completion;
        lock (_gate) { currentId = _current?.Id; cancellation = _currentCancellation; completion = _playbackCompletion; }
        // The processor may dispose this source between it being read here and cancelled, so
        // `ObjectDisposedException` is ignored.
        try { cancellation?.Cancel(); } catch (ObjectDisposedException) { }
        completion?.TrySetResult(true);
        if (currentId != null) _overlayServer.SkipTtsPlayback(currentId.Value);
    }

    /// <summary>
    /// Leaves the item that is currently playing alone.
    /// </summary>
    public void ClearQueue()
    {
        lock (_gate) { _queue.Clear(); _prefetched.Clear(); }
        NotifyChanged();
    }

    /// <summary>
    /// Forgets all per-viewer tracking and any deferral, empties the queue and skips the current
    /// item.
    /// </summary>
    public void ResetSession()
    {
        bool skipCurrent = false;
        lock (_gate)
        {
            _cooldowns.Clear(); _likeRemainders.Clear(); _knownFollowers.Clear(); _queue.Clear(); _prefetched.Clear(); _deferUntil = default; skipCurrent = _current != null;
        }
        if (skipCurrent) SkipCurrent();
        NotifyChanged();
    }

    public TtsRuntimeSnapshot Snapshot()
    {
        lock (_gate)
        {
            // States are checked in precedence order. An error is only shown once nothing is
            // playing or being prepared.
            string state = !_settings.Enabled ? "Desactivado" : _paused ? "En pausa"
                : _current != null ? "Reproduciendo" : _processing ? "Preparando voz"
                : _lastError != null ? "Error de voz" : "Listo";
            // The queue is listed in the order it will play: lowest priority number first, then
            // arrival.
            return new TtsRuntimeSnapshot(state, _paused, _current?.Text,
                _queue.OrderBy(item => item.Priority).ThenBy(item => item.Sequence)
                    .Select(item => new TtsQueueEntry(item.Source, item.Text)).ToArray(), _lastError);
        }
    }

    private bool Enqueue(string text, string source, int priority, string? speaker = null, string? voiceOverride = null)
    {
        bool enqueued = false;
        lock (_gate)
        {
            var item = new QueuedSpeech(Guid.NewGuid(), text, source, priority, ++_sequence, DateTimeOffset.UtcNow, speaker, voiceOverride);
            // When the queue is full, the new item may replace the least important, oldest entry,
            // but only if its priority number is not larger. For example, with max 3 and [2,3,3],
            // a chat (2) or a like (3) evicts the older 3, while a priority-4 event is rejected.
            if (_queue.Count < _settings.MaximumQueueItems) { _queue.Add(item); enqueued = true; }
            else
            {
                var lowest = _queue.OrderByDescending(entry => entry.Priority).ThenBy(entry => entry.Sequence).First();
                if (priority <= lowest.Priority) { _queue.Remove(lowest); _queue.Add(item); enqueued = true; }
            }
        }
        if (!enqueued) return false;
        NotifyChanged();
        StartProcessor();
        return true;
    }

    private void StartProcessor()
    {
        lock (_gate)
        {
            if (_processing || _paused || !_settings.Enabled || _queue.Count == 0 || _lifetime.IsCancellationRequested) return;
            _processing = true;
        }
        // Started without awaiting; `ProcessQueueAsync` handles its own failures and clears
        // `_processing` when it exits.
        _ = ProcessQueueAsync();
    }

    private async Task ProcessQueueAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                QueuedSpeech item;
                QueuedSpeech? next;
                TtsSettings settings;
                CancellationTokenSource currentCancellation;
                lock (_gate)
                {
                    // Items older than `MaximumQueueAgeSeconds` are discarded before each pick, so
                    // stale announcements are never spoken.
                    DateTimeOffset expiresBefore = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(_settings.MaximumQueueAgeSeconds);
                    _queue.RemoveAll(entry => entry.EnqueuedAt < expiresBefore);
                    if (_paused || !_settings.Enabled || _queue.Count == 0) return;
                    QueuedSpeech[] ordered = _queue.OrderBy(entry => entry.Priority).ThenBy(entry => entry.Sequence).ToArray();
                    item = ordered[0];
                    // The item that would follow is looked up now so its audio can be prepared
                    // while this one waits and plays.
                    next = ordered.Length > 1 ? ordered[1] : null;
                    _queue.Remove(item);
                    _current = item;
                    currentCancellation = _currentCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // Continuations run asynchronously, so completing this from the overlay event
                    // or `SkipCurrent` does not run the loop's next steps inline on the caller's
                    // thread.
                    _playbackCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    settings = _settings;
                    _lastError = null;
                }
                NotifyChanged();
                try
                {
                    // Synthesis starts before waiting for a deferral or pause, so the audio is
                    // usually ready by the time playback is allowed.
                    Task<SynthesizedSpeech> synthesis = TakePrefetched(item) ?? Synthesize(item, settings);
                    if (next != null) Prefetch(next, settings);
                    await WaitUntilReadyAsync(currentCancellation.Token);
                    SynthesizedSpeech speech = await synthesis.WaitAsync(currentCancellation.Token);
                    // Catches a skip that lands after synthesis finished, before anything is
                    // published.
                    currentCancellation.Token.ThrowIfCancellationRequested();
                    _overlayServer.PublishTts(new TtsWebMessage(item.Id, item.Text, settings.ShowSubtitles, settings.Volume), speech.Audio, speech.ContentType);
                    // A warning from synthesis replaces any previous error in the snapshot; a
                    // clean result clears it.
                    lock (_gate) _lastError = speech.Warning;
                    SpeechStarted?.Invoke(this, EventArgs.Empty);
                    NotifyChanged();
                    await WaitForPlaybackAsync(item, currentCancellation.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception exception) { lock (_gate) _lastError = exception.Message; }
                finally
                {
                    // Runs after success, a skip or a failure alike, so the overlay server drops
                    // the audio and the next item starts from a clean state.
                    _overlayServer.RemoveTtsAudio(item.Id);
                    lock (_gate) { _current = null; _playbackCompletion = null; _currentCancellation?.Dispose(); _currentCancellation = null; }
                    NotifyChanged();
                }
            }
        }
        finally
        {
            // Re-checks for work after `_processing` is cleared. An item enqueued just before this
            // point saw `_processing` still true and did not start a loop.
            bool repeat = false;
            lock (_gate) { _processing = false; repeat = !_paused && _settings.Enabled && _queue.Count > 0 && !_lifetime.IsCancellationRequested; }
            NotifyChanged();
            if (repeat) StartProcessor();
        }
    }

    private Task<SynthesizedSpeech> Synthesize(QueuedSpeech item, TtsSettings settings)
        => _speech.SynthesizeAsync(item.Text, VoiceFor(item, settings), settings.Rate, settings.Volume, _lifetime.Token);

    /// <summary>The voice depends on the viewer, not only the queued item. Resolving at synthesis time (instead of
    /// enqueue time) means a role change picks up the new voice for speech that is already queued.</summary>
    private string VoiceFor(QueuedSpeech item, TtsSettings settings)
        => item.VoiceOverride ?? _viewerVoices?.VoiceFor(item.Speaker) ?? settings.VoiceId;

    private void ViewerVoices_Changed(object? sender, EventArgs e)
    {
        // Audio already synthesized with the previous voice must be discarded, or a role change would miss the next
        // queued message because the prefetch kept the old rendering.
        lock (_gate) _prefetched.Clear();
    }

    /// <summary>
    /// Does nothing if the item is already cached. When more than four entries are held, the whole
    /// cache is dropped rather than trimmed.
    /// </summary>
    private void Prefetch(QueuedSpeech item, TtsSettings settings)
    {
        lock (_gate)
        {
            if (_prefetched.ContainsKey(item.Id)) return;
            if (_prefetched.Count > 4) _prefetched.Clear();
        }
        Task<SynthesizedSpeech> task = Synthesize(item, settings);
        // Reads the exception of a failed prefetch that may never be awaited, so it is not
        // reported as an unobserved task exception.
        _ = task.ContinueWith(completed => _ = completed.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        lock (_gate) _prefetched[item.Id] = task;
    }

    /// <summary>
    /// Removes the entry it returns, so each prefetched task is consumed once.
    /// </summary>
    private Task<SynthesizedSpeech>? TakePrefetched(QueuedSpeech item)
    {
        lock (_gate) return _prefetched.Remove(item.Id, out Task<SynthesizedSpeech>? task) ? task : null;
    }

    /// <summary>
    /// Polls every 200 ms while paused. Otherwise it sleeps in steps of at most 200 ms until
    /// `_deferUntil`, so 750 ms remaining waits 200, 200, 200, then 150 ms.
    /// </summary>
    private async Task WaitUntilReadyAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            DateTimeOffset until; bool paused;
            lock (_gate) { until = _deferUntil; paused = _paused; }
            TimeSpan remaining = until - DateTimeOffset.UtcNow;
            if (!paused && remaining <= TimeSpan.Zero) return;
            await Task.Delay(paused ? 200 : Math.Min(200, Math.Max(1, (int)remaining.TotalMilliseconds)), cancellationToken);
        }
    }

    /// <summary>
    /// Returns when the overlay reports completion or a timeout expires, so a missing report cannot
    /// stall the queue. The timeout is 4000 + 90 ms per character, clamped to 6–60 s: 20 chars
    /// gives 6000 ms, 100 gives 13000, 700 gives 60000.
    /// </summary>
    private async Task WaitForPlaybackAsync(QueuedSpeech item, CancellationToken cancellationToken)
    {
        Task completionTask;
        lock (_gate) completionTask = _playbackCompletion?.Task ?? Task.CompletedTask;
        int allowedActiveTime = Math.Clamp(4000 + item.Text.Length * 90, 6000, 60000);
        int elapsed = 0;
        while (!completionTask.IsCompleted && elapsed < allowedActiveTime)
        {
            // `WhenAny` does not throw on a cancelled delay, so cancellation is checked explicitly
            // on the next line.
            await Task.WhenAny(completionTask, Task.Delay(250, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            // Paused time is not counted, so a long pause does not use up the item's timeout.
            lock (_gate) { if (!_paused) elapsed += 250; }
        }
    }

    private void OverlayServer_TtsPlaybackCompleted(object? sender, Guid id)
    {
        TaskCompletionSource<bool>? completion = null;
        // Reports for other ids, such as a late one from a skipped item, are ignored so they
        // cannot end the next item early.
        lock (_gate) { if (_current?.Id == id) completion = _playbackCompletion; }
        completion?.TrySetResult(true);
    }

    private string Format(string template, NormalizedLiveEvent liveEvent, int quantity, TtsSettings settings)
    {
        // Uses a generic speaker name when names are turned off or missing.
        string user = settings.ReadUserName && !string.IsNullOrWhiteSpace(liveEvent.DisplayName) ? liveEvent.DisplayName! : "Un espectador";
        string gift = liveEvent.TriggerKey is null ? string.Empty : _giftNames.GetValueOrDefault(liveEvent.TriggerKey) ?? string.Empty;
        // An unknown gift id is spoken as the raw key; a missing key becomes a generic phrase.
        if (string.IsNullOrWhiteSpace(gift)) gift = string.IsNullOrWhiteSpace(liveEvent.TriggerKey) ? "un regalo" : liveEvent.TriggerKey!;
        string message = liveEvent.Message ?? string.Empty;
        if (settings.IgnoreUrls) message = UrlPattern.Replace(message, " ");
        // Placeholders are matched case-insensitively, and numbers use the current culture's
        // grouping ("N0"). The whole result is sanitized afterwards, so template text is filtered
        // too.
        string text = template
            .Replace("{usuario}", user, StringComparison.CurrentCultureIgnoreCase)
            .Replace("{regalo}", gift, StringComparison.CurrentCultureIgnoreCase)
            .Replace("{cantidad}", quantity.ToString("N0"), StringComparison.CurrentCultureIgnoreCase)
            .Replace("{monedas}", Math.Max(0, liveEvent.Coins).ToString("N0"), StringComparison.CurrentCultureIgnoreCase)
            .Replace("{mensaje}", message, StringComparison.CurrentCultureIgnoreCase)
            .Replace("{evento}", SourceName(liveEvent.Type), StringComparison.CurrentCultureIgnoreCase);
        return Sanitize(text, settings);
    }

    private static string Sanitize(string text, TtsSettings settings)
    {
        // Drops control characters but keeps whitespace ones such as newlines, which are collapsed
        // into spaces later.
        string value = new([.. (text ?? string.Empty).Where(character => !char.IsControl(character) || char.IsWhiteSpace(character))]);
        if (settings.IgnoreUrls) value = UrlPattern.Replace(value, " ");
        // Each blocked entry is removed as a literal, case-insensitive substring, so it is also
        // removed inside longer words.
        if (settings.FilterBlockedWords && !string.IsNullOrWhiteSpace(settings.BlockedWords))
            foreach (string word in settings.BlockedWords.Split([',', ';', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                value = Regex.Replace(value, Regex.Escape(word), " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (settings.RemoveEmojis) value = RemoveEmojis(value);
        if (settings.NormalizeRepeatedCharacters) value = RepeatedCharacterPattern.Replace(value, "$1$1$1");
        value = TtsTextFilter.CollapseRepeatedSyllables(value);
        value = WhiteSpacePattern.Replace(value, " ").Trim();
        // Keeps the result within `MaximumCharacters` including the ellipsis: a limit of 10 gives
        // 9 characters, trimmed, then "…". At least one character is kept even for a limit of 1 or
        // less.
        if (value.Length > settings.MaximumCharacters) value = value[..Math.Max(1, settings.MaximumCharacters - 1)].TrimEnd() + "…";
        return value;
    }

    private static string RemoveEmojis(string text)
    {
        // Bracketed tokens are removed first and emoticons last. Removing symbols can leave spaces
        // that let the emoticon pattern's boundaries match.
        string withoutGameTokens = EmotePattern.Replace(text, " ");
        var builder = new StringBuilder(withoutGameTokens.Length);
        // Two UTF-16 units are enough for any rune, including characters outside the BMP.
        Span<char> encoded = stackalloc char[2];
        foreach (Rune rune in withoutGameTokens.EnumerateRunes())
            if (!IsPictogram(rune)) builder.Append(encoded[..rune.EncodeToUtf16(encoded)]);
        return EmoticonPattern.Replace(builder.ToString(), " ");
    }

    /// <summary>Removes notation that a synthetic voice would read aloud: emoji and other symbols, arrows, and the
    /// joiners, variation selectors and tag characters that combine them.</summary>
    private static bool IsPictogram(Rune rune)
    {
        int value = rune.Value;
        return value is (>= 0x1F000 and <= 0x1FAFF)
            or (>= 0xFE00 and <= 0xFE0F) or 0x200D or 0x20E3
            or 0x2049 or 0x203C or 0x2139 or (>= 0x2190 and <= 0x21FF) or (>= 0x2934 and <= 0x2935)
            or 0x3030 or 0x303D or (>= 0xE0020 and <= 0xE007F)
            || Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.OtherSymbol;
    }

    /// <summary>
    /// Event types without a rule return null, and `TryEnqueue` rejects them.
    /// </summary>
    private static TtsEventRule? RuleFor(LiveEventType type, TtsSettings settings) => type switch
    {
        LiveEventType.Gift => settings.Gift,
        LiveEventType.Chat => settings.Chat,
        LiveEventType.Follow => settings.Follow,
        LiveEventType.Share => settings.Share,
        LiveEventType.Like or LiveEventType.TapBatch => settings.Likes,
        LiveEventType.ViewerJoined => settings.ViewerJoined,
        LiveEventType.Subscription or LiveEventType.SubscriptionGift => settings.Subscription,
        _ => null
    };
    /// <summary>
    /// Prefers the session id, then the display name, then a shared "anonymous" key, which means
    /// unnamed viewers share likes and cooldowns.
    /// </summary>
    private static string ActorKey(NormalizedLiveEvent liveEvent) => !string.IsNullOrWhiteSpace(liveEvent.ActorSessionId) ? liveEvent.ActorSessionId! : liveEvent.DisplayName ?? "anonymous";
    /// <summary>
    /// A smaller number plays first: gifts and subscriptions, then follows and shares, chat, likes,
    /// and everything else.
    /// </summary>
    private static int Priority(LiveEventType type) => type switch { LiveEventType.Gift => 0, LiveEventType.Subscription or LiveEventType.SubscriptionGift => 0, LiveEventType.Follow or LiveEventType.Share => 1, LiveEventType.Chat => 2, LiveEventType.Like or LiveEventType.TapBatch => 3, _ => 4 };
    private static string SourceName(LiveEventType type) => type switch { LiveEventType.Gift => "Regalo", LiveEventType.Chat => "Chat", LiveEventType.Follow => "Seguidor", LiveEventType.Share => "Compartido", LiveEventType.Like or LiveEventType.TapBatch => "Me gusta", LiveEventType.ViewerJoined => "Entrada", _ => "Evento" };
    private void NotifyChanged() => SnapshotChanged?.Invoke(this, Snapshot());

    /// <summary>
    /// `Sequence` gives FIFO order within a priority. `EnqueuedAt` drives expiry. `Speaker` and
    /// `VoiceOverride` are resolved to a voice only when synthesis starts.
    /// </summary>
    private sealed record QueuedSpeech(Guid Id, string Text, string Source, int Priority, long Sequence, DateTimeOffset EnqueuedAt, string? Speaker = null, string? VoiceOverride = null);

    /// <summary>
    /// Unsubscribes first so no handler runs during teardown. Cancelling `_lifetime` ends the loop
    /// and blocks new loops, and `SkipCurrent` releases any wait in progress before the speech
    /// service is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _overlayServer.TtsPlaybackCompleted -= OverlayServer_TtsPlaybackCompleted;
        if (_viewerVoices != null) _viewerVoices.Changed -= ViewerVoices_Changed;
        _lifetime.Cancel();
        SkipCurrent();
        await _speech.DisposeAsync();
    }
}

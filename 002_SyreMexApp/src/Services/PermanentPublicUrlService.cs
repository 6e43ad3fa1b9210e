using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// The permanent public addresses of the overlay pages: the hostname the managed tunnel exposes
/// plus the paths OverlayWebServer serves. While started, the hostname's /health is checked
/// regularly, so IsReady follows whether the public address really reaches this PC.
/// </summary>
public sealed class PermanentPublicUrlService : IAsyncDisposable
{
    /// <summary>
    /// The first check waits one interval, which gives a freshly started tunnel time to connect.
    /// </summary>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(15);

    private readonly HttpClient _probe = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly object _gate = new();
    private string _scheme = Uri.UriSchemeHttps;
    private string? _hostname;
    private bool _started;
    private bool _reachable = true;
    private CancellationTokenSource? _monitor;
    private Task? _monitorTask;
    private PublicSourceState _state = new(false, "La dirección pública se prepara al iniciar sesión.");

    /// <summary>
    /// Raised from the monitoring task as well, so handlers must marshal to the UI thread.
    /// </summary>
    public event EventHandler<PublicSourceState>? StateChanged;

    public bool IsReady => Volatile.Read(ref _state).IsReady;

    public string Status => Volatile.Read(ref _state).Message;

    /// <summary>The public hostname while one is known, without scheme or path.</summary>
    public string? Hostname => Volatile.Read(ref _hostname);

    /// <summary>
    /// The public pages use the scheme of the cloud API: https in production, http against a local
    /// development API.
    /// </summary>
    public void Configure(string apiBaseUrl) => _scheme = new Uri(apiBaseUrl).Scheme;

    /// <summary>
    /// Starts watching the public address. Calling it again while started does nothing.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            _reachable = true;
            _monitor = new CancellationTokenSource();
            var token = _monitor.Token;
            _monitorTask = Task.Run(() => MonitorAsync(token));
        }
        UpdateState();
    }

    /// <summary>
    /// Takes the hostname reported by the managed tunnel. A different hostname starts over as
    /// reachable until its first check.
    /// </summary>
    public void AdoptAutomaticHostname(string hostname)
    {
        lock (_gate)
        {
            if (string.Equals(_hostname, hostname, StringComparison.OrdinalIgnoreCase)) return;
            _hostname = hostname;
            _reachable = true;
        }
        UpdateState();
    }

    /// <summary>
    /// Stops watching and forgets the hostname, so no public URL is handed out until the next
    /// Start and hostname.
    /// </summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? monitor;
        Task? monitorTask;
        lock (_gate)
        {
            monitor = _monitor;
            monitorTask = _monitorTask;
            _monitor = null;
            _monitorTask = null;
            _started = false;
            _hostname = null;
        }

        if (monitor is not null)
        {
            monitor.Cancel();
            try
            {
                if (monitorTask is not null) await monitorTask;
            }
            catch (OperationCanceledException)
            {
            }
            monitor.Dispose();
        }
        UpdateState();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _probe.Dispose();
    }

    public string PublicGameAlertUrl(int channel) => FromLocal(OverlayWebServer.LocalGameAlertUrl(channel));

    public string PublicGeneralAlertUrl(int channel) => FromLocal(OverlayWebServer.LocalGeneralAlertUrl(channel));

    public string PublicChallengeUrl() => FromLocal(OverlayWebServer.LocalChallengeUrl());

    public string PublicLayerUrl(LeaderboardKind kind) => Url("layers/" + (kind == LeaderboardKind.Donors ? "donors" : "likes"));

    public string PublicLastActivityUrl(LastActivityKind kind) => Url("layers/latest/" + LastActivityKinds.Key(kind));

    public string PublicVictoryBarUrl() => Url("layers/victories");

    public string PublicWinGoalUrl() => Url("layers/win");

    public string PublicCongratulationsUrl() => Url("layers/congratulations");

    public string PublicFreeMediaUrl() => Url("layers/media");

    public string PublicTtsUrl() => Url("layers/tts");

    public string PublicOverlayUrl(Guid groupId) => Url($"layers/overlay/{groupId:D}");

    public string PublicRobloxParkUrl() => Url("layers/roblox");

    public string PublicRobloxRaceLayerUrl(string key) => Url("layers/race/" + key);

    public string PublicRobloxBattleLayerUrl(string key) => Url("layers/battle/" + key);

    /// <summary>
    /// Swaps the local server prefix of a local overlay URL for the public one.
    /// </summary>
    private string FromLocal(string localUrl) => Url(localUrl[OverlayWebServer.Url.Length..]);

    /// <summary>
    /// Empty while no hostname is known.
    /// </summary>
    private string Url(string path)
    {
        var hostname = Volatile.Read(ref _hostname);
        return hostname is null ? string.Empty : $"{_scheme}://{hostname}/{path}";
    }

    private async Task MonitorAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(ProbeInterval, cancellationToken);
            var hostname = Volatile.Read(ref _hostname);
            if (hostname is null) continue;

            var reachable = await ProbeAsync(hostname, cancellationToken);
            lock (_gate)
            {
                // A hostname replaced or cleared during the check keeps its own result.
                if (_hostname != hostname) continue;
                _reachable = reachable;
            }
            UpdateState();
        }
    }

    /// <summary>
    /// The address counts as reachable when its /health answers as the SelvaLix overlay server.
    /// </summary>
    private async Task<bool> ProbeAsync(string hostname, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _probe.GetAsync($"{_scheme}://{hostname}/health", cancellationToken);
            if (!response.IsSuccessStatusCode) return false;
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.TryGetProperty("service", out var service)
                && service.ValueKind == JsonValueKind.String
                && service.GetString() == "selvalix-overlay";
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return false;
        }
    }

    private void UpdateState()
    {
        PublicSourceState state;
        lock (_gate)
        {
            state = !_started
                ? new PublicSourceState(false, "La dirección pública está detenida.")
                : _hostname is null
                    ? new PublicSourceState(false, "Preparando la dirección pública…")
                    : _reachable
                        ? new PublicSourceState(true, $"Dirección pública lista: {_scheme}://{_hostname}/")
                        : new PublicSourceState(false, $"La dirección pública {_scheme}://{_hostname}/ no responde; se vuelve a comprobar cada {ProbeInterval.TotalSeconds:0} s.");
            if (state == _state) return;
            _state = state;
        }
        StateChanged?.Invoke(this, state);
    }
}

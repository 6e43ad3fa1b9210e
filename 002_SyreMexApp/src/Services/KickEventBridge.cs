/*
 * Bridges Kick events relayed through the local overlay server into the live-event interface.
 * ConnectAsync reads link status, renews subscriptions, hands the relay secret to the server and
 * subscribes to its KickEventReceived lines, each of which is parsed as JSON and re-raised as an
 * event or diagnostic. Connect and Disconnect run one at a time under a single semaphore, and
 * state changes are reported only when the state actually differs.
 */
using System.Net.Http;
using System.Text.Json;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>Conecta el relay local de Kick con el puente y el publicador de estado.</summary>
public sealed class KickEventBridge(OverlayWebServer server, Func<KickLinkClient?> client) : ILiveEventBridge, IAsyncDisposable
{
    private readonly OverlayWebServer _server = server;
    private readonly Func<KickLinkClient?> _client = client;
    /// <summary>
    /// Serializes ConnectAsync and DisconnectAsync so relay configuration and the handler
    /// subscription are never changed by two calls at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Prevents attaching the handler twice when ConnectAsync runs again while already connected.
    /// </summary>
    private bool _listening;

    public LiveConnectionState State { get; private set; }
    public event EventHandler<LiveConnectionState>? StateChanged;
    public event EventHandler<LiveProfile?>? ProfileChanged;
    public event EventHandler<NormalizedLiveEvent>? EventReceived;
    public event EventHandler<string>? DiagnosticReceived;

    public async Task ConnectAsync(string handle, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var kick = _client();
            if (kick is null)
            {
                SetState(LiveConnectionState.NotLinked);
                // State is set to NotLinked before throwing so listeners see why the connection did
                // not start.
                throw new InvalidOperationException("Inicia sesión para conectar con Kick.");
            }
            SetState(LiveConnectionState.Connecting);
            var status = await kick.GetAsync(cancellationToken);
            // An unlinked channel or an empty relay secret ends quietly as NotLinked with no
            // exception.
            if (!status.Linked || string.IsNullOrWhiteSpace(status.RelaySecret))
            {
                SetState(LiveConnectionState.NotLinked);
                return;
            }
            // Renewal failures of these two kinds only produce a diagnostic; the connection still
            // goes on to Connected with the current relay secret.
            try { await kick.RenewSubscriptionsAsync(cancellationToken); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
            {
                DiagnosticReceived?.Invoke(this, $"No se pudieron renovar las suscripciones de Kick: {ex.Message}");
            }
            _server.ConfigureKickRelay(status.RelaySecret);
            if (!_listening)
            {
                _server.KickEventReceived += Server_KickEventReceived;
                _listening = true;
            }
            // If DisplayName is null the slug is shown with an @ prefix, e.g. slug "abc" gives
            // "@abc"; a null slug gives an empty slug and a display name of "@".
            ProfileChanged?.Invoke(this, new LiveProfile(
                status.ChannelSlug ?? string.Empty,
                status.DisplayName ?? $"@{status.ChannelSlug}",
                null,
                null));
            SetState(LiveConnectionState.Connected);
        }
        catch (OperationCanceledException) when (State == LiveConnectionState.Connecting)
        {
            SetState(LiveConnectionState.Disconnected);
            throw;
        }
        catch (Exception) when (State == LiveConnectionState.Connecting)
        {
            SetState(LiveConnectionState.Faulted);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            StopListening();
            ProfileChanged?.Invoke(this, null);
            SetState(LiveConnectionState.Disconnected);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Server_KickEventReceived(object? sender, string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var value = document.RootElement;
            // Only a status reporting LiveNotFound and a successfully parsed event are acted on;
            // every other kind or value is ignored.
            switch (LiveEventJson.Kind(value))
            {
                case "status" when LiveEventJson.Status(value) == LiveConnectionState.LiveNotFound:
                    DiagnosticReceived?.Invoke(this, "Kick informa que la transmisión no está al aire.");
                    break;
                case "event" when LiveEventJson.Event(value) is { } eventValue:
                    EventReceived?.Invoke(this, eventValue);
                    break;
            }
        }
        catch (JsonException)
        {
            // Un evento malformado no debe detener la transmisión local.
        }
    }

    private void StopListening()
    {
        if (_listening)
        {
            _server.KickEventReceived -= Server_KickEventReceived;
            _listening = false;
        }
        // The relay secret is cleared even when no handler was attached.
        _server.ConfigureKickRelay(null);
    }

    private void SetState(LiveConnectionState state)
    {
        // Repeated transitions to the same state raise no StateChanged event.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(this, state);
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect runs first because it still needs the semaphore that is disposed next.
        await DisconnectAsync(default);
        _gate.Dispose();
    }
}

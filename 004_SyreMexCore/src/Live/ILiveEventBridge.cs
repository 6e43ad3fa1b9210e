/*
 * Lists the connection states and a disposable bridge contract. Callers connect with a handle and
 * disconnect with cancellation tokens, read the current state, and subscribe to events for state
 * changes, profile updates, normalized live events and diagnostic text.
 */
namespace SyreMex.Core.Live;

public enum LiveConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    LiveNotFound,
    InvalidHandle,
    DependencyMissing,
    NotLinked,
    Faulted
}

public interface ILiveEventBridge : IAsyncDisposable
{
    LiveConnectionState State { get; }

    event EventHandler<LiveConnectionState>? StateChanged;
    event EventHandler<LiveProfile>? ProfileChanged;
    event EventHandler<NormalizedLiveEvent>? EventReceived;
    event EventHandler<string>? DiagnosticReceived;

    Task ConnectAsync(string handle, CancellationToken cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken);
}

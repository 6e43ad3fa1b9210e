using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Connects to TikTok LIVE through a helper process that is started with the handle, writes
/// LiveEventJson lines on stdout and diagnostics on stderr, and is killed on disconnect.
/// </summary>
public sealed class ProcessTikTokEventBridge : ILiveEventBridge, IAsyncDisposable
{
    /// <summary>
    /// Full path of the helper to run instead of the one next to the app, for example the build
    /// output of stubs/TikTokLiveStandIn.
    /// </summary>
    public const string HelperPathVariable = "SYREMEX_TIKTOK_HELPER";
    private const string HelperName = "TikTokLiveHelper.exe";
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _processGate = new();
    private Process? _process;
    private Task _reading = Task.CompletedTask;
    private string _handle = string.Empty;

    public LiveConnectionState State { get; private set; }
    public event EventHandler<LiveConnectionState>? StateChanged;
    public event EventHandler<LiveProfile?>? ProfileChanged;
    public event EventHandler<NormalizedLiveEvent>? EventReceived;
    public event EventHandler<string>? DiagnosticReceived;

    /// <summary>
    /// Returns once the helper is started, in the Connecting state; the helper's status lines move
    /// the state on. A helper that is already running is stopped first.
    /// </summary>
    public async Task ConnectAsync(string handle, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await StopAsync();
            var requested = (handle ?? string.Empty).Trim().TrimStart('@');
            if (requested.Length == 0)
            {
                SetState(LiveConnectionState.InvalidHandle);
                throw new InvalidOperationException("Escribe el @usuario de TikTok.");
            }
            var executable = HelperPath();
            if (!File.Exists(executable))
            {
                SetState(LiveConnectionState.DependencyMissing);
                throw new InvalidOperationException($"No se encontró el ayudante de TikTok LIVE: {executable}");
            }

            SetState(LiveConnectionState.Connecting);
            var start = new ProcessStartInfo(executable)
            {
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            start.ArgumentList.Add(requested);
            Process process;
            try
            {
                process = Process.Start(start) ?? throw new InvalidOperationException("No se pudo iniciar el ayudante de TikTok LIVE.");
            }
            catch (Win32Exception exception)
            {
                SetState(LiveConnectionState.Faulted);
                throw new InvalidOperationException("No se pudo iniciar el ayudante de TikTok LIVE: " + exception.Message, exception);
            }

            _handle = requested;
            lock (_processGate) _process = process;
            process.ErrorDataReceived += (_, line) =>
            {
                if (!string.IsNullOrWhiteSpace(line.Data)) DiagnosticReceived?.Invoke(this, line.Data);
            };
            process.BeginErrorReadLine();
            _reading = Task.Run(() => ReadAsync(process));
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
            await StopAsync();
            ProfileChanged?.Invoke(this, null);
            SetState(LiveConnectionState.Disconnected);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads until the helper's stdout closes. When the helper ends on its own while connecting or
    /// connected, the state becomes Disconnected for exit code 0 and Faulted otherwise; a state the
    /// helper reported last, such as LiveNotFound, is kept.
    /// </summary>
    private async Task ReadAsync(Process process)
    {
        string? line;
        while ((line = await process.StandardOutput.ReadLineAsync()) is not null)
        {
            if (!IsCurrent(process)) return;
            if (!string.IsNullOrWhiteSpace(line)) HandleLine(line);
        }

        lock (_processGate)
        {
            // A helper stopped by StopAsync belongs to it; only one that ended by itself is handled here.
            if (!ReferenceEquals(_process, process)) return;
            _process = null;
        }
        await process.WaitForExitAsync();
        var exitCode = process.ExitCode;
        process.Dispose();
        DiagnosticReceived?.Invoke(this, $"El ayudante de TikTok LIVE se cerró (código {exitCode}).");
        if (State is LiveConnectionState.Connecting or LiveConnectionState.Connected or LiveConnectionState.Reconnecting)
        {
            ProfileChanged?.Invoke(this, null);
            SetState(exitCode == 0 ? LiveConnectionState.Disconnected : LiveConnectionState.Faulted);
        }
    }

    /// <summary>
    /// Status and event lines are raised; a line that is not JSON is the helper's own text and is
    /// passed on as a diagnostic, and any other kind is dropped.
    /// </summary>
    private void HandleLine(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var value = document.RootElement;
            switch (LiveEventJson.Kind(value))
            {
                case "status":
                    var state = LiveEventJson.Status(value);
                    // The profile, with the LIVE room the helper connected to, is raised before the
                    // Connected state, as the Kick bridge does.
                    if (state == LiveConnectionState.Connected && State != LiveConnectionState.Connected)
                        ProfileChanged?.Invoke(this, new LiveProfile(_handle, "@" + _handle, null, LiveEventJson.RoomId(value)));
                    SetState(state);
                    break;
                case "event" when LiveEventJson.Event(value) is { } eventValue:
                    EventReceived?.Invoke(this, eventValue);
                    break;
            }
        }
        catch (JsonException)
        {
            DiagnosticReceived?.Invoke(this, line);
        }
    }

    private bool IsCurrent(Process process)
    {
        lock (_processGate) return ReferenceEquals(_process, process);
    }

    /// <summary>
    /// Kills the helper with its child processes and waits until its stdout is read to the end.
    /// </summary>
    private async Task StopAsync()
    {
        Process? process;
        lock (_processGate)
        {
            process = _process;
            _process = null;
        }
        if (process is not null)
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }
        await _reading;
        process?.Dispose();
    }

    private static string HelperPath()
    {
        var configured = Environment.GetEnvironmentVariable(HelperPathVariable);
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(AppContext.BaseDirectory, HelperName)
            : Path.GetFullPath(configured.Trim());
    }

    private void SetState(LiveConnectionState state)
    {
        // Repeated identical states raise no StateChanged event.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Disconnects first, because DisconnectAsync still needs the gate before it is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync(default);
        _gate.Dispose();
    }
}

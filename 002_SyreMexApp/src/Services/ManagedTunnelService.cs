// The tunnel connector is an outside program that is not shipped with this source. It is started
// as a plain process from a configurable executable path (by default tunnel/cloudflared.exe next
// to the app), with cloudflared-style arguments; the connector token goes in TUNNEL_TOKEN.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SyreMex.App.Services.Cloud;

/// <summary>
/// The permanent tunnel of this PC: SyreMex.Api assigns the public hostname and connector token,
/// and the tunnel connector process exposes the local overlay server under that hostname.
/// </summary>
public sealed class ManagedTunnelService : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _api;
    private readonly Func<CancellationToken, Task<string>> _accessToken;
    private readonly Func<string> _deviceId;
    private readonly string _connectorPath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _connector;

    public ManagedTunnelService(
        string apiBaseUrl,
        Func<CancellationToken, Task<string>> accessToken,
        Func<string> deviceId,
        string? connectorPath = null)
    {
        // The trailing slash makes relative paths like "v1/tunnel" append to the base path.
        _api = new HttpClient { BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(45) };
        _accessToken = accessToken;
        _deviceId = deviceId;
        _connectorPath = connectorPath ?? Path.Combine(AppContext.BaseDirectory, "tunnel", "cloudflared.exe");
    }

    /// <summary>
    /// Progress and failures of the connector, in text for the activity status.
    /// </summary>
    public event EventHandler<string>? DiagnosticReceived;

    /// <summary>
    /// The public hostname while the connector runs; null before EnsureAsync succeeded or after it
    /// was stopped.
    /// </summary>
    public string? Hostname { get; private set; }

    /// <summary>
    /// Asks the API for this PC's tunnel and starts the connector, unless it is already running.
    /// Failures are thrown as InvalidOperationException, HttpRequestException or
    /// TaskCanceledException.
    /// </summary>
    public async Task EnsureAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_connector is { HasExited: false } && Hostname is not null) return;
            ReleaseExitedConnector();

            var tunnel = await RequestTunnelAsync(cancellationToken);
            if (!File.Exists(_connectorPath))
                throw new InvalidOperationException($"No se encontró el conector del túnel ({Path.GetFileName(_connectorPath)}).");

            var start = new ProcessStartInfo
            {
                FileName = _connectorPath,
                WorkingDirectory = Path.GetDirectoryName(_connectorPath)!,
                Arguments = $"tunnel --no-autoupdate run --url {OverlayWebServer.Url.TrimEnd('/')}",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The token goes through the environment so it does not show in the process list.
            start.Environment["TUNNEL_TOKEN"] = tunnel.ConnectorToken;

            Process? process;
            try
            {
                process = Process.Start(start);
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException("No se pudo iniciar el conector del túnel: " + ex.Message, ex);
            }
            if (process is null)
                throw new InvalidOperationException("Windows no devolvió un proceso para el conector del túnel.");

            process.EnableRaisingEvents = true;
            process.Exited += Connector_Exited;
            _connector = process;
            Hostname = tunnel.Hostname;
            DiagnosticReceived?.Invoke(this, $"Túnel permanente iniciado: {tunnel.Hostname}");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops the connector and forgets the hostname, so the next EnsureAsync asks the API again.
    /// </summary>
    public async Task StopConnectorAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var process = _connector;
            _connector = null;
            Hostname = null;
            if (process is null) return;
            // Unsubscribed first, so a deliberate stop is not reported as a failure.
            process.Exited -= Connector_Exited;
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or TimeoutException)
            {
            }
            finally
            {
                process.Dispose();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopConnectorAsync();
        _api.Dispose();
    }

    private async Task<TunnelResponse> RequestTunnelAsync(CancellationToken cancellationToken)
    {
        var accessToken = await _accessToken(cancellationToken);
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new InvalidOperationException("Inicia sesión para preparar la dirección permanente.");
        using var request = new HttpRequestMessage(HttpMethod.Post, "v1/tunnel");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("X-Drive-Device", _deviceId());
        using var response = await _api.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw Describe((int)response.StatusCode, body);

        var tunnel = JsonSerializer.Deserialize<TunnelResponse>(body, JsonOptions);
        if (string.IsNullOrWhiteSpace(tunnel?.Hostname) || string.IsNullOrWhiteSpace(tunnel.ConnectorToken))
            throw new InvalidOperationException("El servidor no devolvió el túnel de esta PC.");
        return tunnel;
    }

    private void ReleaseExitedConnector()
    {
        if (_connector is not { HasExited: true } exited) return;
        exited.Exited -= Connector_Exited;
        exited.Dispose();
        _connector = null;
    }

    private void Connector_Exited(object? sender, EventArgs e)
    {
        var code = sender is Process process ? process.ExitCode : 0;
        DiagnosticReceived?.Invoke(this, $"El conector del túnel permanente se cerró (código {code}).");
    }

    private static Exception Describe(int statusCode, string body)
    {
        try
        {
            // A body that is not JSON or has no message falls back to the status code.
            var error = JsonSerializer.Deserialize<ApiErrorEnvelope>(body, JsonOptions)?.Error;
            if (!string.IsNullOrWhiteSpace(error?.Message)) return new InvalidOperationException(error.Message);
        }
        catch (JsonException) { }
        return new InvalidOperationException($"El servicio del túnel respondió con el estado {statusCode}.");
    }

    private sealed record TunnelResponse(string Hostname, string ConnectorToken);
    private sealed record ApiErrorEnvelope(ApiErrorBody? Error);
    private sealed record ApiErrorBody(string? Code, string? Message, string? RequestId);
}

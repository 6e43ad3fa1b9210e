using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SyreMex.App.Services;

/// <summary>
/// Starts the portable Mario Kart connector installed in the Dolphin folder only when no connector
/// already answers on the configured URL, and stops the process it started.
/// </summary>
public sealed class MarioKartConnectorProcessService : IDisposable
{
    private const string ExecutableName = "MarioKartConnector.exe";
    private Process? _ownedProcess;

    public bool OwnsRunningProcess => _ownedProcess is { HasExited: false };

    public static string ConnectorDirectory(string gameDirectory) =>
        Path.Combine(gameDirectory, "SelvaLix", "MarioKartConnector");

    public async Task<ConnectorHealth> EnsureStartedAsync(
        string gameDirectory,
        string connectorBaseUrl,
        CancellationToken cancellationToken = default)
    {
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(connectorBaseUrl, out var parsedUrl, out var urlError))
            return new ConnectorHealth(false, null, null, null, urlError);

        using (var currentClient = new MarioKartGameClient(connectorBaseUrl))
        {
            var health = await currentClient.CheckHealthAsync(cancellationToken);
            if (health.Ready)
                return health;
        }

        if (_ownedProcess is { HasExited: true })
        {
            _ownedProcess.Dispose();
            _ownedProcess = null;
        }

        if (_ownedProcess is null)
        {
            var executable = string.IsNullOrWhiteSpace(gameDirectory)
                ? null
                : Path.Combine(ConnectorDirectory(gameDirectory), ExecutableName);
            if (executable is null || !File.Exists(executable))
                return new ConnectorHealth(false, null, null, null,
                    "Instala el conector de Mario Kart desde Configurar juego antes de activarlo.");

            try
            {
                _ownedProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    WorkingDirectory = Path.GetDirectoryName(executable)!,
                    Arguments = $"--port {parsedUrl!.Port}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                return new ConnectorHealth(false, null, null, null,
                    $"No se pudo iniciar el conector de Mario Kart: {ex.Message}");
            }

            if (_ownedProcess is null)
                return new ConnectorHealth(false, null, null, null,
                    "Windows no devolvió un proceso para el conector de Mario Kart.");
        }

        for (var attempt = 1; attempt <= 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_ownedProcess.HasExited)
                return new ConnectorHealth(false, null, null, null,
                    $"El conector de Mario Kart se cerró durante el inicio (código {_ownedProcess.ExitCode}).");

            await Task.Delay(500, cancellationToken);
            using var readyClient = new MarioKartGameClient(connectorBaseUrl);
            var readyHealth = await readyClient.CheckHealthAsync(cancellationToken);
            if (readyHealth.Ready)
                return readyHealth;
        }

        return new ConnectorHealth(false, null, null, null,
            "El conector de Mario Kart fue iniciado, pero no respondió después de 10 segundos.");
    }

    public void StopOwnedProcess()
    {
        var process = _ownedProcess;
        _ownedProcess = null;
        if (process is null)
            return;

        try
        {
            if (!process.HasExited && (!process.CloseMainWindow() || !process.WaitForExit(1500)))
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(3000);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (Win32Exception)
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    public void Dispose() => StopOwnedProcess();
}

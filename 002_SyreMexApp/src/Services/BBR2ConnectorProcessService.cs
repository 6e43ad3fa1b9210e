/*
 * Makes sure a BBR2Connector of exactly the required version answers on a loopback URL. It starts
 * the installed executable only when nothing answers, then polls health until the connector
 * responds. _ownedProcess holds the single process this service started, and StopOwnedProcess and
 * Dispose close it. StopInstalledProcess also kills any BBR2Connector process whose executable
 * path matches the installation under the game directory. A health answer with a Mode counts as a
 * running connector, and any other version comes back as connector_update_required instead of
 * being restarted.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SyreMex.App.Services;

/// <summary>
/// Starts BBR2Connector only when no connector already answers on the
/// configured URL, and stops the process it started.
/// </summary>
public sealed class BBR2ConnectorProcessService : IDisposable
{
    /// <summary>
    /// Compared case-insensitively against the version reported by health, both for a connector
    /// already running and for one just started.
    /// </summary>
    public const string RequiredConnectorVersion = "0.8.0";

    /// <summary>
    /// Holds only the process started here. It is null when none was started or after
    /// StopOwnedProcess released it.
    /// </summary>
    private Process? _ownedProcess;

    public bool OwnsRunningProcess => _ownedProcess is { HasExited: false };

    public async Task<ConnectorHealth> EnsureStartedAsync(
        string gameDirectory,
        string connectorBaseUrl,
        CancellationToken cancellationToken = default)
    {
        // The parsed URL supplies the port passed to the executable, so an invalid or non-loopback
        // URL stops here before any probe or launch.
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(
                connectorBaseUrl, out var parsedUrl, out var urlError))
            return new ConnectorHealth(false, null, null, null, urlError);

        using var currentClient = new BBR2GameClient(connectorBaseUrl);
        var health = await currentClient.CheckHealthAsync(cancellationToken);
        // A non-null Mode is taken as proof that some connector answers. A wrong version is
        // reported, never replaced, so a connector started elsewhere is left running.
        if (health.Mode is not null)
        {
            return IsRequiredVersion(health.Version)
                ? health
                : new ConnectorHealth(
                    false,
                    health.HttpStatus,
                    "connector_update_required",
                    health.Version,
                    $"Está ejecutándose BBR2Connector {health.Version ?? "de versión desconocida"}. " +
                    "Cierra el conector y actualízalo a " +
                    $"{RequiredConnectorVersion} desde Configurar juego.");
        }

        // An owned process that already exited is released, so the next branch starts a fresh one
        // instead of polling a dead process.
        if (_ownedProcess is { HasExited: true })
        {
            _ownedProcess.Dispose();
            _ownedProcess = null;
        }

        // An owned process that is still alive is not started again; the loop below only waits for
        // it to answer.
        if (_ownedProcess is null)
        {
            var executable = ResolveExecutablePath(gameDirectory);
            if (executable is null)
            {
                return new ConnectorHealth(
                    false,
                    null,
                    null,
                    null,
                    "Instala BBR2Connector desde Configurar juego antes de activarlo.");
            }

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
                return new ConnectorHealth(
                    false,
                    null,
                    null,
                    null,
                    $"No se pudo iniciar BBR2Connector: {ex.Message}");
            }

            // Process.Start can return null without throwing, which would leave nothing to poll.
            if (_ownedProcess is null)
            {
                return new ConnectorHealth(
                    false,
                    null,
                    null,
                    null,
                    "Windows no devolvió un proceso para BBR2Connector.");
            }
        }

        // Thirty attempts with a 500 ms delay each give the roughly 15 seconds named in the final
        // message. Each attempt first checks that the process is still running, so an early exit
        // reports its exit code instead of waiting out the loop.
        for (var attempt = 1; attempt <= 30; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_ownedProcess.HasExited)
            {
                return new ConnectorHealth(
                    false,
                    null,
                    null,
                    null,
                    $"BBR2Connector se cerró durante el inicio (código {_ownedProcess.ExitCode}).");
            }

            await Task.Delay(500, cancellationToken);
            // Each attempt uses its own client, disposed at the end of that iteration.
            using var readyClient = new BBR2GameClient(connectorBaseUrl);
            var readyHealth = await readyClient.CheckHealthAsync(cancellationToken);
            if (readyHealth.Mode is not null)
            {
                return IsRequiredVersion(readyHealth.Version)
                    ? readyHealth
                    : new ConnectorHealth(
                        false,
                        readyHealth.HttpStatus,
                        "connector_update_required",
                        readyHealth.Version,
                        "BBR2Connector debe actualizarse a 0.8.0.");
            }
        }

        return new ConnectorHealth(
            false,
            null,
            null,
            null,
            "BBR2Connector fue iniciado, pero no respondió después de 15 segundos.");
    }

    public void StopOwnedProcess()
    {
        var process = _ownedProcess;
        // Cleared before closing, so a second call or a Dispose after a stop finds nothing to do.
        _ownedProcess = null;
        if (process is null)
            return;

        try
        {
            if (!process.HasExited)
            {
                // A graceful close is tried first. When there is no main window to close or the
                // process outlives 1.5 s, the whole process tree is killed and waited for up to 3
                // s.
                if (!process.CloseMainWindow() || !process.WaitForExit(1500))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(3000);
                }
            }
        }
        catch (InvalidOperationException)
        {
            // The process was already unavailable; nothing to close.
        }
        catch (Win32Exception)
        {
            // The process was already unavailable; nothing to close.
        }
        finally
        {
            process.Dispose();
        }
    }

    public void Dispose() => StopOwnedProcess();

    /// <summary>
    /// Returns false with a user-facing message when a matching process cannot be closed. A blank
    /// directory only stops the owned process and returns true.
    /// </summary>
    public bool StopInstalledProcess(string? gameDirectory, out string? error)
    {
        error = null;
        StopOwnedProcess();
        if (string.IsNullOrWhiteSpace(gameDirectory))
            return true;

        var installedExecutable = Path.GetFullPath(
            Path.Combine(gameDirectory, "SelvaLix", "BBR2Connector", "BBR2Connector.exe"));
        // Processes are matched first by name and then by full executable path, so a BBR2Connector
        // from another installation is skipped.
        var processes = Process.GetProcessesByName("BBR2Connector");
        foreach (var process in processes)
        {
            try
            {
                var executable = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(executable) ||
                    !string.Equals(Path.GetFullPath(executable), installedExecutable,
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                process.Kill(entireProcessTree: true);
                if (!process.WaitForExit(3000))
                {
                    error = "BBR2Connector no terminó a tiempo. Ciérralo desde el Administrador de tareas y vuelve a intentar.";
                    // The whole array is disposed before the early return, because the loop will
                    // not reach the remaining entries.
                    DisposeProcesses(processes);
                    return false;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                error = $"No se pudo cerrar BBR2Connector: {ex.Message}";
                DisposeProcesses(processes);
                return false;
            }
            finally
            {
                process.Dispose();
            }
        }

        return true;
    }

    private static void DisposeProcesses(Process[] processes)
    {
        foreach (var process in processes)
            process.Dispose();
    }

    /// <summary>
    /// Only an exact match passes: for example "0.8.1" or "v0.8.0" are both rejected.
    /// </summary>
    private static bool IsRequiredVersion(string? version)
        => string.Equals(
            version, RequiredConnectorVersion, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when the directory or the executable is missing, which EnsureStartedAsync turns
    /// into an install prompt.
    /// </summary>
    private static string? ResolveExecutablePath(string? gameDirectory)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory) || !Directory.Exists(gameDirectory))
            return null;

        // The connector is installed under the game's SelvaLix folder.
        var executable = Path.Combine(gameDirectory, "SelvaLix", "BBR2Connector", "BBR2Connector.exe");
        return File.Exists(executable) ? executable : null;
    }
}

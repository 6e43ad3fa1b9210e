/*
 * Starts the PCSX-Redux emulator with its web server and a Lua script, unless it already answers.
 * Readiness means that an HTTP GET to the script's state endpoint on localhost returns a success
 * status. EnsureRunningAsync probes first. It then checks for a configured executable, the script
 * and any stray emulator process before launching. After launching, it polls the endpoint until it
 * answers, the process exits or the attempts run out. Every outcome comes back as a result with a
 * ready flag, a status code and a user-facing Spanish message rather than as an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace SyreMex.App.Services;

public sealed record PcsxReduxStartResult(bool Ready, string Status, string Message);

public sealed class PcsxReduxLauncherService : IDisposable
{
    /// <summary>
    /// Must use the same port as WebServerPort, because the probe targets this address while the
    /// launch passes WebServerPort on the command line.
    /// </summary>
    public const string EmulatorBaseUrl = "http://127.0.0.1:8080";

    private const string ExecutableName = "pcsx-redux.exe";
    private const int WebServerPort = 8080;
    /// <summary>
    /// The probe goes to an endpoint served by the loaded Lua script, so a success shows both the
    /// web server and the script are active.
    /// </summary>
    private static readonly Uri ProbeUri = new($"{EmulatorBaseUrl}/api/v1/lua/crash?op=state");

    /// <summary>
    /// The two-second timeout keeps each probe short; a timed-out request surfaces as an
    /// OperationCanceledException, which RespondsAsync turns into false.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Holds only a process started by this instance; an emulator opened some other way is never
    /// stored here.
    /// </summary>
    private Process? _ownedProcess;

    /// <summary>
    /// False when nothing was launched here or the launched process has already exited.
    /// </summary>
    public bool OwnsRunningProcess => _ownedProcess is { HasExited: false };

    public Task<bool> IsReadyAsync(CancellationToken cancellationToken = default)
        => RespondsAsync(cancellationToken);

    public async Task<PcsxReduxStartResult> EnsureRunningAsync(
        string? emulatorDirectory,
        CancellationToken cancellationToken = default)
    {
        if (await RespondsAsync(cancellationToken))
        {
            return new PcsxReduxStartResult(
                true,
                "already_running",
                "PCSX-Redux ya está listo con el guion cargado.");
        }

        var executablePath = ResolveExecutable(emulatorDirectory);
        if (executablePath is null)
        {
            return new PcsxReduxStartResult(
                false,
                "emulator_not_configured",
                "Configura la carpeta de PCSX-Redux en «Configurar juego» para que la aplicación lo abra sola. Debe ser la carpeta que contiene pcsx-redux.exe.");
        }

        var script = CrashConnectorProcessService.ResolveLuaScriptPath();
        if (script is null)
        {
            return new PcsxReduxStartResult(
                false,
                "bootstrap_missing",
                "No se encontró crash_dlg.lua junto al conector. Compila la solución para generarlo.");
        }

        // The probe has already failed at this point, so any running instance lacks the web server
        // or the script. Starting a second one is refused, and the user is asked to close it.
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExecutableName)).Length > 0)
        {
            return new PcsxReduxStartResult(
                false,
                "emulator_needs_restart",
                "PCSX-Redux está abierto pero no responde con el guion cargado. Ciérralo por completo —que no quede ningún proceso— y vuelve a activar el juego: la aplicación lo abrirá con todo listo.");
        }

        try
        {
            // The working directory is set to the executable's folder so the emulator starts from
            // its own directory.
            var startInfo = new ProcessStartInfo(executablePath)
            {
                WorkingDirectory = Path.GetDirectoryName(executablePath),
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-webserver");
            startInfo.ArgumentList.Add("-webserver-port");
            startInfo.ArgumentList.Add(WebServerPort.ToString());
            startInfo.ArgumentList.Add("-dofile");
            startInfo.ArgumentList.Add(script);

            // Process.Start can return null without throwing, so null is handled as a start
            // failure.
            _ownedProcess = Process.Start(startInfo);
            if (_ownedProcess is null)
            {
                return new PcsxReduxStartResult(false, "emulator_start_failed", "Windows no devolvió un proceso para PCSX-Redux.");
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
            or IOException)
        {
            return new PcsxReduxStartResult(
                false,
                "emulator_start_failed",
                $"No se pudo abrir PCSX-Redux: {ex.Message}");
        }

        // Twenty polls spaced 500 ms apart give about ten seconds of waiting, plus up to two
        // seconds per probe for the HTTP timeout.
        const int maxAttempts = 20;
        const int pollMilliseconds = 500;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // An early exit is reported with its exit code instead of waiting out the remaining
            // attempts.
            if (_ownedProcess.HasExited)
            {
                return new PcsxReduxStartResult(
                    false,
                    "emulator_start_failed",
                    $"PCSX-Redux se cerró durante el inicio (código {_ownedProcess.ExitCode}).");
            }

            if (await RespondsAsync(cancellationToken))
            {
                return new PcsxReduxStartResult(
                    true,
                    "started",
                    "PCSX-Redux abierto con el servidor web y crash_dlg.lua cargado. Carga el disco de Crash Bandicoot; las acciones llegarán al conectar el LIVE y activar el juego.");
            }

            // This delay uses the caller's token, so cancelling during the wait throws instead of
            // reaching the loop check.
            await Task.Delay(pollMilliseconds, cancellationToken);
        }

        return new PcsxReduxStartResult(
            false,
            "emulator_unreachable",
            "PCSX-Redux se abrió pero no respondió en el puerto 8080 antes del límite de tiempo.");
    }

    /// <summary>
    /// Returns false for a non-success status, a connection failure, a timeout or caller
    /// cancellation; any other exception type propagates.
    /// </summary>
    private async Task<bool> RespondsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(ProbeUri, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a path only when the directory exists and contains pcsx-redux.exe directly;
    /// subfolders are not searched.
    /// </summary>
    private static string? ResolveExecutable(string? emulatorDirectory)
    {
        if (string.IsNullOrWhiteSpace(emulatorDirectory) || !Directory.Exists(emulatorDirectory))
        {
            return null;
        }

        var executablePath = Path.Combine(emulatorDirectory, ExecutableName);
        return File.Exists(executablePath) ? executablePath : null;
    }

    /// <summary>
    /// Disposes only the HTTP client; a launched emulator keeps running.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }
}

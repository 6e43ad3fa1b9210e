/*
 * Starts, checks and stops a local CrashConnector process that the app reaches over a loopback
 * HTTP URL. EnsureStartedAsync first asks whatever is listening at that URL for its health. It
 * accepts that answer only if the version equals RequiredConnectorVersion. Otherwise it launches
 * the first executable found by ResolveCandidates with the URL's port and polls health until the
 * connector answers, exits or runs out of attempts. Only a process started here is kept in
 * _ownedProcess, which StopOwnedProcess and Dispose shut down. A connector that was already
 * answering is returned without being tracked.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SyreMex.App.Services;

/// <summary>
/// Manages the optional CrashConnector companion process on the user's PC.
/// </summary>
public sealed class CrashConnectorProcessService : IDisposable
{
    public const string RequiredConnectorVersion = "0.3.0";
    private const string ExecutableName = "CrashConnector.exe";
    /// <summary>
    /// Set only by Process.Start below. It is cleared when an exited process is found or when
    /// StopOwnedProcess runs.
    /// </summary>
    private Process? _ownedProcess;

    public bool OwnsRunningProcess => _ownedProcess is { HasExited: false };

    public async Task<ConnectorHealth> EnsureStartedAsync(
        string connectorBaseUrl,
        CancellationToken cancellationToken = default)
    {
        // An invalid or non-loopback URL returns a failed health result before anything is
        // contacted or launched.
        if (!GameConnectorClientFactory.TryValidateLoopbackUrl(
                connectorBaseUrl, out var validatedUri, out var validationError))
        {
            return new ConnectorHealth(false, null, null, null, validationError!);
        }

        using (var currentClient = new CrashGameClient(connectorBaseUrl))
        {
            var currentHealth = await currentClient
                .CheckHealthAsync(cancellationToken);

            // CrashGameClient sets Mode only when the response identified itself as
            // CrashConnector. A connector with the wrong version returns here as
            // connector_update_required rather than a second copy being started on the same port.
            if (currentHealth.Mode is not null)
            {
                return IsRequiredVersion(currentHealth.Version)
                    ? currentHealth
                    : new ConnectorHealth(
                        false, currentHealth.HttpStatus, "connector_update_required", currentHealth.Version,
                        $"Está ejecutándose CrashConnector {currentHealth.Version ?? "de versión desconocida"}. " +
                            $"Ciérralo y vuelve a compilar la versión {RequiredConnectorVersion}.");
            }
        }

        // A process left over from an earlier call that has since exited is released, so a fresh
        // one can be started below.
        if (_ownedProcess is { HasExited: true })
        {
            _ownedProcess.Dispose();
            _ownedProcess = null;
        }

        // A still-running owned process is not started again. The loop below simply polls it.
        if (_ownedProcess is null)
        {
            var executablePath = ResolveExecutablePath();
            if (executablePath is null)
            {
                return new ConnectorHealth(
                    false, null, null, null,
                    "No se encontró CrashConnector.exe. Compila la solución y vuelve a intentarlo.");
            }

            try
            {
                _ownedProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath)!,
                    Arguments = $"--port {validatedUri.Port}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                return new ConnectorHealth(false, null, null, null, "No se pudo iniciar CrashConnector: " + ex.Message);
            }

            // Process.Start can return null without throwing, which is reported separately.
            if (_ownedProcess is null)
            {
                return new ConnectorHealth(
                    false, null, null, null,
                    "Windows no devolvió un proceso para CrashConnector.");
            }
        }

        // There are 20 attempts with a 500 ms delay before each, giving the roughly 10 seconds in
        // the final message. Each health call can add up to the client's 5 s timeout, so the real
        // wait can be longer.
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This check runs before each wait, so a connector that dies on startup is reported
            // with its exit code instead of timing out.
            if (_ownedProcess.HasExited)
            {
                return new ConnectorHealth(
                    false, null, null, null,
                    $"CrashConnector se cerró durante el inicio (código {_ownedProcess.ExitCode}).");
            }

            await Task.Delay(500, cancellationToken);
            // A new client per attempt is disposed at the end of each iteration.
            using var currentClient = new CrashGameClient(connectorBaseUrl);
            var health = await currentClient.CheckHealthAsync(cancellationToken);
            if (health.Mode is not null)
            {
                return IsRequiredVersion(health.Version)
                    ? health
                    : new ConnectorHealth(
                        false, health.HttpStatus, "connector_update_required", health.Version,
                        $"CrashConnector debe actualizarse a {RequiredConnectorVersion}.");
            }
        }

        return new ConnectorHealth(
            false, null, null, null,
            "CrashConnector fue iniciado, pero no respondió después de 10 segundos.");
    }

    public void StopOwnedProcess()
    {
        // The field is cleared first, so later calls see no owned process even if shutting it down
        // throws.
        var process = _ownedProcess;
        _ownedProcess = null;
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                // CloseMainWindow returns false when the process has no main window. A connector
                // started with CreateNoWindow then goes straight to killing its whole process
                // tree.
                if (!process.CloseMainWindow() || !process.WaitForExit(1500))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(3000);
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    public void Dispose() => StopOwnedProcess();

    private static string? ResolveExecutablePath() =>
        ResolveCandidates(ExecutableName).FirstOrDefault(File.Exists);

    public static string? ResolveLuaScriptPath() =>
        ResolveCandidates(Path.Combine("Lua", "crash_dlg.lua")).FirstOrDefault(File.Exists);

    /// <summary>
    /// Candidates are tried in order: the packaged Connectors folder, the app's base directory,
    /// then for Debug and then Release the local build folder followed by the repository build
    /// output. The first existing file wins.
    /// </summary>
    private static List<string> ResolveCandidates(string relativePath)
    {
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "Connectors", "CrashConnector", relativePath),
            Path.Combine(AppContext.BaseDirectory, relativePath)
        };

        var localBuild = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "SelvaLix-Local", "Builds", "CrashConnector", "bin");
        foreach (var configuration in new[] { "Debug", "Release" })
        {
            candidates.Add(Path.Combine(
                localBuild, configuration, "net10.0-windows", relativePath));
            // The connector that this repo builds, found from the checkout's root.
            candidates.Add(Path.Combine(AccountProfileStorage.FindProjectRoot(),
                "003_SelvaLixCrashConnector", "bin", configuration, "net10.0", relativePath));
        }

        return candidates;
    }

    /// <summary>
    /// A null or missing version never matches.
    /// </summary>
    private static bool IsRequiredVersion(string? version) =>
        string.Equals(version, RequiredConnectorVersion, StringComparison.OrdinalIgnoreCase);
}

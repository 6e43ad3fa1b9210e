/*
 * Starts and supervises a local connector process for the game client. EnsureStartedAsync first
 * probes the loopback URL. A connector of the required version is reused, and a wrong version is
 * reported. Otherwise the executable from ResolveExecutablePath is launched on the URL's port and
 * polled until it answers. Only a process this service launched is kept in _ownedProcess, so
 * StopOwnedProcess and Dispose never touch a connector started elsewhere.
 */
using System.Diagnostics;
using System.IO;
namespace SyreMex.App.Services;
public sealed class StrikersConnectorProcessService : IDisposable
{
    public const string RequiredConnectorVersion="0.2.0"; private const string ExecutableName="StrikersConnector.exe"; private Process? _ownedProcess;
    public bool OwnsRunningProcess=>_ownedProcess is{HasExited:false};
    /// <summary>
    /// A non-null Mode marks a real connector reply even if the game isn't ready. An exited owned
    /// process is disposed so a new one can start. Polling makes 20 attempts 500 ms apart, about 10
    /// seconds in all, and stops early if the process quits.
    /// </summary>
    public async Task<ConnectorHealth> EnsureStartedAsync(string connectorBaseUrl,CancellationToken cancellationToken=default){if(!GameConnectorClientFactory.TryValidateLoopbackUrl(connectorBaseUrl,out var uri,out var error))return new(false,null,null,null,error);ConnectorHealth health;using(var currentClient=new StrikersGameClient(connectorBaseUrl))health=await currentClient.CheckHealthAsync(cancellationToken);if(health.Mode is not null) return IsRequiredVersion(health.Version)?health:new(false,health.HttpStatus,"connector_update_required",health.Version,$"Está ejecutándose StrikersConnector {health.Version ?? "de versión desconocida"}. Ciérralo y vuelve a compilar la versión {RequiredConnectorVersion}.");if(_ownedProcess is{HasExited:true}){_ownedProcess.Dispose();_ownedProcess=null;}if(_ownedProcess is null){var executable=ResolveExecutablePath();if(executable is null)return new(false,null,null,null,"No se encontró StrikersConnector.exe. Compila la solución y vuelve a intentarlo.");try{_ownedProcess=Process.Start(new ProcessStartInfo{FileName=executable,WorkingDirectory=Path.GetDirectoryName(executable),Arguments=$"--port {uri.Port}",UseShellExecute=false,CreateNoWindow=true});}catch(Exception exception) when(exception is InvalidOperationException or System.ComponentModel.Win32Exception){return new(false,null,null,null,"No se pudo iniciar StrikersConnector: "+exception.Message);}if(_ownedProcess is null)return new(false,null,null,null,"Windows no devolvió un proceso para StrikersConnector.");}for(var attempt=1;attempt<=20;attempt++){cancellationToken.ThrowIfCancellationRequested();if(_ownedProcess.HasExited)return new(false,null,null,null,$"StrikersConnector se cerró durante el inicio (código {_ownedProcess.ExitCode}).");await Task.Delay(500,cancellationToken);using var candidateClient=new StrikersGameClient(connectorBaseUrl);var candidate=await candidateClient.CheckHealthAsync(cancellationToken);if(candidate.Mode is not null)return IsRequiredVersion(candidate.Version)?candidate:new(false,candidate.HttpStatus,"connector_update_required",candidate.Version,"StrikersConnector debe actualizarse a 0.2.0.");}return new(false,null,null,null,"StrikersConnector fue iniciado, pero no respondió después de 10 segundos.");}
    /// <summary>
    /// The field is cleared first so nothing refers to the process after this call. If
    /// CloseMainWindow returns false or exit takes over 1.5 s, the whole process tree is killed and
    /// awaited up to 3 s. Errors from a process that is already gone are ignored.
    /// </summary>
    public void StopOwnedProcess(){var process=_ownedProcess;_ownedProcess=null;if(process is null) return;try{if(!process.HasExited&&(!process.CloseMainWindow()||!process.WaitForExit(1500))){process.Kill(entireProcessTree:true);process.WaitForExit(3000);}}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}finally{process.Dispose();}}
    public void Dispose()=>StopOwnedProcess();
    private static string? ResolveExecutablePath()
    {
        // Candidates are tried in order and the first existing file wins: under Connectors beside
        // the app, then beside the app, then each Debug build path before the matching Release
        // one.
        var candidates=new List<string>{Path.Combine(AppContext.BaseDirectory,"Connectors","StrikersConnector",ExecutableName),Path.Combine(AppContext.BaseDirectory,ExecutableName)};
        var repoRoot=Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"SelvaLix-Local","Builds","StrikersConnector","bin"]);
        foreach(var configuration in new[]{"Debug","Release"}){candidates.Add(Path.Combine(repoRoot,configuration,"net10.0-windows",ExecutableName));candidates.Add(Path.Combine(AccountProfileStorage.FindProjectRoot(),"005_SelvaLixStrikersConnector","bin",configuration,"net10.0",ExecutableName));}
        return candidates.FirstOrDefault(File.Exists);
    }
    private static bool IsRequiredVersion(string? version)=>string.Equals(version,RequiredConnectorVersion,StringComparison.OrdinalIgnoreCase);
}

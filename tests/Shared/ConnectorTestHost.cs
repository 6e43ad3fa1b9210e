using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace SelvaLix.ConnectorTests;

/// <summary>Starts connector programs in the test process on free loopback ports; linked into each connector's test project.</summary>
internal static class ConnectorTestHost
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs the assembly's entry point on a background thread; a program that throws (a port taken meanwhile) ends only its thread and calls failed.</summary>
    private static void Run(Assembly assembly, string[] args, Action failed) =>
        new Thread(() =>
        {
            try { assembly.EntryPoint!.Invoke(null, [args]); }
            catch (Exception) { failed(); }
        }) { IsBackground = true }.Start();

    /// <summary>
    /// Starts the program with the arguments for a free port and waits until ready says it came up there; a program that failed on
    /// its thread or did not come up is started again on a fresh port. Returns its base URL.
    /// </summary>
    public static async Task<string> StartAsync(Assembly assembly, Func<int, string[]> args, Func<string, Task<bool>> ready)
    {
        for (var start = 1; ; start++)
        {
            var port = FreePort();
            var failed = new CancellationTokenSource();
            Run(assembly, args(port), failed.Cancel);
            var baseUrl = $"http://127.0.0.1:{port}";
            for (var attempt = 0; attempt < 50 && !failed.IsCancellationRequested; attempt++)
            {
                try
                {
                    // Another socket that took the port may never answer, so a failed start ends the wait.
                    var check = ready(baseUrl);
                    await Task.WhenAny(check, Task.Delay(Timeout.Infinite, failed.Token));
                    if (!failed.IsCancellationRequested && await check) return baseUrl;
                }
                catch (HttpRequestException) { }
                await Task.Delay(200);
            }
            if (start == 5) throw new TimeoutException($"{assembly.GetName().Name} did not come up on five ports.");
        }
    }

    /// <summary>Ready once the path gives any HTTP answer.</summary>
    public static Func<string, Task<bool>> Answers(string path) => async baseUrl =>
    {
        using var response = await Http.GetAsync(baseUrl + path);
        return true;
    };

    /// <summary>Starts a connector through Program's entry point on a free port and waits until it answers.</summary>
    public static Task<string> StartConnectorAsync(Assembly assembly) =>
        StartAsync(assembly, port => ["--port", port.ToString()], Answers("/health"));

    /// <summary>Starts the PvZ host (the mod reads its port from the environment) and waits until its board is ready.</summary>
    public static Task<string> StartPvZHostAsync() =>
        StartAsync(Assembly.Load("PvZHost"), port =>
        {
            Environment.SetEnvironmentVariable("PVZ_FUSION_CONNECTOR_PORT", port.ToString());
            return [];
        }, async baseUrl => (await Http.GetFromJsonAsync<JsonElement>(baseUrl + "/health")).GetProperty("scene_ready").GetBoolean());

    /// <summary>Starts the Crash connector in front of the emulator at its URL; ready defaults to its health answering.</summary>
    public static Task<string> StartCrashConnectorAsync(string emulator, Func<string, Task<bool>>? ready = null) =>
        StartAsync(Assembly.Load("CrashConnector"), port => ["--port", port.ToString(), "--emulator", emulator], ready ?? Answers("/health"));

    /// <summary>Starts the PCSX-Redux stand-in with its switches (--no-script, --no-disc).</summary>
    public static Task<string> StartPcsxReduxAsync(params string[] standInArgs) =>
        StartAsync(Assembly.Load("PcsxReduxStandIn"), port => ["--port", port.ToString(), .. standInArgs], Answers("/api/v1/lua/crash?op=state"));
}

using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace SelvaLix.ConnectorTests;

/// <summary>Starts connector programs in the test process on free loopback ports; linked into each connector's test project.</summary>
internal static class ConnectorTestHost
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs the assembly's entry point on a background thread.</summary>
    public static void Run(Assembly assembly, params string[] args) =>
        new Thread(() => assembly.EntryPoint!.Invoke(null, [args])) { IsBackground = true }.Start();

    /// <summary>Starts a connector through Program's entry point on a free port and waits until it answers.</summary>
    public static async Task<string> StartConnectorAsync(Assembly assembly, HttpClient http)
    {
        var port = FreePort();
        Run(assembly, "--port", port.ToString());
        var baseUrl = $"http://127.0.0.1:{port}";
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await http.GetFromJsonAsync<JsonElement>(baseUrl + "/health");
                return baseUrl;
            }
            catch (HttpRequestException) when (attempt < 50)
            {
                await Task.Delay(200);
            }
        }
    }
}

/*
 * Hosts a loopback-only HTTP bridge. Command-line flags choose the listening port and the emulator
 * address, and the services are registered as singletons. GET /health returns a readiness report
 * built fresh on each request. POST /event runs an action through the executor, replays a stored
 * outcome when a request id repeats, and turns the status string into an HTTP code. A hosted
 * watcher sends a state query to the emulator every second alongside the requests.
 */
using System.Net;
using SelvaLix.CrashConnector.Actions;
using SelvaLix.CrashConnector.Contracts;
using SelvaLix.CrashConnector.Emulator;
using SelvaLix.CrashConnector.Health;

var port = 5030;
var emulatorUrl = "http://127.0.0.1:8080";
// The loop stops one short of the end so every flag has a value after it. Invalid or out-of-range
// values are ignored and the default is kept, and when a flag repeats, its last valid value wins.
for (var index = 0; index < args.Length - 1; index++)
{
    if (args[index] == "--port" && int.TryParse(args[index + 1], out var parsedPort) && parsedPort is > 0 and <= 65535)
        port = parsedPort;
    if (args[index] == "--emulator" && CrashEmulatorOptions.TryParse(args[index + 1], out var parsedUrl, out _))
        emulatorUrl = parsedUrl;
}

// The real arguments are not passed to the builder, so the host's own configuration never reads
// these flags.
var builder = WebApplication.CreateBuilder(Array.Empty<string>());
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.AddSingleton(new CrashEmulatorOptions(emulatorUrl));
builder.Services.AddSingleton(services => new CrashReduxClient(services.GetRequiredService<CrashEmulatorOptions>()));
builder.Services.AddSingleton<CrashActionExecutor>();
builder.Services.AddSingleton<CrashRequestDeduplicator>();
builder.Services.AddSingleton<CrashHealthService>();
builder.Services.AddHostedService<CrashMapWatcher>();

var app = builder.Build();
var eventGate = new SemaphoreSlim(1, 1);

app.MapGet("/health", async (CrashHealthService health, CancellationToken cancellationToken) =>
    Results.Ok(await health.GetHealthAsync(cancellationToken)));

app.MapPost("/event", async (
    CrashEventRequest request,
    CrashActionExecutor executor,
    CrashRequestDeduplicator deduplicator,
    CancellationToken cancellationToken) =>
{
    await eventGate.WaitAsync(cancellationToken);
    try
    {
        if (deduplicator.TryGet(request.RequestId ?? string.Empty, out var replay))
            return ToResult(replay);

        var response = await executor.ExecuteAsync(request, cancellationToken);
        // Only final outcomes are stored for replay. A transient one such as timeout is returned but
        // not stored, so resending the same request id runs the action again.
        if (!IsTransient(response.Status))
            deduplicator.Store(response);

        return ToResult(response);
    }
    finally
    {
        eventGate.Release();
    }
});

Console.WriteLine($"[Crash] Conector {CrashHealthService.ConnectorVersion} iniciado en 127.0.0.1:{port}.");
Console.WriteLine($"[Crash] PCSX-Redux esperado en {emulatorUrl} con crash_dlg.lua cargado.");
app.Run();
static bool IsTransient(string status) =>
    status is "game_not_loaded" or "not_in_level" or "no_checkpoint" or "bootstrap_missing" or "emulator_unreachable" or "emulator_error" or "timeout" or "write_validation_failed";

// For example, executed gives 200 and invalid_parameter gives 400. Every transient status, and
// also pending_memory_research, gives 409, while action_not_supported or any unknown status gives
// 422.
static IResult ToResult(CrashEventResponse response) => response.Status switch
{
    "executed" => Results.Ok(response),
    "invalid_parameter" => Results.Json(response, statusCode: (int)HttpStatusCode.BadRequest),
    "game_not_loaded" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "not_in_level" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "no_checkpoint" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "bootstrap_missing" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "emulator_unreachable" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "emulator_error" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "timeout" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "write_validation_failed" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "pending_memory_research" => Results.Json(response, statusCode: (int)HttpStatusCode.Conflict),
    "action_not_supported" => Results.Json(response, statusCode: 422),
    _ => Results.Json(response, statusCode: 422),
};

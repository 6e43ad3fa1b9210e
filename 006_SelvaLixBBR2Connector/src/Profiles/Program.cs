/*
 * Runs a local HTTP API that listens only on the loopback address, with an optional --port
 * argument, and exposes health, vehicle warmup, track power-up mode and event endpoints backed by
 * singleton services. An event request is first looked up in the deduplicator by its request id,
 * and a stored response is replayed without executing again. Only non-transient outcomes are
 * stored, so a retry after a transient failure runs again. The namespace below declares the memory
 * profile records that describe a game build and per-action settings.
 */
using System.Text.Json;
using SelvaLix.BBR2Connector.Actions;
using SelvaLix.BBR2Connector.Contracts;
using SelvaLix.BBR2Connector.Diagnostics;
using SelvaLix.BBR2Connector.Health;
using SelvaLix.BBR2Connector.Memory;
using SelvaLix.BBR2Connector.Profiles;
using Microsoft.Extensions.DependencyInjection;

const string BuildVersion = "0.8.0";
var port = 5020;

// The bound stops at Length - 1 so args[i + 1] always exists; "--port 5030" gives 5030, while
// "--port 0" or "--port abc" keeps 5020, and the last valid --port wins.
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port" && int.TryParse(args[i + 1], out var requestedPort) &&
        requestedPort is > 0 and <= 65535)
    {
        port = requestedPort;
    }
}

// An empty array is passed so the raw arguments, --port included, never reach host configuration.
var builder = WebApplication.CreateBuilder(Array.Empty<string>());
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.AddSingleton<BBR2MemoryProfileLoader>();
builder.Services.AddSingleton<BBR2ProcessService>();
builder.Services.AddSingleton<BBR2AddressResolver>();
builder.Services.AddSingleton<BBR2NaturalPowerUpService>();
builder.Services.AddSingleton<BBR2RivalEffectService>();
builder.Services.AddSingleton<BBR2RaceWarmupService>();
builder.Services.AddSingleton<BBR2TrackPowerUpModeService>();
builder.Services.AddSingleton<BBR2ActionExecutor>();
builder.Services.AddSingleton<BBR2RequestDeduplicator>();
builder.Services.AddSingleton<BBR2HealthService>();
builder.Services.AddSingleton<BBR2DiagnosticService>();
var app = builder.Build();
var eventGate = new SemaphoreSlim(1, 1);
app.MapGet("/health", (BBR2HealthService health) => Results.Ok(health.GetHealth()));
app.MapGet("/diagnostics/process", (BBR2DiagnosticService diagnostics) => Results.Ok(diagnostics.ProcessInfo()));
app.MapGet("/diagnostics/modules", (BBR2DiagnosticService diagnostics) => Results.Ok(diagnostics.Modules()));
app.MapPost("/diagnostics/read", (DiagnosticReadRequest request, BBR2DiagnosticService diagnostics) => Results.Ok(diagnostics.Read(request)));
app.MapPost("/diagnostics/aob", (DiagnosticAobRequest request, BBR2DiagnosticService diagnostics) => Results.Ok(diagnostics.Scan(request)));
app.MapPost("/diagnostics/pointer", (DiagnosticPointerRequest request, BBR2DiagnosticService diagnostics) => Results.Ok(diagnostics.ResolvePointer(request)));
app.MapPost("/race/warmup", (BBR2RaceWarmupService warmup) =>
    Results.Ok(new
    {
        ok = true,
        status = warmup.Start() ? "started" : "already_running",
        message = "Preparación anticipada del vehículo BBR2 activa."
    }));
app.MapGet("/settings/track-powerups", (BBR2TrackPowerUpModeService mode) => BuildTrackModeResult(mode.GetMode()));
app.MapPost("/settings/track-powerups", (BBR2TrackPowerUpModeRequest request, BBR2TrackPowerUpModeService mode) =>
    BuildTrackModeResult(mode.SetMode(request.TrackBubblesEnabled)));
app.MapPost("/event", async (
    BBR2EventRequest request,
    BBR2ActionExecutor executor,
    BBR2RequestDeduplicator deduplicator,
    CancellationToken cancellationToken) =>
{
    await eventGate.WaitAsync(cancellationToken);
    try
    {
        if (deduplicator.TryGet(request.RequestId ?? string.Empty, out var previous))
        {
            return BuildEventResult(previous);
        }

        var response = await executor.ExecuteAsync(request, cancellationToken);
        // These statuses are not cached, so a resend with the same request id runs the action
        // again instead of replaying the failure.
        if (!IsTransientFailure(response.Status))
        {
            deduplicator.Store(response);
        }

        return BuildEventResult(response);
    }
    finally
    {
        eventGate.Release();
    }
});

// Any status not listed, including "action_not_supported", ends up as 422.
static IResult BuildEventResult(BBR2EventResponse response) => response.Status switch
{
    "executed" => Results.Ok(response),
    "invalid_parameter" => Results.Json(response, statusCode: StatusCodes.Status400BadRequest),
    "game_not_running" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "pending_memory_research" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "unsupported_game_version" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "memory_not_ready" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "action_not_supported" => Results.Json(response, statusCode: StatusCodes.Status422UnprocessableEntity),
    _ => Results.Json(response, statusCode: StatusCodes.Status422UnprocessableEntity)
};

static bool IsTransientFailure(string status) => status is
    "slot_occupied" or "player_not_found" or "address_not_resolved" or
    "memory_not_ready" or "write_validation_failed";

// Success gives 200, an unsupported game version gives 409, and every other failure gives 422.
static IResult BuildTrackModeResult(BBR2TrackPowerUpModeResponse response) =>
    response.Ok
        ? Results.Ok(response)
        : Results.Json(response, statusCode: response.Status == "unsupported_game_version"
            ? StatusCodes.Status409Conflict
            : StatusCodes.Status422UnprocessableEntity);

// Printed before app.Run, which blocks until the host shuts down.
Console.WriteLine($"[BBR2] Connector {BuildVersion} iniciado en 127.0.0.1:{port}.");
Console.WriteLine("[BBR2] Las acciones de memoria no validadas se rechazan sin escribir.");
app.Run();

namespace SelvaLix.BBR2Connector.Profiles
{
    /// <summary>
    /// Game describes the build that the memory settings apply to, and Actions holds per-action
    /// settings keyed by string.
    /// </summary>
    public sealed record BBR2MemoryProfile(
        string ProfileVersion,
        string Status,
        BBR2GameBuild Game,
        IReadOnlyDictionary<string, BBR2ActionProfile> Actions);

    public sealed record BBR2GameBuild(
        string ProcessName,
        string ModuleName,
        string Architecture,
        string FileVersion,
        string Sha256,
        long? FileSize);

    /// <summary>
    /// The default, minimum and maximum values are nullable, and InternalPowerUpName may be
    /// omitted, in which case it is null.
    /// </summary>
    public sealed record BBR2ActionProfile(
        string DisplayName,
        string Status,
        string Operation,
        int? Player,
        string ValueType,
        double? DefaultValue,
        double? MinimumValue,
        double? MaximumValue,
        BBR2AddressProfile Address,
        string? InternalPowerUpName = null);
}

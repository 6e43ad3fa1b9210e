/*
 * Runs a loopback-only HTTP service. Command-line flags set the port and the streamer's team. Each
 * service is registered as a singleton, so any state it keeps is shared by all requests for the
 * app's lifetime. /event checks the deduplication cache before executing and caches only outcomes
 * that a retry could not change. /item-mode attaches to the emulator before switching automatic
 * items. On shutdown, item changes are restored against whatever process can still be attached.
 */
using System.Text.Json;
using SelvaLix.StrikersConnector;
using SelvaLix.StrikersConnector.Actions;
using SelvaLix.StrikersConnector.Contracts;
using SelvaLix.StrikersConnector.Health;
using SelvaLix.StrikersConnector.Memory;

// A --port value counts only if it parses to 1..65535, and the last valid one wins, so "--port 0
// --port 6000" yields 6000. A trailing --port with no value is never read, because the loop stops
// one short of the end.
var port = 5050;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port" &&
        int.TryParse(args[i + 1], out var parsed) &&
        parsed is > 0 and <= 65535)
    {
        port = parsed;
    }
}
var options = StrikersOptions.Parse(args);

var builder = WebApplication.CreateBuilder();
// With the default providers removed, logged messages reach no output; the console shows only the
// lines written below.
builder.Logging.ClearProviders();
// Binding to the loopback address means the service cannot be reached from other machines.
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<StrikersProcessService>();
builder.Services.AddSingleton<StrikersClockFreezeService>();
builder.Services.AddSingleton<StrikersAutomaticItemsService>();
builder.Services.AddSingleton<StrikersActionExecutor>();
builder.Services.AddSingleton<StrikersRequestDeduplicator>();
builder.Services.AddSingleton<StrikersHealthService>();

var app = builder.Build();
var eventGate = new SemaphoreSlim(1, 1);

app.MapGet("/health", (StrikersHealthService health) => Results.Ok(health.GetHealth()));
app.MapGet("/state", (StrikersHealthService health) => Results.Ok(health.GetState()));

app.MapPost("/item-mode", (
    StrikersItemModeRequest request,
    StrikersProcessService process,
    StrikersAutomaticItemsService items) =>
{
    // Each request attaches afresh. When attaching fails, the attachment's status and message come
    // back with 409 and no item change is attempted.
    var attachment = process.Attach();
    if (!attachment.Success || attachment.Memory is null)
    {
        return Results.Json(
            new StrikersItemModeResponse(false, attachment.Status, attachment.Message),
            statusCode: StatusCodes.Status409Conflict);
    }

    var result = items.Set(attachment.Memory, request.AutomaticItems);
    return Results.Json(
        new StrikersItemModeResponse(result.Ok, result.Status, result.Message, result.AutomaticItems),
        statusCode: result.Ok ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
});

app.MapPost("/event", async (
    StrikersEventRequest request,
    StrikersActionExecutor executor,
    StrikersRequestDeduplicator deduplicator,
    CancellationToken cancellationToken) =>
{
    await eventGate.WaitAsync(cancellationToken);
    try
    {
        // A missing RequestId is looked up as the empty string. On a hit, the stored response is
        // replayed through the same status mapping, so a repeated request is not executed again.
        if (deduplicator.TryGet(request.RequestId ?? string.Empty, out var cached))
        {
            return ToHttpResult(cached);
        }

        var response = await executor.ExecuteAsync(request, cancellationToken);
        // Retryable outcomes stay out of the cache. For example, an event that fails with
        // not_in_match and is resent with the same id after the match starts executes instead of
        // replaying the failure. Any other status, including no_effect and invalid_parameter, is
        // stored.
        if (!IsRetryableInfrastructureStatus(response.Status))
        {
            deduplicator.Store(response);
        }
        return ToHttpResult(response);
    }
    finally
    {
        eventGate.Release();
    }
});

// This runs when the host begins shutting down. If no process can be attached, the item changes
// are left in place.
app.Lifetime.ApplicationStopping.Register(() =>
{
    // Antes de cerrar el conector se retiran los candados de ítems
    // que estén vigentes contra el proceso vivo.
    var process = app.Services.GetRequiredService<StrikersProcessService>();
    var items = app.Services.GetRequiredService<StrikersAutomaticItemsService>();
    var attachment = process.Attach();
    if (attachment.Memory is not null)
    {
        items.Restore(attachment.Memory);
    }
});

Console.WriteLine($"[Strikers] Conector 0.2.0 iniciado en 127.0.0.1:{port}.");
Console.WriteLine($"[Strikers] Equipo del transmisor: {options.StreamerTeamIndex} " +
    $"({(options.StreamerTeamIndex == 0 ? "local" : "visitante")}).");
Console.WriteLine("[Strikers] Se espera Mario Smash Football (G4QP01) corriendo en Dolphin.");

app.Run();

// These statuses mean the emulator, game, match or clock was not ready, or a write did not verify.
// no_effect also maps to 409 but is absent here, so it gets cached.
static bool IsRetryableInfrastructureStatus(string status) => status is
    "dolphin_not_running" or
    "pointer_unavailable" or
    "game_not_loaded" or
    "wrong_region" or
    "not_in_match" or
    "wrong_game" or
    "not_in_play" or
    "clock_unavailable" or
    "write_validation_failed";

// executed gives 200 and invalid_parameter gives 400. no_effect and the infrastructure statuses
// give 409, while action_not_supported and any unlisted status give 422.
static IResult ToHttpResult(StrikersEventResponse response) => response.Status switch
{
    "executed" => Results.Ok(response),
    "invalid_parameter" => Results.Json(response, statusCode: StatusCodes.Status400BadRequest),
    "no_effect" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "dolphin_not_running" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "game_not_loaded" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "wrong_region" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "wrong_game" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "not_in_match" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "not_in_play" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "pointer_unavailable" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "clock_unavailable" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "write_validation_failed" => Results.Json(response, statusCode: StatusCodes.Status409Conflict),
    "action_not_supported" => Results.Json(response, statusCode: StatusCodes.Status422UnprocessableEntity),
    _ => Results.Json(response, statusCode: StatusCodes.Status422UnprocessableEntity)
};

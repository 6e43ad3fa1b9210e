/*
 * Runs a HTTP listener bound to 127.0.0.1. A background loop accepts requests and hands each one
 * to its own task, which routes it by method and path to health, result lookup, event, or arm and
 * disarm handlers. Every request except POST /live-event first spends from one shared rate
 * limiter. Event and arm bodies must have a JSON content type and are read in chunks under the
 * configured byte cap. Start must run before requests are served, and Dispose sets the shared
 * stopping flag so later requests get 503 and the loop exits.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PvZFusionConnector.Configuration;
using PvZFusionConnector.Runtime;

namespace PvZFusionConnector.Http;

public sealed class LocalHttpServer : IDisposable {
    /// <summary>
    /// A null naming policy keeps the response property names exactly as the record types declare
    /// them, with no camel-casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        PropertyNamingPolicy = null
    };
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly ConnectorPreferences _settings;
    /// <summary>
    /// The readiness, mode and level-type delegates are called on each health or arm request, so
    /// they report current game state rather than values captured at construction.
    /// </summary>
    private readonly Func<GameReadinessSnapshot> _readiness;
    private readonly Func<string> _mode;
    private readonly Func<string> _levelType;
    private readonly ExecutionGate _executionGate;
    private readonly ExecutionCoordinator _coordinator;
    private readonly FixedWindowRateLimiter _rateLimiter;
    private readonly AttemptRegistry _attemptRegistry;
    /// <summary>
    /// Keeps the accept loop's task so Dispose can wait briefly for it.
    /// </summary>
    private Task? _listenerTask;
    /// <summary>
    /// Holds 0 while running and 1 once Dispose has begun; it is set with Interlocked and read with
    /// Volatile because request tasks on other threads check it.
    /// </summary>
    private int _stopping;

    public LocalHttpServer(
        ConnectorPreferences settings,
        Func<GameReadinessSnapshot> readiness,
        Func<string> mode,
        ExecutionCoordinator coordinator,
        AttemptRegistry? attemptRegistry = null,
        Func<string>? levelType = null) {
        _settings = settings;
        _readiness = readiness;
        _mode = mode;
        // Without a level-type source, the delegate passed to the health handler returns
        // "unknown".
        _levelType = levelType ?? (() => "unknown");
        _coordinator = coordinator;
        // The gate is read once from the coordinator and stored, so arm, disarm, event handling
        // and Dispose all use that one reference.
        _executionGate = GetGate(coordinator);
        _attemptRegistry = attemptRegistry ?? new AttemptRegistry();
        // There is one limiter for the whole server, so the per-second budget is shared by all
        // callers and routes.
        _rateLimiter = new FixedWindowRateLimiter(settings.RequestsPerSecond);
        // HttpListener prefixes must end in a slash.
        _listener.Prefixes.Add($"http://127.0.0.1:{settings.Port}/");
    }

    public void Start() {
        _listener.Start();
        // The accept loop runs on the thread pool, so Start returns at once; the loop ends when
        // _shutdown is cancelled.
        _listenerTask = Task.Run(() => ListenAsync(_shutdown.Token));
    }

    private async Task ListenAsync(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            HttpListenerContext context;
            try {
                // WaitAsync lets the cancellation token end the wait, because GetContextAsync
                // takes no token itself.
                context = await _listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                break;
            } catch (HttpListenerException) when (Volatile.Read(ref _stopping) != 0) {
                break;
            }

            // Each request runs on its own task and is not awaited, so a slow body read or game
            // action does not hold up the next accept. Passing CancellationToken.None keeps
            // Task.Run from skipping the work when shutdown has begun, so the 503 path and the
            // response close still run.
            _ = Task.Run(() => ProcessAsync(context, cancellationToken), CancellationToken.None);
        }
    }

    private async Task ProcessAsync(HttpListenerContext context, CancellationToken cancellationToken) {
        try {
            HandlerResult result;
            // A request accepted just before Dispose set the flag is answered 503 here instead of
            // being routed.
            if (Volatile.Read(ref _stopping) != 0) {
                await WriteJsonAsync(context.Response, 503, new ErrorResponse(
                    false, false, "shutting_down", false, "delivery_not_attempted"));
                return;
            }

            string? path = context.Request.Url?.AbsolutePath;
            // Any path other than /live-event uses up the budget, including unknown paths that end
            // in 404.
            if (path != "/live-event" && !_rateLimiter.TryAcquire()) {
                await WriteJsonAsync(context.Response, 429, new ErrorResponse(
                    false, false, "rate_limited", false, "delivery_not_attempted"));
                return;
            }

            if (context.Request.HttpMethod == "GET" && path == "/health") {
                result = HealthHandler.Handle(_readiness, _mode, _levelType, () => _attemptRegistry.Count, () => _attemptRegistry.Capacity);
            } else if (context.Request.HttpMethod == "GET" && path != null &&
                       path.StartsWith("/result/", StringComparison.Ordinal)) {
                result = HandleResultQuery(path);
            } else if (context.Request.HttpMethod == "POST" && path == "/event") {
                result = await HandleEventAsync(context.Request, cancellationToken).ConfigureAwait(false);
            } else if (context.Request.HttpMethod == "POST" && path == "/live-event") {
                result = await HandleEventAsync(context.Request, cancellationToken, true).ConfigureAwait(false);
            } else if (context.Request.HttpMethod == "PUT" &&
                       path is "/arm/plant" or "/arm/sunflower" or "/arm/zombie" or "/arm/mower") {
                result = await HandleArmAsync(context.Request, cancellationToken).ConfigureAwait(false);
            } else if (context.Request.HttpMethod == "DELETE" &&
                       path is "/arm/plant" or "/arm/sunflower" or "/arm/zombie" or "/arm/mower") {
                // Disarm reads no body, and it behaves the same whichever arm path was used.
                result = SunflowerArmHandler.Disarm(_executionGate);
            } else if (path is "/health" or "/event" or "/live-event") {
                result = new HandlerResult(405, new ErrorResponse(
                    false, false, "method_not_allowed", false, "delivery_not_attempted"));
            } else {
                result = new HandlerResult(404, new ErrorResponse(
                    false, false, "not_found", false, "delivery_not_attempted"));
            }
            await WriteJsonAsync(context.Response, result.StatusCode, result.Body).ConfigureAwait(false);
        }
        catch (Exception) {
            // The 500 reply is attempted only while the output stream can still be written.
            if (context.Response.OutputStream.CanWrite) {
                await WriteJsonAsync(context.Response, 500, new ErrorResponse(
                    false, false, "internal_error", false, "delivery_not_attempted"));
            }
        }
        finally {
            // Closing in finally ends the connection on every path out of the try, including the
            // 503, 429 and 500 replies.
            context.Response.Close();
        }
    }

    private async Task<HandlerResult> HandleEventAsync(
        HttpListenerRequest request,
        CancellationToken cancellationToken) {
        // This overload serves POST /event, which is the non-live case.
        return await HandleEventAsync(request, cancellationToken, directLive: false).ConfigureAwait(false);
    }

    private async Task<HandlerResult> HandleEventAsync(
        HttpListenerRequest request,
        CancellationToken cancellationToken,
        bool directLive) {
        if (!RequestPolicy.IsJsonContentType(request.ContentType)) {
            return new HandlerResult(415, new ErrorResponse(
                false, false, "unsupported_media_type", false, "delivery_not_attempted"));
        }

        // The declared length is checked first, so an oversized body is rejected without being
        // read. HttpListener reports -1 when no length is sent, so such bodies pass this check and
        // are limited by the loop below.
        if (request.ContentLength64 > _settings.MaxBodyBytes) {
            return new HandlerResult(413, new ErrorResponse(
                false, false, "body_too_large", false, "delivery_not_attempted"));
        }

        using var buffer = new MemoryStream();
        var chunk = new byte[1024];
        while (true) {
            int read = await request.InputStream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0) {
                break;
            }
            // Counting the bytes actually read enforces the cap even when the header is missing or
            // too small. With MaxBodyBytes 4096, four full 1024-byte reads leave 4096 bytes in the
            // buffer; one more byte gives 4096 + 1 > 4096, so a 4097-byte body gets 413, while a
            // body of exactly 4096 bytes passes.
            if (buffer.Length + read > _settings.MaxBodyBytes) {
                return new HandlerResult(413, new ErrorResponse(
                    false, false, "body_too_large", false, "delivery_not_attempted"));
            }
            buffer.Write(chunk, 0, read);
        }

        // directLive is true only for /live-event. The handler receives the same attempt registry
        // that /result/ lookups read from.
        return await EventHandler.HandleAsync(buffer.ToArray(), _executionGate, _coordinator, cancellationToken, _attemptRegistry, directLive)
            .ConfigureAwait(false);
    }

    private async Task<HandlerResult> HandleArmAsync(HttpListenerRequest request, CancellationToken cancellationToken) {
        if (!RequestPolicy.IsJsonContentType(request.ContentType)) {
            return new HandlerResult(415, new ErrorResponse(
                false, false, "unsupported_media_type", false, "delivery_not_attempted"));
        }
        if (request.ContentLength64 > _settings.MaxBodyBytes) {
            return new HandlerResult(413, new ErrorResponse(
                false, false, "body_too_large", false, "delivery_not_attempted"));
        }

        using var buffer = new MemoryStream();
        var chunk = new byte[512];
        while (true) {
            int read = await request.InputStream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0) {
                break;
            }
            if (buffer.Length + read > _settings.MaxBodyBytes) {
                return new HandlerResult(413, new ErrorResponse(
                    false, false, "body_too_large", false, "delivery_not_attempted"));
            }
            buffer.Write(chunk, 0, read);
        }

        // Parsing, the confirmation phrase and the readiness check all happen in Arm; this method
        // only checks the content type and the size.
        var armResult = SunflowerArmHandler.Arm(buffer.ToArray(), _executionGate, _readiness);
        // Dispose may have restored the gate while the body was being read, so an arm that lands
        // after shutdown began is undone here.
        if (Volatile.Read(ref _stopping) != 0) {
            _executionGate.RestoreValidatedOnly();
            return new HandlerResult(503, new ErrorResponse(
                false, false, "shutting_down", false, "delivery_not_attempted"));
        }
        return armResult;
    }

    /// <summary>
    /// Only an id that EventHandler.IsCanonicalRequestId accepts is looked up. Anything else gets
    /// 400 with an empty id, so malformed input is not echoed back, and a path without the /result/
    /// prefix becomes the empty string.
    /// </summary>
    internal HandlerResult HandleResultQuery(string path) {
        string raw = path.StartsWith("/result/", StringComparison.Ordinal)
            ? path["/result/".Length..]
            : "";
        if (!EventHandler.IsCanonicalRequestId(raw)) {
            return new HandlerResult(400, new AttemptResultResponse(
                false, "", "not_found", "delivery_not_attempted"));
        }
        // The "D" format reads the 36-character hyphenated GUID form.
        var requestId = Guid.ParseExact(raw, "D");
        var attempt = _attemptRegistry.Get(requestId);
        if (attempt is null) {
            return new HandlerResult(404, new AttemptResultResponse(
                false, raw, "not_found", "delivery_not_attempted"));
        }
        // An attempt still in progress answers 202 so a caller polling the result can tell it from
        // a finished one, which answers 200.
        int status = string.Equals(attempt.Status, "in_progress", StringComparison.Ordinal)
            ? 202
            : 200;
        return new HandlerResult(status, new AttemptResultResponse(
            true, raw, attempt.Status, attempt.Delivery));
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int statusCode, object body) {
        // Serialising to bytes first gives the exact Content-Length before anything is written.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentEncoding = Encoding.UTF8;
        response.ContentLength64 = bytes.Length;
        // no-store keeps clients and proxies from caching results that change, and nosniff stops
        // browsers from treating the body as anything but JSON.
        response.Headers["Cache-Control"] = "no-store";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
    }

    private static ExecutionGate GetGate(ExecutionCoordinator coordinator) => coordinator.Gate;

    public void Dispose() {
        // Interlocked.Exchange makes Dispose run only once: only the first caller sees 0 and
        // carries out the shutdown.
        if (Interlocked.Exchange(ref _stopping, 1) != 0) {
            return;
        }
        // The gate gets the same RestoreValidatedOnly call as a DELETE on an arm path, and it
        // happens before the listener stops.
        _executionGate.RestoreValidatedOnly();
        // Cancelling first lets the loop leave through WaitAsync. Stop and Close then abort any
        // pending accept, and the loop ignores that abort because _stopping is already 1.
        _shutdown.Cancel();
        _listener.Stop();
        _listener.Close();
        try {
            // Waits at most two seconds and does not wait for request tasks. A fault from the loop
            // arrives as an AggregateException and is discarded so that Dispose can finish.
            _listenerTask?.Wait(TimeSpan.FromSeconds(2));
        } catch (AggregateException) {
        }
        _shutdown.Dispose();
    }
}

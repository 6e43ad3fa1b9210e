/*
 * Sends each query as a GET to a fixed Lua endpoint under the emulator base URL. It maps a 404,
 * other failed statuses, timeouts and connection errors to failure replies, so callers branch on
 * error strings for these cases.
 */
using System.Net;

namespace SelvaLix.CrashConnector.Emulator;

public sealed class CrashReduxClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;

    public CrashReduxClient(CrashEmulatorOptions options) : this(options, null) { }

    public CrashReduxClient(CrashEmulatorOptions options, HttpMessageHandler? messageHandler)
    {
        BaseUrl = options.BaseUrl.TrimEnd('/');
        _endpoint = new Uri(BaseUrl + "/api/v1/lua/crash");
        _http = messageHandler is null ? new HttpClient() : new HttpClient(messageHandler);
        // A request that runs longer than three seconds is cancelled by the client itself.
        _http.Timeout = TimeSpan.FromSeconds(3);
    }

    public string BaseUrl { get; }

    public async Task<CrashReduxReply> SendAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // The query is appended without encoding, so callers pass it already in key=value
            // form.
            using var response = await _http.GetAsync(new Uri($"{_endpoint}?{query}"), cancellationToken);
            if (!response.IsSuccessStatusCode)
                return CrashReduxReply.Failure(response.StatusCode == HttpStatusCode.NotFound
                    ? "bootstrap_missing"
                    : "emulator_error");
            return CrashReduxReply.Parse((await response.Content.ReadAsStringAsync(cancellationToken)).Trim());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This catch is reached only when the caller did not cancel, so it marks the client
            // timeout; the caller's own cancellation propagates.
            return CrashReduxReply.Failure("timeout");
        }
        catch (HttpRequestException)
        {
            return CrashReduxReply.Failure("emulator_unreachable");
        }
    }

    public void Dispose() => _http.Dispose();
    }

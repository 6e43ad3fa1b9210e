/*
 * Talks over HTTP to the local connector at a validated loopback base URL, with a 5-second timeout
 * per request. CheckHealthAsync sends GET health, DeliverAsync posts one command key to event, and
 * SetAutomaticItemsAsync posts the mode to item-mode. Bodies are read as loose JSON through
 * ReadJsonAsync and the Bool and String helpers, so missing or malformed fields become false or
 * null instead of exceptions. Timeouts and connection failures come back as result objects, while
 * cancellation by the caller still throws.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyreMex.App.ViewModels;
using SyreMex.Core.Live;
namespace SyreMex.App.Services;

public sealed class StrikersGameClient : IGameConnectorClient
{
    private readonly HttpClient _http; private readonly Uri _baseUri;
    public StrikersGameClient(string baseUrl):this(baseUrl,null){}
    /// <summary>
    /// Non-loopback URLs are rejected before any client exists; a supplied handler replaces the
    /// default one inside the HttpClient.
    /// </summary>
    public StrikersGameClient(string baseUrl,HttpMessageHandler? messageHandler){if(!GameConnectorClientFactory.TryValidateLoopbackUrl(baseUrl,out var parsed,out var error))throw new ArgumentException(error,nameof(baseUrl));_baseUri=parsed;_http=messageHandler is null?new():new(messageHandler);_http.Timeout=TimeSpan.FromSeconds(5);}
    public int MinimumIntervalMs=>150;
    public async Task<ConnectorHealth> CheckHealthAsync(CancellationToken cancellationToken=default){try{using var response=await _http.GetAsync(new Uri(_baseUri,"health"),cancellationToken);var body=await ReadJsonAsync(response,cancellationToken);var isConnector=string.Equals(String(body,"service"),"strikers-connector",StringComparison.OrdinalIgnoreCase)&&Bool(body,"connector_running");if(!isConnector)return new(false,(int)response.StatusCode,null,null,$"La respuesta no corresponde a StrikersConnector (HTTP {(int)response.StatusCode}).");var matchInProgress=Bool(body,"match_in_progress");var executable=response.IsSuccessStatusCode&&Bool(body,"dolphin_attached")&&Bool(body,"game_loaded");return new(executable,(int)response.StatusCode,String(body,"status")??"connector_running",String(body,"connector_version"),String(body,"message")??(executable?"Dolphin y Mario Smash Football están listos.":"Mario Smash Football todavía no está cargado en Dolphin."),matchInProgress);}catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested){return new(false,null,null,null,"StrikersConnector no respondió antes del límite de tiempo.");}catch(HttpRequestException exception){return new(false,null,null,null,"No se pudo conectar con StrikersConnector: "+exception.Message);}}
    /// <summary>
    /// Each call gets a fresh request id, so a caller's retry is sent as a new event. Success needs
    /// a 2xx status, ok true and status exactly "executed". The second result field is true only
    /// for timeout and connection errors.
    /// </summary>
    public async Task<GameDeliveryResult> DeliverAsync(AssignmentCommandItem command,NormalizedLiveEvent? liveEvent=null,CancellationToken cancellationToken=default){var request=new StrikersEventRequest(Guid.NewGuid().ToString("D"),command.Key);try{using var response=await _http.PostAsJsonAsync(new Uri(_baseUri,"event"),request,cancellationToken);var body=await ReadJsonAsync(response,cancellationToken);var status=String(body,"status")??"invalid_response";var message=String(body,"message")??$"StrikersConnector respondió HTTP {(int)response.StatusCode}.";return new(response.IsSuccessStatusCode&&Bool(body,"ok")&&status=="executed",false,(int)response.StatusCode,status,message);}catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested){return new(false,true,null,"timeout","La solicitud agotó el tiempo; no se reintentará automáticamente.");}catch(HttpRequestException exception){return new(false,true,null,"connection_error",exception.Message);}}
    /// <summary>
    /// Unlike DeliverAsync, success here needs only a 2xx status and ok true; the status text is
    /// not checked.
    /// </summary>
    public async Task<GameDeliveryResult> SetAutomaticItemsAsync(bool automaticItems,CancellationToken cancellationToken=default){try{using var response=await _http.PostAsJsonAsync(new Uri(_baseUri,"item-mode"),new StrikersItemModeRequest(automaticItems),cancellationToken);var body=await ReadJsonAsync(response,cancellationToken);var status=String(body,"status")??"invalid_response";var message=String(body,"message")??$"StrikersConnector respondió HTTP {(int)response.StatusCode}.";return new(response.IsSuccessStatusCode&&Bool(body,"ok"),false,(int)response.StatusCode,status,message);}catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested){return new(false,true,null,"timeout","StrikersConnector no respondió antes del límite de tiempo.");}catch(HttpRequestException exception){return new(false,true,null,"connection_error",exception.Message);}}
    /// <summary>
    /// A body that fails to parse becomes null, which the helpers below treat as having no fields.
    /// </summary>
    private static async Task<JsonElement?> ReadJsonAsync(HttpResponseMessage response,CancellationToken token){try{return await response.Content.ReadFromJsonAsync<JsonElement>(token);}catch(JsonException){return null;}}
    /// <summary>
    /// Only a literal JSON true counts; the string "true", the number 1 or an absent key all give
    /// false.
    /// </summary>
    private static bool Bool(JsonElement? body,string name)=>body is{ValueKind:JsonValueKind.Object}element&&element.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.True;
    private static string? String(JsonElement? body,string name)=>body is{ValueKind:JsonValueKind.Object}element&&element.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString():null;
    public void Dispose()=>_http.Dispose();
    /// <summary>
    /// Serialized with snake_case keys, e.g. {"request_id":"…","action_key":"…"}.
    /// </summary>
    private sealed record StrikersEventRequest([property:JsonPropertyName("request_id")]string RequestId,[property:JsonPropertyName("action_key")]string ActionKey);
    private sealed record StrikersItemModeRequest([property:JsonPropertyName("automatic_items")]bool AutomaticItems);
}

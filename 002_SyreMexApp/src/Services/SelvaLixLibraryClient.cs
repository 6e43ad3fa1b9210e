/*
 * Wraps a remote HTTP API for a cloud media library and for tracks, using one HttpClient whose
 * base address is fixed at construction. Every public call builds its request through
 * AuthorizedAsync, which gets a bearer token and device id at call time. It sends the request
 * through SendAsync, so network failures surface as InvalidOperationException, and then passes the
 * response to EnsureSuccess before anything is deserialized. JSON replies are read into small
 * private envelope records. The instance owns its HttpClient and releases it only in Dispose.
 */
using System.IO;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed class SelvaLixLibraryClient : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Invoked on every request rather than once, so a token renewed elsewhere is picked up; a null
    /// or blank result stops the request before it is sent.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _accessToken;
    private readonly Func<string> _deviceId;
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON such as "items" bind to the PascalCase record
    /// members below; these options are used only for reading responses.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public SelvaLixLibraryClient(string apiBaseUrl, Func<CancellationToken, Task<string>> accessToken, Func<string> deviceId)
    {
        _accessToken = accessToken;
        _deviceId = deviceId;
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(3)
        };
    }

    public async Task<IReadOnlyList<CloudAssetItem>> ListAsync(string scope, string? mediaType = null, CancellationToken cancellationToken = default)
    {
        // A null, blank or "all" media type adds no filter; "image" yields "&type=image", giving
        // v1/assets/personal?limit=100&type=image. The limit is always 100 and no further pages
        // are requested.
        var typeQuery = string.IsNullOrWhiteSpace(mediaType) || mediaType == "all"
            ? string.Empty
            : "&type=" + Uri.EscapeDataString(mediaType);
        using var request = await AuthorizedAsync(HttpMethod.Get, $"v1/assets/{scope}?limit=100{typeQuery}", cancellationToken);
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        var payload = JsonSerializer.Deserialize<AssetListResponse>(body, _json);
        // A JSON null body or an absent items array yields an empty list instead of null.
        return payload?.Items ?? [];
    }

    public async Task<CloudMediaPolicy> GetMediaPolicyAsync(CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(HttpMethod.Get, "v1/media-policy", cancellationToken);
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        // A JSON null body is turned into an exception so callers never receive a null policy.
        return JsonSerializer.Deserialize<CloudMediaPolicy>(body, _json)
            ?? throw new InvalidOperationException("La API no devolvió la política de archivos multimedia.");
    }

    public async Task<CloudAssetItem> UploadAsync(string scope, string filePath, string displayName, CancellationToken cancellationToken = default)
    {
        // The scope is checked before the file is opened, so an invalid scope never touches the
        // disk.
        EnsureScope(scope);
        // The stream is read while the form is sent and is disposed only when the method returns,
        // after the response has been read.
        await using var stream = File.OpenRead(filePath);
        using var form = new MultipartFormDataContent();
        using var fileContent = new StreamContent(stream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(MimeTypeFor(filePath));
        var fileName = Path.GetFileName(filePath);
        // Name and FileName are quoted by hand with backslash escaping, while FileNameStar carries
        // the same name in its encoded form for names outside ASCII.
        fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = QuoteContentDispositionValue("file"),
            FileName = QuoteContentDispositionValue(fileName),
            FileNameStar = fileName
        };
        form.Add(fileContent);
        using var displayNameContent = new StringContent(displayName);
        displayNameContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = QuoteContentDispositionValue("displayName")
        };
        form.Add(displayNameContent);

        using var request = await AuthorizedAsync(HttpMethod.Post, $"v1/assets/{scope}", cancellationToken);
        // The body is attached after AuthorizedAsync because that helper builds requests without
        // content.
        request.Content = form;
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        // Two separate checks give the same message whether the whole payload or only its item is
        // missing.
        var payload = JsonSerializer.Deserialize<AssetMutationResponse>(body, _json)
            ?? throw new InvalidOperationException("La API no devolvió el archivo cargado.");
        return payload.Item ?? throw new InvalidOperationException("La API no devolvió el archivo cargado.");
    }

    public async Task DownloadAsync(CloudAssetItem item, string destinationPath, CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Get, $"v1/assets/{item.Scope}/{Uri.EscapeDataString(item.Id)}/content", cancellationToken);
        // ResponseHeadersRead lets the file body be streamed to disk instead of buffered in
        // memory; the body is read as text only on failure.
        using var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The status is already known to be unsuccessful, so EnsureSuccess always throws here
            // and the copy below runs only for successful responses.
            EnsureSuccess(response, body);
        }

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create overwrites any existing file; the 81920-byte buffer and the async flag
        // go with the CopyToAsync below.
        await using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        await source.CopyToAsync(destination, cancellationToken);
    }

    public async Task DeleteAsync(string scope, string id, CancellationToken cancellationToken)
    {
        EnsureScope(scope);
        using var request = await AuthorizedAsync(HttpMethod.Delete, $"v1/assets/{scope}/{Uri.EscapeDataString(id)}", cancellationToken);
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    public async Task<IReadOnlyList<RobloxTrack>> ListRobloxTracksAsync(string scope, CancellationToken cancellationToken)
    {
        EnsureScope(scope);
        using var request = await AuthorizedAsync(HttpMethod.Get, $"v1/roblox-tracks/{scope}", cancellationToken);
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        var payload = JsonSerializer.Deserialize<RobloxTrackListResponse>(body, _json);
        return payload?.Items ?? [];
    }

    public async Task<RobloxTrack> CreateRobloxTrackAsync(string scope, string kind, RobloxTrackDraft draft, CancellationToken cancellationToken)
    {
        EnsureScope(scope);
        using var request = await AuthorizedAsync(HttpMethod.Post, $"v1/roblox-tracks/{scope}", cancellationToken);
        request.Content = TrackContent(kind, draft);
        return await SendTrackAsync(request, cancellationToken);
    }

    public async Task<RobloxTrack> UpdateRobloxTrackAsync(RobloxTrack track, RobloxTrackDraft draft, CancellationToken cancellationToken)
    {
        EnsureScope(track.Scope);
        using var request = await AuthorizedAsync(
            HttpMethod.Put,
            $"v1/roblox-tracks/{track.Scope}/{Uri.EscapeDataString(track.Id)}",
            cancellationToken);
        // The existing track's kind is sent again, so this call cannot change a track's kind.
        request.Content = TrackContent(track.Kind, draft);
        return await SendTrackAsync(request, cancellationToken);
    }

    public async Task DeleteRobloxTrackAsync(RobloxTrack track, CancellationToken cancellationToken)
    {
        EnsureScope(track.Scope);
        using var request = await AuthorizedAsync(
            HttpMethod.Delete,
            $"v1/roblox-tracks/{track.Scope}/{Uri.EscapeDataString(track.Id)}",
            cancellationToken);
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    private static StringContent TrackContent(string kind, RobloxTrackDraft draft)
    {
        // Serialized with default options rather than _json, so the names are written as declared:
        // "kind" in lowercase and DisplayName, AudioId, DurationSeconds and EmoteId in PascalCase.
        var payload = JsonSerializer.Serialize(new
        {
            kind,
            draft.DisplayName,
            draft.AudioId,
            draft.DurationSeconds,
            draft.EmoteId
        });
        return new StringContent(payload, Encoding.UTF8, "application/json");
    }

    private async Task<RobloxTrack> SendTrackAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        var payload = JsonSerializer.Deserialize<RobloxTrackMutationResponse>(body, _json);
        return payload?.Item ?? throw new InvalidOperationException("La API no devolvió la música guardada.");
    }

    private async Task<HttpRequestMessage> AuthorizedAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        // The token is fetched for each request; a blank token ends the call before any network
        // traffic.
        var accessToken = await _accessToken(cancellationToken);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("Inicia sesión para usar la biblioteca en la nube.");
        }
        var request = new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
        };
        // TryAddWithoutValidation skips header format checks; the device id delegate is called on
        // every request.
        request.Headers.TryAddWithoutValidation("X-Drive-Device", _deviceId());
        return request;
    }

    private static void EnsureScope(string scope)
    {
        // Matching is exact and case-sensitive, so "Personal" or " official" is rejected.
        if (scope is not ("official" or "personal"))
        {
            throw new ArgumentOutOfRangeException(nameof(scope), "El ámbito de biblioteca no es válido.");
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option, CancellationToken cancellationToken)
    {
        try
        {
            // Only HttpRequestException is wrapped; timeouts and cancellations surface unchanged
            // as TaskCanceledException.
            return await _httpClient.SendAsync(request, option, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException(
                "No se pudo comunicar con SelvaLix. En la PC del trabajo el dominio público puede estar bloqueado por la política institucional; prueba desde el celular o la PC de casa.",
                exception);
        }
    }

    private void EnsureSuccess(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string? message = null;
        try
        {
            // Expects a body shaped like {"error":{"message":"..."}}; any missing level leaves
            // message null.
            message = JsonSerializer.Deserialize<ApiErrorResponse>(body, _json)?.Error?.Message;
        }
        catch (JsonException)
        {
            // El cuerpo de error puede no ser JSON si se trata de un fallo de infraestructura.
        }

        // A 401 replaces any message from the server with a fixed sign-in prompt.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            message = "La sesión venció o el access token no es válido. Cierra la sesión y vuelve a ingresar.";
        }

        // Falls back to the numeric status, so a 502 with a non-JSON body reports 502.
        throw new InvalidOperationException(message ?? $"SelvaLix respondió con el estado {(int)response.StatusCode}.");
    }

    private static string MimeTypeFor(string path)
    {
        // The extension is lowercased first, so ".PNG" matches; a missing or unlisted extension
        // falls back to application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".webm" => "video/webm",
            ".mp4" => "video/mp4",
            ".m4v" => "video/x-m4v",
            ".mov" => "video/quicktime",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".m4a" => "audio/mp4",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again; a\b"c becomes "a\\b\"c".
    /// </summary>
    private static string QuoteContentDispositionValue(string value) =>
        "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Positional records bound through their constructor parameters; the case-insensitive options
    /// match "items" or "item" in the reply.
    /// </summary>
    private sealed record AssetListResponse(IReadOnlyList<CloudAssetItem> Items);
    private sealed record AssetMutationResponse(CloudAssetItem Item);
    private sealed record RobloxTrackListResponse(IReadOnlyList<RobloxTrack> Items);
    private sealed record RobloxTrackMutationResponse(RobloxTrack Item);
    private sealed record ApiErrorResponse(ApiErrorBody Error);
    private sealed record ApiErrorBody(string Code, string Message, string RequestId);

    /// <summary>
    /// Disposes the owned HttpClient; the client must not be used after this.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}

using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SyreMex.App.Services;

/// <summary>
/// Downloads one file into a partial file that survives a failure or cancellation; the next call
/// asks the server only for the bytes still missing.
/// </summary>
public sealed class ResumableDownload(HttpClient? httpClient)
{
    /// <summary>Used when no client is given; one instance for the whole app.</summary>
    private static readonly HttpClient SharedClient = new();

    private readonly HttpClient _http = httpClient ?? SharedClient;

    /// <summary>
    /// Brings <paramref name="path"/> up to <paramref name="expectedBytes"/> bytes from
    /// <paramref name="url"/>, reporting progress as a fraction from 0 to 1. Size and hash are
    /// checked by the caller.
    /// </summary>
    public async Task DownloadAsync(
        Uri url,
        string path,
        long expectedBytes,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        var existing = File.Exists(path) ? new FileInfo(path).Length : 0;
        // A partial file longer than the published size cannot be the start of it.
        if (existing > expectedBytes)
        {
            File.Delete(path);
            existing = 0;
        }
        if (existing == expectedBytes)
        {
            progress.Report(1);
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A server that ignores the range sends the whole file with 200, so the partial file
        // starts again from its first byte.
        if (existing > 0 && response.StatusCode != HttpStatusCode.PartialContent) existing = 0;

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destination = new FileStream(
            path,
            existing > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            81920,
            true);
        var buffer = new byte[81920];
        var received = existing;
        progress.Report((double)received / expectedBytes);
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            progress.Report(Math.Min(1, (double)received / expectedBytes));
        }
    }
}

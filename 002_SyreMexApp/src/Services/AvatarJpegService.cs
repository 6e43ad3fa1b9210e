using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SyreMex.App.Services;

/// <summary>
/// Avatar del usuario del evento (URL https), convertido a JPEG 128×128 en
/// memoria. El caché es en memoria y acotado (MaxCached): al llenarse se
/// vacía entero.
/// </summary>
public sealed class AvatarJpegService : IDisposable
{
    // Tope del cache en memoria de este servicio.
    // Eviction = vaciar el cache entero.
    private const int MaxCached = 256;

    /// <summary>
    /// Output edge in pixels for the square JPEG.
    /// </summary>
    private const int Side = 128;
    /// <summary>
    /// Upper limit for a downloaded image, both as declared and as actually read: 1,000,000 bytes.
    /// </summary>
    private const int MaxBytes = 1_000_000;

    private readonly HttpClient _http;
    /// <summary>
    /// Keyed by the exact URL string; URLs that differ only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string,
        Lazy<Task<byte[]?>>> _cache = new(StringComparer.Ordinal);

    public AvatarJpegService()
    {
        // Six seconds covers the whole download, so a slow host gives no photo rather than a
        // stalled fetch.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("SelvaLix", "1.0"));
    }

    public Task<byte[]?> GetAsync(
        string url, CancellationToken cancellationToken)
    {
        // URL inválida o NO https → sin foto.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
            return Task.FromResult<byte[]?>(null);

        // Avatar ausente/no decodificable/tamaño fuera de rango → null.
        // El GetOrAdd deduplica: peticiones simultáneas comparten una sola
        // descarga + conversión. Al llenarse, se descarta el mapa entero;
        // las tareas ya adquiridas siguen completándose.
        if (_cache.Count >= MaxCached)
            _cache.Clear();
        // ExecutionAndPublication means the download starts at most once per entry, even if many
        // callers race on a new URL.
        var lazy = _cache.GetOrAdd(url, key =>
            new Lazy<Task<byte[]?>>(
                () => DownloadAndConvertAsync(key),
                LazyThreadSafetyMode.ExecutionAndPublication));
        // WaitAsync espera ESTA llamada por su propio token; la compartida
        // sigue sirviendo a las demás esperas que queden en marcha.
        return lazy.Value.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Deliberately takes no caller token: the shared download must outlive any single canceled
    /// waiter. Failed results stay cached as null until the next clear.
    /// </summary>
    private async Task<byte[]?> DownloadAndConvertAsync(string url)
    {
        try
        {
            using var response = await _http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            // Un Content-Length declarado por encima del tope sale sin
            // descargar el cuerpo; el tamaño real se vuelve a comprobar
            // después de leerlo.
            if (response.Content.Headers.ContentLength is
                { } declaredLength && declaredLength > MaxBytes)
                return null;

            var bytes = await response.Content.ReadAsByteArrayAsync()
                .ConfigureAwait(false);
            // Checked again because Content-Length can be absent or wrong.
            if (bytes.Length == 0 || bytes.Length > MaxBytes) return null;
            return ToJpeg(bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   or TaskCanceledException
                                   or IOException)
        {
            // Red/DNS/timeout → sin foto.
            return null;
        }
    }

    /// <summary>
    /// PNG/JPEG → JPEG 128×128 del cuadrado central, calidad 90. Null en
    /// cualquier formato que no se pueda decodificar.
    /// </summary>
    public static byte[]? ToJpeg(byte[] image)
    {
        try
        {
            using var stream = new MemoryStream(image, writable: false);
            // OnLoad reads the stream fully now, so the bitmap stays usable after the using block
            // disposes the stream.
            var source = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad).Frames[0];

            // Example: 400×300 gives side 300, crop origin (50,0), scale 128/300.
            var side = Math.Min(source.PixelWidth, source.PixelHeight);
            if (side <= 0) return null;

            // Cuadrado central y escalado a 128×128; se ignora el perfil de
            // color embebido.
            var cropRect = new Int32Rect(
                (source.PixelWidth - side) / 2,
                (source.PixelHeight - side) / 2,
                side,
                side);
            var cropped = new CroppedBitmap(source, cropRect);
            // Images smaller than 128 px are scaled up.
            var scale = (double)Side / side;
            var resized = new TransformedBitmap(cropped,
                new ScaleTransform(scale, scale));
            // JPEG no maneja alfa; convertir evita fallos del encoder.
            var rgb = new FormatConvertedBitmap(resized, PixelFormats.Bgr24,
                null, 0);

            // Quality 90 on a 128×128 image keeps avatar_jpg small in the base64 payload.
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(rgb));
            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        }
        catch (Exception ex) when (ex is NotSupportedException
                                   or FileFormatException
                                   or ArgumentException
                                   or InvalidOperationException
                                   or IOException
                                   or System.Runtime.InteropServices.COMException)
        {
            // Any decoding or encoding failure yields no photo instead of an exception.
            return null;
        }
    }

    public void Dispose() => _http.Dispose();
}

/*
 * Attaches a yellow name label and, once available, a round avatar sprite above a target
 * transform, positioned from the target's rendered bounds and sized to a fixed world scale.
 * Register creates the label at once and either reuses a cached avatar or starts a background
 * download keyed by its URL string. The download checks each URL, follows up to three redirects by
 * hand, limits the body size, and decodes to a circle-masked RGBA buffer off the game thread.
 * PumpOnMainThread must be called regularly from the game thread: it drops entries whose targets
 * are gone, turns finished downloads into a Texture2D and Sprite, caches them and attaches them to
 * every waiting entry with that URL. Cached avatars and pending downloads share one count limit,
 * and Dispose cancels pending work and destroys the cached Unity objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UnityEngine;
using UnityEngine.UI;

namespace PvZFusionConnector.Runtime;

public sealed class ViewerOverlayManager : IDisposable
{
    /// <summary>
    /// Applied both to the declared Content-Length and to the bytes actually streamed, so a missing
    /// or wrong header cannot get a larger body through.
    /// </summary>
    private const int MaxAvatarBytes = 1_000_000;
    /// <summary>
    /// Counts cached avatars and pending downloads together; see EnsureAvatarCapacity and
    /// StartAvatarDownload.
    /// </summary>
    private const int MaxAvatarCache = 512;
    private const float OverlayBaseScale = 0.31f;
    /// <summary>
    /// World-space sizes; CounterScaled divides them by the target's lossy scale so the overlay's
    /// world size does not depend on the plant's scale.
    /// </summary>
    private const float AvatarWorldScale = 0.62f;
    private const float LabelWorldScale = 0.093f;

    private readonly HttpClient _http;
    private readonly List<Entry> _entries = new();
    private readonly Dictionary<string, AvatarAsset> _avatars = new(StringComparer.Ordinal);
    /// <summary>
    /// A URL sits here from StartAvatarDownload until PumpOnMainThread collects its finished task;
    /// it is never started while already cached or pending.
    /// </summary>
    private readonly Dictionary<string, Task<DecodedAvatar?>> _downloads = new(StringComparer.Ordinal);
    /// <summary>
    /// Token given to every download; cancelled in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Looked up on the first label; while no font is found, ??= retries the lookup for each later
    /// label.
    /// </summary>
    private TMP_FontAsset? _font;
    /// <summary>
    /// Shared by every attached avatar renderer; created on the first attach that finds the shader.
    /// </summary>
    private static Material? _avatarMaterial;

    public ViewerOverlayManager()
    {
        // Automatic redirects are off so DownloadAvatarAsync can check every hop with
        // IsSafeAvatarUri before following it.
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        })
        {
            Timeout = TimeSpan.FromSeconds(6),
        };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue(
                "PvZFusionConnector", "0.12.21"));
    }

    /// <summary>
    /// Returns with no effect for a null target or absent attribution; any exception is logged by
    /// type name only and swallowed, so the caller never sees it.
    /// </summary>
    public void Register(Transform target, ViewerAttribution attribution)
    {
        if (target is null || !attribution.IsPresent) return;
        try
        {
            // Variant, display names, and stable ViewerIds are intentionally never logged.
            MelonLoader.MelonLogger.Msg(
                "Viewer overlay: registered; avatar_url=" +
                (string.IsNullOrEmpty(attribution.AvatarUrl) ? "absent" : "present") + ".");

            // Positions are worked out in world space above the top of the bounds, then turned
            // into target-local points so the overlay moves with the plant. Example: bounds center
            // y 1.0, extents y 0.5 gives a label at world y 1.7 and an avatar at 2.05.
            var bounds = CalculateWorldBounds(target);
            // Scale the overlay with the already scaled plant.
            Vector3 targetScale = target.lossyScale;
            Vector3 labelPosition = target.InverseTransformPoint(
                    bounds.center + new Vector3(0, bounds.extents.y + 0.2f, 0));
            Vector3 avatarPosition = target.InverseTransformPoint(
                    bounds.center + new Vector3(0, bounds.extents.y + 0.55f, 0));
            var entry = new Entry(target, attribution.AvatarUrl, avatarPosition, targetScale)
            {
                LabelObject = CreateLabel(target, attribution.DisplayName, labelPosition, targetScale),
            };
            // Added before the cache lookup so a download finishing later can find this entry and
            // attach to it.
            _entries.Add(entry);

            if (_avatars.TryGetValue(attribution.AvatarUrl, out var asset))
            {
                AttachAvatar(entry, asset);
            }
            else
            {
                // An empty or unsafe URL leaves the entry with only its label, since
                // StartAvatarDownload ignores such URLs.
                StartAvatarDownload(attribution.AvatarUrl);
            }
        }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Warning(
                "Viewer overlay: registration_failed; error=" + ex.GetType().Name + ".");
        }
    }

    public void PumpOnMainThread()
    {
        RemoveDeadEntries();
        // Iterates a snapshot because finished keys are removed from _downloads inside the loop.
        foreach (var completed in _downloads.ToArray())
        {
            if (!completed.Value.IsCompleted) continue;
            _downloads.Remove(completed.Key);
            DecodedAvatar? decoded;
            // GetResult rethrows the task's own exception, including cancellation, which is logged
            // and treated like a failed download.
            try { decoded = completed.Value.GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                decoded = null;
                MelonLoader.MelonLogger.Warning(
                    "Viewer avatar: processing_failed; error=" + ex.GetType().Name + ".");
            }
            // Null means the download or decode was rejected or failed; the URL has already left
            // _downloads, so a later Register with that URL starts a fresh attempt.
            if (decoded == null) continue;
            Texture2D? texture = null;
            Sprite? sprite = null;
            try
            {
                // Runs on Melon's main thread; Unity objects are never touched from ImageSharp's worker.
                texture = new Texture2D(decoded.Width, decoded.Height, TextureFormat.RGBA32, false);
                texture.SetPixels32(decoded.Pixels);
                texture.Apply(false, false);
                // Pivot at the centre so the avatar sits centred on its local position.
                sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
                if (sprite is null) throw new InvalidOperationException();
                var asset = new AvatarAsset(texture, sprite);
                // Cached before attaching so any later Register with the same URL reuses it
                // without downloading.
                _avatars[completed.Key] = asset;
                MelonLoader.MelonLogger.Msg("Viewer avatar: texture_and_sprite_created.");
                foreach (var entry in _entries)
                {
                    // Only entries still lacking an avatar; entries with destroyed targets were
                    // already pruned by RemoveDeadEntries at the top of this call.
                    if (entry.AvatarObject == null && string.Equals(entry.AvatarUrl, completed.Key, StringComparison.Ordinal))
                    {
                        AttachAvatar(entry, asset);
                    }
                }
            }
            catch (Exception ex)
            {
                // The texture and sprite made so far are destroyed, and the failure is only
                // logged.
                try
                {
                    if (sprite is not null) UnityEngine.Object.Destroy(sprite);
                    if (texture is not null) UnityEngine.Object.Destroy(texture);
                }
                catch { }
                MelonLoader.MelonLogger.Warning(
                    "Viewer avatar: unity_texture_failed; error=" + ex.GetType().Name + ".");
            }
        }
    }

    /// <summary>
    /// Skips empty, already cached, already pending or unsafe URLs. If one free slot cannot be
    /// made, no download starts and the entry keeps only its label.
    /// </summary>
    private void StartAvatarDownload(string url)
    {
        if (string.IsNullOrEmpty(url) || _avatars.ContainsKey(url) || _downloads.ContainsKey(url) ||
            !IsSafeAvatarUri(url, out _)) return;
        EnsureAvatarCapacity();
        if (_avatars.Count + _downloads.Count >= MaxAvatarCache) return;
        // The task starts at once; its result is collected only by PumpOnMainThread.
        _downloads[url] = DownloadAndDecodeAvatarAsync(url, _closing.Token);
        MelonLoader.MelonLogger.Msg("Viewer avatar: download_started.");
    }

    private async Task<DecodedAvatar?> DownloadAndDecodeAvatarAsync(
        string url, CancellationToken cancellationToken)
    {
        // Keep HTTP and PNG decoding off Melon's thread. Only the returned immutable RGBA buffer
        // crosses back to the connector's main thread, where Texture2D/Sprite ownership begins.
        var bytes = await DownloadAvatarAsync(url, cancellationToken).ConfigureAwait(false);
        if (bytes == null || bytes.Length == 0) return null;
        // The token only stops the decode if cancellation came before it started; a running decode
        // is not interrupted.
        return await Task.Run(() => DecodeAvatar(bytes), cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]?> DownloadAvatarAsync(
        string url, CancellationToken cancellationToken)
    {
        // current holds the parsed URI and becomes the base for resolving relative redirects.
        if (!IsSafeAvatarUri(url, out var current)) return null;
        try
        {
            // Four passes at most: the first request plus three redirects. A fourth redirect ends
            // the loop and falls through to the null return below.
            for (int redirect = 0; redirect <= 3; redirect++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, current);
                using var response = await _http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                int status = (int)response.StatusCode;
                // Every 3xx status is treated as a redirect; a relative Location is resolved
                // against the current URI and rechecked, so a hop to plain HTTP or loopback stops
                // the download.
                if (status is >= 300 and <= 399)
                {
                    var location = response.Headers.Location;
                    if (location == null) return null;
                    var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                    if (!IsSafeAvatarUri(next.ToString(), out current)) return null;
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    MelonLoader.MelonLogger.Warning(
                        $"Viewer avatar: download_rejected; status={(int)response.StatusCode}.");
                    return null;
                }
                // A missing Content-Type counts as not an image.
                if (!(response.Content.Headers.ContentType?.MediaType ?? "")
                        .StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    MelonLoader.MelonLogger.Warning(
                        "Viewer avatar: download_rejected; content_type=other.");
                    return null;
                }
                var length = response.Content.Headers.ContentLength;
                // A null ContentLength compares false here, leaving the streaming check below to
                // enforce the limit. Example: a declared 1,200,000 bytes is rejected before any
                // body is read.
                if (length > MaxAvatarBytes)
                {
                    MelonLoader.MelonLogger.Warning(
                        "Viewer avatar: download_rejected; reason=too_large.");
                    return null;
                }
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false);
                using var destination = new MemoryStream();
                var buffer = new byte[16 * 1024];
                while (true)
                {
                    int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0) break;
                    // Checked before writing, so the buffer never holds more than the limit.
                    // Example: 990,000 stored plus a 16,384-byte read gives 1,006,384, which is
                    // rejected.
                    if (destination.Length + read > MaxAvatarBytes)
                    {
                        MelonLoader.MelonLogger.Warning(
                            "Viewer avatar: download_rejected; reason=too_large.");
                        return null;
                    }
                    destination.Write(buffer, 0, read);
                }
                var data = destination.ToArray();
                MelonLoader.MelonLogger.Msg($"Viewer avatar: downloaded; bytes={data.Length}.");
                return data;
            }
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation and network errors all end here and yield null.
            MelonLoader.MelonLogger.Warning(
                "Viewer avatar: download_failed; error=" + ex.GetType().Name + ".");
        }
        return null;
    }

    /// <summary>
    /// Runs on a worker thread and creates only plain Color32 values, no Unity objects. Any failure
    /// yields null.
    /// </summary>
    private static DecodedAvatar? DecodeAvatar(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes, false);
            // Avoid Unity ImageConversion.LoadImage and contain decompression bombs: read the header
            // dimensions before any pixel buffer is allocated.
            var info = SixLabors.ImageSharp.Image.Identify(stream);
            // Each side must be between 1 and 2048 pixels; for example 4096×100 is rejected before
            // a pixel buffer exists.
            if (info == null || info.Width <= 0 || info.Height <= 0 || info.Width > 2048 || info.Height > 2048)
            {
                return null;
            }
            // Identify advanced the stream, so it is rewound for the full load.
            stream.Position = 0;
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(stream);
            if (image.Width <= 0 || image.Height <= 0 || image.Width > 2048 || image.Height > 2048)
            {
                return null;
            }
            int width = image.Width, height = image.Height;
            // At most 2048 × 2048 = 4,194,304 entries.
            var pixels = new Color32[width * height];
            // Centre in pixel coordinates: width 5 gives 2.0, width 4 gives 1.5.
            float centerX = (width - 1) / 2f;
            float centerY = (height - 1) / 2f;
            // Radius is half the shorter side, so a non-square image keeps a circle fitting its
            // short side. Example 4×4: radius squared 4; corner (0,0) has dx = dy = -1.5, distance
            // squared 4.5, so it becomes transparent.
            float radiusSquared = MathF.Pow(Math.Min(width, height) / 2f, 2);
            image.ProcessPixelRows(accessor =>
            {
                for (int sourceY = 0; sourceY < height; sourceY++)
                {
                    var row = accessor.GetRowSpan(sourceY);
                    int targetY = height - 1 - sourceY; // Image coordinates are top-down; Unity is bottom-up.
                    for (int x = 0; x < width; x++)
                    {
                        var pixel = row[x];
                        float dx = x - centerX, dy = targetY - centerY;
                        // Pixels inside the circle keep their own alpha, pixels outside get 0;
                        // colour channels are copied unchanged.
                        byte alpha = dx * dx + dy * dy <= radiusSquared ? pixel.A : (byte)0;
                        // Row-major with row 0 at the bottom, matching SetPixels32.
                        pixels[targetY * width + x] = new Color32(pixel.R, pixel.G, pixel.B, alpha);
                    }
                }
            });
            MelonLoader.MelonLogger.Msg($"Viewer avatar: decoded; width={width}; height={height}.");
            return new DecodedAvatar(width, height, pixels);
        }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Warning(
                "Viewer avatar: decode_failed; error=" + ex.GetType().Name + ".");
            return null;
        }
    }

    private GameObject CreateLabel(Transform target, string displayName, Vector3 localPosition, Vector3 targetScale)
    {
        var labelObject = new GameObject("PvZConnector.ViewerName");
        labelObject.transform.SetParent(target, false);
        labelObject.transform.localPosition = localPosition;
        // Example: lossy scale (2, 2, 1) gives local scale (0.0465, 0.0465, 0.093), so the label's
        // world scale is 0.093 on every axis.
        labelObject.transform.localScale = CounterScaled(LabelWorldScale, targetScale);
        var text = labelObject.AddComponent<TextMeshPro>();
        text.text = TruncateDisplayName(displayName);
        text.fontSize = 25;
        text.fontStyle = FontStyles.Bold;
        text.color = UnityEngine.Color.yellow;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        // Higher than the avatar's 20, so within a shared sorting layer the label draws over the
        // avatar.
        text.sortingOrder = 10000;
        _font ??= FindFont();
        if (_font is not null) text.font = _font;
        return labelObject;
    }

    /// <summary>
    /// ParseCombiningCharacters returns the start index of each text element; cutting at the 13th
    /// start keeps exactly 12. A name of 15 elements is cut, one of 12 or fewer is returned
    /// unchanged, and an empty name stays empty.
    /// </summary>
    private static string TruncateDisplayName(string displayName)
    {
        // Use grapheme clusters rather than code points.
        var elements = StringInfo.ParseCombiningCharacters(displayName);
        return elements.Length > 12 ? displayName.Substring(0, elements[12]) : displayName;
    }

    private static void AttachAvatar(Entry entry, AvatarAsset asset)
    {
        try
        {
            // Unity's == treats a destroyed target as null; an existing avatar makes repeat calls
            // no-ops, so each entry gets at most one avatar.
            if (entry.Target == null || entry.AvatarObject != null) return;
            var avatarObject = new GameObject("PvZConnector.ViewerAvatar");
            avatarObject.transform.SetParent(entry.Target, false);
            avatarObject.transform.localPosition = entry.AvatarLocalPosition;
            // Uses the scale captured at registration, not the target's current scale.
            avatarObject.transform.localScale = CounterScaled(AvatarWorldScale, entry.TargetScale);
            var renderer = avatarObject.AddComponent<SpriteRenderer>();
            renderer.sprite = asset.Sprite;
            renderer.sortingLayerName = "Default";
            renderer.sortingOrder = 20;
            var shader = Shader.Find("Sprites/Default");
            // All attaches share one material; if the shader is not found the renderer keeps its
            // default material.
            if (shader is not null)
            {
                if (_avatarMaterial == null) _avatarMaterial = new Material(shader);
                renderer.sharedMaterial = _avatarMaterial;
            }
            entry.AvatarObject = avatarObject;
            MelonLoader.MelonLogger.Msg("Viewer avatar: sprite_attached.");
        }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Warning(
                "Viewer avatar: attach_failed; error=" + ex.GetType().Name + ".");
        }
    }

    private static Bounds CalculateWorldBounds(Transform target)
    {
        // Starts as a zero-size box at the target's position, so with no renderers the overlay is
        // placed relative to that point alone.
        var bounds = new Bounds(target.position, Vector3.zero);
        // Includes renderers on the target itself as well as its children.
        foreach (var renderer in target.GetComponentsInChildren<Renderer>())
        {
            if (renderer is not null) bounds.Encapsulate(renderer.bounds);
        }
        return bounds;
    }

    private static Vector3 CounterScaled(float worldScale, Vector3 targetScale)
    {
        return new Vector3(
            worldScale / SafeScale(targetScale.x),
            worldScale / SafeScale(targetScale.y),
            worldScale / SafeScale(targetScale.z));
    }

    private static float SafeScale(float value)
    {
        // Magnitudes below 0.0001 count as 1, so a collapsed axis cannot cause a division by zero;
        // for example 0.00005 becomes 1 while -2 becomes 2.
        return Math.Abs(value) < 0.0001f ? 1 : Math.Abs(value);
    }

    private static TMP_FontAsset? FindFont()
    {
        try
        {
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Takes the first loaded TMP font in whatever order Unity returns them; null if none
            // is loaded or the lookup throws.
            return fonts.Length > 0 ? fonts[0] : null;
        }
        catch { return null; }
    }

    private void RemoveDeadEntries()
    {
        // Walking backwards keeps the remaining indices valid while removing. A destroyed target,
        // or an access that throws, marks the entry as dead.
        for (int index = _entries.Count - 1; index >= 0; index--)
        {
            try { if (_entries[index].Target != null && _entries[index].Target.gameObject != null) continue; }
            catch { }
            // Removing the entry also stops its URL counting as in use when EnsureAvatarCapacity
            // looks for an avatar to evict.
            _entries.RemoveAt(index);
        }
    }

    /// <summary>
    /// Evicts at most one cached avatar per call: the first, in dictionary order, that no entry
    /// still uses. If every cached avatar is in use, or the limit is filled by pending downloads,
    /// nothing is freed.
    /// </summary>
    private void EnsureAvatarCapacity()
    {
        if (_avatars.Count + _downloads.Count < MaxAvatarCache) return;
        // Only cached images with no currently registered overlay may be removed.
        foreach (var pair in _avatars.ToArray())
        {
            if (_entries.Any(entry => string.Equals(entry.AvatarUrl, pair.Key, StringComparison.Ordinal)))
            {
                continue;
            }
            _avatars.Remove(pair.Key);
            try
            {
                if (pair.Value.Sprite != null) UnityEngine.Object.Destroy(pair.Value.Sprite);
                if (pair.Value.Texture != null) UnityEngine.Object.Destroy(pair.Value.Texture);
            }
            catch { }
            MelonLoader.MelonLogger.Msg("Viewer avatar: unused_cache_entry_evicted.");
            return;
        }
    }

    private static bool IsSafeAvatarUri(string value, out Uri uri)
    {
        // Accepts only absolute HTTPS URIs without user info whose host is not loopback.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri!) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.IsLoopback || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }
        // Do not use Dns.GetHostAddresses in the game process: it has no request timeout +
        // cancellation token, while HttpClient.Timeout covers the actual avatar request. Keep
        // this synchronous check to syntactic IP literals.
        if (IPAddress.TryParse(uri.Host, out var literal))
        {
            if (IPAddress.IsLoopback(literal) || literal.Equals(IPAddress.Any) ||
                literal.Equals(IPAddress.IPv6Any))
            {
                return false;
            }
        }
        return true;
    }

    public void Dispose()
    {
        // Cancelled first so pending downloads stop; their tasks are dropped, not awaited.
        _closing.Cancel();
        _http.Dispose();
        // Only cached textures and sprites are destroyed here; label and avatar GameObjects stay
        // under their targets.
        foreach (var asset in _avatars.Values)
        {
            try
            {
                if (asset.Sprite is not null) UnityEngine.Object.Destroy(asset.Sprite);
                if (asset.Texture is not null) UnityEngine.Object.Destroy(asset.Texture);
            }
            catch { }
        }
        _downloads.Clear();
        _avatars.Clear();
        _entries.Clear();
        _closing.Dispose();
    }

    /// <summary>
    /// One per registered target; AvatarObject stays null until an avatar is attached, which is
    /// what PumpOnMainThread and AttachAvatar test.
    /// </summary>
    private sealed class Entry
    {
        public Entry(Transform target, string avatarUrl, Vector3 avatarLocalPosition,
            Vector3 targetScale)
        {
            Target = target;
            AvatarUrl = avatarUrl;
            AvatarLocalPosition = avatarLocalPosition;
            TargetScale = targetScale;
        }

        public Transform Target { get; }
        public string AvatarUrl { get; }
        public Vector3 AvatarLocalPosition { get; }
        public Vector3 TargetScale { get; }
        public GameObject? LabelObject { get; set; }
        public GameObject? AvatarObject { get; set; }
    }

    /// <summary>
    /// Owned by the cache; destroyed on eviction, on Dispose, or at once if creation fails.
    /// </summary>
    private sealed record AvatarAsset(Texture2D Texture, Sprite Sprite);
    /// <summary>
    /// Pixels is width × height long, bottom-up and already circle-masked; it is the only data that
    /// passes from the worker back to the game thread.
    /// </summary>
    private sealed record DecodedAvatar(int Width, int Height, Color32[] Pixels);
}

/*
 * Watches almanac cards on a half-second timer, turns each plant or zombie card into a key such as
 * "plant_type_3", and queues it once the same sprite signature is seen on two scans in a row.
 * PollOnMainThread drives everything: each call first gives the export queue one chance, then
 * scans when the scan timer allows. Exporting renders the sprite through a hidden camera into a
 * PNG and appends one JSON line to the manifest. Signatures recorded after a successful export
 * keep an unchanged card from being written again, while a changed sprite restarts the stability
 * count.
 */
using System.Text.Json;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace PvZFusionConnector.Runtime;

internal sealed class AlmanacIconExporter
{
    /// <summary>
    /// With scans at most every 0.5 s of unscaled time, a card becomes eligible on its second
    /// sighting, about half a second after the first.
    /// </summary>
    private const float ScanIntervalSeconds = 0.5f;
    /// <summary>
    /// Exports are spaced at least 0.08 s apart, one per spacing.
    /// </summary>
    private const float ExportIntervalSeconds = 0.08f;
    private const int StableScansRequired = 2;

    private readonly string _outputDirectory;
    private readonly string _manifestPath;
    /// <summary>
    /// Per key, the last seen signature and how many scans in a row have shown it; entries are
    /// never removed, so counting continues after an export is queued.
    /// </summary>
    private readonly Dictionary<string, Candidate> _candidates = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only after a successful export, so a failed export leaves the card eligible to be queued
    /// again.
    /// </summary>
    private readonly Dictionary<string, string> _exportedSignatures = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the newest data per key, while _pendingKeys fixes the order; a key appears in the
    /// queue once even if queued repeatedly.
    /// </summary>
    private readonly Dictionary<string, PendingExport> _pendingByKey = new(StringComparer.Ordinal);
    private readonly Queue<string> _pendingKeys = new();

    /// <summary>
    /// Compared against Time.unscaledTime, so pausing or slowing game time does not stall scanning
    /// or exporting.
    /// </summary>
    private float _nextScanAt;
    private float _nextExportAt;
    private int _exportedCount;
    private bool _announced;

    internal AlmanacIconExporter()
    {
        _outputDirectory = Path.Combine(
            MelonEnvironment.UserDataDirectory,
            "SelvaLix",
            "PvZAlmanacIcons");
        _manifestPath = Path.Combine(_outputDirectory, "manifest.jsonl");
    }

    internal string OutputDirectory => _outputDirectory;

    /// <summary>
    /// Touches UI objects and renders, so it must run on Unity's main thread; the export step runs
    /// before the scan timer check so the queue drains between scans.
    /// </summary>
    internal void PollOnMainThread()
    {
        ExportNextOnMainThread();

        if (Time.unscaledTime < _nextScanAt)
            return;

        _nextScanAt = Time.unscaledTime + ScanIntervalSeconds;

        try
        {
            // FindObjectsOfTypeAll also returns inactive objects, so cards not currently shown are
            // observed too.
            Il2CppArrayBase<AlmanacCardUI> cards = Resources.FindObjectsOfTypeAll<AlmanacCardUI>();

            foreach (AlmanacCardUI card in cards)
                ObserveCard(card);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"No se pudo revisar el Almanaque: {ex.GetType().Name}.");
            // After a failure the next scan waits 5 s instead of 0.5 s.
            _nextScanAt = Time.unscaledTime + 5.0f;
        }
    }

    private void ObserveCard(AlmanacCardUI card)
    {
        if (card == null)
            return;

        AlmanacUI menu = card.menu;
        Image image = card.image;

        if (menu == null || image == null)
            return;

        Sprite? sprite = image.sprite;
        if (sprite == null || sprite.texture == null)
            return;

        if (!TryResolveIdentity(card, out string category, out int internalId, out string internalName))
            return;

        string key = $"{category}_type_{internalId}";
        string signature = BuildSignature(sprite);

        // Same sprite already on disk for this key: nothing to do.
        if (_exportedSignatures.TryGetValue(key, out string? exportedSignature) &&
            exportedSignature == signature)
        {
            return;
        }

        // A first sighting or a changed signature restarts the count at 1 and waits for the next
        // scan.
        if (!_candidates.TryGetValue(key, out Candidate candidate) || candidate.Signature != signature)
        {
            _candidates[key] = new Candidate(signature, 1);
            return;
        }

        // Trace: second scan with the same signature goes 1 to 2, meets StableScansRequired and
        // queues; further scans before export keep counting and queue again, which only refreshes
        // the pending entry.
        candidate = candidate with { StableScans = candidate.StableScans + 1 };
        _candidates[key] = candidate;

        if (candidate.StableScans < StableScansRequired)
            return;

        QueueExport(key, category, internalId, internalName, sprite, signature);
    }

    private void QueueExport(
        string key,
        string category,
        int internalId,
        string internalName,
        Sprite sprite,
        string signature)
    {
        // Replacing the entry keeps the key's original queue position while updating its sprite
        // and signature.
        bool added = !_pendingByKey.ContainsKey(key);
        _pendingByKey[key] = new PendingExport(
            key,
            category,
            internalId,
            internalName,
            sprite,
            signature);

        if (added)
            _pendingKeys.Enqueue(key);
    }

    private void ExportNextOnMainThread()
    {
        if (_pendingKeys.Count == 0 || Time.unscaledTime < _nextExportAt)
            return;

        _nextExportAt = Time.unscaledTime + ExportIntervalSeconds;

        while (_pendingKeys.Count > 0)
        {
            string key = _pendingKeys.Dequeue();
            // Keys with no pending entry are skipped and the loop tries the next one.
            if (!_pendingByKey.Remove(key, out PendingExport pending))
                continue;

            // An already exported signature ends the call without exporting, so this slot is
            // spent.
            if (_exportedSignatures.TryGetValue(key, out string? exportedSignature) &&
                exportedSignature == pending.Signature)
            {
                return;
            }

            Export(
                pending.Key,
                pending.Category,
                pending.InternalId,
                pending.InternalName,
                pending.Sprite,
                pending.Signature);
            // At most one export per call, spreading rendering and file writes across frames.
            return;
        }
    }

    private static bool TryResolveIdentity(
        AlmanacCardUI card,
        out string category,
        out int internalId,
        out string internalName)
    {
        category = string.Empty;
        internalId = -1;
        internalName = string.Empty;

        try
        {
            AlmanacUI menu = card.menu;

            // The menu's concrete type decides the category; a menu of any other type falls
            // through to false.
            if (menu.TryCast<AlmanacPlantMenu>() != null)
            {
                PlantType plantType = card.PlantType;
                internalId = (int)plantType;
                if (internalId < 0)
                    return false;

                category = "plant";
                // Enum.GetName gives null for a value with no named member, in which case ToString
                // yields the number.
                internalName = Enum.GetName(typeof(PlantType), plantType) ?? plantType.ToString();
                return true;
            }

            if (menu.TryCast<AlmanacZombieMenu>() != null)
            {
                ZombieType zombieType = card.ZombieType;
                internalId = (int)zombieType;
                if (internalId < 0)
                    return false;

                category = "zombie";
                internalName = Enum.GetName(typeof(ZombieType), zombieType) ?? zombieType.ToString();
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    private void Export(
        string key,
        string category,
        int internalId,
        string internalName,
        Sprite sprite,
        string signature)
    {
        try
        {
            Directory.CreateDirectory(_outputDirectory);

            byte[] png = RenderSprite(sprite);
            // Anything shorter than the 8-byte PNG signature cannot be a valid image.
            if (png.Length < 8)
                throw new InvalidDataException("PNG vacío.");

            string fileName = key + ".png";
            string destination = Path.Combine(_outputDirectory, fileName);
            // Writing to a temporary file and moving it over the destination replaces the icon in
            // one step instead of writing into it.
            string temporary = destination + ".tmp";
            File.WriteAllBytes(temporary, png);
            File.Move(temporary, destination, overwrite: true);

            AlmanacIconRecord record = new(
                SchemaVersion: 1,
                CapturedAtUtc: DateTimeOffset.UtcNow,
                GameVersion: Application.version,
                Key: key,
                Category: category,
                InternalId: internalId,
                InternalName: internalName,
                SpriteName: sprite.name ?? string.Empty,
                TextureName: sprite.texture.name ?? string.Empty,
                Width: Math.Max(1, Mathf.RoundToInt(sprite.rect.width)),
                Height: Math.Max(1, Mathf.RoundToInt(sprite.rect.height)),
                File: fileName);

            // Appends without a byte order mark so each line is plain JSON; a key exported again
            // after a sprite change gets another line, the newest last.
            File.AppendAllText(
                _manifestPath,
                JsonSerializer.Serialize(record) + Environment.NewLine,
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            // Recorded only after both the file and the manifest line succeed.
            _exportedSignatures[key] = signature;
            _exportedCount++;

            if (!_announced)
            {
                _announced = true;
                MelonLogger.Msg($"Captura del Almanaque activa. Carpeta: {_outputDirectory}");
            }

            // Logs at counts 1, 50, 100 and so on.
            if (_exportedCount == 1 || _exportedCount % 50 == 0)
                MelonLogger.Msg($"Miniaturas del Almanaque exportadas: {_exportedCount}.");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"No se pudo exportar {key}: {ex.GetType().Name}.");
            // The pending entry is already dequeued, but the candidate's count is still at least
            // 2, so the first scan after this 2 s delay queues it again.
            _nextScanAt = Time.unscaledTime + 2.0f;
        }
    }

    private static byte[] RenderSprite(Sprite sprite)
    {
        // Same rounding and floor of 1 as the manifest's Width and Height, so those fields match
        // the PNG.
        int width = Math.Max(1, Mathf.RoundToInt(sprite.rect.width));
        int height = Math.Max(1, Mathf.RoundToInt(sprite.rect.height));

        RenderTexture previousActive = RenderTexture.active;
        RenderTexture? target = null;
        Texture2D? readable = null;
        GameObject? renderRoot = null;
        GameObject? cameraObject = null;

        try
        {
            target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
            target.filterMode = FilterMode.Point;

            renderRoot = new GameObject("SelvaLix_AlmanacSprite");
            renderRoot.hideFlags = HideFlags.HideAndDontSave;
            // Layer 31 pairs with the camera's culling mask so only this sprite is drawn.
            renderRoot.layer = 31;

            SpriteRenderer renderer = renderRoot.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = Color.white;

            cameraObject = new GameObject("SelvaLix_AlmanacCamera");
            cameraObject.hideFlags = HideFlags.HideAndDontSave;

            Camera camera = cameraObject.AddComponent<Camera>();
            // Disabled so it draws only on the explicit Render call below.
            camera.enabled = false;
            camera.orthographic = true;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // Clearing to transparent black keeps areas outside the sprite transparent in the PNG.
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // int.MinValue has only bit 31 set, selecting layer 31 alone.
            camera.cullingMask = int.MinValue;
            camera.targetTexture = target;

            Bounds spriteBounds = renderer.bounds;
            camera.transform.position = new Vector3(
                spriteBounds.center.x,
                spriteBounds.center.y,
                -10f);
            // orthographicSize is half the view height, and extents.y is half the sprite's world
            // height; the small floor avoids a zero size.
            camera.orthographicSize = Math.Max(spriteBounds.extents.y, 0.0001f);
            // For a 128x64 rect the aspect is 2, so the view width covers the sprite's full width.
            camera.aspect = width / (float)height;
            camera.Render();

            // ReadPixels reads from the active render texture, so the target must be active first.
            RenderTexture.active = target;
            readable = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false);
            readable.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, recalculateMipMaps: false);
            readable.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            Il2CppStructArray<byte> il2cppPng = ImageConversion.EncodeToPNG(readable);
            // EncodeToPNG returns an Il2Cpp array; it is copied element by element into a managed
            // byte array.
            byte[] png = new byte[il2cppPng.Length];
            for (int index = 0; index < il2cppPng.Length; index++)
                png[index] = il2cppPng[index];

            return png;
        }
        finally
        {
            // Restores the caller's active render texture and frees every temporary object even
            // when rendering throws.
            RenderTexture.active = previousActive;

            if (cameraObject != null)
                UnityEngine.Object.Destroy(cameraObject);
            if (renderRoot != null)
                UnityEngine.Object.Destroy(renderRoot);
            if (readable != null)
                UnityEngine.Object.Destroy(readable);
            if (target != null)
                RenderTexture.ReleaseTemporary(target);
        }
    }

    private static string BuildSignature(Sprite sprite)
    {
        // Instance IDs, names and the exact rect, with round-trip float formatting, so a swapped
        // sprite or texture object or a moved rect changes the signature.
        Rect rect = sprite.rect;
        return string.Join(
            "|",
            sprite.GetInstanceID(),
            sprite.name,
            sprite.texture.GetInstanceID(),
            sprite.texture.name,
            rect.x.ToString("R"),
            rect.y.ToString("R"),
            rect.width.ToString("R"),
            rect.height.ToString("R"));
    }

    private sealed record Candidate(string Signature, int StableScans);

    /// <summary>
    /// Holds the Sprite captured at scan time; the export renders that object, not whatever the
    /// card shows later.
    /// </summary>
    private sealed record PendingExport(
        string Key,
        string Category,
        int InternalId,
        string InternalName,
        Sprite Sprite,
        string Signature);

    /// <summary>
    /// Serialized with default options, so manifest property names match these parameter names.
    /// </summary>
    private sealed record AlmanacIconRecord(
        int SchemaVersion,
        DateTimeOffset CapturedAtUtc,
        string GameVersion,
        string Key,
        string Category,
        int InternalId,
        string InternalName,
        string SpriteName,
        string TextureName,
        int Width,
        int Height,
        string File);
}

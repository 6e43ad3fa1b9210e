/*
 * Splits a set of local files into upload candidates and Spanish rejection messages. The checks
 * run in order: existence, accepted extension and media type, non-empty, per-type size limit, file
 * name length, then personal quota. A file is rejected by the first check it fails. Accepted files
 * add to a running quota total, so earlier files in the batch use up room for later ones. Summary
 * and RejectionSummary format the resulting plan for display.
 */
using System.IO;
namespace SyreMex.App.Services;

/// <summary>Local upload filtering by accepted formats, size limits and personal quota.</summary>
public static class CloudMediaUploadPolicy
{
    /// <summary>
    /// Keys include the leading dot, as Path.GetExtension returns it, and match case-insensitively,
    /// so ".JPG" maps to "image".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> MediaTypeByExtension = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image", [".jpg"] = "image", [".jpeg"] = "image", [".gif"] = "image", [".webp"] = "image",
        [".webm"] = "video", [".mp4"] = "video", [".mov"] = "video", [".m4v"] = "video",
        [".mp3"] = "audio", [".wav"] = "audio", [".ogg"] = "audio", [".oga"] = "audio", [".m4a"] = "audio"
    };

    public static CloudUploadBatchPlan CreatePlan(
        IEnumerable<string> filePaths,
        CloudMediaPolicy policy,
        IReadOnlySet<string> allowedMediaTypes,
        long personalBytesInUse,
        bool enforcePersonalQuota)
    {
        var candidates = new List<CloudUploadCandidate>();
        var rejected = new List<string>();
        // A negative bytes-in-use value is treated as zero.
        var projectedQuota = Math.Max(0, personalBytesInUse);

        // Duplicate paths differing only in case are checked once, keeping the first spelling.
        foreach (var path in filePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var fileName = Path.GetFileName(path);
            if (!File.Exists(path))
            {
                rejected.Add(fileName + ": no se encontró el archivo.");
                continue;
            }

            var ext = Path.GetExtension(path);
            // An extension missing from the map and a type outside the caller's allowed set get
            // the same message.
            if (!MediaTypeByExtension.TryGetValue(ext, out var mediaType) || !allowedMediaTypes.Contains(mediaType))
            {
                rejected.Add(fileName + ": el formato no está permitido en este selector.");
                continue;
            }

            var info = new FileInfo(path);
            if (info.Length <= 0)
            {
                rejected.Add(fileName + ": el archivo está vacío.");
                continue;
            }

            var maxBytes = policy.MaximumBytes.For(mediaType);
            if (info.Length > maxBytes)
            {
                rejected.Add($"{fileName}: {FormatBytes(info.Length)} supera el límite de {FormatBytes(maxBytes)} para {TypeLabel(mediaType)}.");
                continue;
            }

            // The 180-character limit counts the file name with its extension, not the full path.
            if (fileName.Length > 180)
            {
                rejected.Add(fileName + ": el nombre del archivo supera los 180 caracteres permitidos.");
                continue;
            }

            // Example with a quota of 1000 MB and 900 MB in use: a 150 MB file is rejected, but a
            // following 50 MB file still fits, because rejected files add nothing to the total.
            if (enforcePersonalQuota && projectedQuota + info.Length > policy.PersonalQuotaBytes)
            {
                rejected.Add(fileName + ": la carga superaría la cuota personal de " + FormatBytes(policy.PersonalQuotaBytes) + ".");
                continue;
            }

            // Without quota enforcement the projected total stays at its starting value.
            projectedQuota += enforcePersonalQuota ? info.Length : 0;

            // The title is the trimmed base name, cut to 120 characters. A blank result falls back
            // to a generic label.
            var title = Path.GetFileNameWithoutExtension(path).Trim();
            if (title.Length > 120) title = title[..120].TrimEnd();
            if (string.IsNullOrWhiteSpace(title)) title = "Recurso multimedia";
            candidates.Add(new CloudUploadCandidate(path, title, mediaType, info.Length));
        }

        return new CloudUploadBatchPlan(candidates, rejected);
    }

    public static string Summary(CloudUploadBatchPlan plan)
    {
        var total = plan.Candidates.Sum(item => item.SizeBytes);
        return $"{plan.Candidates.Count} archivo(s) válido(s) · {FormatBytes(total)}";
    }

    public static string RejectionSummary(IReadOnlyList<string> rejected)
    {
        // Only the first eight reasons are listed. Any remainder is reported as a single count
        // line.
        var lines = rejected.Take(8).Select(error => "• " + error).ToList();
        if (rejected.Count > 8) lines.Add($"• …y {rejected.Count - 8} archivo(s) más.");
        return string.Join(Environment.NewLine, lines);
    }

    private static string TypeLabel(string mediaType) => mediaType switch
    {
        "image" => "imágenes",
        "audio" => "audio",
        "video" => "videos",
        _ => "archivos"
    };

    /// <summary>
    /// Values under 1 MiB are shown as whole KB with a minimum of 1, so 300 bytes gives "1 KB".
    /// Larger values use one decimal in MB, so 1572864 gives "1.5 MB", formatted with the current
    /// culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024 * 1024) return $"{Math.Max(1, bytes / 1024.0):N0} KB";
        return $"{bytes / 1024.0 / 1024.0:N1} MB";
    }
}
